/*
 * Collects company, contractor, contact-person, employee and operator records from SQL Server
 * databases and writes them out as XML, and separately tests a connection and reports the result
 * in a small file. A DbConfig describes one database. ReadRegistry or a getDatabaseConfig overload
 * builds the settings for the configuration database. ReadConfigDatabase turns those into a
 * dictionary of active company databases. GetAllData hands that dictionary to GetXMLData, which
 * runs ReadDatabaseData once per database and GetOperators once on the configuration database,
 * then serializes the resulting ImportData. ConnectionString and ErrorMessage live on the instance
 * and are read later by the connection test.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace telviRio
{
    /// <summary>
    /// Connection settings for one database. Authorization holds "NT=1" for Windows authentication,
    /// and getConnectionString treats any other value as a SQL login using Login and Password.
    /// Nazwa carries the company-database name that FillProfileRecord uses as the profile title.
    /// </summary>
    class DbConfig
    {
        public string DatabaseName;
        public string ServerName;
        public string Nazwa;
        public string Authorization;
        public string Login;
        public string Password;
        public string DatabasePath;
    }

    class CdnOptima
    {
        /// <summary>
        /// Raw registry value. Only ReadRegistry sets it, so it stays null on an instance that
        /// never read the registry. The connection test copies it into RawConfig.
        /// </summary>
        public string ConnectionString;
        /// <summary>
        /// Replaced with a new list on every GetXMLData call, so it holds only the profiles read
        /// during the latest call.
        /// </summary>
        public List<ProfileRecord> profilesDataList;
        /// <summary>
        /// Last connection error recorded by the connection test. Each test resets it to "" first, so
        /// it holds only the error of the latest test.
        /// </summary>
        private string ErrorMessage = "";
        /// <summary>
        /// Builds the configuration-database settings from the current user's registry. Without the
        /// key it returns a DbConfig whose ServerName is empty, which the connection test treats as
        /// "nothing to try".
        /// </summary>
        public DbConfig ReadRegistry()
        {
            Microsoft.Win32.RegistryKey objRegistryKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, "").OpenSubKey("Software\\CDN\\CDN Opt!ma\\CDN Opt!ma\\Login");

            var config = new DbConfig();
            if (objRegistryKey != null)
            {
                ConnectionString = objRegistryKey.GetValue("KonfigConnectStr").ToString();
                // Drops the first four characters and splits the rest on commas: piece 0 is the
                // database name and piece 1 the server. For example, a tail of "KNF,SRV01" gives
                // database "KNF" on server "SRV01". Fewer than two pieces throws
                // IndexOutOfRangeException.
                string[] tmpArray = ConnectionString.Substring(4).Split(',');

                config.DatabaseName = tmpArray[0];
                config.ServerName = tmpArray[1];
                // The registry value carries no login, so Windows authentication is assumed.
                config.Authorization = "NT=1";
            }
            else
            {
                // An empty ServerName is the marker TestConnectionStringAndWriteConfigFileInternal
                // checks to skip the connection attempt. DatabaseName is left null.
                config.ServerName = "";
                config.Authorization = "";
                config.Login = "";
                config.Password = "";
            }
            return config;
        }

        /// <summary>
        /// Lists the active company databases registered in the configuration database, keyed by
        /// name. Each entry inherits the caller's authorization and, for SQL logins, its
        /// credentials.
        /// </summary>
        public Dictionary<string, DbConfig> ReadConfigDatabase(DbConfig ConfigDatabase)
        {
            // Built from the caller's settings, which point at the configuration database holding
            // CDN.Bazy.
            SqlConnection Connection = new SqlConnection(getConnectionString(ConfigDatabase));
            
            Dictionary<string, DbConfig> optimaDatabaseDict = new Dictionary<string, DbConfig>();

            try
            {
                DataSet NewDS = new DataSet();
                // Only rows with Baz_Nieaktywna = 0 are read. Fill opens the closed connection for
                // the query and closes it again.
                SqlDataAdapter SQLAdapter = new SqlDataAdapter("SELECT * FROM CDN.Bazy WHERE Baz_Nieaktywna=0;", Connection);
                SQLAdapter.Fill(NewDS, "Collection");
                foreach (DataRow rec in NewDS.Tables["Collection"].Rows)
                {
                    // A database named exactly "Demo" is excluded; the comparison is
                    // case-sensitive.
                    if (rec["Baz_Nazwa"].ToString() != "Demo")
                    {

                        // Baz_Dostep has the same layout as the registry value: skip four
                        // characters, then the database name, a comma and the server name.
                        string[] tmpArray = rec["Baz_Dostep"].ToString().Substring(4).Split(',');
                        var optimaDatabase = new DbConfig();
                        optimaDatabase.DatabaseName = tmpArray[0];
                        optimaDatabase.ServerName = tmpArray[1];
                        optimaDatabase.Authorization = ConfigDatabase.Authorization;
                        
                        // Credentials are copied only for "NT=0". Windows-authenticated entries
                        // keep Login and Password null, which getConnectionString never reads when
                        // Authorization is "NT=1".
                        if (ConfigDatabase.Authorization == "NT=0")
                        {
                            optimaDatabase.Password = ConfigDatabase.Password;
                            optimaDatabase.Login = ConfigDatabase.Login;
                        }
                        optimaDatabase.Nazwa = rec["Baz_Nazwa"].ToString();
                        // Uses the indexer rather than Add, so a repeated Baz_Nazwa keeps the last
                        // row instead of throwing.
                        optimaDatabaseDict[rec["Baz_Nazwa"].ToString()] = optimaDatabase;
                    }
                }
            }
            catch (SqlException e)
            {
             
                // If CDN.Bazy cannot be queried, the configuration database itself becomes the
                // only entry, keyed and titled by its DatabaseName, so an export still reads one
                // database. Only SqlException is caught here; other errors, such as a short
                // Baz_Dostep, propagate to the caller.
                ConfigDatabase.Nazwa = ConfigDatabase.DatabaseName;
                optimaDatabaseDict[ConfigDatabase.DatabaseName] = ConfigDatabase;
                telviRio.integrator.IntegratorLogWriter.LogWrite("Nie udało się połączyć z bazą" + ConfigDatabase.DatabaseName + " Błąd:" + e.Message);
            }
            Connection.Close();
            
            return optimaDatabaseDict;
           
        }        

        /// <summary>
        /// Only the exact string "NT=1" selects integrated security; "NT=0", "" and null all
        /// produce the User Id/Password form. For example, server "SRV" and database "KNF" with
        /// "NT=1" give "Server=SRV; Integrated Security=True; Database=KNF".
        /// </summary>
        internal string getConnectionString(DbConfig config)
        {
            string s;
            if (config.Authorization == "NT=1")
                s = string.Format("Server={0}; Integrated Security=True; Database={1}", config.ServerName, config.DatabaseName);
            else
                s = string.Format("Server={0}; Database={1}; User Id={2}; Password={3}", config.ServerName, config.DatabaseName, config.Login, config.Password);
            return s;
        }

        /// <summary>
        /// Reads one company database into a ProfileRecord. First come the title and NIP, then
        /// contractors, contractor contact persons and employees, appended to PersonCompanyList in
        /// that order. Each Fill opens and closes Connection on its own. A row that throws while
        /// being mapped is logged with a dump and skipped, while a failing query throws to the
        /// caller.
        /// </summary>
        public ProfileRecord ReadDatabaseData(DbConfig dbConf, bool profileDataOnly = false)
        {
            SqlConnection Connection = new SqlConnection(getConnectionString(dbConf));
            
            ProfileRecord profileRecord = new ProfileRecord();
            // profileDataOnly is passed as fillOptimaId, so the externalId lookup runs only in
            // profile-only mode, which then returns right after it.
            profileRecord = FillProfileRecord(profileRecord, dbConf, Connection, profileDataOnly);

            if (profileDataOnly)
            {
                return profileRecord;
            }

            DataSet NewDS;

            SqlDataAdapter SQLAdapterKontrahent = new SqlDataAdapter("SELECT * FROM CDN.Kontrahenci", Connection);
            NewDS = new DataSet();
            SQLAdapterKontrahent.Fill(NewDS, "Collection");
            if (NewDS.Tables["Collection"] != null)
            {
                foreach (DataRow rec in NewDS.Tables["Collection"].Rows)
                {

                    try
                    {
                        // The contractor whose code is "!NIEOKREŚLONY!" is never exported.
                        if (rec["Knt_Kod"].ToString() != "!NIEOKREŚLONY!")
                        {
                            PersonCompanyRecord personCompanyRecord = new PersonCompanyRecord();
                            // ToString turns DBNull columns into empty strings, so missing values
                            // export as empty text rather than being omitted.
                            personCompanyRecord.ID_Knt_KntId = rec["Knt_KntId"].ToString();

                            // czyFirma and RodzajPodatnika are fixed by source table, not by data:
                            // "1" for every contractor, "2" for contact persons and employees.
                            personCompanyRecord.czyFirma = "1";
                            personCompanyRecord.RodzajPodatnika = "1";
                            personCompanyRecord.nazwaPelna = rec["Knt_Nazwa1"].ToString();
                            personCompanyRecord.KodKraju = rec["Knt_KrajISO"].ToString();
                            personCompanyRecord.Wojewodztwo = rec["Knt_Wojewodztwo"].ToString();
                            personCompanyRecord.Powiat = rec["Knt_Powiat"].ToString();
                            personCompanyRecord.Gmina = rec["Knt_Gmina"].ToString();
                            personCompanyRecord.Ulica = rec["Knt_Ulica"].ToString();
                            personCompanyRecord.NrDomu = rec["Knt_NrDomu"].ToString();
                            personCompanyRecord.NrLokalu = rec["Knt_NrLokalu"].ToString();
                            personCompanyRecord.KodPocztowy = rec["Knt_KodPocztowy"].ToString();
                            personCompanyRecord.Poczta = rec["Knt_Poczta"].ToString();
                            personCompanyRecord.DodatkoweInfo = rec["Knt_Adres2"].ToString();
                            personCompanyRecord.Rachunek = rec["Knt_RachunekNr"].ToString();
                            personCompanyRecord.IBAN = rec["Knt_IBAN"].ToString();
                            personCompanyRecord.NIP = rec["Knt_Nip"].ToString();
                            personCompanyRecord.REGON = rec["Knt_Regon"].ToString();
                            personCompanyRecord.PESEL = rec["Knt_Pesel"].ToString();

                            personCompanyRecord.Telefon = rec["Knt_Telefon1"].ToString();
                            if (personCompanyRecord.Telefon == "")
                                personCompanyRecord.Telefon = rec["Knt_Telefon2"].ToString();
                            personCompanyRecord.Faks = rec["Knt_Fax"].ToString();

                            personCompanyRecord.Mail = rec["Knt_Email"].ToString();
                            // The Knt_Os* columns fill the Zameldowanie fields, the same fields
                            // employees fill from PRE_MLD*.
                            personCompanyRecord.plec = rec["Knt_OsPlec"].ToString();
                            personCompanyRecord.nazwisko = rec["Knt_OsNazwisko"].ToString();
                            personCompanyRecord.krajZameldowanie = rec["Knt_OsKraj"].ToString();
                            personCompanyRecord.WojewodztwoZameldowanie = rec["Knt_OsWojewodztwo"].ToString();
                            personCompanyRecord.PowiatZameldowanie = rec["Knt_OsPowiat"].ToString();
                            personCompanyRecord.GminaZameldowanie = rec["Knt_OsGmina"].ToString();
                            personCompanyRecord.UlicaZameldowanie = rec["Knt_OsUlica"].ToString();
                            personCompanyRecord.NrDomuZameldowanie = rec["Knt_OsNrDomu"].ToString();
                            personCompanyRecord.NrLokaluZameldowanie = rec["Knt_OsNrLokalu"].ToString();
                            personCompanyRecord.MiejscowoscZameldowanie = rec["Knt_OsMiasto"].ToString();
                            personCompanyRecord.KodPocztowyZameldowanie = rec["Knt_OsKodPocztowy"].ToString();
                            personCompanyRecord.PocztaZameldowanie = rec["Knt_OsPoczta"].ToString();

                            profileRecord.PersonCompanyList.Add(personCompanyRecord);
                        }
                    }

                    catch (Exception ex)
                    {
                        // Failures inside ObjectDumper are swallowed so the original exception
                        // still gets logged, together with whatever the dumper wrote before
                        // failing.
                        System.IO.StringWriter dumperOutput = new System.IO.StringWriter();
                        try
                        {
                            ObjectDumper.Write(rec, 1, dumperOutput);
                        }
                        catch { }
                        // A missing column throws ArgumentException, which drops the whole row,
                        // not just that field.
                        Log.LogMsg("Błąd podczas parsowania zapytania SELECT * FROM CDN.Kontrahenci" + ex.TargetSite?.ToString() + " " + ex.Message + " " + ex.StackTrace);
                        Log.LogMsg("Error cause object: " + dumperOutput.ToString());
                    }
                }
            }

            // Contact persons become separate records appended after all contractors.
            SqlDataAdapter SQLAdapterKnOsoby = new SqlDataAdapter("SELECT * FROM CDN.KntOsoby", Connection);
            NewDS = new DataSet();
            SQLAdapterKnOsoby.Fill(NewDS, "Collection");
            if (NewDS.Tables["Collection"] != null)
            {
                foreach (DataRow rec in NewDS.Tables["Collection"].Rows)
                {
                    try
                    {

                        PersonCompanyRecord personCompanyRecord = new PersonCompanyRecord();

                        // Contact-person rows are typed "2", like employees, and carry only
                        // ID_KnO_KnOId as their identifier.
                        personCompanyRecord.czyFirma = "2";
                        personCompanyRecord.RodzajPodatnika = "2";
                        personCompanyRecord.ID_KnO_KnOId = rec["KnO_KnOId"].ToString();
                        personCompanyRecord.plec = rec["KnO_Plec"].ToString();
                        personCompanyRecord.nazwisko = rec["KnO_Nazwisko"].ToString();
                        personCompanyRecord.Kraj = rec["KnO_Kraj"].ToString();
                        personCompanyRecord.Wojewodztwo = rec["KnO_Wojewodztwo"].ToString();
                        personCompanyRecord.Powiat = rec["KnO_Powiat"].ToString();
                        personCompanyRecord.Gmina = rec["KnO_Gmina"].ToString();
                        personCompanyRecord.Ulica = rec["KnO_Ulica"].ToString();
                        personCompanyRecord.NrDomu = rec["KnO_NrDomu"].ToString();
                        personCompanyRecord.NrLokalu = rec["KnO_NrLokalu"].ToString();
                        personCompanyRecord.Miejscowosc = rec["KnO_Miasto"].ToString();
                        personCompanyRecord.KodPocztowy = rec["KnO_KodPocztowy"].ToString();
                        personCompanyRecord.Poczta = rec["KnO_Poczta"].ToString();
                        personCompanyRecord.Telefon = rec["KnO_Telefon"].ToString();
                        personCompanyRecord.TelefonGSM = rec["KnO_GSM"].ToString();
                        personCompanyRecord.Mail = rec["KnO_Email"].ToString();

                        profileRecord.PersonCompanyList.Add(personCompanyRecord);
                    }

                    catch (Exception ex)
                    {
                        System.IO.StringWriter dumperOutput = new System.IO.StringWriter();
                        try
                        {
                            ObjectDumper.Write(rec, 1, dumperOutput);
                        }
                        catch { }
                        Log.LogMsg(ex.TargetSite?.ToString() + " " + ex.Message + " " + ex.StackTrace);
                        Log.LogMsg("Error cause object: " + dumperOutput.ToString());
                    }
                }
            }

            // Employees are read from CDN.PracEtaty, one record per row of that table.
            SqlDataAdapter SQLAdapterPracEtaty = new SqlDataAdapter("SELECT * FROM CDN.PracEtaty", Connection);
            NewDS = new DataSet();
            SQLAdapterPracEtaty.Fill(NewDS, "Collection");
            if (NewDS.Tables["Collection"] != null)
            {
                foreach (DataRow rec in NewDS.Tables["Collection"].Rows)
                {
                    try
                    {

                        PersonCompanyRecord personCompanyRecord = new PersonCompanyRecord();
                        personCompanyRecord.czyFirma = "2";
                        personCompanyRecord.RodzajPodatnika = "2";
                        // Employee rows fill three address groups: the Zameldowanie fields from
                        // PRE_MLD*, the plain address fields from PRE_ZAM*, and the Kor fields
                        // from PRE_KOR*.
                        personCompanyRecord.ID_PRE_PreId = rec["PRE_PreId"].ToString();
                        personCompanyRecord.plec = rec["PRE_Plec"].ToString();
                        personCompanyRecord.nazwisko = rec["PRE_Nazwisko"].ToString();
                        personCompanyRecord.pierwszeImie = rec["PRE_Imie1"].ToString();
                        personCompanyRecord.drugieImie = rec["PRE_Imie2"].ToString();
                        personCompanyRecord.PESEL = rec["PRE_Pesel"].ToString();
                        personCompanyRecord.NIP = rec["PRE_NipE"].ToString();
                        personCompanyRecord.Rachunek = rec["PRE_RachunekNr"].ToString();
                        personCompanyRecord.IBAN = rec["PRE_IBAN"].ToString();

                        personCompanyRecord.nazwiskoRodowe = rec["PRE_NazwRodowe"].ToString();
                        personCompanyRecord.imieOjca = rec["PRE_ImieOjca"].ToString();
                        personCompanyRecord.imieMatki = rec["PRE_ImieMatki"].ToString();
                        personCompanyRecord.nazwiskoRodoweMatki = rec["PRE_NazwRodoweM"].ToString();

                        try
                        {
                            // A DBNull birth date fails this cast. The inner catch leaves
                            // dataUrodzenia unset but keeps the rest of the row.
                            DateTime date = (DateTime)rec["PRE_DataUr"];
                            // Milliseconds since 1970-01-01 00:00 with no time-zone adjustment.
                            // For example, 1970-01-02 gives "86400000"; earlier dates come out
                            // negative.
                            personCompanyRecord.dataUrodzenia = date.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds.ToString();
                        }
                        catch
                        {

                        }
                        personCompanyRecord.miejsceUrodzenia = rec["PRE_MiejsceUr"].ToString();
                        personCompanyRecord.obywatelstwo = rec["PRE_Obywatelstwo"].ToString();

                        personCompanyRecord.krajZameldowanie = rec["PRE_MLDKraj"].ToString();
                        personCompanyRecord.WojewodztwoZameldowanie = rec["PRE_MLDWojewodztwo"].ToString();
                        personCompanyRecord.PowiatZameldowanie = rec["PRE_MLDPowiat"].ToString();
                        personCompanyRecord.GminaZameldowanie = rec["PRE_MLDGmina"].ToString();
                        personCompanyRecord.UlicaZameldowanie = rec["PRE_MLDUlica"].ToString();
                        personCompanyRecord.NrDomuZameldowanie = rec["PRE_MLDNrDomu"].ToString();
                        personCompanyRecord.NrLokaluZameldowanie = rec["PRE_MLDNrLokalu"].ToString();
                        personCompanyRecord.MiejscowoscZameldowanie = rec["PRE_MLDMiasto"].ToString();
                        personCompanyRecord.KodPocztowyZameldowanie = rec["PRE_MLDKodPocztowy"].ToString();
                        personCompanyRecord.PocztaZameldowanie = rec["PRE_MLDPoczta"].ToString();

                        personCompanyRecord.Kraj = rec["PRE_ZAMKraj"].ToString();
                        personCompanyRecord.Wojewodztwo = rec["PRE_ZAMWojewodztwo"].ToString();
                        personCompanyRecord.Powiat = rec["PRE_ZAMPowiat"].ToString();
                        personCompanyRecord.Gmina = rec["PRE_ZAMGmina"].ToString();
                        personCompanyRecord.Ulica = rec["PRE_ZAMUlica"].ToString();
                        personCompanyRecord.NrDomu = rec["PRE_ZAMNrDomu"].ToString();
                        personCompanyRecord.NrLokalu = rec["PRE_ZAMNrLokalu"].ToString();
                        personCompanyRecord.Miejscowosc = rec["PRE_ZAMMiasto"].ToString();
                        personCompanyRecord.KodPocztowy = rec["PRE_ZAMKodPocztowy"].ToString();
                        personCompanyRecord.Poczta = rec["PRE_ZAMPoczta"].ToString();

                        personCompanyRecord.KrajKor = rec["PRE_KORKraj"].ToString();
                        personCompanyRecord.WojewodztwoKor = rec["PRE_KORWojewodztwo"].ToString();
                        personCompanyRecord.PowiatKor = rec["PRE_KORPowiat"].ToString();
                        personCompanyRecord.GminaKor = rec["PRE_KORGmina"].ToString();
                        personCompanyRecord.UlicaKor = rec["PRE_KORUlica"].ToString();
                        personCompanyRecord.NrDomuKor = rec["PRE_KORNrDomu"].ToString();
                        personCompanyRecord.NrLokaluKor = rec["PRE_KORNrLokalu"].ToString();
                        personCompanyRecord.MiejscowoscKor = rec["PRE_KORMiasto"].ToString();
                        personCompanyRecord.KodPocztowyKor = rec["PRE_KORKodPocztowy"].ToString();
                        personCompanyRecord.PocztaKor = rec["PRE_KORPoczta"].ToString();



                        profileRecord.PersonCompanyList.Add(personCompanyRecord);
                    }

                    catch (Exception ex)
                    {
                        System.IO.StringWriter dumperOutput = new System.IO.StringWriter();
                        try
                        {
                            // Employee rows are dumped to depth 5, contractor and contact rows to
                            // depth 1.
                            ObjectDumper.Write(rec, 5, dumperOutput);
                        }
                        catch { }
                        Log.LogMsg(ex.TargetSite?.ToString() + " " + ex.Message + " " + ex.StackTrace);
                        Log.LogMsg("Error cause object: " + dumperOutput.ToString());
                    }
                }
            }

            Connection.Close();
            return profileRecord;
        }

        /// <summary>
        /// Reads operator accounts from CDN.Operatorzy. Any error is logged and ends the read,
        /// returning the records collected so far, possibly none.
        /// </summary>
        private List<OperatorRecord> GetOperators(DbConfig configDatabase)
        {
            SqlConnection Connection = new SqlConnection(getConnectionString(configDatabase));
            List<OperatorRecord> operatorRecordList = new List<OperatorRecord>();
            try
            {

                SqlDataAdapter SQLAdapter = new SqlDataAdapter("SELECT * FROM CDN.Operatorzy", Connection);
                DataSet NewDS = new DataSet();
                SQLAdapter.Fill(NewDS, "Collection");
                foreach (DataRow rec in NewDS.Tables["Collection"].Rows)
                {
                    var operatorRecord = new OperatorRecord();
                    operatorRecord.optima_Ope_OpeID = rec["Ope_OpeID"].ToString();
                    // Ope_Kod and Ope_Nazwisko are assigned as raw column objects, not strings,
                    // unlike the ID.
                    operatorRecord.title = rec["Ope_Kod"];
                    operatorRecord.surname = rec["Ope_Nazwisko"];
                    operatorRecordList.Add(operatorRecord);
                }
            }
            catch (Exception e)
            {
                telviRio.integrator.IntegratorLogWriter.LogWrite("Błąd podczas odczytu listy operatorów Optima: " + e.Message);
            }
            Connection.Close();
            return operatorRecordList;
        }

        /// <summary>
        /// Reads every database in the dictionary, then the operators from ConfigDatabase. A
        /// database that throws is logged by name and left out, so the result can hold fewer
        /// profiles than entries, or none.
        /// </summary>
        public ImportData GetXMLData(Dictionary<string, DbConfig> optimaDatabaseDict, DbConfig ConfigDatabase, bool profileDataOnly = false)
        {
            profilesDataList = new List<ProfileRecord>();
            foreach (KeyValuePair<string, DbConfig> optimaDbRecord in optimaDatabaseDict)
            {
                try
                {
                    // Each database gets its own connection. Query failures and a missing
                    // externalId row both end up in this catch.
                    var record = ReadDatabaseData(optimaDbRecord.Value, profileDataOnly);
                    profilesDataList.Add(record);
                }
                catch (Exception e)
                {
                    telviRio.integrator.IntegratorLogWriter.LogWrite("Błąd połączenia do bazy Optima " + optimaDbRecord.Value.DatabaseName + ":" + e.Message);
                }
            }

            // Operators are read once per export from the configuration database, not per company
            // database.
            var operatorList = GetOperators(ConfigDatabase);
            // UnattachedPersonCompanyRecords is not set here and stays null.
            return new ImportData
            {
                Profiles = profilesDataList,
                Operators = operatorList
            };
        }

        /// <summary>
        /// Always runs the full read (profileDataOnly false) and overwrites filePath with the
        /// serialized ImportData. Errors from reading, serializing or writing the file propagate to
        /// the caller.
        /// </summary>
        public void GetAllData(string filePath, Dictionary<string, DbConfig> optimaDatabaseDict, DbConfig ConfigDatabase)
        {
            var wholeDataToExport = GetXMLData(optimaDatabaseDict, ConfigDatabase);

            // Serializing into memory first means the file is opened only after the whole document
            // is built, so a serialization error leaves an existing file untouched.
            var writer = new StringWriter(new System.Text.StringBuilder());
            var serializer = new XmlSerializer(wholeDataToExport.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

            //Serializacja
            serializer.Serialize(writer, wholeDataToExport, ns);

            //Zapis do pliku
            // The StringWriter makes the serializer declare UTF-16, so the file is written in
            // UTF-16 too; any existing file is replaced and WriteLine adds a trailing line break.
            var streamWriter = new StreamWriter(filePath, false, System.Text.Encoding.Unicode);
            streamWriter.WriteLine(writer.ToString());
            streamWriter.Flush();
            streamWriter.Close();
        }

        /// <summary>
        /// Sets profile.title from dbConf.Nazwa and profile.NIP from the CDN.Firma row with
        /// Fir_Numer 1101. When fillOptimaId is true, it also sets externalId from the
        /// configuration database's Bazy table.
        /// </summary>
        public ProfileRecord FillProfileRecord(ProfileRecord profile, DbConfig dbConf, SqlConnection conn, bool fillOptimaId = false)
        {
            profile.title = dbConf.Nazwa;

            DataSet NewDS;

            SqlDataAdapter SQLAdapterNipOptima = new SqlDataAdapter("SELECT Fir_Wartosc as NIP " +
                                                            "FROM CDN.Firma " +
                                                            "WHERE Fir_Numer = 1101", conn);
            NewDS = new DataSet();
            SQLAdapterNipOptima.Fill(NewDS, "Collection");
            if (NewDS.Tables["Collection"] != null)
            {
                try
                {
                    // An empty result throws at Rows[0] and the exception is swallowed, leaving
                    // NIP unset.
                    DataRow rec = NewDS.Tables["Collection"].Rows[0];
                    profile.NIP = rec["NIP"].ToString();
                }
                catch (Exception)
                { }
            }

            if(fillOptimaId)
            {
                // The three-part name reaches the configuration database through this
                // company-database connection. The lookup therefore depends on both databases
                // being on the same server and readable with the same login.
                SqlDataAdapter SQLAdapterOptimaBaseID = new SqlDataAdapter("SELECT Baz_BazID as optimaID FROM CDN_KNF_Konfiguracja.CDN.Bazy " +
                    "WHERE Baz_Nazwa = @title OR Baz_NIP = @nip", conn);
                // A null title or NIP is sent as "". A row matching either the name or the NIP
                // qualifies, and with several matches the first row returned wins.
                SQLAdapterOptimaBaseID.SelectCommand.Parameters.AddWithValue("@title", profile.title ?? "");
                SQLAdapterOptimaBaseID.SelectCommand.Parameters.AddWithValue("@nip", profile.NIP ?? "");
                
                NewDS = new DataSet();
                SQLAdapterOptimaBaseID.Fill(NewDS, "Collection");
                if (NewDS.Tables["Collection"] != null)
                {
                    // No matching row throws here. That propagates out of ReadDatabaseData, and
                    // GetXMLData logs it as a failure for this database.
                    DataRow rec = NewDS.Tables["Collection"].Rows[0];
                    profile.externalId = rec["optimaID"].ToString();
                }
            }

            return profile;
        }

        /// <summary>
        /// Settings for Windows authentication. Only an empty database name is replaced by the
        /// default "CDN_KNF_Konfiguracja"; a null one is kept.
        /// </summary>
        public DbConfig getDatabaseConfig(string serverName, string databaseName)
        {
            var config = new DbConfig();

            if (databaseName == "")
            {
                //deafult database name
                databaseName = "CDN_KNF_Konfiguracja";
            }
            config.DatabaseName = databaseName;

            config.ServerName = serverName;
            config.Authorization = "NT=1";

            return config;
        }

        public DbConfig getDatabaseConfig(string serverName, string databaseName, string Login, string Pass)
        {
            var config = new DbConfig();

            if (databaseName == "")
            {
                //deafult database name
                databaseName = "CDN_KNF_Konfiguracja";
            }
            config.DatabaseName = databaseName;

            config.ServerName = serverName;
            config.Login = Login;
            config.Password = Pass;
            // An empty login selects Windows authentication. Any other value, including null,
            // selects a SQL login with the given password.
            config.Authorization = Login == "" ? "NT=1" : "NT=0";

            return config;
        }

        /// <summary>
        /// The dictionary key is databaseName as passed, so an empty name gives key "" while the
        /// entry's DatabaseName holds "CDN_KNF_Konfiguracja".
        /// </summary>
        public Dictionary<string, DbConfig> getSimpleDataDict(string serverName, string databaseName)
        {
            Dictionary<string, DbConfig> dict = new Dictionary<string, DbConfig>();
            var config = getDatabaseConfig(serverName, databaseName);
            dict[databaseName] = config;
            return dict;
        }

        public Dictionary<string, DbConfig> getSimpleDataDict(string serverName, string databaseName, string login, string password)
        {
            Dictionary<string, DbConfig> dict = new Dictionary<string, DbConfig>();
            var config = getDatabaseConfig(serverName, databaseName, login, password);
            dict[databaseName] = config;
            return dict;
        }

        /// <summary>
        /// Tests the database described by the registry. This is the only path that sets
        /// ConnectionString, which is reported as RawConfig.
        /// </summary>
        public void TestConnectionStringAndWriteConfigFile(string filePath)
        {
            var ConfigDatabase = ReadRegistry();

            TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
        }

        public void TestConnectionStringAndWriteConfigFile(string filePath, string serverName, string databaseName)
        {
            var ConfigDatabase = getDatabaseConfig(serverName, databaseName);

            TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
        }

        public void TestConnectionStringAndWriteConfigFile(string filePath, string serverName, string databaseName, string login,
            string password)
        {
            var ConfigDatabase = getDatabaseConfig(serverName, databaseName, login, password);

            TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
        }

        /// <summary>
        /// Replaces filePath with a small XML text reporting whether a connection opened, the
        /// settings used, and any recorded error.
        /// </summary>
        private void TestConnectionStringAndWriteConfigFileInternal(string filePath, DbConfig ConfigDatabase)
        {
            if (File.Exists(filePath))
            {
                // Deleting first means a failure while writing leaves no file rather than an old
                // result.
                File.Delete(filePath);
            }

            var isInstalled = false;
            ErrorMessage = "";

            
            // An empty ServerName, as ReadRegistry returns without a registry key, skips the
            // attempt and reports IsInstalled as False.
            if (ConfigDatabase.ServerName != "")
            {
                try
                {
                    // Appends a 3-second connection timeout so an unreachable server fails quickly
                    // instead of waiting for the default timeout.
                    SqlConnection Connection = new SqlConnection(getConnectionString(ConfigDatabase) + "; Connection Timeout=3;");
                    Connection.Open();
                    Connection.Close();
                    isInstalled = true;
                }
                catch (Exception e)
                {
                    isInstalled = false;
                    ErrorMessage = e.Message;
                }
            }

            var streamContent = "";
            try
            {
                streamContent = "<OptimaConnectionString>\n";
                streamContent = streamContent + "\t<IsInstalled>" + isInstalled.ToString() + "</IsInstalled>\n";
                streamContent = streamContent + "\t<ServerName>" + System.Security.SecurityElement.Escape(ConfigDatabase.ServerName) + "</ServerName>\n";
                streamContent = streamContent + "\t<DatabaseName>" + System.Security.SecurityElement.Escape(ConfigDatabase.DatabaseName) + "</DatabaseName>\n";
                streamContent = streamContent + "\t<Authorization>" + ConfigDatabase.Authorization + "</Authorization>\n";
                // For the overloads that take a server name, this holds whatever an earlier
                // ReadRegistry call on this instance stored, or nothing.
                streamContent = streamContent + "\t<RawConfig>" + System.Security.SecurityElement.Escape(ConnectionString) + "</RawConfig>\n";
                if (ErrorMessage != "")
                {
                    streamContent = streamContent + "\t<ErrorMessage>" + System.Security.SecurityElement.Escape(ErrorMessage) + "</ErrorMessage>\n";
                }
                streamContent += "</OptimaConnectionString>";
            }
            catch (Exception e)
            {
                // Fallback content that reports only IsInstalled False and the exception message.
                streamContent = "<OptimaConnectionString>\n";
                streamContent = streamContent + "\t<IsInstalled>" + false.ToString() + "</IsInstalled>\n";
                streamContent = streamContent + "\t<ErrorMessage>" + e.Message + "</ErrorMessage>\n";
                streamContent += "</OptimaConnectionString>";
            }
            StreamWriter streamWriter = new StreamWriter(filePath);
            streamWriter.WriteLine(streamContent);
            streamWriter.Flush();
            streamWriter.Close();
        }
    }

    /// <summary>
    /// Root object of the XML export. The type field is written as an attribute on the root element
    /// with a fixed value, and each list becomes a child element.
    /// </summary>
    public class ImportData
    {
        [System.Xml.Serialization.XmlAttribute()]
        public string type = "com.calvitro.importer.ImportData";
        public List<ProfileRecord> Profiles;
        public List<OperatorRecord> Operators;
        public List<PersonCompanyRecord> UnattachedPersonCompanyRecords;
    }

}
