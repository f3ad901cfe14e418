using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace telviRio.integrator
{
    /// <summary>
    /// Client of the three K24 services (accounts, invoices, clients): holds their URLs and the bearer of the logged-in account
    /// </summary>
    public class CalviTroServerService
    {
        public string k24Login { get; set; }
        public string k24Pass { get; set; }
        public string accountUrl { get; set; }
        public string invoiceUrl { get; set; }
        public string k24Url { get; set; }

        protected string bearer;

        public CalviTroServerService(string accountUrl, string invoiceUrl, string k24Url)
        {
            this.accountUrl = accountUrl;
            this.invoiceUrl = invoiceUrl;
            this.k24Url = k24Url;
        }

        /// <summary>
        /// Authorize in K24
        /// </summary>
        /// <returns>false when the login is refused or the service can't be reached</returns>
        /// <exception cref="Exception"></exception>
        public bool Authorize(string login, string password)
        {
            k24Login = login;
            k24Pass = password;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create($"{accountUrl}/api/login");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Headers.Add("appName", "calvitro_id");

                // JWT body
                var requestBody = JsonConvert.SerializeObject(new Dictionary<string, string> { { "username", k24Login ?? "" }, { "password", k24Pass ?? "" } });
                var byteArray = Encoding.UTF8.GetBytes(requestBody);
                request.ContentLength = byteArray.Length;

                using (var dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    var responseText = reader.ReadToEnd();
                    var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(responseText);

                    if (jsonResponse.ContainsKey("token_type") && jsonResponse.ContainsKey("access_token"))
                    {
                        bearer = $"{jsonResponse["token_type"]} {jsonResponse["access_token"]}";
                        return true;
                    }
                    else
                    {
                        throw new Exception("Nieprawidłowy format odpowiedzi z logowania.");
                    }
                }
            }
            catch (WebException webEx)
            {
                IntegratorLogWriter.LogWrite("Błąd logowania do konta fillup: " + webEx.Message);
                return false;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Get K24 Clients
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<K24Person> GetK24Clients()
        {
            List<K24Person> k24persons = new List<K24Person>();
            try
            {
                var request = (HttpWebRequest)WebRequest.Create($"{k24Url}/api/clients/list");
                request.Method = "GET";
                request.Headers.Add("Authorization", bearer);
                request.Headers.Add("appName", "calvitro_id");
                request.ContentType = "application/json";

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    var responseText = reader.ReadToEnd();
                    var jsonResponse = Newtonsoft.Json.Linq.JObject.Parse(responseText);

                    if (jsonResponse.TryGetValue("items", out var items))
                    {
                        foreach (var item in items)
                        {
                            string mail = item["email"]?.ToString() ?? "";
                            string name = item["companyName"]?.ToString() ?? "";
                            string nip = item["nip"]?.ToString() ?? "";
                            string profileId = item["profileId"]?.ToString() ?? "";

                            if (!string.IsNullOrEmpty(nip) && !string.IsNullOrEmpty(profileId))
                            {
                                k24persons.Add(new K24Person
                                {
                                    email = mail,
                                    name = name,
                                    NIP = nip,
                                    profileId = profileId
                                });
                            }
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response == null)
                {
                    throw new Exception($"Błąd pobierania klientów z API: {webEx.Message}", webEx);
                }
                using (var response = (HttpWebResponse)webEx.Response)
                using (var stream = response.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    string errorResponse = reader.ReadToEnd();
                    throw new Exception($"Błąd pobierania klientów z API: {errorResponse}", webEx);
                }
            }
            return k24persons;
        }

        /// <summary>
        /// Fetch Tokens for Profile IDs
        /// </summary>
        public List<K24Person> fetchTokensForProfileIds(List<K24Person> k24Clients)
        {
            List<string> profileIds = new List<string>();
            foreach (var client in k24Clients)
            {
                if (!string.IsNullOrEmpty(client.profileId))
                {
                    profileIds.Add(client.profileId);
                }
            }

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", bearer);
                client.DefaultRequestHeaders.TryAddWithoutValidation("appName", "calvitro_id");

                var requestData = new Dictionary<string, List<string>> { { "profiles", profileIds } };
                try
                {
                    var content = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");
                    var response = client.PostAsync($"{invoiceUrl}/api/common/tenants/pat-tokens", content).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Błąd podczas pobierania tokenów: {response.StatusCode}");
                    }

                    var resultJson = response.Content.ReadAsStringAsync().Result;
                    var tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(resultJson);

                    // Przypisanie tokenów do odpowiednich klientów
                    foreach (var person in k24Clients)
                    {
                        if (!string.IsNullOrEmpty(person.profileId) && tokens.TryGetValue(person.profileId, out var eat))
                        {
                            person.eat = eat;
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Błąd w fetchTokensForProfileIds", e);
                }
            }
            return k24Clients;
        }
    }
}
