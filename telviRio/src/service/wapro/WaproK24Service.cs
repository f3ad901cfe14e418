using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace telviRio.service.wapro
{
    /// <summary>
    /// Exchanges the Wapro data of one K24 profile with the invoice service, authorised by the profile's pat token
    /// </summary>
    public class WaproK24Service
    {
        private readonly string invoiceUrl;
        private readonly string pat;
        private readonly string profileId;

        public WaproK24Service(string invoiceUrl, string pat, string profileId)
        {
            this.invoiceUrl = invoiceUrl;
            this.pat = pat;
            this.profileId = profileId;
        }

        private HttpClient createClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {pat}");
            client.DefaultRequestHeaders.TryAddWithoutValidation("appName", "calvitro_id");
            return client;
        }

        /// <summary>
        /// Send contractors, economic events and payment methods read from Wapro to K24
        /// </summary>
        /// <returns>the service's answer</returns>
        /// <exception cref="Exception"></exception>
        public string SendWaproDataToK24(Dictionary<string, object> data)
        {
            using (var client = createClient())
            {
                var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                var response = client.PostAsync($"{invoiceUrl}/api/wapro/{profileId}/import", content).GetAwaiter().GetResult();
                var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Błąd wysyłania danych Wapro do K24: {response.StatusCode} {responseText}");
                }
                return responseText;
            }
        }

        /// <summary>
        /// Get the XML file for Wapro Kaper
        /// </summary>
        /// <returns>the XML, or null when K24 refuses it</returns>
        public string getWaproXmlToUpload()
        {
            using (var client = createClient())
            {
                var response = client.GetAsync($"{invoiceUrl}/api/wapro/{profileId}/export").GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
