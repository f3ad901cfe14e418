// A stand-in for the K24 services, not the real thing: accounts (port 9100), invoices (8080) and
// clients (9700) on localhost, answering the calls of the K24 integrator from the accounts and
// clients in its data file (k24data.json beside the exe, or the file named as the first argument),
// where it also keeps the pat tokens it issues and the Wapro data sent to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace K24Services
{
    public class Client
    {
        public string profileId, companyName, nip, email, pat;
        public JObject waproData;
    }

    public class Account
    {
        public string login, password;
        public List<Client> clients = new List<Client>();
    }

    public class K24Server
    {
        public List<Account> accounts = new List<Account>();
        string dataFile;
        Dictionary<string, Account> bearers = new Dictionary<string, Account>();
        HttpListener listener = new HttpListener();

        static void Main(string[] args)
        {
            new K24Server(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "k24data.json"));
            Console.WriteLine("K24 stand-in listening on localhost:9100 (accounts), 8080 (invoices), 9700 (clients)");
            Thread.Sleep(Timeout.Infinite);
        }

        public K24Server(string dataFile)
        {
            this.dataFile = dataFile;
            JsonConvert.PopulateObject(File.ReadAllText(dataFile), this);
            foreach (var port in new[] { 9100, 8080, 9700 })
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
            }
            listener.Start();
            listener.BeginGetContext(Next, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        // one request at a time: the next is taken once this one is answered
        void Next(IAsyncResult ar)
        {
            try
            {
                Handle(listener.EndGetContext(ar));
            }
            catch (Exception)
            {
            }
            try
            {
                listener.BeginGetContext(Next, null);
            }
            catch (Exception)
            {
            }
        }

        void Save()
        {
            File.WriteAllText(dataFile, JsonConvert.SerializeObject(new { accounts }, Formatting.Indented));
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string auth = (req.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            bearers.TryGetValue(auth, out Account account);
            string route = req.Url.Port + " " + req.HttpMethod + " " + req.Url.AbsolutePath;
            string[] wapro = req.Url.AbsolutePath.Split('/'); // /api/wapro/{profileId}/import|export
            object answer = new { message = "Brak autoryzacji" };
            int status = 401;
            try
            {
                if (route == "9100 POST /api/login")
                {
                    var login = JObject.Parse(body);
                    account = accounts.FirstOrDefault(a => a.login == (string)login["username"] && a.password == (string)login["password"]);
                    if (account != null)
                    {
                        string token = Guid.NewGuid().ToString("N");
                        bearers[token] = account;
                        answer = new { token_type = "Bearer", access_token = token };
                        status = 200;
                    }
                }
                else if (route == "9700 GET /api/clients/list")
                {
                    if (account != null)
                    {
                        answer = new { items = account.clients.Select(c => new { c.email, c.companyName, c.nip, c.profileId }) };
                        status = 200;
                    }
                }
                else if (route == "8080 POST /api/common/tenants/pat-tokens")
                {
                    if (account != null)
                    {
                        var tokens = new Dictionary<string, string>();
                        foreach (var c in account.clients.Where(c => JObject.Parse(body)["profiles"].Values<string>().Contains(c.profileId)))
                        {
                            c.pat = c.pat ?? Guid.NewGuid().ToString("N");
                            tokens[c.profileId] = c.pat;
                        }
                        Save();
                        answer = tokens;
                        status = 200;
                    }
                }
                else if (req.Url.Port == 8080 && wapro.Length == 5 && wapro[2] == "wapro")
                {
                    var client = accounts.SelectMany(a => a.clients).FirstOrDefault(c => c.profileId == wapro[3] && c.pat != null && c.pat == auth);
                    if (client != null && req.HttpMethod == "POST" && wapro[4] == "import")
                    {
                        client.waproData = JObject.Parse(body);
                        Save();
                        answer = new { status = "ok", profileId = client.profileId };
                        status = 200;
                    }
                    else if (client != null && req.HttpMethod == "GET" && wapro[4] == "export")
                    {
                        // the profile and, per kind of data kept from the import, one element per record
                        var xml = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("wapro", new XAttribute("profileId", client.profileId), new XAttribute("nip", client.nip), new XAttribute("nazwa", client.companyName),
                            (client.waproData ?? new JObject()).Properties().Select(p => new XElement(p.Name, p.Value.Children<JObject>().Select(r =>
                                new XElement("record", r.Properties().Where(v => v.Value.Type == JTokenType.String).Select(v => new XAttribute(v.Name, v.Value))))))));
                        answer = xml.Declaration + Environment.NewLine + xml;
                        status = 200;
                    }
                }
                else
                {
                    answer = new { message = "Nieznane wywołanie" };
                    status = 404;
                }
            }
            catch (Exception e)
            {
                answer = new { message = e.Message };
                status = 400;
            }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = answer is string ? "application/xml" : "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer));
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
