/*
 * Reads people from the PITyIPS.sdb SQLite database into one profile of person records and writes
 * that profile as the XML import file. ReadRegistry, or a path passed by the caller, sets the
 * shared DatabasePath, which ReadDatabaseData and GetAllData then use. check writes a small config
 * file stating whether a path is known. DatabasePath must hold a path before GetAllData runs,
 * either from ReadRegistry or from its fileSource argument.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using System.Xml;               //potrzebne do stworzenia XMLa
using System.Xml.Schema;        //potrzebne do stworzenia  XML
using System.Xml.Serialization; //potrzebne dla SERIALIZACJI


using System.Data.SQLite;
using Microsoft.Win32;


namespace telviRio
{
    class IpsImporter
    {
        /// <summary>
        /// Rebuilt on every GetAllData call, and it only ever holds the single profile that
        /// ReadDatabaseData returns.
        /// </summary>
        public List<ProfileRecord> profilesDataList;
        public string DatabasePath;
        
        public string ReadRegistry()
        {

            try
            {
                // Only the presence of DBSettings as a string matters; its content is never read.
                // If it is missing, DatabasePath keeps its earlier value, which is null on a fresh
                // instance.
                if (Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\IPSPI\PITYIPS", @"DBSettings", null) is string)
                {
                    // The database location is fixed under the user's Documents folder. When the
                    // file is absent, DatabasePath becomes an empty string rather than null.
                    string dbPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Dokumenty AFi\PITyIPS.sdb";
                    if (File.Exists(dbPath))
                    {
                        DatabasePath = dbPath;
                    }
                    else
                    {
                        DatabasePath = "";
                    }
                }
            }
            catch
            {
                // A registry failure is only logged, and the method still returns the current
                // DatabasePath.
                Log.LogMsg(@"Błąd z dostępem do rejestru. Prosimy skontaktować się z administratorem.");
            }
            return DatabasePath;
        }

        /// <summary>
        /// Returns a profile titled "domyślna". If the connection fails, or a row fails (that one is
        /// logged first), the error reaches the caller.
        /// </summary>
        public ProfileRecord ReadDatabaseData()
        {
            ProfileRecord profile = new ProfileRecord();
            profile.title = "domyślna";

            try{

                SQLiteConnection dbConnection = new SQLiteConnection("Data Source=" + DatabasePath + ";Version=3");
                try
                {
                dbConnection.Open();

                using(SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = dbConnection;

                    cmd.CommandText = @"SELECT * FROM OSOBYF;";
                    using(SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                    try {
                    while (reader.Read())
                    {
                        PersonCompanyRecord record = new PersonCompanyRecord();

                        record.ID_Knt_KntId = reader["ID"].ToString();
                        // Every OSOBYF row gets the same fixed codes: czyFirma "2" and
                        // RodzajPodatnika "2".
                        record.czyFirma = "2";
                        record.RodzajPodatnika = "2";
                        record.pierwszeImie = reader["IMIE"].ToString();
                        record.nazwisko = reader["NAZWISKO"].ToString();
                        // The birth date is set only when the column holds a DateTime, and is then
                        // formatted as yyyy-MM-dd; otherwise dataUrodzenia stays unset.
                        if (reader["DATAUR"] is DateTime)
                        {
                            DateTime dt = (DateTime)(reader["DATAUR"]);
                            record.dataUrodzenia = dt.ToString("yyyy-MM-dd");
                        }
                        record.PESEL = reader["PESEL"].ToString();
                        record.NIP = reader["NIP"].ToString();
                        // czyPESEL is "2" when a PESEL is present and "1" when the column is
                        // empty.
                        record.czyPESEL = (record.PESEL != "") ? "2" : "1";

                        record.Kraj = reader["KRAJ"].ToString();
                        record.Wojewodztwo = reader["WOJ"].ToString();
                        record.Powiat = reader["POW"].ToString();
                        record.Gmina = reader["GMI"].ToString();
                        record.Ulica = reader["ULI"].ToString();
                        record.NrDomu = reader["NRD"].ToString();
                        record.NrLokalu = reader["NRL"].ToString();
                        record.Miejscowosc = reader["MIE"].ToString();
                        record.KodPocztowy = reader["KODP"].ToString();
                        record.Poczta = reader["POC"].ToString();

                        profile.PersonCompanyList.Add(record);
                    }
                    }
                    catch(Exception ex)
                    {
                        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
                        try
                        {            
                            // Dumps the reader one level deep for the log. The empty catch keeps a
                            // failed dump from hiding the original error.
                            ObjectDumper.Write(reader, 1, stringWriter);
                        }
                        catch
                        {}
                        Log.LogMsg("Błąd podczas parsowania zapytania " + "SSELECT * FROM OSOBYF" + ", " + ex.TargetSite?.ToString() + " " + ex.Message + " " + ex.StackTrace);
                        Log.LogMsg("Error cause object: " + stringWriter.ToString());
                        throw;
                    }
                    }
                }

                }
                finally
                {
                    dbConnection.Close();
                }
            }
            catch
            { throw; }
            return profile;
        }

        public void GetAllData(String fileOut, String fileSource=null)
        {
            if(fileSource != null)
                DatabasePath = fileSource;

            // A UNC path such as \\server\share\PITyIPS.sdb gets two more leading backslashes, so
            // \\\\server\share\PITyIPS.sdb is what goes into the SQLite connection string. The
            // path must be at least two characters long.
            if (DatabasePath.Substring(0, 2) == "\\\\")
                DatabasePath = "\\\\" + DatabasePath;


            profilesDataList = new List<ProfileRecord>();
        
            ProfileRecord profile = ReadDatabaseData();
            profilesDataList.Add(profile);
            

            ImportData data = new ImportData
            {
                Profiles = profilesDataList,
                Operators = null
            };

            StringWriter xmlStringWriter = new StringWriter(new StringBuilder());
            // The XML is built in memory first, so the output file is opened only after
            // serialization succeeds; any existing file at fileOut is overwritten.
            XmlSerializer xmlSerializer = new XmlSerializer(data.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

            xmlSerializer.Serialize(xmlStringWriter, data, ns);
            
            StreamWriter file = new StreamWriter(fileOut, false, Encoding.Unicode);
            file.WriteLine(xmlStringWriter.ToString());
            file.Flush();
            file.Close();
        }

        public void check(String configFile, String sourcePath)
        {
            if(File.Exists(configFile))
                File.Delete(configFile);
            
            
            // A non-null sourcePath replaces the shared DatabasePath, and later GetAllData calls
            // reuse it.
            if(sourcePath != null)
                DatabasePath = sourcePath;

            String content = "<IpsConfig>\n";
            // IsInstalled depends only on DatabasePath being non-empty. The empty string that
            // ReadRegistry sets for a missing file therefore gives False.
            content += "\t<IsInstalled>" + (!String.IsNullOrEmpty(DatabasePath)).ToString() + "</IsInstalled>\n";
            content += "\t<IpsInstallPath>" + System.Security.SecurityElement.Escape(DatabasePath) + "</IpsInstallPath>\n";
            content += "</IpsConfig>";

            StreamWriter file = new StreamWriter(configFile);
            file.WriteLine(content);
            file.Flush();
            file.Close();
        }
    }
}
