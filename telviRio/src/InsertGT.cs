/*
 * Exports person and firm records from one or more SQL Server databases to an XML file, and
 * separately probes a server connection and writes the result as a small XML status file. A
 * DbConfig carries the server, database, authorization mode and credentials, and
 * getConnectionString turns it into a connection string; each query method builds its own
 * SqlConnection from that string. For an export, ReadRegistry or createDatabaseConfig makes a
 * server config, ReadConfigDatabase or getSimpleDataDict turns it into a dictionary of
 * per-database configs, and GetAllData then calls ReadDatabaseData for each entry, adds operators
 * from GetOperators and serializes the result. The TestConnectionStringAndWriteConfigFile
 * overloads choose a config in the same ways and share one internal routine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace telviRio
{
    /// <summary>
    /// Each query method opens its own connection from a DbConfig, so the two fields are the only
    /// state kept between calls.
    /// </summary>
    class InsertGT
    {
        /// <summary>
        /// Written, escaped, into the RawConfig element of the status file; nothing in this class
        /// assigns it, so it holds whatever the caller stored before the test call.
        /// </summary>
        public string ConnectionString;
        /// <summary>
        /// Rebuilt by GetAllData on every call, with one ProfileRecord for each database that was
        /// read without an escaping exception.
        /// </summary>
        public List<ProfileRecord> profilesDataList;

        /// <summary>
        /// Builds a server config from whether one registry subkey exists under the current-user
        /// hive. If it exists, the result is a named instance on this machine reached with Windows
        /// authentication; if not, every field is blank. DatabaseName is set in neither branch.
        /// </summary>
        public DbConfig ReadRegistry()
        {
            // NT - sa z bazą insertGT
            // NT - sa bez insertGT
            // sa - bez insert GT

            RegistryKey key = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentUser, "");
            var config = new DbConfig();

            // Only the subkey's existence is tested; none of its values are read.
            if (key.OpenSubKey(@"Software\InsERT\InsERT GT\dbman\1.0\LastUsed") != null)
            {
                // Machine name plus a fixed instance suffix, e.g. a machine named DESK01 gives
                // DESK01\INSERTGT.
                config.ServerName = Environment.MachineName + "\\INSERTGT";
                // With "NT=1", getConnectionString emits Integrated Security=True and never reads
                // Login or Password, so the login set next has no effect on the connection.
                config.Authorization = "NT=1";
                config.Login = "sa";
                config.Password = "";
            }
            else
            {
                // A blank server name makes TestConnectionStringAndWriteConfigFileInternal skip
                // the connection attempt and report IsInstalled as False.
                config.ServerName = "";
                config.Authorization = "";
                config.Login = "";
                config.Password = "";
            }


            return config;
        }


        /// <summary>
        /// Lists the user databases on the server that ConfigDatabase describes and returns one
        /// DbConfig per database, keyed by name, each with the same server and authorization mode.
        /// The query names master.sys.databases in full, so the database in ConfigDatabase only
        /// decides where the query runs. Connection and query failures are not caught here and
        /// reach the caller.
        /// </summary>
        public Dictionary<string, DbConfig> ReadConfigDatabase(DbConfig ConfigDatabase)
        {
            String connectionString = getConnectionString(ConfigDatabase);

            //master.sys.databases
            Dictionary<string, DbConfig> insertDatabaseDict = new Dictionary<string, DbConfig>();

            SqlConnection sqlcon = new SqlConnection(connectionString);
            // The CASE turns the four system database names into 1 and otherwise yields
            // is_distributor, so one comparison with 0 drops both the system databases and any
            // distribution database.
            SqlDataAdapter da = new SqlDataAdapter("SELECT name  FROM master.sys.databases  WHERE(CAST(case when name in ('master', 'model', 'msdb', 'tempdb') then 1 else is_distributor end AS bit) = 0)", sqlcon);
            DataSet ds = new DataSet();
            // Fill opens the closed connection itself and closes it again afterwards, so the code
            // has no explicit Open.
            da.Fill(ds, "Collection");

            foreach (DataRow dr in ds.Tables["Collection"].Rows)
            {

                // A new DbConfig for each row, so no two entries share an object.
                var config = new DbConfig();
                config.DatabaseName = dr["name"].ToString();
                config.ServerName = ConfigDatabase.ServerName;
                config.Authorization = ConfigDatabase.Authorization;
                // Credentials are copied only for the exact value "NT=0". With "NT=1" they are not
                // needed. Any other value leaves Login and Password unset, while
                // getConnectionString still takes its SQL-login branch.
                if (ConfigDatabase.Authorization == "NT=0")
                {
                    config.Password = ConfigDatabase.Password;
                    config.Login = ConfigDatabase.Login;
                }
                // Nazwa carries the database name on to ReadDatabaseData, which uses it as the
                // profile title; DatabaseName is the value the connection string uses.
                config.Nazwa = dr["name"].ToString();

                // Indexer assignment would overwrite a repeated key rather than throw; database
                // names in sys.databases are unique, so each row gives its own entry.
                insertDatabaseDict[dr["name"].ToString()] = config;
            }

            sqlcon.Close();

            return insertDatabaseDict;
        }

        /// <summary>
        /// Picks one of two formats by an exact comparison with "NT=1": integrated security, or SQL
        /// login with User Id and Password. string.Format inserts the values as they are, e.g.
        /// server SRV\INST, database Firma, login sa and password pw give Server=SRV\INST;
        /// Database=Firma; User Id=sa; Password=pw.
        /// </summary>
        private String getConnectionString(DbConfig config)
        {
            string connectionString;
            if (config.Authorization == "NT=1")
            {
                connectionString = string.Format("Server={0}; Integrated Security=True; Database={1}", config.ServerName, config.DatabaseName);
            }
            else
            {
                connectionString = string.Format("Server={0}; Database={1}; User Id={2}; Password={3}", config.ServerName, config.DatabaseName, config.Login, config.Password);
            }
            return connectionString;
        }

        /// <summary>
        /// Reads four groups from one database and appends them, in a fixed order, to one
        /// ProfileRecord: employees, base entities, partners, then contractors. Each group maps
        /// columns by name into PersonCompanyRecord objects, formats dates as yyyy-MM-dd and copies
        /// the main address into the other address blocks where its query has no separate address.
        /// A row that fails to map is logged with a dump of the row and then skipped. Only the
        /// employee query is guarded, so a failing query in the other three groups escapes to the
        /// caller and the whole profile is lost.
        /// </summary>
        public ProfileRecord ReadDatabaseData(DbConfig dbConf)
        {
            ProfileRecord profil = new ProfileRecord();
            // One connection object serves all four adapters; each Fill opens and closes it on its
            // own.
            SqlConnection sqlcon = new SqlConnection(getConnectionString(dbConf));
            // The title comes from Nazwa, which ReadConfigDatabase fills but createDatabaseConfig
            // does not.
            profil.title = dbConf.Nazwa;


            // Holds the query that is currently running, so the catch blocks can log it.
            string sql = "";

            #region // pracownicy


            // Because this whole block is guarded, a failed employee query is logged and the
            // method goes on with the remaining groups.
            try
            {
                // adr__Ewid is joined three times, with adr_TypAdresu 3, 9 and 4, and the code
                // below maps those joins to the plain, Zameldowanie and Kor fields in that order.
                // Each copy has explicit aliases because the three share column names. Only zam.*
                // is also selected unaliased, so unprefixed columns such as adr_Telefon come from
                // that join. The bank account is limited to primary rows with rb_TypObiektu 2, and
                // the tax office is reached through is__Instytucja rows with is_Rodzaj 1.
                sql = "SELECT DISTINCT p.*, " +
                "zam.*, " +
                "zam.adr_Ulica AS zam_adr_Ulica, " +
                "zam.adr_NrDomu AS zam_adr_NrDomu, " +
                "zam.adr_NrLokalu AS zam_adr_NrLokalu, " +
                "zam.adr_Kod AS zam_adr_Kod, " +
                "zam.adr_Miejscowosc AS zam_adr_Miejscowosc, " +
                "wojewodztwo_zam.woj_Nazwa AS wojewodztwo_zam_woj_Nazwa, " +
                "panstwo_zam.pa_KodPanstwaUE AS panstwo_zam_pa_KodPanstwaUE, " +
                "zam.adr_Poczta AS zam_adr_Poczta, " +
                "g_zam.gm_Nazwa AS zam_adr_Gmina, " +
                "g_zam.gm_Powiat AS zam_adr_Powiat, " +
                "zameld.adr_Ulica AS zameld_adr_Ulica, " +
                "zameld.adr_NrDomu AS zameld_adr_NrDomu, " +
                "zameld.adr_NrLokalu AS zameld_adr_NrLokalu, " +
                "zameld.adr_Kod AS zameld_adr_Kod, " +
                "zameld.adr_Miejscowosc AS zameld_adr_Miejscowosc, " +
                "wojewodztwo_zameld.woj_Nazwa AS wojewodztwo_zameld_woj_Nazwa, " +
                "panstwo_zameld.pa_KodPanstwaUE AS panstwo_zameld_pa_KodPanstwaUE, " +
                "zameld.adr_Poczta AS zameld_adr_Poczta, " +
                "g_zameld.gm_Nazwa AS zameld_adr_Gmina, " +
                "g_zameld.gm_Powiat AS zameld_adr_Powiat, " +
                "kor.adr_Ulica AS kor_adr_Ulica, " +
                "kor.adr_NrDomu AS kor_adr_NrDomu, " +
                "kor.adr_NrLokalu AS kor_adr_NrLokalu, " +
                "kor.adr_Kod AS kor_adr_Kod, " +
                "kor.adr_Miejscowosc AS kor_adr_Miejscowosc, " +
                "wojewodztwo_kor.woj_Nazwa AS wojewodztwo_kor_woj_Nazwa, " +
                "panstwo_kor.pa_KodPanstwaUE AS panstwo_kor_pa_KodPanstwaUE, " +
                "kor.adr_Poczta AS kor_adr_Poczta, " +
                "g_kor.gm_Nazwa AS kor_adr_Gmina, " +
                "g_kor.gm_Powiat AS kor_adr_Powiat, " +
                "r.*, z.*, s.*, u.*, um.up_TytulUbezp " +
                "FROM pr_Pracownik p " +
                "LEFT JOIN plb_Umowa um ON um.up_IdPracownika = pr_Id " +
                "LEFT JOIN adr__Ewid zam ON pr_Id=zam.adr_IdObiektu AND (zam.adr_TypAdresu=3) " +
                "LEFT JOIN sl_Gmina g_zam ON g_zam.gm_id = zam.adr_IDGMINY " +
                "LEFT JOIN adr__Ewid zameld  ON pr_Id=zameld.adr_IdObiektu AND (zameld.adr_TypAdresu = 9) " +
                "LEFT JOIN sl_Gmina g_zameld ON g_zameld.gm_id = zameld.adr_IDGMINY " +
                "LEFT JOIN adr__Ewid kor  ON pr_Id=kor.adr_IdObiektu AND (kor.adr_TypAdresu = 4) " +
                "LEFT JOIN sl_Gmina g_kor ON g_kor.gm_id = kor.adr_IDGMINY " +
                "LEFT JOIN rb__RachBankowy r ON r.rb_IdObiektu = pr_Id AND (r.rb_Podstawowy = 'true') AND (r.rb_TypObiektu=2) " +
                "LEFT JOIN sl_Panstwo panstwo_zam ON panstwo_zam.pa_Id = zam.adr_IdPanstwo " +
                "LEFT JOIN sl_Panstwo panstwo_zameld ON panstwo_zameld.pa_Id = zameld.adr_IdPanstwo " +
                "LEFT JOIN sl_Panstwo panstwo_kor ON panstwo_kor.pa_Id = kor.adr_IdPanstwo " +
                "LEFT JOIN sl_Wojewodztwo wojewodztwo_zam ON wojewodztwo_zam.woj_Id = zam.adr_IdWojewodztwo " +
                "LEFT JOIN sl_Wojewodztwo wojewodztwo_zameld ON wojewodztwo_zameld.woj_Id = zameld.adr_IdWojewodztwo " +
                "LEFT JOIN sl_Wojewodztwo wojewodztwo_kor ON wojewodztwo_kor.woj_Id = kor.adr_IdWojewodztwo " +
                "LEFT JOIN sl_Zawod z ON up_IdZawodu = z.zw_Id " +
                "LEFT JOIN sl_StanCywilny s ON p.pr_IdStanuCywilnego = s.sc_Id " +
                "LEFT JOIN is__Instytucja us ON p.pr_IdUrzeduSkarbowego = us.is_Id AND (us.is_Rodzaj = 1) " +
                "LEFT JOIN sl_UrzadSkarbowy u ON u.sus_Id = us.is_KODUS";

                SqlDataAdapter da = new SqlDataAdapter(sql, sqlcon);
                DataSet ds = new DataSet();
                // If the query fails, control jumps to the outer catch and the employee group is
                // skipped as a whole.
                da.Fill(ds, "Collection");

                // A table returned with zero rows still exists, and then the loop just adds
                // nothing.
                if (ds.Tables["Collection"] != null)
                {
                    // An employee matched by several contract or address rows gives one row per
                    // distinct combination, and each of those rows becomes its own record with the
                    // same ID.
                    foreach (DataRow dr in ds.Tables["Collection"].Rows)
                    {
                        // Guards a single row, so a bad value such as an unparsable date drops
                        // only this row.
                        try
                        {
                            var personCompany = new PersonCompanyRecord();

                            // The ID comes from the group's own key column: pr_Id here, then
                            // pd_Id, pw_Id and kh_Id in the later groups.
                            personCompany.ID_Knt_KntId = dr["pr_Id"].ToString();
                            // Fixed "2" for every employee, the same value the contractor group
                            // gives to rows flagged as a person.
                            personCompany.czyFirma = "2";
                            personCompany.RodzajPodatnika = "1";
                            // For employees, czyPESEL takes the raw pr_IdentyfikacjaPodatkowa
                            // value; the other groups set it to a constant or copy it from
                            // czyFirma.
                            personCompany.czyPESEL = dr["pr_IdentyfikacjaPodatkowa"].ToString();
                            personCompany.pierwszeImie = dr["pr_Imie"].ToString();
                            personCompany.drugieImie = dr["pr_Imie2"].ToString();
                            personCompany.NIP = dr["pr_NIP"].ToString();
                            personCompany.PESEL = dr["pr_PESEL"].ToString();
                            personCompany.Telefon = dr["adr_Telefon"].ToString();
                            personCompany.Faks = dr["adr_Faks"].ToString();
                            personCompany.Mail = dr["pr_EMail"].ToString();
                            // Only the text "2" maps to "M"; any other value, including a null
                            // column that converts to empty text, maps to "K".
                            personCompany.plec = dr["pr_Plec"].ToString() == "2"?"M":"K";
                            personCompany.nazwisko = dr["pr_Nazwisko"].ToString();
                            personCompany.imieMatki = dr["pr_ImieMatki"].ToString();
                            personCompany.imieOjca = dr["pr_ImieOjca"].ToString();
                            personCompany.nazwiskoRodoweMatki = dr["pr_NazwiskoRodoweMatki"].ToString();
                            personCompany.nazwiskoRodowe = dr["pr_NazwiskoRodowe"].ToString();
                            // A null column converts to empty text, so this check skips a missing
                            // birth date and leaves dataUrodzenia unset. DateTime.Parse reads back
                            // the text that ToString produced under the current culture, e.g. a
                            // value shown as 03.05.1980 00:00:00 becomes 1980-05-03.
                            if (dr["pr_DataUrodzenia"].ToString() != "")
                            {
                                DateTime dataTmp = DateTime.Parse(dr["pr_DataUrodzenia"].ToString());
                                personCompany.dataUrodzenia = dataTmp.ToString("yyyy-MM-dd"); 
                            }

                            personCompany.miejsceUrodzenia = dr["pr_MiejsceUrodzenia"].ToString();
                            personCompany.obywatelstwo = dr["pr_Obywatelstwo"].ToString();
                            personCompany.WWW = dr["pr_WWW"].ToString();
                            personCompany.KodNFZ = dr["pr_OddzialNFZ"].ToString();
                            personCompany.zawod = dr["pr_ZawodWyuczony"].ToString();
                            personCompany.stanCywilny = dr["sc_Stan"].ToString();
                            personCompany.DONumer = dr["pr_DTNr"].ToString();
                            personCompany.DOWydanyPrzez = dr["pr_DTWydanyPrzez"].ToString();
                            string DOdataStr = dr["pr_DTDataWydania"].ToString();
                            // Follows the same date rule, but a missing issue date sets DOData to
                            // empty text instead of leaving it unset.
                            personCompany.DOData = (!string.IsNullOrEmpty(DOdataStr)) ? DateTime.Parse(DOdataStr).ToString("yyyy-MM-dd") : "";

                            // Joins three columns with no separator, e.g. 0110, 0 and 0 give
                            // 011000; a null part adds nothing, so the length of the result
                            // varies.
                            personCompany.KodZUS = dr["up_TytulUbezp"].ToString() + dr["pr_PrawoDoEmer"].ToString() + dr["pr_StopienNiepelnosprawnosci"].ToString();
                            // sus_Kod is reached through two joins, so it is empty when either of
                            // them finds no row.
                            personCompany.KodUrzedu = dr["sus_Kod"].ToString();

                            // The type-3 join fills the plain address fields, type 9 the
                            // Zameldowanie block and type 4 the Kor block; a join that finds no
                            // row leaves its whole block empty.
                            personCompany.Ulica = dr["zam_adr_Ulica"].ToString();
                            personCompany.NrDomu = dr["zam_adr_NrDomu"].ToString();
                            personCompany.NrLokalu = dr["zam_adr_NrLokalu"].ToString();
                            personCompany.KodPocztowy = dr["zam_adr_Kod"].ToString();
                            personCompany.Miejscowosc = dr["zam_adr_Miejscowosc"].ToString();
                            personCompany.Wojewodztwo = dr["wojewodztwo_zam_woj_Nazwa"].ToString();
                            personCompany.KodKraju = dr["panstwo_zam_pa_KodPanstwaUE"].ToString();
                            personCompany.Poczta = dr["zam_adr_Poczta"].ToString();
                            personCompany.Gmina = dr["zam_adr_Gmina"].ToString();
                            personCompany.Powiat = dr["zam_adr_Powiat"].ToString();

                            personCompany.UlicaZameldowanie = dr["zameld_adr_Ulica"].ToString();
                            personCompany.NrDomuZameldowanie = dr["zameld_adr_NrDomu"].ToString();
                            personCompany.NrLokaluZameldowanie = dr["zameld_adr_NrLokalu"].ToString();
                            personCompany.KodPocztowyZameldowanie = dr["zameld_adr_Kod"].ToString();
                            personCompany.MiejscowoscZameldowanie = dr["zameld_adr_Miejscowosc"].ToString();
                            personCompany.WojewodztwoZameldowanie = dr["wojewodztwo_zameld_woj_Nazwa"].ToString();
                            personCompany.krajZameldowanie = dr["panstwo_zameld_pa_KodPanstwaUE"].ToString();
                            personCompany.PocztaZameldowanie = dr["zameld_adr_Poczta"].ToString();
                            personCompany.GminaZameldowanie = dr["zameld_adr_Gmina"].ToString();
                            personCompany.PowiatZameldowanie = dr["zameld_adr_Powiat"].ToString();

                            personCompany.UlicaKor = dr["kor_adr_Ulica"].ToString();
                            personCompany.NrDomuKor = dr["kor_adr_NrDomu"].ToString();
                            personCompany.NrLokaluKor = dr["kor_adr_NrLokalu"].ToString();
                            personCompany.KodPocztowyKor = dr["kor_adr_Kod"].ToString();
                            personCompany.MiejscowoscKor = dr["kor_adr_Miejscowosc"].ToString();
                            personCompany.WojewodztwoKor = dr["wojewodztwo_kor_woj_Nazwa"].ToString();
                            personCompany.KrajKor = dr["panstwo_kor_pa_KodPanstwaUE"].ToString();
                            personCompany.PocztaKor = dr["kor_adr_Poczta"].ToString();
                            personCompany.GminaKor = dr["kor_adr_Gmina"].ToString();
                            personCompany.PowiatKor = dr["kor_adr_Powiat"].ToString();

                            // Only the primary account joined above is exported; with no such
                            // account, both fields are empty.
                            personCompany.NazwaBanku = dr["rb_Bank"].ToString();
                            personCompany.Rachunek = dr["rb_Numer"].ToString();

                            // Replaces the pr_ZawodWyuczony value set earlier, so zawod ends up as
                            // zw_Opis from the contract's profession, or empty when there is no
                            // contract or profession.
                            personCompany.zawod = dr["zw_Opis"].ToString();

                            // Adding the record only after every field has mapped keeps partly
                            // filled records out of the list.
                            profil.PersonCompanyList.Add(personCompany);
                        }
                        catch (Exception e)
                        {
                            // The row is dumped into a local writer so it can be logged as one
                            // message; a failure of the dump itself is swallowed so the log calls
                            // still run.
                            StringWriter sw = new StringWriter();
                            try
                            {
                                ObjectDumper.Write(dr, 1, sw);
                            }
                            catch { }
                            // Logs the full query, then the failing method, message and stack
                            // trace; there is no separator between the query and the method name.
                            Log.LogMsg(sql + e.TargetSite + " " + e.Message + " " + e.StackTrace);
                            Log.LogMsg("Error cause object: " + sw.ToString());
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Reached when creating the adapter or running Fill fails; the employee group
                // stays empty and the method continues with base entities.
                Log.LogMsg("Błąd zapytania pracowników: " + sql + " " + e.TargetSite + " " + e.Message + " " + e.StackTrace);

            }
            #endregion

            #region // podmioty podstawowe

            // Selects base entities, using their type-8 address as the main address and their
            // type-6 address as the Zameldowanie block, together with the owner row from
            // pd_Wspolnik. The WHERE keeps an entity with no matched owner, and also any entity
            // flagged pd_OsobaFizyczna; an entity whose owner matched but which is not flagged is
            // left out.
            sql = "SELECT p.*, adr.*, u.*, w.*, " +
            "adr.adr_Ulica AS adr_adr_Ulica, " +
            "adr.adr_NrDomu AS adr_adr_NrDomu, " +
            "adr.adr_NrLokalu AS adr_adr_NrLokalu, " +
            "adr.adr_Kod AS adr_adr_Kod, " +
            "adr.adr_Miejscowosc AS adr_adr_Miejscowosc, " +
            "wojewodztwo_adr.woj_Nazwa AS wojewodztwo_adr_woj_Nazwa, " +
            "panstwo_adr.pa_KodPanstwaUE AS panstwo_adr_pa_KodPanstwaUE, " +
            "adr.adr_Poczta AS adr_adr_Poczta, " +
            "g_adr.gm_Nazwa AS adr_adr_Gmina, " +
            "g_adr.gm_Powiat AS adr_adr_Powiat, " +
            "zameld.adr_Ulica AS zameld_adr_Ulica, " +
            "zameld.adr_NrDomu AS zameld_adr_NrDomu, " +
            "zameld.adr_NrLokalu AS zameld_adr_NrLokalu, " +
            "zameld.adr_Kod AS zameld_adr_Kod, " +
            "zameld.adr_Miejscowosc AS zameld_adr_Miejscowosc, " +
            "wojewodztwo_zameld.woj_Nazwa AS wojewodztwo_zameld_woj_Nazwa, " +
            "panstwo_zameld.pa_KodPanstwaUE AS panstwo_zameld_pa_KodPanstwaUE, " +
            "zameld.adr_Poczta AS zameld_adr_Poczta, " +
            "g_zameld.gm_Nazwa AS zameld_adr_Gmina, " +
            "g_zameld.gm_Powiat AS zameld_adr_Powiat " +
            "FROM pd__Podmiot p LEFT JOIN adr__Ewid adr ON p.pd_Id=adr.adr_IdObiektu AND (adr.adr_TypAdresu=8) " +
            "LEFT JOIN sl_Gmina g_adr ON g_adr.gm_id = adr.adr_IDGMINY " +
            "LEFT JOIN adr__Ewid zameld ON p.pd_Id=zameld.adr_IdObiektu AND (zameld.adr_TypAdresu=6) " +
            "LEFT JOIN sl_Gmina g_zameld ON g_zameld.gm_id = zameld.adr_IDGMINY " +
            "LEFT JOIN sl_UrzadSkarbowy u ON p.pd_UrzSkarbowy = u.sus_Id " +
            "LEFT JOIN pd_Wspolnik w ON w.pw_Id = p.pd_IdWlasciciela " +
            "LEFT JOIN sl_Panstwo panstwo_adr ON panstwo_adr.pa_Id = adr.adr_IdPanstwo " +
            "LEFT JOIN sl_Wojewodztwo wojewodztwo_adr ON wojewodztwo_adr.woj_Id = adr.adr_IdWojewodztwo " +
            "LEFT JOIN sl_Panstwo panstwo_zameld ON panstwo_zameld.pa_Id = zameld.adr_IdPanstwo " +
            "LEFT JOIN sl_Wojewodztwo wojewodztwo_zameld ON wojewodztwo_zameld.woj_Id = zameld.adr_IdWojewodztwo WHERE " +
            "((w.pw_Id is NULL) OR (p.pd_OsobaFizyczna = 'true'))";
            // Not guarded: a failing query here, or in either group below, leaves
            // ReadDatabaseData, and GetAllData then logs the database and drops its profile.
            SqlDataAdapter da2 = new SqlDataAdapter(sql, sqlcon);
            DataSet ds2 = new DataSet();
            da2.Fill(ds2, "Collection");

            if (ds2.Tables["Collection"] != null)
            {
                foreach (DataRow dr2 in ds2.Tables["Collection"].Rows)
                {
                    try
                    {
                        var personCompany = new PersonCompanyRecord();

                        personCompany.ID_Knt_KntId = dr2["pd_Id"].ToString();
                        // Every base entity is exported with czyFirma "1" and czyPESEL "1".
                        personCompany.czyFirma = "1";
                        personCompany.czyPESEL = "1";
                        // Names, PESEL, birth data and the ZUS parts come from the owner row, so
                        // they are empty when no owner matched.
                        personCompany.pierwszeImie = dr2["pw_Imie"].ToString();
                        personCompany.drugieImie = dr2["pw_Imie2"].ToString();
                        // NIP is read from the type-8 address row, not from the entity row.
                        personCompany.NIP = dr2["adr_NIP"].ToString();
                        personCompany.PESEL = dr2["pw_Pesel"].ToString();
                        personCompany.Telefon = dr2["adr_Telefon"].ToString();
                        personCompany.Faks = dr2["adr_Faks"].ToString();
                        personCompany.Mail = dr2["pd_Email"].ToString();
                        personCompany.nazwisko = dr2["pw_Nazwisko"].ToString();

                        if (dr2["pw_DataUrodzenia"].ToString() != "")
                        {
                            DateTime dataTmp = DateTime.Parse(dr2["pw_DataUrodzenia"].ToString());
                            personCompany.dataUrodzenia = dataTmp.ToString("yyyy-MM-dd");
                        }

                        personCompany.miejsceUrodzenia = dr2["pw_MiejsceUrodzenia"].ToString();
                        personCompany.obywatelstwo = dr2["pw_Obywatelstwo"].ToString();

                        personCompany.WWW = dr2["pd_WWW"].ToString();
                        // Uses the same three-part concatenation as for employees, but reads the
                        // owner's columns.
                        personCompany.KodZUS = dr2["pw_TytulUbezpieczenia"].ToString() + dr2["pw_PrawoDoEmer"].ToString() + dr2["pw_StopienNiepelnosprawnosci"].ToString();
                        personCompany.KodUrzedu = dr2["sus_Kod"].ToString();

                        personCompany.Ulica = dr2["adr_adr_Ulica"].ToString();
                        personCompany.NrDomu = dr2["adr_adr_NrDomu"].ToString();
                        personCompany.NrLokalu = dr2["adr_adr_NrLokalu"].ToString();
                        personCompany.KodPocztowy = dr2["adr_adr_Kod"].ToString();
                        personCompany.Miejscowosc = dr2["adr_adr_Miejscowosc"].ToString();
                        personCompany.Wojewodztwo = dr2["wojewodztwo_adr_woj_Nazwa"].ToString();
                        personCompany.KodKraju = dr2["panstwo_adr_pa_KodPanstwaUE"].ToString();
                        personCompany.Poczta = dr2["adr_adr_Poczta"].ToString();

                        personCompany.Gmina = dr2["adr_adr_Gmina"].ToString();
                        personCompany.Powiat = dr2["adr_adr_Powiat"].ToString();

                        // This query has no separate address for the Dzial and Kor blocks, so both
                        // are plain copies of the main address.
                        personCompany.UlicaDzial = personCompany.Ulica;
                        personCompany.NrDomuDzial = personCompany.NrDomu;
                        personCompany.NrLokaluDzial = personCompany.NrLokalu;
                        personCompany.KodPocztowyDzial = personCompany.KodPocztowy;
                        personCompany.PocztaDzial = personCompany.Poczta;
                        personCompany.MiejscowoscDzial = personCompany.Miejscowosc;
                        personCompany.GminaDzial = personCompany.Gmina;
                        personCompany.PowiatDzial = personCompany.Powiat;
                        personCompany.WojewodztwoDzial = personCompany.Wojewodztwo;
                        personCompany.KodKrajuDzial = personCompany.KodKraju;

                        personCompany.UlicaKor = personCompany.Ulica;
                        personCompany.NrDomuKor = personCompany.NrDomu;
                        personCompany.NrLokaluKor = personCompany.NrLokalu;
                        personCompany.KodPocztowyKor = personCompany.KodPocztowy;
                        personCompany.PocztaKor = personCompany.Poczta;
                        personCompany.MiejscowoscKor = personCompany.Miejscowosc;
                        personCompany.GminaKor = personCompany.Gmina;
                        personCompany.PowiatKor = personCompany.Powiat;
                        personCompany.WojewodztwoKor = personCompany.Wojewodztwo;
                        personCompany.KrajKor = personCompany.KodKraju;

                        // The Zameldowanie block comes from the second address join (type 6), read
                        // through its own aliases.
                        personCompany.UlicaZameldowanie = dr2["zameld_adr_Ulica"].ToString();
                        personCompany.NrDomuZameldowanie = dr2["zameld_adr_NrDomu"].ToString();
                        personCompany.NrLokaluZameldowanie = dr2["zameld_adr_NrLokalu"].ToString();
                        personCompany.KodPocztowyZameldowanie = dr2["zameld_adr_Kod"].ToString();
                        personCompany.MiejscowoscZameldowanie = dr2["zameld_adr_Miejscowosc"].ToString();
                        personCompany.WojewodztwoZameldowanie = dr2["wojewodztwo_zameld_woj_Nazwa"].ToString();
                        personCompany.krajZameldowanie = dr2["panstwo_zameld_pa_KodPanstwaUE"].ToString();
                        personCompany.PocztaZameldowanie = dr2["zameld_adr_Poczta"].ToString();
                        personCompany.GminaZameldowanie = dr2["zameld_adr_Gmina"].ToString();
                        personCompany.PowiatZameldowanie = dr2["zameld_adr_Powiat"].ToString();

                        personCompany.nazwaPelna = dr2["adr_NazwaPelna"].ToString();
                        personCompany.nazwa = dr2["pd_NazwaDlaPlatnika"].ToString();
                        personCompany.REGON = dr2["pd_Regon"].ToString();
                        // pd_FormaPrawna text "0" gives RodzajPodatnika "2"; any other value,
                        // including null, gives "1".
                        personCompany.RodzajPodatnika = dr2["pd_FormaPrawna"].ToString() == "0" ? "2" : "1";
                        personCompany.WydzialGospodarczy = dr2["pd_OrganRejestrowy"].ToString();
                        personCompany.nrWpisuDoEwidencji = dr2["pd_NumerRejestru"].ToString();

                        profil.PersonCompanyList.Add(personCompany);
                    }
                    catch (Exception e)
                    {
                        StringWriter sw = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(dr2, 1, sw);
                        }
                        catch { }
                        Log.LogMsg(sql + e.TargetSite + " " + e.Message + " " + e.StackTrace);
                        Log.LogMsg("Error cause object: " + sw.ToString());
                    }
                }
            }
            #endregion

            #region // wspólnicy

            // Reads each pd_Wspolnik row with its type-6 address, its tax office and its primary
            // account with rb_TypObiektu 4. Here p is sl_Panstwo, not an entity table. adr.* is
            // the only address copy, so only gmina and powiat get aliases, and the other address
            // columns are read under their own names.
            sql = "SELECT DISTINCT w.*, adr.*, u.*, p.*, woj.*, r.*, " +
            "g.gm_Nazwa AS adr_adr_Gmina, " +
            "g.gm_Powiat AS adr_adr_Powiat " +
            "FROM pd_Wspolnik w LEFT JOIN adr__Ewid adr ON w.pw_Id=adr.adr_IdObiektu AND (adr.adr_TypAdresu=6)" +
            " LEFT JOIN sl_Gmina g ON g.gm_id = adr.adr_IDGMINY" +
            " LEFT JOIN sl_Panstwo p ON p.pa_Id = adr.adr_IdPanstwo" +
            " LEFT JOIN sl_Wojewodztwo woj ON woj.woj_Id = adr.adr_IdWojewodztwo" +
            " LEFT JOIN sl_UrzadSkarbowy u ON w.pw_IdUS = u.sus_Id" +
            " LEFT JOIN rb__RachBankowy r ON r.rb_IdObiektu = w.pw_Id AND" +
            " (r.rb_TypObiektu=4) AND" +
            " (r.rb_Podstawowy = 'true')";

            SqlDataAdapter da3 = new SqlDataAdapter(sql, sqlcon);
            DataSet ds3 = new DataSet();
            da3.Fill(ds3, "Collection");


            if (ds3.Tables["Collection"] != null)
            {
                foreach (DataRow dr3 in ds3.Tables["Collection"].Rows)
                {
                    try
                    {
                        var personCompany = new PersonCompanyRecord();


                        personCompany.ID_Knt_KntId = dr3["pw_Id"].ToString();
                        // Partners are exported as persons, with czyFirma "2", RodzajPodatnika "1"
                        // and czyPESEL "1".
                        personCompany.czyFirma = "2";
                        personCompany.RodzajPodatnika = "1";
                        personCompany.czyPESEL = "1";
                        personCompany.pierwszeImie = dr3["pw_Imie"].ToString();
                        personCompany.drugieImie = dr3["pw_Imie2"].ToString();
                        personCompany.NIP = dr3["pw_NIP"].ToString();
                        personCompany.PESEL = dr3["pw_Pesel"].ToString();
                        personCompany.Telefon = dr3["adr_Telefon"].ToString();
                        personCompany.Faks = dr3["adr_Faks"].ToString();
                        personCompany.Mail = dr3["pw_Email"].ToString();
                        personCompany.nazwisko = dr3["pw_Nazwisko"].ToString();

                        if (dr3["pw_DataUrodzenia"].ToString() != "")
                        {
                            DateTime dataTmp = DateTime.Parse(dr3["pw_DataUrodzenia"].ToString());
                            personCompany.dataUrodzenia = dataTmp.ToString("yyyy-MM-dd");
                        }

                        personCompany.miejsceUrodzenia = dr3["pw_MiejsceUrodzenia"].ToString();
                        personCompany.obywatelstwo = dr3["pw_Obywatelstwo"].ToString();
                        personCompany.KodZUS = dr3["pw_TytulUbezpieczenia"].ToString() + dr3["pw_PrawoDoEmer"].ToString() + dr3["pw_StopienNiepelnosprawnosci"].ToString();
                        personCompany.KodUrzedu = dr3["sus_Kod"].ToString();

                        personCompany.Ulica = dr3["adr_Ulica"].ToString();
                        personCompany.NrDomu = dr3["adr_NrDomu"].ToString();
                        personCompany.NrLokalu = dr3["adr_NrLokalu"].ToString();
                        personCompany.KodPocztowy = dr3["adr_Kod"].ToString();
                        personCompany.Miejscowosc = dr3["adr_Miejscowosc"].ToString();
                        // woj.* and p.* bring in woj_Nazwa and pa_KodPanstwaUE unaliased, so both
                        // are read by their plain names.
                        personCompany.Wojewodztwo = dr3["woj_Nazwa"].ToString();
                        personCompany.KodKraju = dr3["pa_KodPanstwaUE"].ToString();
                        personCompany.Poczta = dr3["adr_Poczta"].ToString();
                        personCompany.Gmina = dr3["adr_adr_Gmina"].ToString();
                        personCompany.Powiat = dr3["adr_adr_Powiat"].ToString();

                        // One address fills all three blocks: Kor and Zameldowanie are copies of
                        // the main fields.
                        personCompany.UlicaKor = personCompany.Ulica;
                        personCompany.NrDomuKor = personCompany.NrDomu;
                        personCompany.NrLokaluKor = personCompany.NrLokalu;
                        personCompany.KodPocztowyKor = personCompany.KodPocztowy;
                        personCompany.MiejscowoscKor = personCompany.Miejscowosc;
                        personCompany.WojewodztwoKor = personCompany.Wojewodztwo;
                        personCompany.KrajKor = personCompany.KodKraju;
                        personCompany.PocztaKor = personCompany.Poczta;
                        personCompany.GminaKor = personCompany.Gmina;
                        personCompany.PowiatKor = personCompany.Powiat;

                        personCompany.UlicaZameldowanie = personCompany.Ulica;
                        personCompany.NrDomuZameldowanie = personCompany.NrDomu;
                        personCompany.NrLokaluZameldowanie = personCompany.NrLokalu;
                        personCompany.KodPocztowyZameldowanie = personCompany.KodPocztowy;
                        personCompany.MiejscowoscZameldowanie = personCompany.Miejscowosc;
                        personCompany.WojewodztwoZameldowanie = personCompany.Wojewodztwo;
                        personCompany.krajZameldowanie = personCompany.KodKraju;
                        personCompany.PocztaZameldowanie = personCompany.Poczta;
                        personCompany.GminaZameldowanie = personCompany.Gmina;
                        personCompany.PowiatZameldowanie = personCompany.Powiat;

                        personCompany.NazwaBanku = dr3["rb_Bank"].ToString();
                        personCompany.Rachunek = dr3["rb_Numer"].ToString();

                        profil.PersonCompanyList.Add(personCompany);
                    }
                    catch (Exception e)
                    {
                        StringWriter sw = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(dr3, 1, sw);
                        }
                        catch { }
                        Log.LogMsg("Błąd podczas parsowania zapytania " + sql + e.TargetSite + " " + e.Message + " " + e.StackTrace);
                        Log.LogMsg("Error cause object: " + sw.ToString());
                    }



                }
            }

            #endregion


            #region //kontrahenci nie pd ani pr

            // Reads contractors from kh__Kontrahent, using the type-1 address as the main address
            // and the type-11 address as the correspondence candidate, together with the primary
            // account with rb_TypObiektu 1. The query has no filter, so every contractor row is
            // read; each row is classed as person or firm below.
            sql = "SELECT k.*, adr.*, r.*, " +
            "adr.adr_Ulica AS adr_adr_Ulica, " +
            "adr.adr_NrDomu AS adr_adr_NrDomu, " +
            "adr.adr_NrLokalu AS adr_adr_NrLokalu, " +
            "adr.adr_Kod AS adr_adr_Kod, " +
            "adr.adr_Miejscowosc AS adr_adr_Miejscowosc, " +
            "wojewodztwo_adr.woj_Nazwa AS wojewodztwo_adr_woj_Nazwa, " +
            "panstwo_adr.pa_KodPanstwaUE AS panstwo_adr_pa_KodPanstwaUE, " +
            "adr.adr_Poczta AS adr_adr_Poczta, " +
            "g_adr.gm_Nazwa AS adr_adr_Gmina, " +
            "g_adr.gm_Powiat AS adr_adr_Powiat, " +
            "kor.adr_Ulica AS kor_adr_Ulica, " +
            "kor.adr_NrDomu AS kor_adr_NrDomu, " +
            "kor.adr_NrLokalu AS kor_adr_NrLokalu, " +
            "kor.adr_Kod AS kor_adr_Kod, " +
            "kor.adr_Miejscowosc AS kor_adr_Miejscowosc, " +
            "wojewodztwo_kor.woj_Nazwa AS wojewodztwo_kor_woj_Nazwa, " +
            "panstwo_kor.pa_KodPanstwaUE AS panstwo_kor_pa_KodPanstwaUE, " +
            "kor.adr_Poczta AS kor_adr_Poczta, " +
            "g_kor.gm_Nazwa AS kor_adr_Gmina, " +
            "g_kor.gm_Powiat AS kor_adr_Powiat " +
            "FROM kh__Kontrahent k LEFT JOIN adr__Ewid adr ON k.kh_Id=adr.adr_IdObiektu AND (adr.adr_TypAdresu=1) " +
            "LEFT JOIN sl_Gmina g_adr ON g_adr.gm_id = adr.adr_IDGMINY " +
            "LEFT JOIN sl_Panstwo panstwo_adr ON panstwo_adr.pa_Id = adr.adr_IdPanstwo " +
            "LEFT JOIN sl_Wojewodztwo wojewodztwo_adr ON wojewodztwo_adr.woj_Id = adr.adr_IdWojewodztwo " +
            "LEFT JOIN adr__Ewid kor ON k.kh_Id=kor.adr_IdObiektu AND (kor.adr_TypAdresu=11) " +
            "LEFT JOIN sl_Gmina g_kor ON g_kor.gm_id = kor.adr_IDGMINY " +
            "LEFT JOIN sl_Panstwo panstwo_kor ON panstwo_kor.pa_Id = kor.adr_IdPanstwo " +
            "LEFT JOIN sl_Wojewodztwo wojewodztwo_kor ON wojewodztwo_kor.woj_Id = kor.adr_IdWojewodztwo " +
            "LEFT JOIN rb__RachBankowy r ON r.rb_IdObiektu = k.kh_Id " +
            "AND (r.rb_TypObiektu=1) AND (r.rb_Podstawowy = 'true')";


            SqlDataAdapter da4 = new SqlDataAdapter(sql, sqlcon);
            DataSet ds4 = new DataSet();
            da4.Fill(ds4, "Collection");


            if (ds4.Tables["Collection"] != null)
            {
                foreach (DataRow dr4 in ds4.Tables["Collection"].Rows)
                {
                    try
                    {
                        var personCompany = new PersonCompanyRecord();

                        personCompany.ID_Knt_KntId = dr4["kh_Id"].ToString();
                        bool khOsoba = false;
                        // TryParse accepts "True" or "False" in any letter case; a null column
                        // converts to empty text, fails to parse and leaves khOsoba false, so that
                        // row counts as a firm.
                        bool.TryParse(dr4["kh_Osoba"].ToString(), out khOsoba);

                        int czyFirma = 1;
                        if (khOsoba)
                            czyFirma = 2;


                        personCompany.czyFirma = czyFirma.ToString();
                        // czyPESEL copies czyFirma, so persons get "2" and firms get "1".
                        personCompany.czyPESEL = personCompany.czyFirma;
                        // Person-only fields (first name, PESEL, surname) are blanked for firms,
                        // and firm-only fields (nazwa, nazwaPelna, REGON) are blanked for persons,
                        // based on the czyFirma text just set.
                        personCompany.pierwszeImie = personCompany.czyFirma == "2" ? dr4["kh_Imie"].ToString() : "";
                        personCompany.NIP = dr4["adr_NIP"].ToString();
                        personCompany.PESEL = personCompany.czyFirma == "2" ? dr4["kh_PESEL"].ToString() : "";
                        personCompany.Telefon = dr4["adr_Telefon"].ToString();
                        personCompany.Faks = dr4["adr_Faks"].ToString();
                        personCompany.Mail = dr4["kh_EMail"].ToString();
                        personCompany.nazwisko = personCompany.czyFirma == "2" ? dr4["kh_Nazwisko"].ToString() : "";
                        personCompany.nazwa = personCompany.czyFirma == "1" ? dr4["adr_Nazwa"].ToString() : "";
                        personCompany.nazwaPelna = personCompany.czyFirma == "1" ? dr4["adr_NazwaPelna"].ToString() : "";
                        personCompany.REGON = personCompany.czyFirma == "1" ? dr4["kh_REGON"].ToString() : "";
                        personCompany.WWW = dr4["kh_WWW"].ToString();
                        personCompany.Rachunek = dr4["rb_Numer"].ToString();
                        personCompany.NazwaBanku = dr4["rb_Bank"].ToString();
                        personCompany.DONumer = dr4["kh_NrDowodu"].ToString();
                        personCompany.DOWydanyPrzez = dr4["kh_OrganWyd"].ToString();
                        // A missing issue date leaves DOData unset here, whereas the employee
                        // group sets it to empty text.
                        if (dr4["kh_DataWyd"].ToString() != "")
                        {
                            DateTime dataTmp = DateTime.Parse(dr4["kh_DataWyd"].ToString());
                            personCompany.DOData = dataTmp.ToString("yyyy-MM-dd");
                        }


                        personCompany.Ulica = dr4["adr_adr_Ulica"].ToString();
                        personCompany.NrDomu = dr4["adr_adr_NrDomu"].ToString();
                        personCompany.NrLokalu = dr4["adr_adr_NrLokalu"].ToString();
                        personCompany.KodPocztowy = dr4["adr_adr_Kod"].ToString();
                        personCompany.Miejscowosc = dr4["adr_adr_Miejscowosc"].ToString();
                        personCompany.Wojewodztwo = dr4["wojewodztwo_adr_woj_Nazwa"].ToString();
                        personCompany.KodKraju = dr4["panstwo_adr_pa_KodPanstwaUE"].ToString();
                        personCompany.Poczta = dr4["adr_adr_Poczta"].ToString();
                        personCompany.Gmina = dr4["adr_adr_Gmina"].ToString();
                        personCompany.Powiat = dr4["adr_adr_Powiat"].ToString();

                        // The main address is copied into the Dzial block for firms and into the
                        // Zameldowanie block for persons, never into both.
                        if (personCompany.czyFirma == "1")
                        {
                            personCompany.UlicaDzial = personCompany.Ulica;
                            personCompany.NrDomuDzial = personCompany.NrDomu;
                            personCompany.NrLokaluDzial = personCompany.NrLokalu;
                            personCompany.KodPocztowyDzial = personCompany.KodPocztowy;
                            personCompany.MiejscowoscDzial = personCompany.Miejscowosc;
                            personCompany.WojewodztwoDzial = personCompany.Wojewodztwo;
                            personCompany.KodKrajuDzial = personCompany.KodKraju;
                            personCompany.PocztaDzial = personCompany.Poczta;
                            personCompany.GminaDzial = personCompany.Gmina;
                            personCompany.PowiatDzial = personCompany.Powiat;
                        }
                        else
                        {
                            personCompany.UlicaZameldowanie = personCompany.Ulica;
                            personCompany.NrDomuZameldowanie = personCompany.NrDomu;
                            personCompany.NrLokaluZameldowanie = personCompany.NrLokalu;
                            personCompany.KodPocztowyZameldowanie = personCompany.KodPocztowy;
                            personCompany.MiejscowoscZameldowanie = personCompany.Miejscowosc;
                            personCompany.WojewodztwoZameldowanie = personCompany.Wojewodztwo;
                            personCompany.krajZameldowanie = personCompany.KodKraju;
                            personCompany.PocztaZameldowanie = personCompany.Poczta;
                            personCompany.GminaZameldowanie = personCompany.Gmina;
                            personCompany.PowiatZameldowanie = personCompany.Powiat;
                        }

                        // The separate type-11 address is used only when the text of
                        // kh_AdresKoresp is exactly "1"; otherwise the Kor block copies the main
                        // address.
                        if (dr4["kh_AdresKoresp"].ToString() == "1")
                        {
                            personCompany.UlicaKor = dr4["kor_adr_Ulica"].ToString();
                            personCompany.NrDomuKor = dr4["kor_adr_NrDomu"].ToString();
                            personCompany.NrLokaluKor = dr4["kor_adr_NrLokalu"].ToString();
                            personCompany.KodPocztowyKor = dr4["kor_adr_Kod"].ToString();
                            personCompany.MiejscowoscKor = dr4["kor_adr_Miejscowosc"].ToString();
                            personCompany.WojewodztwoKor = dr4["wojewodztwo_kor_woj_Nazwa"].ToString();
                            personCompany.KrajKor = dr4["panstwo_kor_pa_KodPanstwaUE"].ToString();
                            personCompany.PocztaKor = dr4["kor_adr_Poczta"].ToString();
                            personCompany.GminaKor = dr4["kor_adr_Gmina"].ToString();
                            personCompany.PowiatKor = dr4["kor_adr_Powiat"].ToString();
                        }
                        else
                        {
                            personCompany.UlicaKor = personCompany.Ulica;
                            personCompany.NrDomuKor = personCompany.NrDomu;
                            personCompany.NrLokaluKor = personCompany.NrLokalu;
                            personCompany.KodPocztowyKor = personCompany.KodPocztowy;
                            personCompany.MiejscowoscKor = personCompany.Miejscowosc;
                            personCompany.WojewodztwoKor = personCompany.Wojewodztwo;
                            personCompany.KrajKor = personCompany.KodKraju;
                            personCompany.PocztaKor = personCompany.Poczta;
                            personCompany.GminaKor = personCompany.Gmina;
                            personCompany.PowiatKor = personCompany.Powiat;
                        }



                        profil.PersonCompanyList.Add(personCompany);
                    }
                    catch (Exception e)
                    {
                        StringWriter sw = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(dr4, 1, sw);
                        }
                        catch { }
                        Log.LogMsg("Błąd podczas parsowania zapytania " + sql + e.TargetSite + " " + e.Message + " " + e.StackTrace);
                        Log.LogMsg("Error cause object: " + sw.ToString());
                    }

                }
            }


            #endregion

            // Reached only if no query in the last three groups threw.
            sqlcon.Close();

            return profil;
        }


        /// <summary>
        /// Reads every pd_Uzytkownik row from the database named in configDatabase into
        /// OperatorRecord objects. Any failure, including a missing table, reaches the caller;
        /// GetAllData catches it and exports without operators.
        /// </summary>
        private List<OperatorRecord> GetOperators(DbConfig configDatabase)
        {
            SqlConnection sqlcon = new SqlConnection(getConnectionString(configDatabase));

            SqlDataAdapter da = new SqlDataAdapter("SELECT * FROM pd_Uzytkownik", sqlcon);
            DataSet ds = new DataSet();
            da.Fill(ds, "Collection");

            List<OperatorRecord> userList = new List<OperatorRecord>();


            // The list follows the result order, since the query has no ORDER BY.
            foreach (DataRow dr in ds.Tables["Collection"].Rows)
            {
                OperatorRecord user = new OperatorRecord();

                user.optima_Ope_OpeID = dr["uz_Id"].ToString();
                // Unlike uz_Id, these three fields take the DataRow values without ToString.
                user.title = dr["uz_Identyfikator"];
                user.surname = dr["uz_Nazwisko"];
                user.name = dr["uz_Imie"];
                userList.Add(user);
            }

            sqlcon.Close();

            return userList;
        }




        /// <summary>
        /// Runs the whole export: one profile per dictionary entry, then operators from
        /// ConfigDatabase alone, then one XML document written to filePath. A database that throws
        /// is logged under its key and left out, so the file can hold fewer profiles than there are
        /// entries; the file is written even when none could be read.
        /// </summary>
        public void GetAllData(string filePath, Dictionary<string, DbConfig> insertDatabaseDict, DbConfig ConfigDatabase)
        {
            // A new list on each call, so profiles from an earlier call do not carry over.
            profilesDataList = new List<ProfileRecord>();
            foreach (KeyValuePair<string, DbConfig> entry in insertDatabaseDict)
            {
                try
                {
                    ProfileRecord profil = ReadDatabaseData(entry.Value);
                    profilesDataList.Add(profil);
                }
                catch (Exception e)
                {
                    // Only the message is logged here; row-level failures were already logged
                    // inside ReadDatabaseData.
                    Log.LogMsg("Błąd odczytu bazy " + entry.Key + ": " + e.Message);
                }
            }

            List<OperatorRecord> operList = null;
            try
            {
                // Read once, from the database that ConfigDatabase names, not once per profile.
                operList = GetOperators(ConfigDatabase);
            }
            catch (Exception e)
            {
                Log.LogMsg("Błąd podczas ładowania listy operatorów: " + e.Message);
            }

            ImportData importData;
            // If operators could not be read, Operators is not assigned and keeps whatever default
            // ImportData gives it.
            if (operList != null)
            {
                importData = new ImportData { Profiles = profilesDataList, Operators = operList };
            }
            else
            {
                importData = new ImportData { Profiles = profilesDataList };
            }



            // Serializacja na string
            StringWriter stringwriter = new StringWriter(new System.Text.StringBuilder());
            // Serializes into a StringWriter first; StringWriter reports UTF-16, so the XML
            // declaration says utf-16, which matches the Encoding.Unicode used for the file below.
            XmlSerializer serializer = new XmlSerializer(importData.GetType());
            var ns = new XmlSerializerNamespaces();
            serializer.Serialize(stringwriter, importData, ns);

            // With append set to false, any existing file is overwritten; Encoding.Unicode writes
            // UTF-16 little-endian with a byte-order mark.
            StreamWriter file = new StreamWriter(filePath, false, Encoding.Unicode);
            // WriteLine adds a line break after the XML.
            file.WriteLine(stringwriter.ToString());

            file.Flush();
            file.Close();
        }

        /// <summary>
        /// Config for Windows authentication; Login, Password and Nazwa stay unset.
        /// </summary>
        public DbConfig createDatabaseConfig(string serverName, string databaseName)
        {
            return new DbConfig
            {
                DatabaseName = databaseName,
                ServerName = serverName,
                Authorization = "NT=1"
            };
        }

        /// <summary>
        /// Config for a SQL login; "NT=0" is the value ReadConfigDatabase checks before it copies
        /// credentials to each database entry.
        /// </summary>
        public DbConfig createDatabaseConfig(string serverName, string databaseName, string login, string pass)
        {
            return new DbConfig
            {
                DatabaseName = databaseName,
                ServerName = serverName,
                Login = login,
                Password = pass,
                Authorization = "NT=0"
            };
        }

        /// <summary>
        /// Skips listing the server's databases and returns a one-entry dictionary for GetAllData,
        /// keyed by the given name. Nazwa is not set, so the profile title is not taken from the
        /// database name.
        /// </summary>
        public Dictionary<string, DbConfig> getSimpleDataDict(string serverName, string databaseName)
        {
            Dictionary<string, DbConfig> insertDatabaseDict = new Dictionary<string, DbConfig>();
            DbConfig config = createDatabaseConfig(serverName, databaseName);
            insertDatabaseDict[databaseName] = config;
            return insertDatabaseDict;
        }

        /// <summary>
        /// SQL-login variant of the one-entry dictionary, built through the four-argument
        /// createDatabaseConfig.
        /// </summary>
        public Dictionary<string, DbConfig> getSimpleDataDict(string serverName, string databaseName, string login, string password)
        {
            Dictionary<string, DbConfig> insertDatabaseDict = new Dictionary<string, DbConfig>();
            DbConfig config = createDatabaseConfig(serverName, databaseName, login, password);
            insertDatabaseDict[databaseName] = config;
            return insertDatabaseDict;
        }

        /// <summary>
        /// Status check for the server found through the registry; when the subkey is missing,
        /// ServerName is blank and the file reports IsInstalled False with no error message.
        /// </summary>
        public void TestConnectionStringAndWriteConfigFile(string filePath)
        {
            var ConfigDatabase = ReadRegistry();
            TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
        }

        /// <summary>
        /// Status check for an explicit server and database with Windows authentication.
        /// </summary>
        public void TestConnectionStringAndWriteConfigFile(string filePath, string serverName, string databaseName)
        {
            var ConfigDatabase = createDatabaseConfig(serverName, databaseName);
            TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
        }

        /// <summary>
        /// Status check for an explicit server and database with a SQL login.
        /// </summary>
        public void TestConnectionStringAndWriteConfigFile(string filePath, string serverName, string databaseName, string login, string password)
        {
            var ConfigDatabase = createDatabaseConfig(serverName, databaseName, login, password);
            TestConnectionStringAndWriteConfigFileInternal(filePath, ConfigDatabase);
        }

        /// <summary>
        /// Deletes any old file at filePath, tries to open and close one connection, and writes a
        /// small hand-built XML document with the result. Opening is the only test: if it succeeds,
        /// IsInstalled is True; if it fails, IsInstalled stays False and the exception message is
        /// recorded.
        /// </summary>
        private void TestConnectionStringAndWriteConfigFileInternal(string filePath, DbConfig ConfigDatabase)
        {
            string message = "";
            if (File.Exists(filePath))
            {
                // Because the old file is removed first, a run that fails before the final write
                // leaves no status file rather than an old one.
                File.Delete(filePath);
            }


            bool isInstalled = false;
            if (ConfigDatabase.ServerName != "")
            {
                try
                {
                    // Connection Timeout=3 is appended to the built string, so an unreachable
                    // server fails after about three seconds instead of the default fifteen.
                    SqlConnection sqlcon = new SqlConnection(getConnectionString(ConfigDatabase) + "; Connection Timeout=3;");
                    sqlcon.Open();
                    sqlcon.Close();
                    // Set only after Open has succeeded.
                    isInstalled = true;
                }
                catch (Exception e)
                {
                    isInstalled = false;
                    message = e.Message;
                }
            }

            string outputXml = "";
            try
            {
                // The XML is built by concatenation; text values go through
                // SecurityElement.Escape, which replaces <, >, &, quote and apostrophe with
                // entities, e.g. server A&B is written as A&amp;B.
                outputXml = "<InsertGTConnectionString>\n";
                outputXml = outputXml + "\t<IsInstalled>" + isInstalled.ToString() + "</IsInstalled>\n";
                outputXml = outputXml + "\t<ServerName>" + System.Security.SecurityElement.Escape(ConfigDatabase.ServerName) + "</ServerName>\n";
                outputXml = outputXml + "\t<DatabaseName>" + System.Security.SecurityElement.Escape(ConfigDatabase.DatabaseName) + "</DatabaseName>\n";
                outputXml = outputXml + "\t<Authorization>" + ConfigDatabase.Authorization + "</Authorization>\n";
                // RawConfig holds the ConnectionString field, not the connection string tested
                // above.
                outputXml = outputXml + "\t<RawConfig>" + System.Security.SecurityElement.Escape(ConnectionString) + "</RawConfig>\n";
                // The ErrorMessage element appears only after a failed Open.
                if (message != "")
                {
                    outputXml = outputXml + "\t<ErrorMessage>" + System.Security.SecurityElement.Escape(message) + "</ErrorMessage>\n";
                }
                outputXml += "</InsertGTConnectionString>";
            }
            catch
            {
                // Fallback if building the XML throws: a minimal document that reports IsInstalled
                // False.
                outputXml = "<InsertGTConnectionString>\n";
                outputXml = outputXml + "\t<IsInstalled>" + false.ToString() + "</IsInstalled>\n";
                outputXml += "</InsertGTConnectionString>";
            }

            // A StreamWriter with no encoding argument writes UTF-8 without a byte-order mark, and
            // this document has no XML declaration, unlike the UTF-16 export file.
            StreamWriter file = new StreamWriter(filePath);
            file.WriteLine(outputXml);


            file.Flush();
            file.Close();
        }
    }
}
