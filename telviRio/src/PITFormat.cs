/*
 * Reads taxpayers from a Jet database named Dane.mdb through OLE DB, exports them as one profile
 * in the XML import file, and can write a config file saying whether the database opens.
 * GetDefaultConfig or getDatabaseConfig builds a DbConfig, and getConnectionString joins its
 * folder and file name. ReadDatabaseData then runs two queries on one connection. The first reads
 * taxpayers with their address, country code and tax office code; the second reads every return's
 * embedded XML and pulls children out of it as extra person records. GetAllData serializes the
 * result, while TestConnectionStringAndWriteConfigFile only probes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Text;
using System.IO;

using System.Data;
using System.Xml;               //potrzebne do stworzenia XMLa
using System.Xml.Schema;        //potrzebne do stworzenia  XML
using System.Xml.Serialization; //potrzebne dla SERIALIZACJI


namespace telviRio
{
    class PITFormat
    {
        public Dictionary<String, DbConfig> FormatDatabaseDict;
        /// <summary>
        /// Recreated on each GetAllData call, and it holds exactly one profile.
        /// </summary>
        public List<ProfileRecord> profilesDataList;

        /// <summary>
        /// Points at the previous year's folder: run during year N, it gives C:\PIT Format N-1 with
        /// the file \Dane.mdb.
        /// </summary>
        public DbConfig GetDefaultConfig()
        {
            DateTime now = DateTime.Now;
            DbConfig config = new DbConfig();
            config.ServerName = String.Format("C:\\PIT Format {0}", now.Year - 1);
            // DatabaseName starts with a backslash because getConnectionString appends it directly
            // to ServerName, so ServerName must not end with one.
            config.DatabaseName = "\\Dane.mdb";
            return config;
        }

        /// <summary>
        /// Uses the caller's folder with the same fixed file name that GetDefaultConfig uses.
        /// </summary>
        public DbConfig getDatabaseConfig(String serverName)
        {
            DbConfig databaseConfig = new DbConfig();
            databaseConfig.ServerName = serverName;
            databaseConfig.DatabaseName = "\\Dane.mdb";
            databaseConfig.Authorization = "NT=1";
            return databaseConfig;
        }

        private String getConnectionString(DbConfig config)
        {
            // Builds a Jet 4.0 OLE DB string whose data source is ServerName directly followed by
            // DatabaseName. For example, C:\PIT Format N-1 plus \Dane.mdb gives C:\PIT Format
            // N-1\Dane.mdb.
            return String.Format("Provider = Microsoft.JET.OLEDB.4.0; " + "data source = {0}{1}", config.ServerName, config.DatabaseName);
        }

        /// <summary>
        /// Returns one profile titled with DatabaseName. Only per-row errors are caught; connection
        /// and query failures propagate to the caller.
        /// </summary>
        public ProfileRecord ReadDatabaseData(DbConfig dbConf)
        {
            ProfileRecord profile = new ProfileRecord();
            OleDbConnection dbConnection = new OleDbConnection(getConnectionString(dbConf));
            profile.title = dbConf.DatabaseName;


            // Left-joins each taxpayer to its address through ID_ADRES, to the country table by
            // country name to get SKROT, and to the tax office table by office name to get
            // EDEKL_NUMER, so a taxpayer without a matching row still comes back.
            // P.ID is aliased as P_ID because A.* also brings in an ID column, and the record id
            // must be the taxpayer's.
            String query = "SELECT P.*, A.*, P.ID AS P_ID, SKROT, EDEKL_NUMER FROM ((PODATNIK P LEFT JOIN ADRES A ON A.ID = P.ID_ADRES) LEFT JOIN SLOW_KRAJE K ON K.NAZWA = A.KRAJ) LEFT JOIN SLOW_US U ON U.NAZWA = P.URZAD_SK;";

            OleDbCommand cmd = new OleDbCommand(query, dbConnection);

            dbConnection.Open();

            OleDbDataAdapter da = new OleDbDataAdapter(cmd);
            DataSet ds = new DataSet();

            // The whole result is loaded into the DataSet before any row is mapped.
            try { da.Fill(ds, "tabela"); }
            catch { dbConnection.Close(); throw; }
            foreach (DataRow row in ds.Tables["tabela"].Rows)
            {
                // Each row is mapped inside its own try, so a failing row is logged with a dump of
                // its values and skipped while the other rows continue.
                try
                {
                PersonCompanyRecord record = new PersonCompanyRecord();
                record.ID_Knt_KntId = row["P_ID"].ToString();
                record.pierwszeImie = row["IMIE1"].ToString();
                record.drugieImie = row["IMIE2"].ToString();
                record.NIP = row["NIP"].ToString();

                // PESEL_NIP can hold either identifier. An 11-character value is taken as the
                // PESEL further down; any other length fills NIP, but only when the NIP column is
                // empty.
                if (record.NIP == "" && row["PESEL_NIP"].ToString().Length != 11)
                    record.NIP = row["PESEL_NIP"].ToString();

                record.nazwa = row["NAZWA"].ToString();
                // nazwaPelna always repeats nazwa, because the source has a single name column.
                record.nazwaPelna = record.nazwa;
                
                // Records are classified by NIP. Without a NIP a record gets czyPESEL "2",
                // czyFirma "2" and RodzajPodatnika "1". With a NIP it gets czyPESEL "1", czyFirma
                // "1", and RodzajPodatnika "2" only when NAZWA is non-empty. Example: a NIP
                // present with an empty NAZWA gives "1", "1", "1".
                if (record.NIP == "")
                {
                    record.czyPESEL      = "2";
                    record.czyFirma      = "2";
                    record.RodzajPodatnika = "1";
                }
                else
                {
                    record.czyPESEL = "1";
                    record.czyFirma = "1";

                    if (record.nazwa == "")
                        record.RodzajPodatnika      = "1";
                    else
                        record.RodzajPodatnika      = "2";
                }

                
                record.PESEL   = row["PESEL"].ToString();
                if (record.PESEL == "" && row["PESEL_NIP"].ToString().Length == 11)
                    record.PESEL = row["PESEL_NIP"].ToString();

                record.Telefon      = row["TELEFON"].ToString();
                record.Mail         = row["EMAIL"].ToString();
                record.REGON        = row["REGON"].ToString();

                record.nazwisko     = row["NAZWISKO"].ToString();
                // Takes at most the first ten characters of DATA_UR's text form, so an empty
                // column gives an empty birth date.
                record.dataUrodzenia    = row["DATA_UR"].ToString().Substring(0, Math.Min(10, row["DATA_UR"].ToString().Length));
                record.KodUrzedu = row["EDEKL_NUMER"].ToString();
                record.Ulica        = row["ULICA"].ToString();
                record.NrDomu       = row["NRDOMU"].ToString();
                record.NrLokalu     = row["NRLOKALU"].ToString();
                record.KodPocztowy  = row["KODPOCZTOWY"].ToString();
                record.Miejscowosc  = row["MIEJSCOWOSC"].ToString();
                record.Wojewodztwo  = row["WOJEWODZTWO"].ToString();
                record.KodKraju     = row["SKROT"].ToString();
                record.Poczta       = row["POCZTA"].ToString();
                record.Gmina        = row["GMINA"].ToString();
                record.Powiat       = row["POWIAT"].ToString();



                // The shared address is copied into the Zameldowanie fields for records without a
                // NIP and into the Dzial fields for records with one; the other set stays empty.
                if (record.czyFirma == "2")
                {
                    record.UlicaZameldowanie        = record.Ulica;
                    record.NrDomuZameldowanie       = record.NrDomu;
                    record.NrLokaluZameldowanie     = record.NrLokalu;
                    record.KodPocztowyZameldowanie  = record.KodPocztowy;
                    record.MiejscowoscZameldowanie  = record.Miejscowosc;
                    record.WojewodztwoZameldowanie  = record.Wojewodztwo;
                    // The Zameldowanie country takes the short country code SKROT, not a country
                    // name.
                    record.krajZameldowanie         = record.KodKraju;
                    record.PocztaZameldowanie       = record.Poczta;
                    record.GminaZameldowanie        = record.Gmina;
                    record.PowiatZameldowanie       = record.Powiat;
                }
                else
                {
                    record.UlicaDzial = record.Ulica;
                    record.NrDomuDzial = record.NrDomu;
                    record.NrLokaluDzial = record.NrLokalu;
                    record.KodPocztowyDzial = record.KodPocztowy;
                    record.PocztaDzial = record.Poczta;
                    record.MiejscowoscDzial = record.Miejscowosc;
                    record.GminaDzial = record.Gmina;
                    record.PowiatDzial = record.Powiat;
                    record.WojewodztwoDzial = record.Wojewodztwo;
                    record.KodKrajuDzial = record.KodKraju;
                }

                record.Rachunek     = row["RACHUNEK"].ToString();

                profile.PersonCompanyList.Add(record);
                }
                catch(Exception ex)
                        {
                            System.IO.StringWriter stringWriter = new System.IO.StringWriter();
                            try
                            {            
                                ObjectDumper.Write(row, 1, stringWriter);
                            }
                            catch
                            {}
                            Log.LogMsg(query + ex.TargetSite?.ToString() + " " + ex.Message + " " + ex.StackTrace);
                            Log.LogMsg("Error cause object: " + stringWriter.ToString()); 
                        }
            }

            // The same connection object is closed here and reopened for the second query.
            dbConnection.Close();


            // malzenek

            query = "SELECT D.DANE, A.*, SKROT, EDEKL_NUMER FROM (((PODATNIK P INNER JOIN DEKLARACJA D ON ((P.ID = D.ID_PODATNIK) OR (P.ID = D.ID_MALZONEK))) LEFT JOIN ADRES A ON A.ID = P.ID_ADRES) LEFT JOIN SLOW_KRAJE K ON K.NAZWA = A.KRAJ) LEFT JOIN SLOW_US U ON U.NAZWA = P.URZAD_SK;";

            // For every return whose taxpayer or spouse is a given person, fetches the return's
            // DANE XML together with that person's address, country code and office code. A joint
            // return is therefore read once for each spouse.
            OleDbCommand cmd2 = new OleDbCommand(query, dbConnection);
            dbConnection.Open();

            OleDbDataAdapter da2 = new OleDbDataAdapter(cmd2);
            DataSet ds2 = new DataSet();

            try { da2.Fill(ds2, "tabela"); }
            catch { dbConnection.Close(); throw; }
            foreach (DataRow row in ds2.Tables["tabela"].Rows)
            {
                // A failure while parsing one return's XML ends that row and is logged. Children
                // found before the error in that DANE stay added; later ones in it are not read.
                try
                {
                StringBuilder xml = new StringBuilder();

                // DANE holds the return as XML text, and it is read forward only with an
                // XmlReader.
                using (XmlReader reader = XmlReader.Create(new StringReader(row["DANE"].ToString())))
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;

                    using (XmlWriter writer = XmlWriter.Create(xml, settings))
                    {
                        while (reader.Read())
                        {
                            // A child starts at each imie_dziecko element whose first child is
                            // another element holding the name as text. Any other layout is passed
                            // over and the scan goes on.
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "kre_InfODzieciach_kom_pitO_imie_dziecko")
                            {
                                reader.Read();
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    reader.Read();
                                    if (reader.NodeType == XmlNodeType.Text)
                                    {
                                        PersonCompanyRecord childRecord = new PersonCompanyRecord();
                                        childRecord.pierwszeImie = reader.Value;
                                        reader.Read();

                                        // Children get the same codes as taxpayers without a NIP.
                                        childRecord.czyPESEL = "2";
                                        childRecord.czyFirma = "2";
                                        childRecord.RodzajPodatnika = "1";

                                        // The reads below expect the child's details as the
                                        // following sibling elements, in the fixed order surname,
                                        // PESEL, day, month, year, each one optional. End tags are
                                        // skipped between siblings, and nested elements are
                                        // skipped inside each one to reach its text. Whitespace
                                        // nodes are not skipped, so each field is matched only
                                        // when no whitespace separates it from the previous one.
                                        while (reader.NodeType == XmlNodeType.EndElement)
                                            reader.Read();


                                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "kre_InfODzieciach_kom_pitO_nazwisko_dziecko")
                                        {
                                            while (reader.NodeType == XmlNodeType.Element)
                                                reader.Read();

                                            if (reader.NodeType == XmlNodeType.Text)
                                            {
                                                childRecord.nazwisko = reader.Value;
                                                reader.Read();
                                            }
                                        }

                                        while (reader.NodeType == XmlNodeType.EndElement)
                                            reader.Read();

                                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "kre_InfODzieciach_kom_pitO_pesel_dziecko")
                                        {
                                            while (reader.NodeType == XmlNodeType.Element)
                                                reader.Read();

                                            if (reader.NodeType == XmlNodeType.Text)
                                            {
                                                childRecord.PESEL = reader.Value;
                                                reader.Read();
                                            }
                                        }

                                        while (reader.NodeType == XmlNodeType.EndElement)
                                            reader.Read();


                                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "kre_InfODzieciach_kom_pitO_data_ur_dziecko_d")
                                        {
                                            while (reader.NodeType == XmlNodeType.Element)
                                                reader.Read();

                                            if (reader.NodeType == XmlNodeType.Text)
                                            {
                                                // The birth date is built back to front: the day is
                                                // formatted with two digits, then the month is put
                                                // in front, then the year. Example: day 7, month 3,
                                                // year YYYY give 07, then 03-07, then YYYY-03-07. A
                                                // non-numeric day or month makes Int32.Parse throw.
                                                childRecord.dataUrodzenia = String.Format("{0:D2}", Int32.Parse(reader.Value)); 
                                                reader.Read();
                                            }
                                        }

                                        while (reader.NodeType == XmlNodeType.EndElement)
                                            reader.Read();

                                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "kre_InfODzieciach_kom_pitO_data_ur_dziecko_m")
                                        {
                                            while (reader.NodeType == XmlNodeType.Element)
                                                reader.Read();

                                            if (reader.NodeType == XmlNodeType.Text)
                                            {
                                                childRecord.dataUrodzenia = String.Format("{0:D2}-{1}", Int32.Parse(reader.Value), childRecord.dataUrodzenia);
                                                reader.Read();
                                            }
                                        }

                                        while (reader.NodeType == XmlNodeType.EndElement)
                                            reader.Read();

                                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "kre_InfODzieciach_kom_pitO_data_ur_dziecko_r")
                                        {
                                            while (reader.NodeType == XmlNodeType.Element)
                                                reader.Read();

                                            if (reader.NodeType == XmlNodeType.Text)
                                            {
                                                // A missing part is simply left out; for example,
                                                // with no month the result is YYYY-07.
                                                childRecord.dataUrodzenia = String.Format("{0}-{1}", reader.Value, childRecord.dataUrodzenia);
                                                reader.Read();
                                            }
                                        }
                                        // The child takes the address and office code of the
                                        // person on whose row the return was found.
                                        childRecord.KodUrzedu = row["EDEKL_NUMER"].ToString();
                                        childRecord.Ulica = row["ULICA"].ToString();
                                        childRecord.NrDomu = row["NRDOMU"].ToString();
                                        childRecord.NrLokalu = row["NRLOKALU"].ToString();
                                        childRecord.KodPocztowy = row["KODPOCZTOWY"].ToString();
                                        childRecord.Miejscowosc = row["MIEJSCOWOSC"].ToString();
                                        childRecord.Wojewodztwo = row["WOJEWODZTWO"].ToString();
                                        childRecord.KodKraju = row["SKROT"].ToString();
                                        childRecord.Poczta = row["POCZTA"].ToString();
                                        childRecord.Gmina = row["GMINA"].ToString();
                                        childRecord.Powiat = row["POWIAT"].ToString();

                                        // For children only the Zameldowanie set is filled, as for
                                        // taxpayers without a NIP.
                                        childRecord.UlicaZameldowanie = childRecord.Ulica;
                                        childRecord.NrDomuZameldowanie = childRecord.NrDomu;
                                        childRecord.NrLokaluZameldowanie = childRecord.NrLokalu;
                                        childRecord.KodPocztowyZameldowanie = childRecord.KodPocztowy;
                                        childRecord.MiejscowoscZameldowanie = childRecord.Miejscowosc;
                                        childRecord.WojewodztwoZameldowanie = childRecord.Wojewodztwo;
                                        childRecord.krajZameldowanie = childRecord.KodKraju;
                                        childRecord.PocztaZameldowanie = childRecord.Poczta;
                                        childRecord.GminaZameldowanie = childRecord.Gmina;
                                        childRecord.PowiatZameldowanie = childRecord.Powiat;


                                        // Skips a child whose first name and surname match any
                                        // record already in the list, taxpayers included. This
                                        // removes the copies created when a joint return is read
                                        // for both spouses. It also means two different people
                                        // with the same first name and surname are kept only once.
                                        if (!profile.PersonCompanyList.Exists(x => x.pierwszeImie == childRecord.pierwszeImie && x.nazwisko == childRecord.nazwisko))
                                            profile.PersonCompanyList.Add(childRecord);
                                    }

                                }
                            }
                        }
                    }
                }
                }
                catch(Exception ex)
                        {
                            System.IO.StringWriter stringWriter = new System.IO.StringWriter();
                            try
                            {            
                                ObjectDumper.Write(row, 1, stringWriter);
                            }
                            catch
                            {}
                            Log.LogMsg(query + ex.TargetSite?.ToString() + " " + ex.Message + " " + ex.StackTrace);
                            Log.LogMsg("Error cause object: " + stringWriter.ToString()); 
                        }               
            }

            dbConnection.Close();

            return profile;
        }
        
        /// <summary>
        /// Writes one profile read through databaseConfig as the XML import file at filePath,
        /// replacing any existing file. Errors from ReadDatabaseData reach the caller before the
        /// file is opened.
        /// </summary>
        public void GetAllData(String filePath, DbConfig databaseConfig)
        {
            profilesDataList = new List<ProfileRecord>();

            ProfileRecord profile = ReadDatabaseData(databaseConfig);
            profilesDataList.Add(profile);
         

            ImportData data = new ImportData
            {
                Profiles = profilesDataList,
                Operators = null
            };

            StringWriter xmlStringWriter = new StringWriter(new StringBuilder());
            XmlSerializer xmlSerializer = new XmlSerializer(data.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

            xmlSerializer.Serialize(xmlStringWriter, data, ns);

            StreamWriter file = new StreamWriter(filePath, false, Encoding.Unicode);
            file.WriteLine(xmlStringWriter.ToString());
            file.Flush();
            file.Close();
        }

        /// <summary>
        /// Probes the database by opening and closing a connection. On success the config records
        /// True with the folder and file name; on any exception it records False with the exception
        /// message. The old file is deleted first, so a successful write always reflects the latest
        /// probe.
        /// </summary>
        public void TestConnectionStringAndWriteConfigFile(String filePath, DbConfig databaseConfig)
        {
            if(File.Exists(filePath))
                File.Delete(filePath);

            String content = "";
            try
            {
                OleDbConnection dbConnection = new OleDbConnection(getConnectionString(databaseConfig));
                dbConnection.Open();
                dbConnection.Close();

                content = "<PITFormatConfig>\n";
                content += "\t<IsInstalled>" + true.ToString() + "</IsInstalled>\n";
                content += "\t<PitFormatInstallPath>" + System.Security.SecurityElement.Escape(databaseConfig.ServerName) +  "</PitFormatInstallPath>\n";
                content += "\t<DatabaseName>" + databaseConfig.DatabaseName +  "</DatabaseName>\n";
                content += "</PITFormatConfig>";
            }
            catch(Exception ex)
            {
                content = "<PITFormatConfig>\n";
                content += "\t<IsInstalled>" + false.ToString() + "</IsInstalled>\n";
                content += "\t<ErrorMessage>" + System.Security.SecurityElement.Escape(ex.Message) + "</ErrorMessage>\n";
                content += "</PITFormatConfig>";
            }

            StreamWriter file = new StreamWriter(filePath);
            file.WriteLine(content);
            file.Flush();
            file.Close();
        }
    }
}
