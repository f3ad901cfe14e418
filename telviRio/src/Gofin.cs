/*
 * Converts contractor records, read from a local SQLite database or from an Excel sheet, into an
 * XML import file, and writes a small XML config saying whether a database path is known.
 * DatabasePath is the shared state. ReadRegistry sets it when the expected file exists under the
 * user's AppData folder, and GetAllData or check may override it before use. The readers turn each
 * joined row into one PersonCompanyRecord inside a single ProfileRecord. GetAllData and
 * GetAllDataXLS then wrap that profile in ImportData and serialize it as UTF-16 XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using System.Data;
using System.IO;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Diagnostics;

namespace telviRio
{
    /// <summary>
    /// Holds the current database path and the last list of profiles built. DatabasePath must be
    /// set before any database read, either by ReadRegistry, by GetAllData's fileSource or by
    /// check's sourcePath.
    /// </summary>
    class Gofin
    {
        /// <summary>
        /// GetAllData and GetAllDataXLS each create this list anew and leave exactly one
        /// ProfileRecord in it, the one just read. That list is what gets serialized as
        /// ImportData.Profiles.
        /// </summary>
        public List<ProfileRecord> profilesDataList;

        /// <summary>
        /// Full path of the SQLite file, placed as it stands into the Data Source part of the
        /// connection strings. It stays null until ReadRegistry finds the file or a caller assigns
        /// it.
        /// </summary>
        public string DatabasePath;

        /// <summary>
        /// Looks up the current user's AppData folder in the Explorer User Shell Folders key.
        /// DatabasePath is set only when both the expected subfolder and the database file inside
        /// it exist; otherwise it keeps whatever value it had.
        /// </summary>
        public void ReadRegistry()
        {
            try
            {
                // Registry.GetValue returns null when the key is absent and the given default,
                // also null, when the value is absent. The as-cast plus null check therefore
                // covers both cases, as well as a value that is not a string.
                string appDataPath = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders", "AppData", null) as string;
                if (appDataPath != null)
                {
                    // The folder test is followed by a test for the file itself, so a folder
                    // without the database file leaves DatabasePath untouched.
                    if (Directory.Exists(appDataPath + "\\GofinDruki"))
                    {
                        if (File.Exists(appDataPath + "\\GofinDruki\\BazaKontrahenci.sqlite"))
                        {
                            DatabasePath = appDataPath + "\\GofinDruki\\BazaKontrahenci.sqlite";
                        }
                    }
                }
            }
            catch
            {
                // Any exception from the registry or file-system calls is logged and swallowed.
                // Callers see only an unchanged DatabasePath and must handle its still being null.
                Log.LogMsg("Błąd z dostępem do rejestru. Prosimy skontaktować się z administratorem.");
            }
        }
        /// <summary>
        /// Reads every contractor row of the SQLite database at DatabasePath into one ProfileRecord
        /// with the fixed default title, one PersonCompanyRecord per joined row. It maps fields
        /// exactly as ReadDatabaseData does. The difference is that the two lookup files are opened
        /// relative to the process's current working directory, and the connection is released by a
        /// using block.
        /// </summary>
        public ProfileRecord ReaXLSData()
        {
            ProfileRecord vResult = new ProfileRecord();
            vResult.title = "domyślna";
            // Version=3 selects the SQLite 3 file format. The using block disposes the connection
            // even when the reader loop rethrows.
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + DatabasePath + ";Version=3;"))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = conn;
                    // LEFT JOIN keeps contractors that have no Kontakt row; their t columns come
                    // back as NULL and become empty strings through ToString. A contractor with
                    // several contacts yields one row, and so one record with the same Id, per
                    // contact. The aliases give both Nazwisko columns and k.Nazwa distinct names
                    // so each table's value can be read separately.
                    cmd.CommandText = "SELECT k.Nazwisko AS k_Nazwisko, t.Nazwisko AS t_Nazwisko, k.Nazwa AS k_Nazwa, k.*, t.* FROM Kontrahent k LEFT JOIN Kontakt t ON t.Kontrahent_id = k.Id;";
                    // Both lookup tables are read whole before the query runs. Line n of KR.dat
                    // supplies the value for stored country number n, and Woj.dat does the same
                    // for province numbers. A missing file throws FileNotFoundException here,
                    // outside the logging catch below.
                    String[] tCountryFileLines = File.ReadAllLines("KR.dat");
                    String[] tWojFileLines = File.ReadAllLines("Woj.dat");
                    using (SQLiteDataReader sqlite_datareader = cmd.ExecuteReader())
                    {
                        try
                        {
                            // Each Read advances one joined row, and each row adds exactly one
                            // record, in the order the query returns them.
                            while (sqlite_datareader.Read())
                            {
                                PersonCompanyRecord vRecord = new PersonCompanyRecord();
                                vRecord.ID_Knt_KntId = sqlite_datareader["Id"].ToString();
                                // An IdentyfikatorPodatkowy of 2 puts "2" into both czyFirma and
                                // czyPESEL and later switches the title to the personal name.
                                // Every other value, NULL included, gives "1".
                                vRecord.czyFirma = (sqlite_datareader["IdentyfikatorPodatkowy"].ToString() == "2") ? "2" : "1";
                                // The mapping is inverted: StatusPrawny 2 becomes RodzajPodatnika
                                // "1", and anything else becomes "2".
                                vRecord.RodzajPodatnika = (sqlite_datareader["StatusPrawny"].ToString() == "2") ? "1" : "2";
                                vRecord.nazwa = sqlite_datareader["NazwaSkrocona"].ToString();
                                vRecord.nazwaPelna = sqlite_datareader["k_Nazwa"].ToString();
                                vRecord.czyPESEL = (sqlite_datareader["IdentyfikatorPodatkowy"].ToString() == "2") ? "2" : "1";
                                // Zero means no country and leaves KodKraju at its default. A
                                // nonzero value such as 3 takes tCountryFileLines[2], the third
                                // line. A value that does not parse, such as the empty string from
                                // NULL, leaves vRes at 0, so the index is -1 and throws
                                // IndexOutOfRangeException. A number beyond the file's line count
                                // throws the same way, and the catch below logs and rethrows it.
                                if (sqlite_datareader["Kraj"].ToString() != "0")
                                {
                                    int vRes;
                                    int.TryParse(sqlite_datareader["Kraj"].ToString(), out vRes);
                                    vRecord.KodKraju = tCountryFileLines[vRes - 1];
                                }
                                // Same one-based lookup as for Kraj, against the Woj.dat lines.
                                if (sqlite_datareader["Wojewodztwo"].ToString() != "0")
                                {
                                    int vRes;
                                    int.TryParse(sqlite_datareader["Wojewodztwo"].ToString(), out vRes);
                                    vRecord.Wojewodztwo = tWojFileLines[vRes - 1];
                                }
                                vRecord.MiejscowoscKor = sqlite_datareader["MiejscowoscKorespondencja"].ToString();
                                vRecord.PowiatKor = sqlite_datareader["PowiatKorespondencja"].ToString();
                                vRecord.GminaKor = sqlite_datareader["GminaKorespondencja"].ToString();
                                vRecord.UlicaKor = sqlite_datareader["UlicaKorespondencja"].ToString();
                                vRecord.NrDomuKor = sqlite_datareader["NumerDomuKorespondencja"].ToString();
                                vRecord.NrLokaluKor = sqlite_datareader["NumerMieszkaniaKorespondencja"].ToString();
                                vRecord.KodPocztowyKor = sqlite_datareader["KodPocztowyKorespondencja"].ToString();
                                vRecord.PocztaKor = sqlite_datareader["PocztaKorespondencja"].ToString();
                                // The correspondence country and province use the same
                                // zero-means-none rule and the same lookup tables as the main
                                // address.
                                if (sqlite_datareader["KrajKorespondencja"].ToString() != "0")
                                {
                                    int vRes;
                                    int.TryParse(sqlite_datareader["KrajKorespondencja"].ToString(), out vRes);
                                    vRecord.KrajKor = tCountryFileLines[vRes - 1];
                                }
                                if (sqlite_datareader["WojewodztwoKorespondencja"].ToString() != "0")
                                {
                                    int vRes;
                                    int.TryParse(sqlite_datareader["WojewodztwoKorespondencja"].ToString(), out vRes);
                                    vRecord.WojewodztwoKor = tWojFileLines[vRes - 1];
                                }
                                vRecord.Miejscowosc = sqlite_datareader["Miejscowosc"].ToString();
                                vRecord.Powiat = sqlite_datareader["Powiat"].ToString();
                                vRecord.Gmina = sqlite_datareader["Gmina"].ToString();
                                vRecord.Ulica = sqlite_datareader["Ulica"].ToString();
                                vRecord.NrDomu = sqlite_datareader["NumerDomu"].ToString();
                                vRecord.NrLokalu = sqlite_datareader["NumerMieszkania"].ToString();
                                vRecord.KodPocztowy = sqlite_datareader["KodPocztowy"].ToString();
                                vRecord.Poczta = sqlite_datareader["Poczta"].ToString();
                                vRecord.NIP = sqlite_datareader["Nip"].ToString();
                                vRecord.REGON = sqlite_datareader["Regon"].ToString();
                                vRecord.PESEL = sqlite_datareader["Pesel"].ToString();
                                vRecord.Telefon = sqlite_datareader["Telefon"].ToString();
                                vRecord.Faks = sqlite_datareader["Fax"].ToString();
                                vRecord.mailPrzedst = sqlite_datareader["Email"].ToString();

                                // Plec 1 gives "K"; every other value, NULL included, gives "M".
                                vRecord.plec = (sqlite_datareader["Plec"].ToString() == "1") ? "K" : "M";
                                vRecord.nazwisko = sqlite_datareader["k_Nazwisko"].ToString();
                                // The registration-address fields are copied from the main address
                                // mapped above, so these lines must stay after those assignments.
                                // A country or province left unset above stays unset here too.
                                vRecord.krajZameldowanie = vRecord.KodKraju;
                                vRecord.WojewodztwoZameldowanie = vRecord.Wojewodztwo;
                                vRecord.PowiatZameldowanie = vRecord.Powiat;
                                vRecord.GminaZameldowanie = vRecord.Gmina;
                                vRecord.UlicaZameldowanie = vRecord.Ulica;
                                vRecord.NrDomuZameldowanie = vRecord.NrDomu;
                                vRecord.NrLokaluZameldowanie = vRecord.NrLokalu;
                                vRecord.MiejscowoscZameldowanie = vRecord.Miejscowosc;
                                vRecord.KodPocztowyZameldowanie = vRecord.KodPocztowy;
                                vRecord.PocztaZameldowanie = vRecord.Poczta;
                                // Year zero means no birth date and gives an empty string.
                                // Otherwise month and day are left-padded to two digits: year
                                // 1985, month 4, day 9 gives "1985-04-09". Only the year is
                                // tested, so a zero month or day still appears as "00".
                                vRecord.dataUrodzenia = (sqlite_datareader["RokUrodzenia"].ToString() != "0") ? String.Format("{0}-{1}-{2}", sqlite_datareader["RokUrodzenia"].ToString(), sqlite_datareader["MiesiacUrodzenia"].ToString().PadLeft(2, '0'), sqlite_datareader["DzienUrodzenia"].ToString().PadLeft(2, '0')) : "";
                                vRecord.pierwszeImie = sqlite_datareader["Imie1"].ToString();
                                vRecord.drugieImie = sqlite_datareader["Imie2"].ToString();
                                // Imie and t_Nazwisko come from the joined Kontakt row and are
                                // empty for a contractor without contacts.
                                vRecord.pierwszeImiePrzedst = sqlite_datareader["Imie"].ToString();
                                vRecord.nazwiskoPrzedst = sqlite_datareader["t_Nazwisko"].ToString();
                                vRecord.nazwiskoRodowe = sqlite_datareader["NazwiskoPanienskie"].ToString();
                                vRecord.obywatelstwo = sqlite_datareader["Obywatelstwo"].ToString();
                                // Persons are titled with Imie1 and the unaliased Nazwisko column
                                // joined by a space. Everyone else takes the full name from
                                // k_Nazwa.
                                vRecord.title = (sqlite_datareader["IdentyfikatorPodatkowy"].ToString() == "2") ? sqlite_datareader["Imie1"].ToString() + " " + sqlite_datareader["Nazwisko"].ToString() : sqlite_datareader["k_Nazwa"].ToString();
                                vResult.PersonCompanyList.Add(vRecord);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The reader dump is collected in a StringWriter so it can be logged
                            // as one message. The empty inner catch stops a failure while dumping
                            // from hiding the original exception.
                            StringWriter sw = new StringWriter();

                            try
                            {
                                ObjectDumper.Write(sqlite_datareader, 1, sw);
                            }
                            catch
                            {

                            }
                            // The log entry holds the query text followed by the failing method,
                            // message and stack trace, and a second entry holds the dump. The bare
                            // throw then rethrows the original exception with its stack trace
                            // intact.
                            Log.LogMsg("Błąd podczas parsowania zapytania SELECT k.Nazwisko AS k_Nazwisko, t.Nazwisko AS t_Nazwisko, k.Nazwa AS k_Nazwa, k.*, t.* FROM Kontrahent k LEFT JOIN Kontakt t ON t.Kontrahent_id = k.Id;" + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                            Log.LogMsg("Error cause object: " + sw.ToString());
                            throw;
                        }
                    }
                }
                conn.Close();
            }
            return vResult;
        }
        /// <summary>
        /// Performs the same row-to-record mapping as ReaXLSData. Here, though, the lookup files
        /// are resolved against AppDomain.CurrentDomain.BaseDirectory, so they are found beside the
        /// executable whatever the working directory is. GetAllData uses this method.
        /// </summary>
        public ProfileRecord ReadDatabaseData()
        {
            ProfileRecord vResult = new ProfileRecord();
            vResult.title = "domyślna";
            try
            {
                // The connection is closed in the finally below rather than by a using block. The
                // outer catch only rethrows, so every exception reaches the caller unchanged after
                // the connection is closed.
                SQLiteConnection conn = new SQLiteConnection("Data Source=" + DatabasePath + ";Version=3");
                try
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = "SELECT k.Nazwisko AS k_Nazwisko, t.Nazwisko AS t_Nazwisko, k.Nazwa AS k_Nazwa, k.*, t.* FROM Kontrahent k LEFT JOIN Kontakt t ON t.Kontrahent_id = k.Id;";
                        // BaseDirectory ends with a directory separator, so plain concatenation
                        // with the file name gives a full path.
                        String[] tCountryFileLines = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "KR.dat");
                        String[] tWojFileLines = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "Woj.dat");
                        using (SQLiteDataReader sqlite_datareader = cmd.ExecuteReader())
                        {
                            try
                            {
                                while (sqlite_datareader.Read())
                                {
                                    PersonCompanyRecord vRecord = new PersonCompanyRecord();
                                    vRecord.ID_Knt_KntId = sqlite_datareader["Id"].ToString();
                                    vRecord.czyFirma = (sqlite_datareader["IdentyfikatorPodatkowy"].ToString() == "2") ? "2" : "1";
                                    vRecord.RodzajPodatnika = (sqlite_datareader["StatusPrawny"].ToString() == "2") ? "1" : "2";
                                    vRecord.nazwa = sqlite_datareader["NazwaSkrocona"].ToString();
                                    vRecord.nazwaPelna = sqlite_datareader["k_Nazwa"].ToString();
                                    vRecord.czyPESEL = (sqlite_datareader["IdentyfikatorPodatkowy"].ToString() == "2") ? "2" : "1";
                                    // Zero means no country. Otherwise stored number n picks line
                                    // n of KR.dat, and an unparsable or out-of-range value throws
                                    // into the logging catch below.
                                    if (sqlite_datareader["Kraj"].ToString() != "0")
                                    {
                                        int vRes;
                                        int.TryParse(sqlite_datareader["Kraj"].ToString(), out vRes);
                                        vRecord.KodKraju = tCountryFileLines[vRes - 1];
                                    }
                                    if (sqlite_datareader["Wojewodztwo"].ToString() != "0")
                                    {
                                        int vRes;
                                        int.TryParse(sqlite_datareader["Wojewodztwo"].ToString(), out vRes);
                                        vRecord.Wojewodztwo = tWojFileLines[vRes - 1];
                                    }
                                    vRecord.MiejscowoscKor = sqlite_datareader["MiejscowoscKorespondencja"].ToString();
                                    vRecord.PowiatKor = sqlite_datareader["PowiatKorespondencja"].ToString();
                                    vRecord.GminaKor = sqlite_datareader["GminaKorespondencja"].ToString();
                                    vRecord.UlicaKor = sqlite_datareader["UlicaKorespondencja"].ToString();
                                    vRecord.NrDomuKor = sqlite_datareader["NumerDomuKorespondencja"].ToString();
                                    vRecord.NrLokaluKor = sqlite_datareader["NumerMieszkaniaKorespondencja"].ToString();
                                    vRecord.KodPocztowyKor = sqlite_datareader["KodPocztowyKorespondencja"].ToString();
                                    vRecord.PocztaKor = sqlite_datareader["PocztaKorespondencja"].ToString();
                                    if (sqlite_datareader["KrajKorespondencja"].ToString() != "0")
                                    {
                                        int vRes;
                                        int.TryParse(sqlite_datareader["KrajKorespondencja"].ToString(), out vRes);
                                        vRecord.KrajKor = tCountryFileLines[vRes - 1];
                                    }
                                    if (sqlite_datareader["WojewodztwoKorespondencja"].ToString() != "0")
                                    {
                                        int vRes;
                                        int.TryParse(sqlite_datareader["WojewodztwoKorespondencja"].ToString(), out vRes);
                                        vRecord.WojewodztwoKor = tWojFileLines[vRes - 1];
                                    }
                                    vRecord.Miejscowosc = sqlite_datareader["Miejscowosc"].ToString();
                                    vRecord.Powiat = sqlite_datareader["Powiat"].ToString();
                                    vRecord.Gmina = sqlite_datareader["Gmina"].ToString();
                                    vRecord.Ulica = sqlite_datareader["Ulica"].ToString();
                                    vRecord.NrDomu = sqlite_datareader["NumerDomu"].ToString();
                                    vRecord.NrLokalu = sqlite_datareader["NumerMieszkania"].ToString();
                                    vRecord.KodPocztowy = sqlite_datareader["KodPocztowy"].ToString();
                                    vRecord.Poczta = sqlite_datareader["Poczta"].ToString();
                                    vRecord.NIP = sqlite_datareader["Nip"].ToString();
                                    vRecord.REGON = sqlite_datareader["Regon"].ToString();
                                    vRecord.PESEL = sqlite_datareader["Pesel"].ToString();
                                    vRecord.Telefon = sqlite_datareader["Telefon"].ToString();
                                    vRecord.Faks = sqlite_datareader["Fax"].ToString();
                                    vRecord.mailPrzedst = sqlite_datareader["Email"].ToString();

                                    vRecord.plec = (sqlite_datareader["Plec"].ToString() == "1") ? "K" : "M";
                                    vRecord.nazwisko = sqlite_datareader["k_Nazwisko"].ToString();
                                    // The registration fields mirror the main address and depend
                                    // on it having been assigned first.
                                    vRecord.krajZameldowanie = vRecord.KodKraju;
                                    vRecord.WojewodztwoZameldowanie = vRecord.Wojewodztwo;
                                    vRecord.PowiatZameldowanie = vRecord.Powiat;
                                    vRecord.GminaZameldowanie = vRecord.Gmina;
                                    vRecord.UlicaZameldowanie = vRecord.Ulica;
                                    vRecord.NrDomuZameldowanie = vRecord.NrDomu;
                                    vRecord.NrLokaluZameldowanie = vRecord.NrLokalu;
                                    vRecord.MiejscowoscZameldowanie = vRecord.Miejscowosc;
                                    vRecord.KodPocztowyZameldowanie = vRecord.KodPocztowy;
                                    vRecord.PocztaZameldowanie = vRecord.Poczta;
                                    // For example, year 2001, month 12, day 3 gives "2001-12-03",
                                    // and year 0 gives an empty string.
                                    vRecord.dataUrodzenia = (sqlite_datareader["RokUrodzenia"].ToString() != "0") ? String.Format("{0}-{1}-{2}", sqlite_datareader["RokUrodzenia"].ToString(), sqlite_datareader["MiesiacUrodzenia"].ToString().PadLeft(2, '0'), sqlite_datareader["DzienUrodzenia"].ToString().PadLeft(2, '0')) : "";
                                    vRecord.pierwszeImie = sqlite_datareader["Imie1"].ToString();
                                    vRecord.drugieImie = sqlite_datareader["Imie2"].ToString();
                                    vRecord.pierwszeImiePrzedst = sqlite_datareader["Imie"].ToString();
                                    vRecord.nazwiskoPrzedst = sqlite_datareader["t_Nazwisko"].ToString();
                                    vRecord.nazwiskoRodowe = sqlite_datareader["NazwiskoPanienskie"].ToString();
                                    vRecord.obywatelstwo = sqlite_datareader["Obywatelstwo"].ToString();
                                    // Persons get Imie1 and Nazwisko as the title; others get
                                    // k_Nazwa.
                                    vRecord.title = (sqlite_datareader["IdentyfikatorPodatkowy"].ToString() == "2") ? sqlite_datareader["Imie1"].ToString() + " " + sqlite_datareader["Nazwisko"].ToString() : sqlite_datareader["k_Nazwa"].ToString();
                                    vResult.PersonCompanyList.Add(vRecord);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                StringWriter sw = new StringWriter();

                                try
                                {
                                    ObjectDumper.Write(sqlite_datareader, 1, sw);
                                }
                                catch
                                {

                                }
                                // Logs the query, the failing method, the message and the stack
                                // trace before the bare throw passes the original exception on.
                                Log.LogMsg("Błąd podczas parsowania zapytania SELECT k.Nazwisko AS k_Nazwisko, t.Nazwisko AS t_Nazwisko, k.Nazwa AS k_Nazwa, k.*, t.* FROM Kontrahent k LEFT JOIN Kontakt t ON t.Kontrahent_id = k.Id;" + ex.TargetSite + " " + ex.Message + " " + ex.StackTrace);
                                Log.LogMsg("Error cause object: " + sw.ToString());
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on both success and failure, so the connection is closed even when the
                    // reader loop rethrows.
                    conn.Close();
                }
            }
            catch
            {
                throw;
            }
            return vResult;
        }
        /// <summary>
        /// Reads the database into a single profile and writes it as XML to fileOut, replacing any
        /// existing file. A non-null fileSource overrides DatabasePath, and the field keeps the new
        /// value for later calls.
        /// </summary>
        public void GetAllData(string fileOut, string fileSource = null)
        {
            if (fileSource != null)
            {
                DatabasePath = fileSource;
            }
            // A path starting with two backslashes, that is a UNC path, gets two more prepended:
            // \\server\share\db.sqlite becomes \\\\server\share\db.sqlite before ReadDatabaseData
            // builds its connection string. DatabasePath must be non-null and at least two
            // characters long here, or Substring throws.
            if (DatabasePath.Substring(0, 2) == "\\\\")
            {
                DatabasePath = "\\\\" + DatabasePath;
            }
            // A new list on each call, so results from earlier calls are dropped.
            profilesDataList = new List<ProfileRecord>();
            var vProfileRecord = ReadDatabaseData();
            profilesDataList.Add(vProfileRecord);

            // Only Profiles is filled; Operators is set explicitly to null.
            ImportData importData = new ImportData
            {
                Profiles = profilesDataList,
                Operators = null
            };
            // Serializing into a StringWriter makes XmlSerializer write an XML declaration naming
            // utf-16, the StringWriter's encoding. Encoding.Unicode below writes UTF-16
            // little-endian with a byte-order mark, so the declaration and the file bytes agree.
            // Changing one of these without the other makes them disagree.
            StringWriter sw = new StringWriter(new StringBuilder());
            XmlSerializer serializer = new XmlSerializer(importData.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            serializer.Serialize(sw, importData, ns);
            // Passing false for append overwrites fileOut. WriteLine adds a trailing line break
            // after the document.
            StreamWriter writer = new StreamWriter(fileOut, false, Encoding.Unicode);
            writer.WriteLine(sw.ToString());
            writer.Flush();
            writer.Close();
        }
        /// <summary>
        /// Loads every row of the worksheet named Podmioty from an Excel file into a DataTable
        /// through OLE DB. A missing file throws an exception whose message contains the path. The
        /// extension picks the provider: .xlsx uses ACE 12.0, and everything else, .xls included,
        /// uses Jet 4.0, which is available only to 32-bit processes.
        /// </summary>
        private static DataTable ReadSheet(string pathName)
        {
            string sheetName = "Podmioty";

            // 2.若沒給工作表名稱 使用預設工作表名稱
            DataTable dt = new DataTable();
            string connectionString = string.Empty;
            if (string.IsNullOrEmpty(sheetName))
                sheetName = "Sheet1";

            FileInfo fi = new FileInfo(pathName);

            if (!fi.Exists)
                throw new Exception("Błąd, Plik " + pathName + " nie istnieje!");

            string extension = fi.Extension;

            switch (extension)
            {
                case ".xls":
                    // HDR=Yes makes the first sheet row supply the column names that ReadXLSData
                    // looks up. IMEX=1 reads mixed-type columns as text, which matches
                    // ReadXLSData's string comparisons.
                    connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + pathName + ";Extended Properties='Excel 8.0;HDR=Yes;IMEX=1;'";
                    break;
                case ".xlsx":
                    connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + pathName + ";Extended Properties='Excel 12.0;HDR=Yes;IMEX=1;'";
                    break;
                default:
                    connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + pathName + ";Extended Properties='Excel 8.0;HDR=Yes;IMEX=1;'";
                    break;
            }

            OleDbConnection conn = new OleDbConnection(connectionString); //使用 OleDb 建立 EXCEL 的連線。
            // The sheet name in brackets with a trailing $ is the OLE DB syntax for a whole
            // worksheet. Fill opens and closes the connection itself because it receives it
            // closed.
            OleDbDataAdapter ada = new OleDbDataAdapter(string.Format("select * from [{0}$]", sheetName), conn);
            ada.Fill(dt);

            return dt;
        }

        /// <summary>
        /// Maps each row of the sheet table to a PersonCompanyRecord, like the database readers but
        /// with text labels in place of numeric codes. Country and province cells are used as they
        /// stand, with BRAK_DANYCH meaning no value. Phone, fax, email and the contact-person
        /// fields are not set here, and all rows go into one ProfileRecord with the default title.
        /// </summary>
        public ProfileRecord ReadXLSData(DataTable tbContainer)
        {
            ProfileRecord vResult = new ProfileRecord();
            vResult.title = "domyślna";
            // Select() without a filter returns all rows in table order, so the records keep the
            // sheet's row order. A column named below that the sheet lacks makes the indexer throw
            // ArgumentException, and nothing in this method catches it.
            DataRow[] drSelect = tbContainer.Select();
            for (int i = 0; i < drSelect.Length; i++)
            {
                PersonCompanyRecord vRecord = new PersonCompanyRecord();
                // The label PESEL marks a person and gives "2" in both flags; any other text gives
                // "1".
                vRecord.czyFirma = (drSelect[i]["IdentyfikatorPodatkowy"].ToString() == "PESEL") ? "2" : "1";
                vRecord.czyPESEL = (drSelect[i]["IdentyfikatorPodatkowy"].ToString() == "PESEL") ? "2" : "1";
                // Cells "1990", "7" and "15" give "1990-07-15". An empty year cell is not "0", so
                // empty year, month and day cells give "-00-00".
                vRecord.dataUrodzenia = (drSelect[i]["RokUrodzenia"].ToString() != "0") ? String.Format("{0}-{1}-{2}", drSelect[i]["RokUrodzenia"].ToString(), drSelect[i]["MiesiacUrodzenia"].ToString().PadLeft(2, '0'), drSelect[i]["DzienUrodzenia"].ToString().PadLeft(2, '0')) : "";
                vRecord.ID_Knt_KntId = drSelect[i]["Id"].ToString();
                // Only this exact label yields RodzajPodatnika "1"; every other value, an empty
                // cell included, yields "2".
                vRecord.RodzajPodatnika = (drSelect[i]["StatusPrawny"].ToString() == "PODMIOT_NIEBEDACY_OSOBA_FIZYCZNA") ? "1" : "2";
                vRecord.nazwa = drSelect[i]["NazwaSkrocona"].ToString();
                vRecord.nazwaPelna = drSelect[i]["Nazwa"].ToString();
                // The sentinel leaves KodKraju unset. Any other text, an empty cell included, is
                // copied as it stands, since no lookup file is used on this path.
                if (drSelect[i]["Kraj"].ToString() != "BRAK_DANYCH")
                {
                    vRecord.KodKraju = drSelect[i]["Kraj"].ToString();
                }
                if (drSelect[i]["Wojewodztwo"].ToString() != "BRAK_DANYCH")
                {
                    vRecord.Wojewodztwo = drSelect[i]["Wojewodztwo"].ToString();
                }
                vRecord.MiejscowoscKor = drSelect[i]["MiejscowoscKorespondencja"].ToString();
                vRecord.PowiatKor = drSelect[i]["PowiatKorespondencja"].ToString();
                vRecord.GminaKor = drSelect[i]["GminaKorespondencja"].ToString();
                vRecord.UlicaKor = drSelect[i]["UlicaKorespondencja"].ToString();
                vRecord.NrDomuKor = drSelect[i]["NumerDomuKorespondencja"].ToString();
                vRecord.NrLokaluKor = drSelect[i]["NumerMieszkaniaKorespondencja"].ToString();
                vRecord.KodPocztowyKor = drSelect[i]["KodPocztowyKorespondencja"].ToString();
                vRecord.PocztaKor = drSelect[i]["PocztaKorespondencja"].ToString();
                // Correspondence country and province follow the same sentinel rule as the main
                // address.
                if (drSelect[i]["KrajKorespondencja"].ToString() != "BRAK_DANYCH")
                {
                    vRecord.KrajKor = drSelect[i]["KrajKorespondencja"].ToString();
                }
                if (drSelect[i]["WojewodztwoKorespondencja"].ToString() != "BRAK_DANYCH")
                {
                    vRecord.WojewodztwoKor = drSelect[i]["WojewodztwoKorespondencja"].ToString();
                }
                vRecord.Miejscowosc = drSelect[i]["Miejscowosc"].ToString();
                vRecord.Powiat = drSelect[i]["Powiat"].ToString();
                vRecord.Gmina = drSelect[i]["Gmina"].ToString();
                vRecord.Ulica = drSelect[i]["Ulica"].ToString();
                vRecord.NrDomu = drSelect[i]["NumerDomu"].ToString();
                vRecord.NrLokalu = drSelect[i]["NumerMieszkania"].ToString();
                vRecord.KodPocztowy = drSelect[i]["KodPocztowy"].ToString();
                vRecord.Poczta = drSelect[i]["Poczta"].ToString();
                vRecord.NIP = drSelect[i]["Nip"].ToString();
                vRecord.REGON = drSelect[i]["Regon"].ToString();
                vRecord.PESEL = drSelect[i]["Pesel"].ToString();

                // Only KOBIETA gives "K"; any other text gives "M".
                vRecord.plec = (drSelect[i]["Plec"].ToString() == "KOBIETA") ? "K" : "M";
                vRecord.nazwisko = drSelect[i]["Nazwisko"].ToString();
                // The registration address copies the main address assigned above, including any
                // field the sentinel left unset.
                vRecord.krajZameldowanie = vRecord.KodKraju;
                vRecord.WojewodztwoZameldowanie = vRecord.Wojewodztwo;
                vRecord.PowiatZameldowanie = vRecord.Powiat;
                vRecord.GminaZameldowanie = vRecord.Gmina;
                vRecord.UlicaZameldowanie = vRecord.Ulica;
                vRecord.NrDomuZameldowanie = vRecord.NrDomu;
                vRecord.NrLokaluZameldowanie = vRecord.NrLokalu;
                vRecord.MiejscowoscZameldowanie = vRecord.Miejscowosc;
                vRecord.KodPocztowyZameldowanie = vRecord.KodPocztowy;
                vRecord.PocztaZameldowanie = vRecord.Poczta;
                vRecord.dataUrodzenia = (drSelect[i]["RokUrodzenia"].ToString() != "0") ? String.Format("{0}-{1}-{2}", drSelect[i]["RokUrodzenia"].ToString(), drSelect[i]["MiesiacUrodzenia"].ToString().PadLeft(2, '0'), drSelect[i]["DzienUrodzenia"].ToString().PadLeft(2, '0')) : "";
                vRecord.pierwszeImie = drSelect[i]["Imie1"].ToString();
                vRecord.drugieImie = drSelect[i]["Imie2"].ToString();
                vRecord.nazwiskoRodowe = drSelect[i]["NazwiskoPanienskie"].ToString();
                vRecord.obywatelstwo = drSelect[i]["Obywatelstwo"].ToString();
                // The title depends on czyPESEL, so this line must stay after it. Persons get
                // Imie1 and Nazwisko joined by a space; others get the Nazwa cell.
                vRecord.title = (vRecord.czyPESEL == "2") ? drSelect[i]["Imie1"].ToString() + " " + drSelect[i]["Nazwisko"].ToString() : drSelect[i]["Nazwa"].ToString();
                vResult.PersonCompanyList.Add(vRecord);
            }
            return vResult;
        }
        /// <summary>
        /// Excel counterpart of GetAllData. It reads the Podmioty sheet of fileIn, maps it into one
        /// profile and writes the same ImportData XML as UTF-16 to fileOut, overwriting it.
        /// DatabasePath is neither read nor changed.
        /// </summary>
        public void GetAllDataXLS(string fileIn, string fileOut)
        {
            profilesDataList = new List<ProfileRecord>();
            var dataTable = ReadSheet(fileIn);
            var vProfileRecord = ReadXLSData(dataTable);
            profilesDataList.Add(vProfileRecord);

            ImportData importData = new ImportData
            {
                Profiles = profilesDataList,
                Operators = null
            };
            // Same serialization as in GetAllData, so both outputs share the utf-16 declaration
            // and the UTF-16 file encoding.
            StringWriter sw = new StringWriter(new StringBuilder());
            XmlSerializer serializer = new XmlSerializer(importData.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            serializer.Serialize(sw, importData, ns);
            StreamWriter writer = new StreamWriter(fileOut, false, Encoding.Unicode);
            writer.WriteLine(sw.ToString());
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Rewrites configFile as a small XML document. When a database path is known, IsInstalled
        /// is True and the path element holds the path; otherwise only IsInstalled False is
        /// written. A non-null sourcePath overrides DatabasePath first and stays in the field.
        /// </summary>
        public void check(string configFile, string sourcePath)
        {
            // The old file is deleted up front. The new one written at the end is created
            // whichever branch ran.
            if (System.IO.File.Exists(configFile)) System.IO.File.Delete(configFile);

            if (sourcePath != null)
            {
                DatabasePath = sourcePath;
            }

                String lines = "";
            try
            {
                // A null DatabasePath is turned into an exception so the catch writes the
                // not-installed form.
                if (DatabasePath == null) throw new FileNotFoundException();
                lines = "<GofinConfig>\n";
                // true.ToString() produces "True" and false.ToString() produces "False", so
                // readers of this file see those capitalized spellings.
                lines = lines + "\t<IsInstalled>" + true.ToString() + "</IsInstalled>\n";
                // SecurityElement.Escape replaces &, <, >, quotes and apostrophes with XML
                // entities, so any path text keeps the element well-formed.
                lines = lines + "\t<GofinDatabase>" + System.Security.SecurityElement.Escape(DatabasePath) + "</GofinDatabase>\n";
                lines = lines + "</GofinConfig>";
            }
            catch
            {
                lines = "<GofinConfig>\n";
                lines = lines + "\t<IsInstalled>" + false.ToString() + "</IsInstalled>\n";
                lines = lines + "</GofinConfig>";
            }
            // StreamWriter with only a path writes UTF-8 without a byte-order mark and overwrites
            // the file, unlike the UTF-16 output of the export methods. The element lines are
            // separated by \n only.
            StreamWriter writer = new StreamWriter(configFile);
            writer.WriteLine(lines);
            writer.Flush();
            writer.Close();

        }
    }
}
