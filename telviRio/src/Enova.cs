/*
 * Reads employee and contractor records from SQL Server databases and writes them as one XML
 * import file, and separately writes a small XML status file saying whether a server can be
 * reached. Connection settings come from the registry (ReadRegistry), from explicit arguments
 * (createDatabaseConfig, getSimpleDataDict), or from listing the user databases on a server
 * (ReadConfigDatabase), and all end up as DbConfig objects that getConnectionString turns into
 * connection strings. GetAllData takes a dictionary of those configs, calls ReadDatabaseData once
 * per database and collects the ProfileRecord results in profilesDataList. It then adds the
 * operator list read from the config database and serializes everything as ImportData.
 * ReadDatabaseData needs the lookup files TytUbezp.dat and Woj.dat in the application base
 * directory, and copies them in from a relative resource path when they are missing.
 */
using System ;
using System.Collections.Generic ;
using System.IO ;

using System.Xml.Serialization ;

using System.Data ;

using Microsoft.Win32;

using System.Data.SqlClient ;

namespace telviRio
{
	/// <summary>
	/// Holds no connection between calls: each method opens its own SqlConnection from a DbConfig
	/// and closes it before returning.
	/// </summary>
	class Enova
	{
        /// <summary>
        /// Copied, XML-escaped, into the RawConfig element of the status file. No method in this
        /// class assigns it.
        /// </summary>
        public string ConnectionString;
        /// <summary>
        /// Replaced with a new list at the start of every GetAllData call, then filled with one
        /// ProfileRecord for each database that was read without an exception.
        /// </summary>
        public List<ProfileRecord> profilesDataList;



        /// <summary>
        /// Builds a DbConfig for the local ENOVA SQL Server instance when its setup key is present
        /// in the registry. Otherwise every field is empty, and
        /// TestConnectionStringAndWriteConfigFileInternal then skips the connection attempt because
        /// ServerName is empty.
        /// </summary>
        public DbConfig  ReadRegistry()
        {
            // Passing an empty machine name to OpenRemoteBaseKey opens HKEY_LOCAL_MACHINE on the
            // local computer.
            RegistryKey hostKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "");
            // OpenSubKey returns null when the key does not exist, which selects the empty-config
            // branch below.
            RegistryKey SQLpathKey = hostKey.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\ENOVA\\SETUP");
            // Closing the base key here is fine because the subkey handle stays valid on its own
            // and is closed separately after its value is read.
            hostKey.Close();
            DbConfig dbConf = new DbConfig();
            if (SQLpathKey != null)
            {
                // The server name is fixed to the named instance on the local machine. Only the
                // data directory is taken from the registry.
                dbConf.ServerName = @".\enova";
                // A missing SQLPath value would make GetValue return null and ToString throw. For
                // example, a SQLPath of C:\Sql gives C:\Sql\DATA.
                dbConf.DatabasePath = SQLpathKey.GetValue("SQLPath").ToString() + "\\DATA";
                SQLpathKey.Close();
                // NT=1 makes getConnectionString use Integrated Security, so the Login and
                // Password set below do not reach the connection string.
                dbConf.Authorization = "NT=1";
                dbConf.Login = "sa";
                dbConf.Password = "";
            }
            else
            {
                // ServerName left empty is the signal
                // TestConnectionStringAndWriteConfigFileInternal checks before it tries to
                // connect.
                dbConf.ServerName = "";
                dbConf.DatabasePath = "";
                dbConf.Authorization = "";
                dbConf.Login = "";
                dbConf.Password = "";
            }

            return dbConf;
        }
	
		/// <summary>
		/// Lists the user databases on the server described by ConfigDatabase and returns one
		/// DbConfig per database, keyed by database name. The result is in the shape GetAllData
		/// expects. Each entry inherits the server and authentication mode of ConfigDatabase.
		/// </summary>
		public Dictionary<string, DbConfig> ReadConfigDatabase(DbConfig ConfigDatabase)
		{
			SqlConnection  myConnection = new SqlConnection (getConnectionString(ConfigDatabase));    
			// The CASE excludes the four system databases outright and, for every other database,
			// keeps it only when is_distributor is 0.
			string sqlCommand = "SELECT name  FROM master.sys.databases  WHERE(CAST(case when name in ('master', 'model', 'msdb', 'tempdb') then 1 else is_distributor end AS bit) = 0)";
			
			SqlDataAdapter myCommand = new SqlDataAdapter (sqlCommand, myConnection);    
			DataSet myDS = new DataSet ();    
			myCommand.Fill (myDS , "Collection");    
			
			Dictionary<string, DbConfig> dict = new Dictionary<string, DbConfig>();
			
			foreach (DataRow dr in myDS.Tables ["Collection"].Rows)    
			{
                // A second name filter applied in code. Databases named here are skipped even if
                // the query returns them.
                if (dr["name"].ToString() != "Enova_Licence" && dr["name"].ToString() != "master" && dr["name"].ToString() != "model" && dr["name"].ToString() != "MSDBData" && dr["name"].ToString() != "tempdb")
                {
                    DbConfig dbConf = new DbConfig();
                    dbConf.DatabaseName  = dr["name"].ToString();
                    dbConf.ServerName = ConfigDatabase.ServerName;
                    dbConf.Authorization = ConfigDatabase.Authorization;
                    // Login and password are copied only for SQL authentication (NT=0). Under
                    // Integrated Security they stay unset because getConnectionString ignores
                    // them.
                    if (ConfigDatabase.Authorization == "NT=0")
                    {
                        dbConf.Password = ConfigDatabase.Password;
                        dbConf.Login = ConfigDatabase.Login;
                    }
                    // Nazwa carries the database name into ReadDatabaseData, which uses it as the
                    // profile title.
                    dbConf.Nazwa = dr["name"].ToString();
    				
                    // Indexer assignment: a repeated name overwrites the earlier entry instead of
                    // throwing.
                    dict[dr["name"].ToString()] = dbConf;
                }
			}
			
			myConnection.Close ();
			return dict;
		}
		
		/// <summary>
		/// Chooses between the two connection-string forms by Authorization alone. Exactly NT=1
		/// gives Integrated Security; any other value, including null or empty, gives the User
		/// Id/Password form.
		/// </summary>
		private string getConnectionString(DbConfig config)
		{
			string connectionString;
			// Example: server .\enova and database Firma with NT=1 give "Server=.\enova;
			// Integrated Security=True; Database=Firma".
			if (config.Authorization == "NT=1")
				connectionString = String.Format("Server={0}; Integrated Security=True; Database={1}", config.ServerName,  config.DatabaseName);
			else
				connectionString = String.Format("Server={0}; Database={1}; User Id={2}; Password={3}", config.ServerName,  config.DatabaseName , config.Login , config.Password);
			return connectionString;
		}
		
		/// <summary>
		/// Reads one database into a ProfileRecord in two passes, employees first and then
		/// contractors. Each person or contractor becomes a PersonCompanyRecord in
		/// PersonCompanyList. Row-level exceptions are logged and skipped, but a failure in one of
		/// the top-level queries or in copying the lookup files propagates to the caller;
		/// GetAllData catches it and skips the whole database.
		/// </summary>
		public ProfileRecord ReadDatabaseData(DbConfig dbConf)
		{
            ProfileRecord ProfilesData = new ProfileRecord();
            SqlConnection myConnection = new SqlConnection(getConnectionString(dbConf));
            
		    // Nazwa is set by ReadConfigDatabase. Configs built by createDatabaseConfig leave it
		    // unset, so the title then comes out unset too.
		    ProfilesData.title  = dbConf.Nazwa;			

            string[] tytUbezpLines, wojLines;
            // Both lookup files are read once per database and indexed by code minus one. Line n
            // of TytUbezp.dat is insurance code n, and line n of Woj.dat is region code n.
            string typUbezpFile = AppDomain.CurrentDomain.BaseDirectory + "TytUbezp.dat";
            string wojFile = AppDomain.CurrentDomain.BaseDirectory + "Woj.dat";
            // When a file is missing from the base directory it is copied from a path relative to
            // the current working directory. If that source is also missing, File.Copy throws and
            // the database is skipped.
            if (File.Exists(typUbezpFile))
                tytUbezpLines = File.ReadAllLines(typUbezpFile);
            else
            {
                File.Copy(@"..\..\signxml\signxml\Resources\TytUbezp.dat",typUbezpFile);
                tytUbezpLines = File.ReadAllLines(typUbezpFile);
            }
		    if (File.Exists(wojFile))
                wojLines = File.ReadAllLines(wojFile);
            else
            {
                File.Copy(@"..\..\signxml\signxml\Resources\Woj.dat",wojFile);
                wojLines = File.ReadAllLines(wojFile);
            }
						
			
            // Only the employee IDs are read here. Each ID gets its own detail query below, so an
            // error in one employee's data is logged without losing the others.
            string sqlCommand = "SELECT ID FROM Pracownicy ORDER BY ID";
            SqlDataAdapter myCommand = new SqlDataAdapter(sqlCommand, myConnection);
            DataSet myDS = new DataSet();
            myCommand.Fill(myDS, "Collection");
			
			// Fill always creates the named table, so this check only guards against an unexpected
			// DataSet state.
			if (myDS.Tables ["Collection"] != null)
                foreach (DataRow dr in myDS.Tables ["Collection"].Rows)
                {
                    try
                    {
                		PersonCompanyRecord pcRec = new PersonCompanyRecord();
                		// The ID is both the record key and the @id parameter of the detail query.
                		pcRec.ID_Knt_KntId = dr["ID"].ToString();
                		
                    	// czyFirma 2 marks an employee (a person). The contractor pass below uses
                    	// 1.
                    	pcRec.czyFirma = "2";
                    	pcRec.RodzajPodatnika = "1";
                    
                        // Takes the single most recent history row that took effect before today:
                        // t0.Pracownik is fixed by the WHERE, so the order falls to AktualnoscFrom
                        // descending, then bank account by Priorytet and ID. Address type 4 maps
                        // to zameld_, type 5 to zam_ and type 2 to kor_ columns. Dates come back
                        // as yyyy-mm-dd strings with zero padding: month 3 becomes '03'. A NULL
                        // date yields NULL, which ToString turns into an empty string.
                        sqlCommand = "SELECT top 1 IdentyfikatorPodatkowy, Imie, ImieDrugie, t0.NIP, PESEL, t4.KontaktTelefonKomorkowy, Plec, Nazwisko, ImieMatki, ImieOjca, NazwiskoRodoweMatki, NazwiskoRodowe, CONVERT(varCHAR(5),YEAR(UrodzonyData))+'-'+right('0'+CONVERT(varCHAR(3),month(UrodzonyData)),2)+'-'+right('0'+CONVERT(varCHAR(3),day(UrodzonyData)),2) AS data_urodzenia, UrodzonyMiejsce, ObywatelstwoNazwa, t4.KontaktEMAIL, t4.KontaktWWW, KasaChorychKod, EtatRodzajPracy, DokumentSeriaNumer, DokumentWydanyPrzez, CONVERT(varCHAR(5),YEAR(DokumentDataWydania))+'-'+right('0'+CONVERT(varCHAR(3),month(DokumentDataWydania)),2)+'-'+right('0'+CONVERT(varCHAR(3),day(DokumentDataWydania)),2) AS data_wydania, EtatUbezpieczeniaTyub4, PrawoEmRentKod, StopienNiepelnospKod, t7.Nazwa AS NazwaBanku, RachunekNumerKraj, RachunekNumerCS, RachunekNumerKierunek, RachunekNumerNumer, t1.AdresKodPocztowy AS zameld_KodPocztowy, t1.AdresPoczta AS zameld_Poczta, t1.AdresMiejscowosc AS zameld_Miejscowosc, t1.AdresGmina AS zameld_Gmina, t1.AdresPowiat AS zameld_Powiat, t1.AdresWojewodztwo AS zameld_Wojewodztwo, t1.AdresKodKraju AS zameld_Kraj, t1.AdresUlica AS zameld_Ulica, t1.AdresNrDomu AS zameld_NrDomu, t1.AdresNrLokalu AS zameld_NrLokalu, t1.AdresTelefon AS zameld_Telefon, t1.AdresFaks AS zameld_Faks, t2.AdresKodPocztowy AS zam_KodPocztowy, t2.AdresPoczta AS zam_Poczta, t2.AdresMiejscowosc AS zam_Miejscowosc, t2.AdresGmina AS zam_Gmina, t2.AdresPowiat AS zam_Powiat, t2.AdresWojewodztwo AS zam_Wojewodztwo, t2.AdresKodKraju AS zam_Kraj, t2.AdresUlica AS zam_Ulica, t2.AdresNrDomu AS zam_NrDomu, t2.AdresNrLokalu AS zam_NrLokalu, t2.AdresTelefon AS zam_Telefon, t2.AdresFaks AS zam_Faks, t3.AdresKodPocztowy AS kor_KodPocztowy, t3.AdresPoczta AS kor_Poczta, t3.AdresMiejscowosc AS kor_Miejscowosc, t3.AdresGmina AS kor_Gmina, t3.AdresPowiat AS kor_Powiat, t3.AdresWojewodztwo AS kor_Wojewodztwo, t3.AdresKodKraju AS kor_Kraj, t3.AdresUlica AS kor_Ulica, t3.AdresNrDomu AS kor_NrDomu, t3.AdresNrLokalu AS kor_NrLokalu, t3.AdresTelefon AS kor_Telefon, t3.AdresFaks AS kor_Faks, t6.KodUrzeduSkarbowego AS KodUrzedu FROM PracHistorie t0 LEFT JOIN Adresy t1 ON (t1.HostType = 'PracHistorie') and (t1.Host = t0.ID) and (t1.Typ = 4) LEFT JOIN Adresy t2 ON (t2.HostType = 'PracHistorie') and (t2.Host = t0.ID) and (t2.Typ = 5) LEFT JOIN Adresy t3 ON (t3.HostType = 'PracHistorie') and (t3.Host = t0.ID) and (t3.Typ = 2) LEFT JOIN PracHistorie2 t4 ON t4.Host = t0.Pracownik LEFT JOIN RachBankPodmiot t5 ON (t5.Podmiot = t0.Pracownik) and  (t5.PodmiotType = 'Pracownicy') LEFT JOIN UrzedySkarbowe t6 ON t6.ID = t0.Pracownik LEFT JOIN Banki t7 ON (t7.ID = t5.RachunekBank) WHERE t0.Pracownik = @id AND (t0.AktualnoscFrom<CONVERT(datetime,getdate(),101)) order by t0.Pracownik desc, t0.AktualnoscFrom desc, t5.Priorytet, t5.ID";
                        
                        SqlDataAdapter myCommandPer = new SqlDataAdapter(sqlCommand, myConnection);
                        // AddWithValue sends the ID as a string parameter, and SQL Server converts
                        // it for the comparison with Pracownik.
                        myCommandPer.SelectCommand.Parameters.AddWithValue("@id", pcRec.ID_Knt_KntId);
                        DataSet myDSPer = new DataSet();
                        myCommandPer.Fill(myDSPer, "Collection");
                        // Because of TOP 1 this loop runs at most once. An employee with no
                        // history row before today is never added to the list.
                        if (myDSPer.Tables["Collection"] != null)
                            foreach (DataRow perDr in myDSPer.Tables["Collection"].Rows)
                            {
                                try
                                {
                                    // IdentyfikatorPodatkowy 1 maps to czyPESEL 2, and every other
                                    // value, including NULL, maps to 1.
                                    pcRec.czyPESEL = (perDr["IdentyfikatorPodatkowy"].ToString() == "1" ? "2" : "1");
                                    pcRec.pierwszeImie = perDr["Imie"].ToString();
                                    pcRec.drugieImie = perDr["ImieDrugie"].ToString();
                                    pcRec.NIP = perDr["NIP"].ToString();
                                    pcRec.PESEL = perDr["PESEL"].ToString();
                                    // Phone falls back from the mobile contact to the registered,
                                    // then the residential, then the correspondence address phone,
                                    // stopping at the first non-empty value.
                                    pcRec.Telefon = perDr["KontaktTelefonKomorkowy"].ToString();
                                    if (pcRec.Telefon == "")
                                        pcRec.Telefon = perDr["zameld_Telefon"].ToString();
                                    if (pcRec.Telefon == "")
                                        pcRec.Telefon = perDr["zam_Telefon"].ToString();
                                    if (pcRec.Telefon == "")
                                        pcRec.Telefon = perDr["kor_Telefon"].ToString();
                                    // Fax uses the same fallback order as the phone, minus the
                                    // mobile contact.
                                    pcRec.Faks = perDr["zameld_Faks"].ToString();
                                    if (pcRec.Faks == "")
                                        pcRec.Faks = perDr["zam_Faks"].ToString();
                                    if (pcRec.Faks == "")
                                        pcRec.Faks = perDr["kor_Faks"].ToString();
                                    pcRec.Mail = perDr["KontaktEMAIL"].ToString();
                                    pcRec.plec = perDr["Plec"].ToString();
                                    pcRec.nazwisko = perDr["Nazwisko"].ToString();
                                    pcRec.imieMatki = perDr["ImieMatki"].ToString();
                                    pcRec.imieOjca = perDr["ImieOjca"].ToString();
                                    pcRec.nazwiskoRodoweMatki = perDr["NazwiskoRodoweMatki"].ToString();
                                    pcRec.nazwiskoRodowe = perDr["NazwiskoRodowe"].ToString();
                                    // Already formatted by the query, so no date parsing happens
                                    // here.
                                    pcRec.dataUrodzenia = perDr["data_urodzenia"].ToString();
                                    pcRec.miejsceUrodzenia = perDr["UrodzonyMiejsce"].ToString();
                                    pcRec.obywatelstwo = perDr["ObywatelstwoNazwa"].ToString();
                                    pcRec.WWW = perDr["KontaktWWW"].ToString();
                                    pcRec.KodNFZ = perDr["KasaChorychKod"].ToString();
                                    pcRec.zawod = perDr["EtatRodzajPracy"].ToString();
                                    pcRec.DONumer = perDr["DokumentSeriaNumer"].ToString();
                                    pcRec.DOWydanyPrzez = perDr["DokumentWydanyPrzez"].ToString();
                                    pcRec.DOData = perDr["data_wydania"].ToString();
                                    pcRec.KodZUS = perDr["EtatUbezpieczeniaTyub4"].ToString();
                                    // Codes 0 and empty are left as they are. Any other value is
                                    // replaced by a composed code.
                                    if (pcRec.KodZUS != "0" && pcRec.KodZUS != "")
                                    {
                                        int KodZUS_id = 0;
                                        int.TryParse(pcRec.KodZUS, out KodZUS_id);
                                        // A value that does not parse leaves KodZUS_id at 0, so
                                        // the index becomes -1 and throws. The same happens for a
                                        // code larger than the file's line count. The catch below
                                        // logs the row and this employee is not added.
                                        pcRec.KodZUS = tytUbezpLines[KodZUS_id - 1];
                                        pcRec.KodZUS = pcRec.KodZUS + perDr["PrawoEmRentKod"].ToString() + perDr["StopienNiepelnospKod"].ToString();
                                    }
                                    pcRec.KodUrzedu = perDr["KodUrzedu"].ToString();

                                    // The residential address (type 5, zam_ columns) fills the
                                    // main address fields.
                                    pcRec.Ulica = perDr["zam_Ulica"].ToString();
                                    pcRec.NrDomu = perDr["zam_NrDomu"].ToString();
                                    pcRec.NrLokalu = perDr["zam_NrLokalu"].ToString();
                                    pcRec.KodPocztowy = perDr["zam_KodPocztowy"].ToString();
                                    // A stored 0 means no postal code.
                                    if (pcRec.KodPocztowy == "0")
                                        pcRec.KodPocztowy = "";
                                    // Inserts a hyphen after the second character, so 00950
                                    // becomes 00-950. A one-character value makes Insert throw and
                                    // the record is dropped by the catch.
                                    if (pcRec.KodPocztowy != "")
                                        pcRec.KodPocztowy = pcRec.KodPocztowy.Insert(2, "-");
                                    pcRec.Miejscowosc = perDr["zam_Miejscowosc"].ToString();
                                    // Column lookups in a DataRow ignore case, so zam_wojewodztwo
                                    // finds the zam_Wojewodztwo alias.
                                    pcRec.Wojewodztwo = perDr["zam_wojewodztwo"].ToString();
                                    if (pcRec.Wojewodztwo == "0")
                                        pcRec.Wojewodztwo = "";
                                    // Region code n is replaced by line n of Woj.dat. As with the
                                    // insurance code, an unparseable or out-of-range value throws
                                    // and the record is logged and skipped.
                                    if (pcRec.Wojewodztwo != "")
                                    {
                                        int wojewodztwo_id = 0;
                                        int.TryParse(pcRec.Wojewodztwo, out wojewodztwo_id);
                                        pcRec.Wojewodztwo = wojLines[wojewodztwo_id - 1];
                                    }
                                    pcRec.KodKraju = perDr["zam_kraj"].ToString();
                                    // The country defaults to PL only when a town is present, so
                                    // an entirely empty address keeps an empty country.
                                    if (pcRec.KodKraju == "" && pcRec.Miejscowosc != "")
                                        pcRec.KodKraju = "PL";
                                    pcRec.Poczta = perDr["zam_Poczta"].ToString();
                                    pcRec.Gmina = perDr["zam_Gmina"].ToString();
                                    pcRec.Powiat = perDr["zam_Powiat"].ToString();

                                    // The registered address (type 4) goes through the same postal
                                    // code, region and country rules as the residential one.
                                    pcRec.UlicaZameldowanie = perDr["zameld_Ulica"].ToString();
                                    pcRec.NrDomuZameldowanie = perDr["zameld_NrDomu"].ToString();
                                    pcRec.NrLokaluZameldowanie = perDr["zameld_NrLokalu"].ToString();
                                    pcRec.KodPocztowyZameldowanie = perDr["zameld_KodPocztowy"].ToString();
                                    if (pcRec.KodPocztowyZameldowanie == "0")
                                        pcRec.KodPocztowyZameldowanie = "";
                                    if (pcRec.KodPocztowyZameldowanie != "")
                                        pcRec.KodPocztowyZameldowanie = pcRec.KodPocztowyZameldowanie.Insert(2, "-");
                                    pcRec.MiejscowoscZameldowanie = perDr["zameld_Miejscowosc"].ToString();
                                    pcRec.WojewodztwoZameldowanie = perDr["zameld_Wojewodztwo"].ToString();
                                    if (pcRec.WojewodztwoZameldowanie == "0")
                                        pcRec.WojewodztwoZameldowanie = "";
                                    if (pcRec.WojewodztwoZameldowanie != "")
                                    {
                                        int wojewodztwo_id = 0;
                                        int.TryParse(pcRec.WojewodztwoZameldowanie, out wojewodztwo_id);
                                        pcRec.WojewodztwoZameldowanie = wojLines[wojewodztwo_id - 1];
                                    }
                                    pcRec.krajZameldowanie = perDr["zameld_Kraj"].ToString();
                                    if (pcRec.krajZameldowanie == "" && pcRec.MiejscowoscZameldowanie != "")
                                        pcRec.krajZameldowanie = "PL";
                                    pcRec.PocztaZameldowanie = perDr["zameld_Poczta"].ToString();
                                    pcRec.GminaZameldowanie = perDr["zameld_Gmina"].ToString();
                                    pcRec.PowiatZameldowanie = perDr["zameld_Powiat"].ToString();

                                    // The correspondence address (type 2) follows the same rules
                                    // again.
                                    pcRec.UlicaKor = perDr["kor_Ulica"].ToString();
                                    pcRec.NrDomuKor = perDr["kor_NrDomu"].ToString();
                                    pcRec.NrLokaluKor = perDr["kor_NrLokalu"].ToString();
                                    pcRec.KodPocztowyKor = perDr["kor_KodPocztowy"].ToString();
                                    if (pcRec.KodPocztowyKor == "0")
                                        pcRec.KodPocztowyKor = "";
                                    if (pcRec.KodPocztowyKor != "")
                                        pcRec.KodPocztowyKor = pcRec.KodPocztowyKor.Insert(2, "-");
                                    pcRec.MiejscowoscKor = perDr["kor_Miejscowosc"].ToString();
                                    pcRec.WojewodztwoKor = perDr["kor_Wojewodztwo"].ToString();
                                    if (pcRec.WojewodztwoKor == "0")
                                        pcRec.WojewodztwoKor = "";
                                    if (pcRec.WojewodztwoKor != "")
                                    {
                                        int wojewodztwo_id = 0;
                                        int.TryParse(pcRec.WojewodztwoKor, out wojewodztwo_id);
                                        pcRec.WojewodztwoKor = wojLines[wojewodztwo_id - 1];
                                    }
                                    pcRec.KrajKor = perDr["kor_Kraj"].ToString();
                                    if (pcRec.KrajKor == "" && pcRec.MiejscowoscKor != "")
                                        pcRec.KrajKor = "PL";
                                    pcRec.PocztaKor = perDr["kor_Poczta"].ToString();
                                    pcRec.GminaKor = perDr["kor_Gmina"].ToString();
                                    pcRec.PowiatKor = perDr["kor_Powiat"].ToString();

                                    pcRec.NazwaBanku = perDr["NazwaBanku"].ToString();
                                    // The account number is the four stored parts concatenated in
                                    // order with no separators. Missing parts contribute empty
                                    // strings.
                                    pcRec.Rachunek = perDr["RachunekNumerKraj"].ToString() + perDr["RachunekNumerCS"].ToString() + perDr["RachunekNumerKierunek"].ToString() + perDr["RachunekNumerNumer"].ToString();
                                    // The record is added only after every field above was set
                                    // without an exception.
                                    ProfilesData.PersonCompanyList.Add(pcRec);
                                }
                                catch (Exception ex)
                                {
                                    // The failing row is dumped to a string, one level deep, for
                                    // the log. Errors from the dump are swallowed so the log line
                                    // below is still written.
                                    StringWriter sw = new StringWriter();
                                    try
                                    {
                                        ObjectDumper.Write(perDr, 1, sw);
                                    }
                                    catch
                                    {
                                    }
                                    // At this point sqlCommand holds the employee detail query,
                                    // which is logged with the exception details.
                                    Log.LogMsg(sqlCommand + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                                    Log.LogMsg("Error cause object: " + sw.ToString());
                                }
                            }
                            
                    }
                    catch (Exception ex)
                    {
                        // Reached when building the record or running the detail query fails. The
                        // employee ID row is dumped, and that employee is skipped.
                        StringWriter sw = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(dr, 1, sw);
                        }
                        catch
                        {
                        }
                        Log.LogMsg(sqlCommand + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                        Log.LogMsg("Error cause object: " + sw.ToString());
                    }   
                }
            // Reads every contractor whose Blokada is NULL or 0, ordered by Kod and ID. Address
            // type 1 maps to adr_ columns and type 2 to kor_. Unlike the employee pass, this query
            // returns all contractors at once, and only the contact details are fetched per row.
            sqlCommand = "SELECT t0.ID AS k_ID, Kod, Nazwa, NIP, KontaktTelefonKomorkowy, KontaktEMAIL, KontaktWWW, StatusPodmiotu, t1.AdresKodPocztowy AS adr_KodPocztowy, t1.AdresPoczta AS adr_Poczta, t1.AdresMiejscowosc AS adr_Miejscowosc, t1.AdresGmina AS adr_Gmina, t1.AdresPowiat AS adr_Powiat, t1.AdresWojewodztwo AS adr_Wojewodztwo, t1.AdresKodKraju AS adr_Kraj, t1.AdresUlica AS adr_Ulica, t1.AdresNrDomu AS adr_NrDomu, t1.AdresNrLokalu AS adr_NrLokalu, t1.AdresTelefon AS adr_Telefon, t1.AdresFaks AS adr_Faks, t3.AdresKodPocztowy AS kor_KodPocztowy, t3.AdresPoczta AS kor_Poczta, t3.AdresMiejscowosc AS kor_Miejscowosc, t3.AdresGmina AS kor_Gmina, t3.AdresPowiat AS kor_Powiat, t3.AdresWojewodztwo AS kor_Wojewodztwo, t3.AdresKodKraju AS kor_Kraj, t3.AdresUlica AS kor_Ulica, t3.AdresNrDomu AS kor_NrDomu, t3.AdresNrLokalu AS kor_NrLokalu, t3.AdresTelefon AS kor_Telefon, t3.AdresFaks AS kor_Faks FROM Kontrahenci t0 LEFT JOIN Adresy t1 ON (t1.HostType = 'Kontrahenci') and (t1.Host = t0.ID) and (t1.Typ = 1) LEFT JOIN Adresy t3 ON (t3.HostType = 'Kontrahenci') and (t3.Host = t0.ID) and (t3.Typ = 2) WHERE (t0.[Blokada] IS NULL OR t0.[Blokada]=0) order by t0.[Kod],t0.ID";
            SqlDataAdapter myCommandKnt = new SqlDataAdapter(sqlCommand, myConnection);
            myDS = new DataSet();
            myCommandKnt.Fill(myDS, "Collection");
            if (myDS.Tables["Collection"] != null)
                foreach (DataRow knDr in myDS.Tables["Collection"].Rows)
                {
                    try
                    {
                        PersonCompanyRecord pcRec = new PersonCompanyRecord();
                        pcRec.ID_Knt_KntId = knDr["k_ID"].ToString();
                    
                        // StatusPodmiotu is shifted by one into czyPESEL: 0 gives 1 and 1 gives 2.
                        // An unparseable value parses as 0 and also gives 1.
                        int StatusPodmiotu;
                		int.TryParse(knDr["StatusPodmiotu"].ToString(), out StatusPodmiotu);
                		StatusPodmiotu++;
                		// czyFirma 1 marks a contractor. Because it is set here, the branch at the
                		// address copy below takes the Dzial fields.
                		pcRec.czyFirma = "1";
                		pcRec.RodzajPodatnika = "1";
                		pcRec.czyPESEL = StatusPodmiotu.ToString();
                                
                		pcRec.NIP = knDr["NIP"].ToString();
                		// Phone falls back from the mobile contact to the main address phone, then
                		// the correspondence phone. The contact-person query below can still fill
                		// it if all three are empty.
                		pcRec.Telefon = knDr["KontaktTelefonKomorkowy"].ToString();
                		if (pcRec.Telefon == "")
                        	pcRec.Telefon = knDr["adr_Telefon"].ToString();
	                    if (pcRec.Telefon == "")
                        	pcRec.Telefon = knDr["kor_Telefon"].ToString();
                		pcRec.Faks = knDr["adr_Faks"].ToString();
                		if (pcRec.Faks == "")
	                    	pcRec.Faks = knDr["kor_Faks"].ToString();
                		pcRec.Mail = knDr["KontaktEMAIL"].ToString();
                		// The short code Kod becomes nazwa, and the full name becomes nazwaPelna.
                		pcRec.nazwa = knDr["Kod"].ToString();
                		pcRec.nazwaPelna = knDr["Nazwa"].ToString();
                		pcRec.WWW = knDr["KontaktWWW"].ToString();
                		
                		// The main address (type 1) uses the same postal code, region and country
                		// rules as the employee addresses.
                		pcRec.Ulica = knDr["adr_Ulica"].ToString();
		                pcRec.NrDomu = knDr["adr_NrDomu"].ToString();
                		pcRec.NrLokalu = knDr["adr_NrLokalu"].ToString();
		                pcRec.KodPocztowy = knDr["adr_KodPocztowy"].ToString();
        		        if (pcRec.KodPocztowy == "0")
        					pcRec.KodPocztowy = "";
        		        if (pcRec.KodPocztowy != "")
        		        	pcRec.KodPocztowy = pcRec.KodPocztowy.Insert(2, "-");
		                pcRec.Miejscowosc = knDr["adr_Miejscowosc"].ToString();
                		pcRec.Wojewodztwo = knDr["adr_wojewodztwo"].ToString();
		                if (pcRec.Wojewodztwo == "0")
        					pcRec.Wojewodztwo = "";
		                if (pcRec.Wojewodztwo != "")
        		        {
        		        	int wojewodztwo_id = 0;
                			int.TryParse(pcRec.Wojewodztwo, out wojewodztwo_id);
                			pcRec.Wojewodztwo = wojLines[wojewodztwo_id - 1];
                		}
		                pcRec.KodKraju = knDr["adr_kraj"].ToString();
        		        if (pcRec.KodKraju == "" && pcRec.Miejscowosc != "")
						    pcRec.KodKraju = "PL";
                		pcRec.Poczta = knDr["adr_Poczta"].ToString();
		                pcRec.Gmina = knDr["adr_Gmina"].ToString();
        		        pcRec.Powiat = knDr["adr_Powiat"].ToString();
        		        
        		        // The finished main address is copied as a whole. Changing any address
        		        // rule above therefore also changes the copied fields.
        		        if (pcRec.czyFirma == "1")
        		        {
        		        	pcRec.UlicaDzial = pcRec.Ulica;
                            pcRec.NrDomuDzial = pcRec.NrDomu;
                            pcRec.NrLokaluDzial = pcRec.NrLokalu;
                            pcRec.KodPocztowyDzial = pcRec.KodPocztowy;
                            pcRec.MiejscowoscDzial = pcRec.Miejscowosc;
                            pcRec.WojewodztwoDzial = pcRec.Wojewodztwo;
                            pcRec.KodKrajuDzial = pcRec.KodKraju;
                            pcRec.PocztaDzial = pcRec.Poczta;
                            pcRec.GminaDzial = pcRec.Gmina;
                            pcRec.PowiatDzial = pcRec.Powiat;
        		        }
        		        else
        		        {
                            pcRec.UlicaZameldowanie = pcRec.Ulica;
                            pcRec.NrDomuZameldowanie = pcRec.NrDomu;
                            pcRec.NrLokaluZameldowanie = pcRec.NrLokalu;
                            pcRec.KodPocztowyZameldowanie = pcRec.KodPocztowy;
                            pcRec.MiejscowoscZameldowanie = pcRec.Miejscowosc;
                            pcRec.WojewodztwoZameldowanie = pcRec.Wojewodztwo;
                            pcRec.krajZameldowanie = pcRec.KodKraju;
                            pcRec.PocztaZameldowanie = pcRec.Poczta;
                            pcRec.GminaZameldowanie = pcRec.Gmina;
                            pcRec.PowiatZameldowanie = pcRec.Powiat;
        		        }

		                // The correspondence address is read after the copy, so it is never
		                // duplicated into the Dzial or Zameldowanie fields.
		                pcRec.UlicaKor = knDr["kor_Ulica"].ToString();
		                pcRec.NrDomuKor = knDr["kor_NrDomu"].ToString();
		                pcRec.NrLokaluKor = knDr["kor_NrLokalu"].ToString();
                		pcRec.KodPocztowyKor = knDr["kor_KodPocztowy"].ToString();
        		        if (pcRec.KodPocztowyKor == "0")
        					pcRec.KodPocztowyKor = "";
        		        if (pcRec.KodPocztowyKor != "")
        		        	pcRec.KodPocztowyKor = pcRec.KodPocztowyKor.Insert(2, "-");
        		                
		                pcRec.MiejscowoscKor = knDr["kor_Miejscowosc"].ToString();
                		pcRec.PocztaKor = knDr["kor_Poczta"].ToString();
		                pcRec.GminaKor = knDr["kor_Gmina"].ToString();
        		        pcRec.PowiatKor = knDr["kor_Powiat"].ToString();
		                // The region is read after the town, post office and district here, but
		                // the PL country default below still depends only on the town.
		                pcRec.WojewodztwoKor = knDr["kor_wojewodztwo"].ToString();
        		        if (pcRec.WojewodztwoKor == "0")
        					pcRec.WojewodztwoKor = "";
		                if (pcRec.WojewodztwoKor != "")
        		        {
        		        	int wojewodztwo_id = 0;
                			int.TryParse(pcRec.WojewodztwoKor, out wojewodztwo_id);
                			pcRec.WojewodztwoKor = wojLines[wojewodztwo_id - 1];
                		}
		                pcRec.KrajKor = knDr["kor_kraj"].ToString();
        		        if (pcRec.KrajKor == "" && pcRec.MiejscowoscKor != "")
						    pcRec.KrajKor = "PL";

                        // TOP 1 takes at most one row: the lowest contact-person ID, with bank
                        // accounts ordered by Priorytet and ID. The FULL JOINs attach e-mail, fax
                        // and phone entries of kinds 1, 2, and 5 or 6.
                        sqlCommand = "SELECT top 1 Imie, Nazwisko, t0.KontaktTelefonKomorkowy, t0.KontaktEMAIL, t7.Nazwa AS NazwaBanku, RachunekNumerKraj, RachunekNumerCS, RachunekNumerKierunek, RachunekNumerNumer, t2.Kontakt AS kt_email, t3.Kontakt AS kt_faks, t4.Kontakt AS kt_tel FROM KontaktyOsoby t0 FULL JOIN RachBankPodmiot t1 ON (t0.Kontrahent = t1.Podmiot) AND (t1.PodmiotType = 'Kontrahenci') LEFT JOIN Banki t7 ON (t7.ID = t1.RachunekBank) FULL JOIN DaneKnt t2 ON (t0.Kontrahent = t2.Host) AND (t2.HostType = 'Kontrahenci') AND (t2.Rodzaj = 1) FULL JOIN DaneKnt t3 ON (t0.Kontrahent = t3.Host) AND (t3.HostType = 'Kontrahenci') AND (t3.Rodzaj = 2) FULL JOIN DaneKnt t4 ON (t0.Kontrahent = t4.Host) AND (t4.HostType = 'Kontrahenci') AND ((t4.Rodzaj = 5) OR (t4.Rodzaj = 6)) WHERE(t0.Kontrahent = @id) AND(t0.KontrahentType = 'Kontrahenci') Order By t0.ID, t1.Priorytet, t1.ID";

                        SqlDataAdapter myCommandPer = new SqlDataAdapter(sqlCommand, myConnection);
                        myCommandPer.SelectCommand.Parameters.AddWithValue("@id", pcRec.ID_Knt_KntId);
                        DataSet myDSPer = new DataSet();
                        myCommandPer.Fill(myDSPer, "Collection");
                        if (myDSPer.Tables["Collection"] != null)
                            foreach (DataRow perDr in myDSPer.Tables["Collection"].Rows)
                            {
                                try
                                {
                                    // Phone and fax from this query fill a field only if the
                                    // contractor row left it empty. The other fields below are
                                    // overwritten unconditionally.
                                    if (pcRec.Telefon == "")
                                        pcRec.Telefon = perDr["kt_tel"].ToString();
                                    if (pcRec.Faks == "")
                                        pcRec.Faks = perDr["kt_faks"].ToString();
                                    
                                    // Bank data comes from this query, so a contractor with no
                                    // matching contact row keeps empty bank fields.
                                    pcRec.NazwaBanku = perDr["NazwaBanku"].ToString();
                                    pcRec.Rachunek = perDr["RachunekNumerKraj"].ToString() + perDr["RachunekNumerCS"].ToString() + perDr["RachunekNumerKierunek"].ToString() + perDr["RachunekNumerNumer"].ToString();

                                    // The contact person's name, phone and e-mail go into the
                                    // Przedst fields and never replace the contractor's own
                                    // contacts.
                                    pcRec.nazwiskoPrzedst = perDr["Nazwisko"].ToString();
                                    pcRec.pierwszeImiePrzedst = perDr["Imie"].ToString();
                                    pcRec.telefonPrzedst = perDr["KontaktTelefonKomorkowy"].ToString();
                                    pcRec.mailPrzedst = perDr["KontaktEMAIL"].ToString();
                                }
                                catch (Exception ex)
                                {
                                    StringWriter sw = new StringWriter();
                                    try
                                    {
                                        ObjectDumper.Write(perDr, 1, sw);
                                    }
                                    catch
                                    {
                                    }
                                    Log.LogMsg(sqlCommand + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                                    Log.LogMsg("Error cause object: " + sw.ToString());
                                }
                            }

                        // Added whether or not the contact query returned a row or failed inside
                        // its own catch. This differs from the employee pass, which adds a record
                        // only from a detail row.
                        ProfilesData.PersonCompanyList.Add(pcRec);

                    }
                    catch (Exception ex)
                    {
                        StringWriter sw = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(knDr, 1, sw);
                        }
                        catch
                        {
                        }
                        // sqlCommand now holds the contact query text even if the failure happened
                        // earlier, while reading the contractor row.
                        Log.LogMsg("Błąd podczas parsowania zapytania " + sqlCommand + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                        Log.LogMsg("Error cause object: " + sw.ToString());
                    }
                }
               
	        myConnection.Close();
			return  ProfilesData;
		}
        
        /// <summary>
        /// Reads the Operators table of the config database into OperatorRecord objects. Each
        /// record gets the ID as a string and the Name column value.
        /// </summary>
        private List <OperatorRecord> GetOperators (DbConfig configDatabase)
        {
			SqlConnection  myConnection = new SqlConnection (getConnectionString(configDatabase));    
			// SELECT * returns every column, but only ID and Name are read. Both must exist or the
			// row indexer throws, and GetAllData catches that.
			string sqlCommand = "SELECT * FROM Operators";
			
			SqlDataAdapter myCommand = new SqlDataAdapter (sqlCommand, myConnection);    
			DataSet myDS = new DataSet ();    
			myCommand.Fill (myDS , "Collection");
			List <OperatorRecord > OperatorsList = new List <OperatorRecord>();
			foreach (DataRow dr in myDS.Tables ["Collection"].Rows)
			{
				OperatorRecord oper = new OperatorRecord ();
				oper.optima_Ope_OpeID = dr["ID"].ToString();
				// The raw column value is assigned without ToString.
				oper.title = dr["Name"];
                OperatorsList.Add(oper);
			}
			myConnection.Close ();
			return OperatorsList;	
        }
		
		/// <summary>
		/// Reads every database in enovaDatabaseDict and writes the combined result, with the
		/// operators from ConfigDatabase, to filePath as XML. A failing database is logged and left
		/// out. If reading the operators fails, they are omitted, but the file is still written.
		/// </summary>
		public void GetAllData (string filePath, Dictionary<string, DbConfig> enovaDatabaseDict, DbConfig ConfigDatabase)
		{
            // A new list on every call, so results from a previous call are discarded.
            profilesDataList  = new List<ProfileRecord>();
			foreach (KeyValuePair<string, DbConfig> DatabasePair in enovaDatabaseDict)
			{				
				// One try per database, so a connection or query failure in one database does not
				// stop the remaining ones.
				try
				{
					ProfileRecord  Profile = ReadDatabaseData(DatabasePair.Value);
			        profilesDataList.Add(Profile);
				}
				catch (Exception e)
				{
					Log.LogMsg("Błąd podczas odczytu bazy " + DatabasePair.Key + " Enova.cs: " + e.Message);
				}
			}
			
			// Operators : 
			List <OperatorRecord> OperatorsList = null;
			ImportData importData = null;
			
			try
            {
            	OperatorsList = GetOperators (ConfigDatabase);
            }
            catch (Exception e)
            {
            	Log.LogMsg("Błąd podczas ładowania listy operatorow Enova.cs: " + e.Message);
            }
			
			// Operators is set only when GetOperators succeeded. A failed read leaves that
			// ImportData property unassigned.
			if (OperatorsList == null)
			{
				importData = new ImportData ()
				{
			        Profiles = profilesDataList
				};
			}
			else
			{
				importData = new ImportData()
				{
			        Profiles = profilesDataList,
			        Operators = OperatorsList
				};
			}
			// A StringWriter reports UTF-16 as its encoding, so the XML declaration says utf-16,
			// which matches the Encoding.Unicode file written below.
			StringWriter importDataString = new StringWriter(new System.Text.StringBuilder());
            XmlSerializer xmlizer = new XmlSerializer( importData.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            
            xmlizer.Serialize(importDataString, importData, ns);
			// append false overwrites any existing file. Encoding.Unicode writes UTF-16
			// little-endian with a byte order mark.
			StreamWriter sw = new StreamWriter(filePath, false, System.Text.Encoding.Unicode);
			sw.WriteLine(importDataString.ToString());
			sw.Flush();
            sw.Close();
		}		
		
		/// <summary>
		/// Builds a config for Integrated Security (NT=1) with no login or password.
		/// </summary>
		public DbConfig createDatabaseConfig (string serverName,  string databaseName)
		{
			DbConfig dbConf = new DbConfig();
			dbConf.DatabaseName = databaseName;
			dbConf.ServerName = serverName;
			dbConf.Authorization = "NT=1";
			
			return dbConf;
		}
		
		/// <summary>
		/// Builds a config for SQL Server authentication (NT=0), which makes getConnectionString
		/// use the given login and password.
		/// </summary>
		public DbConfig createDatabaseConfig (string serverName,  string databaseName, string login, string pass)
		{
			DbConfig dbConf = new DbConfig();
			dbConf.DatabaseName = databaseName;
			dbConf.ServerName = serverName;
			dbConf.Login = login;
			dbConf.Password = pass;
			dbConf.Authorization = "NT=0";
			
			return dbConf;
		}
		
		/// <summary>
		/// Wraps one Windows-authentication config in a dictionary keyed by database name, in the
		/// form GetAllData accepts for reading a single known database.
		/// </summary>
		public Dictionary<string, DbConfig> getSimpleDataDict (string serverName, string databaseName)
		{
			
			Dictionary<string, DbConfig>  enovaDatabaseConfigDict = new Dictionary <string, DbConfig> ();
			DbConfig enovaDatabaseConfig = createDatabaseConfig (serverName, databaseName);
			enovaDatabaseConfigDict [databaseName] = enovaDatabaseConfig;
			return enovaDatabaseConfigDict;
		}
		
		/// <summary>
		/// Same as the overload above, but with SQL Server authentication.
		/// </summary>
		public Dictionary<string, DbConfig> getSimpleDataDict (string serverName, string databaseName, string login, string password)
		{
			Dictionary<string, DbConfig>  enovaDatabaseConfigDict = new Dictionary <string, DbConfig> ();
			DbConfig enovaDatabaseConfig = createDatabaseConfig (serverName, databaseName, login, password);
			enovaDatabaseConfigDict [databaseName] = enovaDatabaseConfig;
			return enovaDatabaseConfigDict;
		}
		
		/// <summary>
		/// Tests the local instance found in the registry. When the registry key is absent, the
		/// empty config makes the status file report IsInstalled False without any connection
		/// attempt.
		/// </summary>
		public void TestConnectionStringAndWriteConfigFile(string filePath)
		{
		    DbConfig ConfigDatabase = ReadRegistry ();
			TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
		}
		/// <summary>
		/// Tests an explicit server and database with Windows authentication.
		/// </summary>
		public void TestConnectionStringAndWriteConfigFile(string filePath, string serverName, string databaseName)
		{
			DbConfig ConfigDatabase = createDatabaseConfig (serverName, databaseName);
			TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
		}
		/// <summary>
		/// Tests an explicit server and database with SQL Server authentication.
		/// </summary>
		public void TestConnectionStringAndWriteConfigFile(string filePath, string serverName, string databaseName, string login, string password)
		{
			DbConfig ConfigDatabase = createDatabaseConfig (serverName, databaseName, login, password);
			TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
		}
		
		/// <summary>
		/// Writes a small XML document describing ConfigDatabase and whether a connection to it
		/// could be opened. Any earlier file at filePath is removed first.
		/// </summary>
		private void TestConnectionStringAndWriteConfigFileInternal(string filePath, DbConfig ConfigDatabase)
		{
			// Deleting first means an earlier status file never survives this call, even if
			// writing the new one fails.
			if (File.Exists(filePath))
                File.Delete(filePath);
                
            bool isInstalled = false;
            
		    // An empty server name skips the attempt, so isInstalled stays false.
		    if (ConfigDatabase.ServerName != "")
            {
                try
                {
                    // Appending Connection Timeout=3 caps the wait at three seconds for an
                    // unreachable server.
                    SqlConnection sqlConnection = new SqlConnection(getConnectionString(ConfigDatabase) + "; Connection Timeout=3;");
                    sqlConnection.Open();
                    sqlConnection.Close();
                    isInstalled = true;
                }
                catch
                {
                    // Any failure to open, for example bad credentials, an unknown server or a
                    // timeout, is reported only as false. The exception is not logged.
                    isInstalled = false;
                }
            }
            // The XML is built by hand rather than serialized. Only ServerName, DatabaseName and
            // RawConfig pass through SecurityElement.Escape, while Authorization is inserted as it
            // is.
            string ret = "";
            try {
                ret = "<enovaConnectionString>\n";
                ret += "\t<IsInstalled>" + isInstalled.ToString() + "</IsInstalled>\n";
                ret += "\t<ServerName>" + System.Security.SecurityElement.Escape(ConfigDatabase.ServerName) + "</ServerName>\n";
                ret += "\t<DatabaseName>" + System.Security.SecurityElement.Escape(ConfigDatabase.DatabaseName) + "</DatabaseName>\n";
                ret += "\t<Authorization>" + ConfigDatabase.Authorization + "</Authorization>\n";
                ret += "\t<RawConfig>" + System.Security.SecurityElement.Escape(this.ConnectionString) + "</RawConfig>\n";
                ret += "</enovaConnectionString>";
            }
            catch {
                // The fallback document carries only IsInstalled False.
                ret = "<enovaConnectionString>\n";
                ret += "\t<IsInstalled>" + false.ToString() + "</IsInstalled>\n";
                ret += "</enovaConnectionString>";
            }
            // This constructor writes UTF-8 without a byte order mark and replaces any file at
            // filePath. That differs from the UTF-16 import file written by GetAllData.
            StreamWriter sw = new StreamWriter(filePath);
			sw.WriteLine(ret);
			sw.Flush();
            sw.Close();
		}
	}
}
