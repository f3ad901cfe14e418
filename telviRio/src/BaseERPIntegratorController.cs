/*
 * Matches ERP companies to K24 clients by NIP and writes the result as an XML config in a per-ERP
 * folder under the user's Documents. A subclass supplies erpName and getConnectionString. Callers
 * fill k24Clients and calviTroServerService, call matchERPK24Companies with the ERP list, then
 * call generateConfigXml, which writes matchedList. getDBConnectionParams reads the same
 * config.xml back through the <{erpName}db> element that generateConfigXml wrote. Because erpName
 * shapes the folder name, the element names and that lookup path, it must stay the same between
 * writing and reading.
 */
using System;
using System.Collections.Generic;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using telviRio.integrator;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace telviRio
{
    /// <summary>
    /// This is abstract base class for all ERP integrator controllers. Shared methods and properties are declared here
    /// </summary>
    public abstract class BaseERPIntegratorController
    {
        public string erpName { get; set; }



        /// <summary>
        /// Returns the connection string the subclass connected with; when it returns null,
        /// generateConfigXml writes a fixed default string instead.
        /// </summary>
        internal abstract string getConnectionString();

        /// <summary>
        /// Must be set before matchERPK24Companies runs. Its NIP values are used as lookup keys
        /// unchanged, so a match happens only when a stored NIP exactly equals the sanitized ERP
        /// NIP.
        /// </summary>
        public List<K24Person> k24Clients;
        public List<K24Person> erpCompanies;
        /// <summary>
        /// Rebuilt on every match call and starts unset, so generateConfigXml needs
        /// matchERPK24Companies to have run first.
        /// </summary>
        public List<K24Person> matchedList;
        /// <summary>
        /// Holds ERP entries whose sanitized NIP had no K24 counterpart; the original ERP objects
        /// are stored, not merged copies.
        /// </summary>
        public List<K24Person> unmatchedList = new List<K24Person>();
        /// <summary>
        /// Its invoiceUrl is written into the config, so it must be assigned before
        /// generateConfigXml.
        /// </summary>
        public CalviTroServerService calviTroServerService;
        private XmlDocument doc;

        /// <summary>
        /// Builds %USERPROFILE%\Documents\k24{erpName}; for example, erpName "xyz" gives
        /// ...\Documents\k24xyz. The folder is created on first use, so later reads and writes of
        /// config.xml find an existing directory.
        /// </summary>
        protected string getWorkingDir()
        {
            string workingDir = System.IO.Path.Combine(
            Environment.GetEnvironmentVariable("USERPROFILE"),
                    "Documents",
                    $"k24{erpName}");
            if (!System.IO.Directory.Exists(workingDir))
            {
                System.IO.Directory.CreateDirectory(workingDir);
            }
            return workingDir;
        }

        /// <summary>
        /// Returns null when config.xml is missing or has no /config/auth/{erpName}db node.
        /// Otherwise it parses the node text as semicolon-separated key=value pairs; for example,
        /// "Server=X; Integrated Security=True" gives Server→X and Integrated Security→True.
        /// </summary>
        public Dictionary<string, string> getDBConnectionParams()
        {
            Dictionary<string, string> connectionParams = new Dictionary<string, string>();
            var configPath = getWorkingDir() + @"\config.xml";
            if (System.IO.File.Exists(configPath))
            {

                XmlDocument config = new XmlDocument();
                // With no resolver, loading the file fetches no external resources that it
                // references.
                config.XmlResolver = null;
                config.Load(configPath);
                XmlNode connStringNode = config.SelectSingleNode("/config/auth/" + erpName + "db");

                if (connStringNode != null)
                {
                    foreach (var part in connStringNode.InnerText.Split(';'))
                    {
                        if (!string.IsNullOrWhiteSpace(part))
                        {
                            // A limit of 2 keeps any further '=' inside the value, so
                            // "Password=a=b" yields key Password and value a=b. Parts without '='
                            // are skipped, and a repeated key keeps its last value.
                            var keyValue = part.Split(new[] { '=' }, 2);
                            if (keyValue.Length == 2)
                            {
                                var key = keyValue[0].Trim();
                                var value = keyValue[1].Trim();
                                connectionParams[key] = value;
                            }
                        }
                    }

                    return connectionParams;
                }
            }

            return null;
        }


        /// <summary>
        /// Match ERP companies with K24 clients
        /// </summary>
        /// <param name="sourceList"></param>
        public void matchERPK24Companies(List<K24Person> sourceList)
        {
            // Both result lists are replaced, not appended to, so each call reflects only the
            // sourceList it is given.
            this.unmatchedList = new List<K24Person>();

            var k24PersonDict = new Dictionary<string, K24Person>();
            foreach (var person in this.k24Clients)
            {
                // When two clients share a NIP, the later one overwrites the earlier.
                k24PersonDict[person.NIP] = new K24Person
                {
                    NIP = person.NIP,
                    name = person.name,
                    email = person.email,
                    profileId = person.profileId,
                    eat = person.eat
                };
            }

            this.matchedList = new List<K24Person>();

            foreach (var erpPerson in sourceList)
            {
                // Only the ERP side is normalized here; the K24 keys were stored as they came.
                var nipTmp = DataUtil.SanitizeNIP(erpPerson.NIP, false);
                if (k24PersonDict.TryGetValue(nipTmp, out var k24Person))
                {
                    // The merged record takes NIP, email, profileId and eat from the K24 client,
                    // and erpId and name from the ERP entry.
                    var matchedPerson = new K24Person
                    {
                        NIP = k24Person.NIP,
                        email = k24Person.email,
                        profileId = k24Person.profileId,
                        eat = k24Person.eat,
                        erpId = erpPerson.erpId,
                        name = erpPerson.name
                    };

                    this.matchedList.Add(matchedPerson);
                }
                else
                {
                    this.unmatchedList.Add(erpPerson);
                }
            }
        }

        /// <summary>
        /// Generate XML file
        /// </summary>
        public void generateConfigXml()
        {
            // Rewrites config.xml from scratch, so only the current matchedList is kept and any
            // earlier client list in the file is replaced.
            string configPath = System.IO.Path.Combine(getWorkingDir(), "config.xml");

            // Tworzymy nowy dokument XML
            doc = new XmlDocument();

            // Tworzenie deklaracji XML
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(xmldecl);

            // Tworzenie elementu <config>
            XmlElement configNode = doc.CreateElement("config");
            doc.AppendChild(configNode);

            // Tworzenie elementu <auth>
            XmlElement authNode = doc.CreateElement("auth");
            configNode.AppendChild(authNode);

            // Tworzenie elementu <calvitro-api>
            XmlElement calvitroApiNode = doc.CreateElement("calvitro-api");
            authNode.AppendChild(calvitroApiNode);

            // Tworzenie elementu <url>
            XmlElement urlNode = doc.CreateElement("url");
            urlNode.InnerText = calviTroServerService.invoiceUrl; // Ustawianie wartości URL
            calvitroApiNode.AppendChild(urlNode);

            // Tworzenie elementu <{erpName}db> z połączeniem do bazy, z którą połączył się kreator (Optima z pliku CSV nie łączy się z żadną)
            XmlElement erpDbNode = doc.CreateElement(erpName + "db");
            // The fallback keeps an {erpName}db node present, so getDBConnectionParams always has
            // a string to split after this file is written.
            erpDbNode.InnerText = getConnectionString() ?? "Server=X; Integrated Security=True; Database=CDN_KNF_Konfiguracja";
            authNode.AppendChild(erpDbNode);

            // Tworzenie elementu <clients>
            XmlElement clientsNode = doc.CreateElement("clients");
            configNode.AppendChild(clientsNode);

            // Tworzenie elementu <syncDate>
            XmlElement syncDateNode = doc.CreateElement("syncDate");
            // Only the date of this run is stored, with no time part.
            syncDateNode.InnerText = DateTime.Now.ToString("yyyy-MM-dd");
            clientsNode.AppendChild(syncDateNode);

            // Tworzenie elementu <list>
            XmlElement listNode = doc.CreateElement("list");
            clientsNode.AppendChild(listNode);

            foreach (K24Person m in matchedList)
            {
                createClientXMLEntry(m, doc, listNode);
            }

            // Zapis do pliku .xml
            doc.Save(configPath);
        }

        /// <summary>
        /// Adds one &lt;client&gt; holding an element named {erpName}-id plus profile-id and
        /// calvitro-api-token; the token element carries the person's eat value.
        /// </summary>
        private void createClientXMLEntry(K24Person client, XmlDocument doc, XmlElement list)
        {
            XmlElement clientNode = doc.CreateElement("client");
            list.AppendChild(clientNode);

            XmlElement erpIdNode = doc.CreateElement(erpName + "-id");
            erpIdNode.InnerText = client.erpId;
            clientNode.AppendChild(erpIdNode);

            //profileId
            XmlElement profileIdNode = doc.CreateElement("profile-id");
            profileIdNode.InnerText = client.profileId;
            clientNode.AppendChild(profileIdNode);

            //eat
            XmlElement eatNode = doc.CreateElement("calvitro-api-token");
            eatNode.InnerText = client.eat;
            clientNode.AppendChild(eatNode);
        }
    }
}
