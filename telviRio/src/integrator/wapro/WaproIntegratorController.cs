/*
 * Runs the Wapro import and export sequences for one client profile, identified by a profile-id in
 * config.xml in the working directory. Import reads that client's wapro-id and API token, then
 * pulls contractors, economic events and payment methods through WaproDBDataExtractor using the
 * shared adapter. It saves them as a JSON exchange file and then sends them to the service. Export
 * needs only the token: it downloads an XML file from the service and saves it as an exchange
 * file. The caller must set the adapter property before import or getConnectionString is used.
 */
using System;
using System.Collections.Generic;

using System.Xml.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Xml.Xsl;

using Newtonsoft.Json;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;


namespace telviRio.integrator.wapro
{
    public class WaproIntegratorController : BaseERPIntegratorController
    {                
        public WaproSqlAdapter adapter { get; set; }

        public WaproIntegratorController()
        {
            erpName = "wapro";
        }

        /// <summary>
        /// Returns the adapter's connection string without the password.
        /// </summary>
        internal override string getConnectionString()
        {
            return adapter.getSanitizedConnectionString();
        }

        /// <summary>
        /// Lists the companies in the Wapro database as K24Person entries, using the adapter
        /// parameter rather than the adapter property. A failing query is logged, shown to the user
        /// and yields null.
        /// </summary>
        public virtual List<K24Person> getWaproCompanies(WaproSqlAdapter adapter, SqlConnection conn)
        {
            ImportData waproClientsData;
            try
            {
                waproClientsData = adapter.getClients(conn);

            } catch (Exception e)
            {
                IntegratorLogWriter.LogWrite("Błąd połączenia z bazą: " + e.Message);
                MsgBox.Show("Wystąpił błąd z połączeniem do bazy Asseco Wapro.");
                return null;
            }

            List<K24Person> companies = new List<K24Person>();

            // Null profile entries are skipped; NIP, full name and company id carry over
            // unchanged.
            foreach (var profile in waproClientsData.Profiles)
            {

                if (profile != null)
                {
                    K24Person comp = new K24Person();

                    comp.NIP = profile.NIP;
                    comp.name = profile.title;
                    comp.erpId = profile.externalId;

                    companies.Add(comp);
                }
            }
            
            return companies;
        }
       
        /// <summary>
        /// Throws when config.xml is missing from the working directory, so the callers' catch
        /// blocks report a missing configuration.
        /// </summary>
        protected XmlDocument openConfigFile()
        {
            XmlDocument configDocument = new XmlDocument();
            
                string workingDir = getWorkingDir();


                string filePathConfig = workingDir + @"\config.xml";
                if (!File.Exists(filePathConfig))
                {
                    throw new Exception("Nie znaleziono pliku konfiguracyjnego wapro");
                }

                configDocument.Load(filePathConfig);
                ImpExpLogWriter.LogWrite("Plik konfiguracyjny znaleziony");
            
            return configDocument;
        }

        /// <summary>
        /// Finds the client node whose profile-id text equals profileId exactly; the first match
        /// wins and no match throws. The result always has "conn", the trimmed text of
        /// /config/auth/waprodb. It has "externalId" and "pat" only when the wapro-id and
        /// calvitro-api-token nodes exist, so callers check those keys.
        /// </summary>
        Dictionary<string, string> extractClientDataFromConfigFile(string profileId)
        {
            XmlDocument configDocument = openConfigFile();
            XmlNode configNode = configDocument.SelectSingleNode("/config/auth/waprodb");
            XmlNodeList clientNodes = configDocument.SelectNodes("//client");           

            if(clientNodes == null)
            {
                throw new Exception("Nie znaleziono żadnego węzła z klientami w pliku konfiguracyjnym wapro");
            }

            foreach (XmlNode clientNode in clientNodes)
            {
                XmlNode profileNode = clientNode.SelectSingleNode("profile-id");

                if (profileNode != null && profileNode.InnerText == profileId)
                {                    
                    XmlNode externalIdNode = clientNode.SelectSingleNode("wapro-id");
                    XmlNode tokenNode = clientNode.SelectSingleNode("calvitro-api-token");

                    var clientDataDictionary = new Dictionary<string, string>();

                    if (externalIdNode != null)
                    {
                        clientDataDictionary.Add("externalId", externalIdNode.InnerText);
                    }

                    if (tokenNode != null)
                    {
                        clientDataDictionary.Add("pat", tokenNode.InnerText);
                    }

                    clientDataDictionary.Add("conn", configNode.InnerText.Trim());                      
                    
                    return clientDataDictionary;
                }
            }
            throw new Exception("Nie znaleziono klienta o profile-id: "+profileId);
            
        }


        #region K24 Import

        /// <summary>
        /// Returns true when all data was read, saved and sent. Any exception along the way is
        /// logged, shown in a modal CriticalErrorForm and turned into false.
        /// </summary>
        public bool importFromWapro(String profileId)
        {
            ImpExpLogWriter.LogWrite("Rozpocznynam sekwencję pobierania danych dla klienta o id "+profileId + ". Data: " + DateTime.Now.ToString());
            try
            {
                var clientDataDictionary = extractClientDataFromConfigFile(profileId);
                if (!clientDataDictionary.ContainsKey("externalId") || !clientDataDictionary.ContainsKey("pat"))
                {
                    throw new Exception("W pliku konfiguracyjnym wapro klient o profile-id: " + profileId + " nie ma wapro-id lub calvitro-api-token");
                }
                ImpExpLogWriter.LogWrite("Dane klienta z pliku konfiguracyjnego zaczytane.");
                WaproDBDataExtractor dataExtractor = new WaproDBDataExtractor(adapter);
                ImpExpLogWriter.LogWrite("Utworzona instancja adaptera SQL");
                var dataDictionary = new Dictionary<string, object>();
                // All three extractions run in this order with the wapro-id, not the profile id. A
                // null list from the extractor is serialized as null.
                dataDictionary["contractors"] = dataExtractor.getContractors(clientDataDictionary["externalId"]);
                ImpExpLogWriter.LogWrite("Dane kontrahentów wyciągnięte poprawnie");
                dataDictionary["economicEvents"] = dataExtractor.getEconomicEvents(clientDataDictionary["externalId"]);
                ImpExpLogWriter.LogWrite("Dane kategorii księgowych wyciągnięte poprawnie");
                dataDictionary["paymentMethods"] = dataExtractor.getPaymentMethods(clientDataDictionary["externalId"]);
                ImpExpLogWriter.LogWrite("Dane metod płatności wyciągnięte poprawnie");
                var serializerForFile = new System.Web.Script.Serialization.JavaScriptSerializer();
                string serializedDictionary = serializerForFile.Serialize(dataDictionary);
                // The JSON is saved before sending, so a failed send still leaves the exchange
                // file on disk.
                saveExchangeFileToWorkingDir(serializedDictionary, "import", profileId);
                ImpExpLogWriter.LogWrite("Plik wymiany został zapisany poprawnie");
                var serviceReq = new service.wapro.WaproK24Service(calviTroServerService.invoiceUrl, clientDataDictionary["pat"], profileId);
                serviceReq.SendWaproDataToK24(dataDictionary);
                ImpExpLogWriter.LogWrite("Operacja importu danych dla klienta " + profileId + " zakończona sukcesem. Data: " + DateTime.Now.ToString());
                return true;
            }
            catch (Exception e)
            {
                ImpExpLogWriter.LogWrite(e.Message);
                using (var errorForm = new CriticalErrorForm(e))
                {
                    errorForm.ShowDialog();
                }
            }
            return false;
        }

        /// <summary>
        /// Writes into &lt;workingDir&gt;\wymiana\&lt;expImpNamePart&gt;, creating the folders as
        /// needed. The file name is a timestamp to the second, then the name part and the profile
        /// id, e.g. "&lt;yyyyMMddHHmmss&gt;-import-7.json". A file of the same name is overwritten.
        /// A write error is rethrown with the path in its message.
        /// </summary>
        private string saveExchangeFileToWorkingDir(string serializedString, string expImpNamePart, string profileId, string extension = "json")
        {
            string path = Path.Combine(getWorkingDir(), "wymiana");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = Path.Combine(path, expImpNamePart);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string filePath = Path.Combine(path, DateTime.Now.ToString("yyyyMMddHHmmss") + "-"+ expImpNamePart +"-" + profileId + "."+ extension);
            try
            {
                File.WriteAllText(filePath, serializedString);
                return filePath;
            }
            catch (Exception e)
            {
                throw new Exception("Błąd zapisu "+ expImpNamePart +"u danych Wapro do pliku " + filePath + ": " + e.Message);
            }
        }
        #endregion
        #region K24 Eksport

        /// <summary>
        /// Unlike import, failures here are logged and rethrown to the caller instead of being
        /// shown.
        /// </summary>
        public void exportToWapro(String profileId)
        {
            ImpExpLogWriter.LogWrite("Rozpocznynam sekwencję eksportu danych dla klienta o id " + profileId + ". Data: " + DateTime.Now.ToString());
            try
            {
                var clientDataDictionary = extractClientDataFromConfigFile(profileId);
                if (!clientDataDictionary.ContainsKey("pat"))
                {
                    throw new Exception("W pliku konfiguracyjnym wapro klient o profile-id: " + profileId + " nie ma calvitro-api-token");
                }

                ImpExpLogWriter.LogWrite("Dane klienta z pliku konfiguracyjnego zaczytane.");

                var serviceReq = new service.wapro.WaproK24Service(calviTroServerService.invoiceUrl, clientDataDictionary["pat"], profileId);                
                string responseString = serviceReq.getWaproXmlToUpload();
                // Null from the service means the download failed; it becomes an exception so the
                // catch below logs it.
                if(responseString == null)
                {
                    ImpExpLogWriter.LogWrite("Błąd pobierania pliku XML.");
                    throw new Exception("Nie udało się pobrać pliku XML.");
                }
                saveExchangeFileToWorkingDir(responseString, "eksport", profileId, "xml");
                ImpExpLogWriter.LogWrite("Plik wymiany został zapisany poprawnie");
            }
            catch (Exception e)
            {
                ImpExpLogWriter.LogWrite("Wystąpił błąd przy eksporcie danych z k24 do wapro:");
                ImpExpLogWriter.LogWrite(e.Message);
                throw;
            }
        }
        #endregion

    }
}
