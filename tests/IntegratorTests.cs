/*
 * Tests the integrator with USERPROFILE pointed at a new temporary folder, so the code under test
 * writes its Documents folders, CSV, config.xml and logs there and the tests read them back. Modal
 * windows are answered by WinForms timers whose ticks run inside the modal message loop. The tests
 * then check which form types were closed and what the logs contain. Private members and one
 * internal controller type are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using telviRio;
using telviRio.integrator;
using telviRio.integrator.optima.gui;
using telviRio.integrator.wapro;
using Xunit;

// K1 to K4 of the K24 integrator without the K24 services; SQL Server is not here, so K3 and K4 end
// in their connection-error path. USERPROFILE points at a temporary home for each test.
public class IntegratorTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder; the GUID in
    /// "N" format makes the name unique and free of dashes.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "k24int-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read before the constructor overwrites it, so Dispose can restore it; if it was unset this
    /// is null, and setting null removes the variable again.
    /// </summary>
    readonly string oldProfile = Environment.GetEnvironmentVariable("USERPROFILE");
    // a closed local port; the adapter puts the server name into its connection string as given,
    // so the short timeout rides along (SqlClient retries a refused connection until it times out)
    const string NoSqlServer = "127.0.0.1,1; Connect Timeout=1";

    public IntegratorTests()
    {
        Directory.CreateDirectory(home);
        // Every path the tests check sits under home/Documents, so the code under test must build
        // its folders from this variable.
        Environment.SetEnvironmentVariable("USERPROFILE", home);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("USERPROFILE", oldProfile);
        // Recursive, so the CSV, config.xml and logs the test left behind go with the folder.
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Expects exactly one file named namePart + "_*.log" (Log("integrator") matches
    /// integrator_*.log); Single throws on none or several, which fails the test.
    /// </summary>
    string Log(string namePart) => File.ReadAllText(Directory.GetFiles(Path.Combine(home, "Documents", "k24_calvitro_logs"), namePart + "_*.log").Single());

    // Closes every window that the code under test opens modally (message boxes, error forms).
    static Timer DismissDialogs(List<string> closed)
    {
        // A WinForms Timer raises Tick through the UI thread's message loop, so it still fires
        // while the test thread is blocked inside a modal ShowDialog.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            // ToList copies the forms first because Close changes Application.OpenForms during the
            // loop; hidden forms are skipped, and each closed form's type name is recorded in
            // order for the caller's assertion.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
            {
                closed.Add(form.GetType().Name);
                form.Close();
            }
        };
        timer.Start();
        // Returned already running; the caller's using disposes it, which stops the ticks once the
        // call under test returns.
        return timer;
    }

    [Fact]
    public void K1_PanelHasIntegrateButtonForOptimaAndWapro()
    {
        using (var window = new IntegrationWindow(telviRio.Program.IntegrationActions("localhost")))
        {
            Assert.Equal(new[] { "Integruj", "Integruj" }, window.Controls.OfType<Button>().Select(b => b.Text));
            // Skip(1) leaves the first label out, so only the labels after it must read Optima
            // then Wapro.
            Assert.Equal(new[] { "Optima", "Wapro" }, window.Controls.OfType<Label>().Skip(1).Select(l => l.Text));
        }
    }

    [Fact]
    public void K2_CsvCompaniesMatchedByNipIntoConfigXml()
    {
        string dir = Path.Combine(home, "Documents", "k24optima");
        Directory.CreateDirectory(dir);
        // NIPs written with dashes, spaces and a PL prefix must match the digit-only K24 NIPs
        // below (525-000-12-33 becomes 5250001233); the third row has no K24 client.
        File.WriteAllLines(Path.Combine(dir, "kontrahenci.csv"), new[] { "Id;Nazwa;NIP", "1;Piekarnia;525-000-12-33", "2;Nowak;PL 777 111 22 26", "3;Róża;113-285-38-69" });

        var gui = new OptimaGuiController("localhost");
        var controller = gui.controller;
        // The CSV reader is private, so it is invoked by reflection with no arguments; the cast
        // fails the test if it stops returning List<K24Person>.
        controller.erpCompanies = (List<K24Person>)typeof(OptimaGuiController).GetMethod("GetOptimaCompaniesFromCsv", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gui, null);
        controller.calviTroServerService = new CalviTroServerService("http://localhost:9100", "http://localhost:8080", "http://localhost:9700");
        // p-1 and p-2 match CSV rows 1 and 2 by NIP; p-3 matches none and must not appear
        // anywhere.
        controller.k24Clients = new List<K24Person>
        {
            new K24Person { NIP = "5250001233", profileId = "p-1", email = "a@example.pl" },
            new K24Person { NIP = "7771112226", profileId = "p-2", email = "b@example.pl" },
            new K24Person { NIP = "9999999999", profileId = "p-3" }
        };
        controller.matchERPK24Companies(controller.erpCompanies);
        // Each match gets the token "pat-" + profileId instead of a server fetch, so the token
        // written to the config is known, e.g. pat-p-2.
        controller.matchedList.ForEach(m => m.eat = "pat-" + m.profileId);
        controller.generateConfigXml();

        Assert.Equal(new[] { "1/p-1", "2/p-2" }, controller.matchedList.Select(m => m.erpId + "/" + m.profileId));
        // Róża's NIP sanitizes to 1132853869, which no K24 client has, so she is the single
        // unmatched company.
        Assert.Equal("Róża", Assert.Single(controller.unmatchedList).name);
        string config = File.ReadAllText(Path.Combine(dir, "config.xml"));
        Assert.Contains("<url>http://localhost:8080</url>", config);
        // Spaces and line breaks are stripped first, so the check does not depend on how the XML
        // is indented.
        Assert.Contains("<optima-id>2</optima-id><profile-id>p-2</profile-id><calvitro-api-token>pat-p-2</calvitro-api-token>", config.Replace(" ", "").Replace("\r", "").Replace("\n", ""));
    }

    [Fact]
    public void K2_CancelledK24LoginEndsWithoutClientsOrConfig()
    {
        string dir = Path.Combine(home, "Documents", "k24optima");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "kontrahenci.csv"), new[] { "Id;Nazwa;NIP", "1;Piekarnia;525-000-12-33" });
        // "Dalej" on the welcome form, "Anuluj" on the K24 login
        using (var timer = new Timer { Interval = 200 })
        {
            // Each tick answers every visible WizardForm: the K24 login form with its CancelButton
            // ("Anuluj"), any other with its AcceptButton ("Dalej"); PerformClick runs the
            // button's Click handler, which marks the close as the button's, so no confirmation
            // question appears.
            timer.Tick += (s, e) =>
            {
                foreach (WizardForm form in Application.OpenForms.OfType<WizardForm>().Where(f => f.Visible).ToList())
                    ((Button)(form is K24DataForm ? form.CancelButton : form.AcceptButton)).PerformClick();
            };
            timer.Start();
            // Start shows the wizard windows modally and returns only after the cancelled login
            // ends the flow.
            try { new OptimaGuiController("localhost").Start(); }
            finally { Application.DoEvents(); } // takes the quit message of Application.Exit, which would end the next test's dialogs
        }
        // The login view was started but the client list was never fetched, so no matching ran and
        // no config.xml was written.
        Assert.Contains("Uruchamiam widok połączenia z k24", Log("integrator"));
        Assert.DoesNotContain("Pobieram listę klientów z k24", Log("integrator"));
        Assert.False(File.Exists(Path.Combine(dir, "config.xml")));
    }

    [Fact]
    public void K3_UnreachableWaproDatabaseGivesNoCompanies()
    {
        // The server name carries the one-second timeout, so connect fails quickly instead of
        // blocking the test.
        var adapter = new WaproSqlAdapter(NoSqlServer, "WAPRO", "sa", "haslo");
        var closed = new List<string>();
        using (DismissDialogs(closed))
            Assert.Null(new WaproIntegratorController().getWaproCompanies(adapter, adapter.connect()));
        // Exactly one window, a MessageBoxForm with the connection error, appeared before
        // getWaproCompanies returned null.
        Assert.Equal(new[] { "MessageBoxForm" }, closed);
        Assert.Contains("Błąd połączenia z bazą", Log("integrator"));
    }

    [Fact]
    public void K4_ImportWithUnreachableDatabaseEndsInErrorWithoutExchangeFile()
    {
        string dir = Path.Combine(home, "Documents", "k24wapro");
        Directory.CreateDirectory(dir);
        // One client (wapro-id 1, profile p-1) and a waprodb connection string aimed at the closed
        // port, so the database step of the import fails.
        File.WriteAllText(Path.Combine(dir, "config.xml"), "<config><auth><calvitro-api><url>http://localhost:8080</url></calvitro-api>" +
            "<waprodb>Server=127.0.0.1,1; Integrated Security=True; Database=WAPRO</waprodb></auth><clients><list>" +
            "<client><wapro-id>1</wapro-id><profile-id>p-1</profile-id><calvitro-api-token>pat-1</calvitro-api-token></client></list></clients></config>");
        // the sequence as the command line starts it: an error form and no success message
        var gui = Activator.CreateInstance(typeof(telviRio.Program).Assembly.GetType("telviRio.integrator.wapro.gui.WaproGuiController"), "localhost", null);
        var closed = new List<string>();
        // The controller type is not referenced at compile time, so it is created by its full name
        // with "localhost" and null, and RunK24ImportSequence is invoked for profile p-1.
        using (DismissDialogs(closed))
            gui.GetType().GetMethod("RunK24ImportSequence").Invoke(gui, new object[] { "p-1" });

        // Only the error form appeared; a success message would have added another name.
        Assert.Equal(new[] { "CriticalErrorForm" }, closed);
        string log = Log("wapro_import_eksport");
        // The config was read, but contractor extraction never succeeded and no wymiana folder was
        // created, so no exchange file exists.
        Assert.Contains("Dane klienta z pliku konfiguracyjnego zaczytane.", log);
        Assert.DoesNotContain("Dane kontrahentów wyciągnięte poprawnie", log);
        Assert.False(Directory.Exists(Path.Combine(dir, "wymiana")));
    }

    [Fact]
    public void SanitizeNIP_DigitsForMatching_LettersKeptForTaxNumbers()
    {
        // With false only digits remain ("PL 123-456-78-90" becomes 1234567890); with true letters
        // stay and spaces, dashes and dots go ("DE 123.456.789" becomes DE123456789); null gives
        // an empty string.
        Assert.Equal("1234567890", DataUtil.SanitizeNIP("PL 123-456-78-90", false));
        Assert.Equal("PL1234567890", DataUtil.SanitizeNIP("PL 123-456-78-90", true));
        Assert.Equal("DE123456789", DataUtil.SanitizeNIP("DE 123.456.789", true));
        Assert.Equal("", DataUtil.SanitizeNIP(null, false));
    }
}
