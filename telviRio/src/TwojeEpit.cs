/*
 * Logs into the e-PIT tax portal inside an embedded browser and sends the user's prefilled return
 * data back to a local client. When a port is set, Start listens on loopback and reads one XML
 * request ending in '$' that fills the taxpayer and spouse fields; it then navigates the browser.
 * checkUrl, browser_Navigated and browser_Navigating react to each URL by filling forms, clicking
 * buttons and injecting scripts that copy captured API responses into the document title, and
 * Browser_DocumentTitleChanged picks those up. sendData either finishes or hands over to
 * onLogInCompleted, a timer-driven step machine for the spouse login whose progress lives in
 * boolean flags. Progress, status and result chunks all leave through sendDataEnd, which writes
 * "|||||"-terminated chunks to the socket, collects them in OutData and passes OutData to the base
 * ThreadAbortFunction on the final chunk.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq;
using Microsoft.Win32;

namespace telviRio
{
    /// <summary>
    /// Status record that sendDataStatus serializes to JSON; in the shown calls type is "msg" for
    /// progress, "warning" or "err", value holds the message text, and status is 0 for progress,
    /// 200 for warnings and 100 or 4xx for errors.
    /// </summary>
    class TwojEpitStatus
    {
        public string type;
        public string value;
        public int status;
    }

    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [ComVisible(true), DockingAttribute(DockingBehavior.AutoDock)]
    public partial class TwojEpit : BrowserScratch
    {
        /// <summary>
        /// Login method selector: PODPIS_KWOTA picks the tax-data login that fills amounts and gets
        /// the aTimer time limit, PODPIS_PZ picks the external login handled by tryLogInPZ, and
        /// PODPIS_EOBYWATEL clicks the register-method element; any other value clicks nothing on
        /// the account selection page.
        /// </summary>
        public const int PODPIS_KWOTA = 1;
        public const int PODPIS_PZ = 2;
        public const int PODPIS_EOBYWATEL = 3;

        /// <summary>
        /// One loopback listener and the single client it accepts per Start; Dispose closes them
        /// only when a client was accepted.
        /// </summary>
        TcpClient clientSocket;
        TcpListener serverSocket;
        /// <summary>
        /// Taxpayer login data, filled from the podatnikInput element of the request when a port is
        /// used, and typed verbatim into the login form by tryLogIn.
        /// </summary>
        public string NIPPESEL;
        public string dataUrodzenia;
        public string kwotaPoprzedniRok;
        public string kwotaAktualnyRok;
        public string kwotaNadplatyZaplaty;
        /// <summary>
        /// Fields ending in M describe the spouse and come from malzonekInput; a non-null NIPPESELM
        /// makes sendData start the spouse flow instead of finishing.
        /// </summary>
        public string NIPPESELM;
        public string dataUrodzeniaM;
        public string kwotaPoprzedniRokM;
        public string kwotaAktualnyRokM;
        public string kwotaNadplatyZaplatyM;
        public string imieOjcaM = "";
        /// <summary>
        /// Read by InitializeComponent to decide whether aTimer exists, so it must be set before
        /// the form is built; every later access to aTimer is guarded by the same PODPIS_KWOTA
        /// check.
        /// </summary>
        public int typAutoryzacji = PODPIS_KWOTA;
        /// <summary>
        /// When true, Start only shows the browser and hooks checkUrl, with none of the title,
        /// error or navigation handlers, so no data capture takes place.
        /// </summary>
        public bool browserInfo = false;

        /// <summary>
        /// Overall time limit: when it fires, aTimer_Tick ends the run with an error.
        /// </summary>
        System.Windows.Forms.Timer aTimer;
        System.Windows.Forms.Timer aTimer_ZlozKorekte;
        System.Windows.Forms.Timer onLogInCompletedTimer;
        System.Windows.Forms.Timer tryLogInTimer;
        System.Windows.Forms.Timer userConsentTimer;
        System.Windows.Forms.Timer watchDogTimer;

        /// <summary>
        /// Stays null when no client is connected; Progress and sendDataEnd test it to decide
        /// whether anything is written to a socket.
        /// </summary>
        private NetworkStream networkStream;
        private int port;
        /// <summary>
        /// Set when the spouse's "zatwierdź" button is clicked, so the next captured response is
        /// treated as the joint result in sendData.
        /// </summary>
        private bool malzonekAuth = false;
        /// <summary>
        /// Step flags for onLogInCompleted, set in this order: the "Potwierdź" click sets
        /// potwierdzMalzonek, filling the spouse inputs sets zalogujMalzonek, the "zaloguj
        /// małżonka" click sets zatwierdzMalzonek, and the amount or father's-name step sets
        /// zatwierdzMalzonekiWpisalKwote.
        /// </summary>
        private bool potwierdzMalzonek = false;
        private bool zatwierdzMalzonek = false;
        private bool zatwierdzMalzonekiWpisalKwote = false;
        private bool zalogujMalzonek = false;
        private bool yourpitSent = false;
        /// <summary>
        /// Taxpayer's captured response, kept while the spouse flow runs so that a failed spouse
        /// login can still deliver the taxpayer-only data.
        /// </summary>
        private string returnData = null;
        /// <summary>
        /// Spouse form inputs found by onLogInCompleted; InputMalzonekOnGotFocus uses which of them
        /// are null to tell which fill stage it is in.
        /// </summary>
        private HtmlElement inputKwotaNadplatyZaplatyM = null;
        private HtmlElement inputImieOjcaM = null;
        /// <summary>
        /// Count visits to the login page; see checkUrl for how the third return to it ends the
        /// run.
        /// </summary>
        private bool alreadyLogged = false;
        private bool restartLogged = false;
        /// <summary>
        /// Makes sendDataEnd's detour to the sent-forms page happen at most once.
        /// </summary>
        private bool przejdzDoWyslanychPITow = false;
        private bool wspolnieZMalzonkiem = false;
        private bool wspolnieZMalzonkiemStart = false;
        /// <summary>
        /// False until the first "_twojEPITPoprz:" title; after that, every captured previous-year
        /// response is sent as final.
        /// </summary>
        private bool przejdzDoKorekty = false;
        /// <summary>
        /// When true, the first successful final result does not end the run but navigates to the
        /// sent-forms page to capture the previous year's data.
        /// </summary>
        public bool wczytajKwotePoprzRok = false;
        private bool yourpitcurrent = false;
        private int powtorzBladUwierzytelnienia;
        /// <summary>
        /// Every chunk sent, each followed by "|||||\r\n"; handed to the base class when the run
        /// ends.
        /// </summary>
        private string OutData;
        /// <summary>
        /// Set by readMock when the file exists; it stops sendDataEnd from navigating to the
        /// sent-forms page.
        /// </summary>
        private bool _mock;
        private string mockFilePath = "c:\\temp\\mock.txt";
        /// <summary>
        /// Used only by tryLogInPZ.
        /// </summary>
        public string login = "";
        public string password = "";

        /// <summary>
        /// The port must be stored before Init, because Start and InitializeComponent both switch
        /// between socket mode and window mode on port != 0.
        /// </summary>
        public void StartServer(int port)
        {
            this.port = port;
            Init();
        }

        /// <summary>
        /// Rewrites the zero spellings "0.00", "0" and "" to "0,00", the one form that
        /// onLogInCompleted compares against when deciding whether the spouse amount was entered;
        /// null is left unchanged.
        /// </summary>
        public override void Init()
        {
            if (kwotaNadplatyZaplatyM == "0.00" || kwotaNadplatyZaplatyM == "0" || kwotaNadplatyZaplatyM == "")
            {
                kwotaNadplatyZaplatyM = "0,00";
            }
            base.Init();
        }

        /// <summary>
        /// Returns the text of the first child element named valName, or null when the name does
        /// not appear anywhere in the node's inner XML, so absent fields become null rather than
        /// throwing.
        /// </summary>
        public string getXmlValue(string valName, XmlNode node)
        {
            if (node.InnerXml.IndexOf(valName) > -1)
            {
                return node.SelectSingleNode(valName).InnerText;
            }
            return null;
        }

        /// <summary>
        /// Runs _readMock on a worker task and waits at most one second for it; the result is true
        /// whether or not the file exists.
        /// </summary>
        public bool readMock()
        {
            if (File.Exists(mockFilePath))
            {
                _mock = true;
                Task task = Task.Factory.StartNew(() => _readMock());
                task.Wait(TimeSpan.FromSeconds(1));
            }
            return true;
        }

        /// <summary>
        /// File content "1" to "5" selects a canned status (for example, "4" sends a warning and
        /// then a final 400 error); any other content is sent as the final data itself.
        /// </summary>
        private void _readMock()
        {
            string data = File.ReadAllText(mockFilePath);
            switch (data)
            {
                case "1":
                    sendDataStatus("err", 401, "Nie podano numeru NIP/PESEL", true);
                    break;
                case "2":
                    sendDataStatus("err", 400, "Błąd połączenia ze stroną https://epit.podatki.gov.pl, spróbuj ponownie później", true);
                    break;
                case "3":
                    sendDataStatus("err", 401, "Nieznany błąd", true);
                    break;
                case "4":
                    sendDataStatus("warning", 200, "WARNING");
                    sendDataStatus("err", 400, "Nie udało się wczytać danych NIP/PESEL", true);
                    break;
                case "5":
                    sendDataStatus("err", 402, "Nie udało się wczytać danych podatnika - podatnik prowadził działalność gospodarczą lub już wypełnił PIT", true);
                    break;
                default:
                    sendDataEnd(data, true);
                    break;
            }
        }

        /// <summary>
        /// In socket mode it blocks until one client connects and sends its request, then parses
        /// it; in both modes it next hooks the browser handlers and opens the portal before calling
        /// the base Start.
        /// </summary>
        public override bool Start()
        {
            if (port != 0)
            {
                WebBrowserExtended.stopOnError = false;
                List<xmlObject> data = new List<xmlObject>();
                logFilePath = solvetra.LogWriter.LogFilePath;
                try
                {
                    serverSocket = new TcpListener(IPAddress.Loopback, port);
                    serverSocket.Start();
                }
                catch (System.Exception)
                {
                    // Binding is tried up to three times, with pauses of 1 s and 2 s; if the third
                    // attempt fails, the exception leaves Start.
                    System.Threading.Thread.Sleep(1000);
                    try
                    {
                        serverSocket = new TcpListener(IPAddress.Loopback, port);
                        serverSocket.Start();
                    }
                    catch (System.Exception)
                    {
                        System.Threading.Thread.Sleep(2000);
                        serverSocket = new TcpListener(IPAddress.Loopback, port); /* 2nd try */
                        serverSocket.Start();
                    }
                }



                int counter = 0;
                clientSocket = null;
                SaveFileLog(" >> Server Started", false);
                // Blocks the calling thread until a client connects.
                clientSocket = serverSocket.AcceptTcpClient();
                SaveFileLog(" >> Accept connection from client", false);
                counter = 0;
                counter += 1;
                networkStream = clientSocket.GetStream();
                // A request must fit in 65536 bytes together with its '$' terminator.
                byte[] bytesFrom = new byte[65536];
                byte[] sendBytes = new byte[100000];
                if (clientSocket.ReceiveBufferSize > 0)
                {
                    int received = 0, read;
                    // Reads until a '$' is among the received bytes, the buffer is full, or the
                    // peer closes the stream (Read returns 0); a request arriving in two packets
                    // with '$' only in the second needs two reads.
                    while (Array.IndexOf(bytesFrom, (byte)'$', 0, received) < 0 && received < bytesFrom.Length
                        && (read = networkStream.Read(bytesFrom, received, bytesFrom.Length - received)) > 0)
                        received += read;
                    // Decodes the whole buffer including its zero-filled tail, which the cut at
                    // '$' removes; with no '$' nothing is parsed and the fields keep their earlier
                    // values.
                    string dataFromClient = Encoding.UTF8.GetString(bytesFrom);
                    int idx = dataFromClient.IndexOf("$");
                    if (idx > -1)
                    {
                        dataFromClient = dataFromClient.Substring(0, idx);
                        SaveFileLog(" >> Data received from client", false);
                        XmlDocument doc = new System.Xml.XmlDocument();
                        // With no resolver, external DTDs and entities in the request are not
                        // fetched.
                        doc.XmlResolver = null;
                        doc.LoadXml(dataFromClient);

                        // If several podatnikInput elements are present, the last one overwrites
                        // the earlier ones; the same holds for malzonekInput below.
                        string query = "data/podatnikInput";
                        var nodesCollection = doc.SelectNodes(query);
                        foreach (XmlNode node in nodesCollection)
                        {
                            NIPPESEL = getXmlValue("NIPPESEL", node);
                            dataUrodzenia = getXmlValue("dataUrodzenia", node);
                            kwotaPoprzedniRok = getXmlValue("kwotaPoprzedniRok", node);
                            kwotaAktualnyRok = getXmlValue("kwotaAktualnyRok", node);
                            kwotaNadplatyZaplaty = getXmlValue("kwotaNadplatyZaplaty", node);
                        }

                        query = "data/malzonekInput";
                        nodesCollection = doc.SelectNodes(query);
                        foreach (XmlNode node in nodesCollection)
                        {
                            dataUrodzeniaM = getXmlValue("dataUrodzenia", node);
                            kwotaPoprzedniRokM = getXmlValue("kwotaPoprzedniRok", node);
                            kwotaAktualnyRokM = getXmlValue("kwotaAktualnyRok", node);
                            NIPPESELM = getXmlValue("NIPPESEL", node);
                            kwotaNadplatyZaplatyM = getXmlValue("kwotaNadplatyZaplaty", node);
                            imieOjcaM = getXmlValue("imieOjca", node);
                            // The literal string "null" means no spouse, so the spouse flow is not
                            // started.
                            if (NIPPESELM == "null")
                            {
                                NIPPESELM = null;
                            }
                            // Same zero normalization as Init, needed here because Init ran before
                            // the request arrived.
                            if (kwotaNadplatyZaplatyM == "0.00" || kwotaNadplatyZaplatyM == "0" || kwotaNadplatyZaplatyM == "")
                            {
                                kwotaNadplatyZaplatyM = "0,00";
                            }
                        }

                        // Without a taxpayer id the run ends with a 401 error before the browser
                        // navigates.
                        if (NIPPESEL == null || NIPPESEL == "")
                        {
                            //err Nie podano numeru NIP/PESEL

                            sendDataStatus("err", 401, "Nie podano numeru NIP/PESEL", true);
                            return false;
                        }

                    }
                }
                // type is a member of the base class; for this value the mock file, if present,
                // replaces real data.
                if (type == "start_socket_server_mock")
                    readMock();
            }
            else
            {
                // Window mode with the amount login gets a 60 s limit.
                if (typAutoryzacji == PODPIS_KWOTA)
                {
                    aTimer.Interval = 60000;
                }
            } 

            // In socket mode this also sends a 10% progress message to the client.
            Progress(10);
            if (browserInfo)
            {
                ShowBrowser(false);
                browser.DocumentCompleted += checkUrl;
                WebBrowserExtended.stopOnError = false;
                browser.Navigate("https://epit.podatki.gov.pl");
            } else
            {
                if (NIPPESELM != null && typAutoryzacji == PODPIS_KWOTA)
                {
                    // A spouse login under PODPIS_KWOTA allows 60 s with a client connected and 90
                    // s without one.
                    aTimer.Interval = networkStream != null ? 60000 : 90000;
                }
                // checkUrl is added before checkErrors, so on each DocumentCompleted the URL
                // handling runs first.
                browser.DocumentTitleChanged += new EventHandler(Browser_DocumentTitleChanged);
                browser.DocumentCompleted += checkUrl;
                browser.DocumentCompleted += checkErrors;
                browser.Navigated += new WebBrowserNavigatedEventHandler(browser_Navigated);
                browser.Navigating += new WebBrowserNavigatingEventHandler(browser_Navigating);
                browser.Navigate("https://epit.podatki.gov.pl");
            }
            return base.Start();
        }

        /// <summary>
        /// With a client connected, each call sends a non-final "msg" chunk with code 0;
        /// Progress(30), for example, sends text ending in " 30%".
        /// </summary>
        public override void Progress(int value)
        {
            if (networkStream != null)
            {
                sendDataStatus("msg", 0, "Wczytywanie danych z portalu podatki.gov.pl " + value.ToString() + "%");
            }
            base.Progress(value);
        }

        void Browser_DocumentTitleChanged(object sender, EventArgs e)
        {   /* Odczyt event z javascript window.title wymaganego przez e-PIT przykład: window.title = _twojEPIT:  + JSON.stringify(JSON.parse(this.responseText)); */
            // The two prefixes are checked separately; they are set by the script that
            // browser_Navigated injects.
            if (browser.DocumentTitle.IndexOf("_twojEPIT:") == 0)
            {
                sendData(browser.DocumentTitle.Substring("_twojEPIT:".Length), null);
            }
            if (browser.DocumentTitle.IndexOf("_twojEPITPoprz:") == 0)
            {
                string data = browser.DocumentTitle.Substring("_twojEPITPoprz:".Length);
                // The first previous-year response without "<KodFormularza" starts the correction
                // flow; later responses, or one that contains that tag, are sent as final.
                if (przejdzDoKorekty || data.Contains("<KodFormularza"))
                {
                    sendDataEnd(data, true);
                } else if (!przejdzDoKorekty)
                {
                    przejdzDoKorekty = true;
                    // Clicks the first button whose text contains "Złóż korektę PIT", then checks
                    // for the confirming button one second later; if there is no such button, the
                    // run ends with an empty result.
                    HtmlElementCollection inputs = browser.Document.GetElementsByTagName("BUTTON");
                    for (int i = 0; i < inputs.Count; ++i)
                    {
                        var button = inputs[i];
                        if (button.InnerText != null && button.InnerText.Trim().Contains("Złóż korektę PIT"))
                        {
                            button.InvokeMember("click");

                            aTimer_ZlozKorekte = new System.Windows.Forms.Timer();
                            aTimer_ZlozKorekte.Tick += new EventHandler(aTimer_ZlozKorekteTick);
                            aTimer_ZlozKorekte.Interval = 1000; // in miliseconds
                            aTimer_ZlozKorekte.Start();

                            return;
                        }
                    }
                    sendDataEnd("", true);
                }
            }
        }

        /// <summary>
        /// Fires once: it stops itself, then clicks a button whose trimmed text is exactly "Złóż
        /// korektę"; the page's next correction response comes back through the title while
        /// przejdzDoKorekty is true, so it is sent as final. If no such button exists, the run ends
        /// empty.
        /// </summary>
        private void aTimer_ZlozKorekteTick(object sender, EventArgs e)
        {
            aTimer_ZlozKorekte.Stop();

            HtmlElementCollection inputs = browser.Document.GetElementsByTagName("BUTTON");
            for (int i = 0; i < inputs.Count; ++i)
            {
                var button = inputs[i];
                if (button.InnerText != null && button.InnerText.Trim().Equals("Złóż korektę"))
                {
                    button.InvokeMember("click");
                    return;
                }
            }
            sendDataEnd("", true);
        }

        /// <summary>
        /// Runs on every DocumentCompleted; the URL checks are independent ifs, so every matching
        /// branch runs, except the unavailable-page title, which ends the run and returns.
        /// </summary>
        protected virtual void checkUrl(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            SaveFileLog(browser.Url.AbsoluteUri);
            if (browser.DocumentTitle == "Strona chwilowo niedostępna")
            {
                sendDataStatus("err", 400, "Strona epit.podatki.gov.pl jest chwilowo niedostępna. Spróbuj ponownie później.", true);
                return;
            }
            // Dismisses the contact-details transfer page by clicking its remind-later button.
            if (browser.Url.AbsoluteUri.IndexOf("https://pz.gov.pl/dt/pages/transferContactDetailsToRDK") > -1)
            {
                HideBrowser();
                browser.Document.GetElementById("transferForm:remindLaterBtn").InvokeMember("click");
            }

            if (browser.Url.AbsoluteUri == "https://epit.podatki.gov.pl/yourpit/current")
            {
                Progress(60);
            }

            // On the login.gov.pl login page the browser is shown, and the GDPR action button is
            // clicked if present.
            if (browser.Url.AbsoluteUri.IndexOf("https://login.gov.pl/login/login") > -1)
            {
                ShowBrowser(false);
                HtmlElement autofillLogin = browser.Document.GetElementById("gdprActionBtn");
                if (autofillLogin != null)
                {
                    autofillLogin.InvokeMember("click");
                }
            }

            if (browser.Url.AbsoluteUri == "https://login.gov.pl/login/SingleSignOnClientService"
                || browser.Url.AbsoluteUri.IndexOf("https://login.mf.gov.pl/connect/authorize/callback") > -1)
            {
                Progress(30);
                HideBrowser();
            }

            // The account selection page: the element clicked depends on typAutoryzacji.
            if (browser.Url.AbsoluteUri.IndexOf("https://login.mf.gov.pl/Account/Select?ReturnUrl") == 0)
            {
                switch (typAutoryzacji)
                {
                    case PODPIS_KWOTA:
                        browser.Document.GetElementById("tax-data-login-method").InvokeMember("click");
                        break;
                    case PODPIS_PZ:
                        browser.Document.GetElementById("external-login-method").InvokeMember("click");
                        break;
                    case PODPIS_EOBYWATEL:
                        browser.Document.GetElementById("register-method").InvokeMember("click");
                        break;
                }
            }

            if (browser.Url.AbsoluteUri.IndexOf("https://pz.gov.pl/dt/login/login?ssot=") > -1)
            {
                tryLogInPZ();
            }

            // Reports any page error first. Trace of visits that find the "login" field: the first
            // sets alreadyLogged and fills the form; the second clears it and sets restartLogged;
            // the third fills the form again; the fourth finds both flags set and ends the run
            // with a 401 error.
            if (browser.Url.AbsoluteUri.IndexOf("https://login.mf.gov.pl/Account/Login?returnUrl") == 0)
            {
                Progress(30);
                onLogInCheckError();
                HtmlElement radioLogin = browser.Document.GetElementById("login");
                if (radioLogin != null)
                {
                    if (alreadyLogged)
                    {
                        if (restartLogged)
                        {
                            sendDataStatus("err", 401, "Nie udało się wczytać danych", true);
                        }
                        alreadyLogged = false;
                        restartLogged = true;
                        SaveFileLog("restart");
                    }
                    else
                    {
                        alreadyLogged = true;
                        tryLogIn();
                    }
                }
            }
            // The verification page, recognised by its amount3 field, gets the second login step.
            if (browser.Url.AbsoluteUri.IndexOf("https://login.mf.gov.pl/Account/Verification?returnUrl") == 0)
            {
                HtmlElement radioLogin = browser.Document.GetElementById("amount3");
                if (radioLogin != null)
                {
                    onLogInCompletedPart1();
                }
            }
        }

        /// <summary>
        /// Types login and password into the PZ login form; it does not submit the form itself.
        /// </summary>
        private void tryLogInPZ()
        {
            browser.Document.GetElementById("loginForm:login").SetAttribute("value", login);
            WaitForLoad();

            browser.Document.GetElementById("loginForm:hasło").SetAttribute("value", password);
            WaitForLoad();
        }

        /// <summary>
        /// Calls the base restart(false) on each 3 s tick for as long as the watchdog runs.
        /// </summary>
        private void WatchDogTimer_Tick(object sender, EventArgs e)
        {
            restart(false);
        }

        int maxRestarts = 0;

        /// <summary>
        /// Detects a failed connection page or an insecure page. It unsubscribes itself first (a
        /// new delegate for the same method and target removes the existing one), so the 400 error
        /// is sent only once.
        /// </summary>
        public void checkErrors(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if ((browser.Document != null && browser.Document.Body != null && browser.Document.Body.Id == "ERR_CONNECT_FAIL") || browser.EncryptionLevel == WebBrowserEncryptionLevel.Insecure)
            {
                browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(checkErrors);
                //err Błąd połączenia ze stroną https://epit.podatki.gov.pl, spróbuj ponownie później
                sendDataStatus("err", 400, "Błąd połączenia ze stroną https://epit.podatki.gov.pl, spróbuj ponownie później", true);
            }
        }

        /// <summary>
        /// Each amount is set twice, and each time _refreshInputs fires input events so that the
        /// page's listeners register the typed values. Each call creates a new tryLogInTimer that
        /// clicks login 1.5 s later.
        /// </summary>
        public void tryLogIn()
        {
            SaveFileLog("----------------------LOGING----------------------");

            browser.Document.GetElementById("login").SetAttribute("value", NIPPESEL);
            WaitForLoad();
            browser.Document.GetElementById("datetimepicker1").SetAttribute("value", dataUrodzenia);
            browser.Document.GetElementById("amount1").SetAttribute("value", kwotaPoprzedniRok);
            WaitForLoad();
            _refreshInputs();

            browser.Document.GetElementById("amount1").SetAttribute("value", kwotaPoprzedniRok);
            WaitForLoad();
            _refreshInputs();

            browser.Document.GetElementById("amount2").SetAttribute("value", kwotaAktualnyRok);
            WaitForLoad();
            _refreshInputs();

            browser.Document.GetElementById("amount2").SetAttribute("value", kwotaAktualnyRok);
            WaitForLoad();
            _refreshInputs();

            tryLogInTimer = new System.Windows.Forms.Timer();
            tryLogInTimer.Interval = 1500; // in miliseconds
            tryLogInTimer.Tick += new EventHandler(tryLogInTimer_Tick);
            tryLogInTimer.Start();
        }

        /// <summary>
        /// Removes itself on the first tick, but the timer keeps running, which is what lets
        /// onLogInCompletedPart1 attach its own handler to it later. The counter therefore rises
        /// once per tryLogIn, and past 10 it is reset.
        /// </summary>
        private void tryLogInTimer_Tick(object sender, EventArgs e)
        {
            tryLogInTimer.Tick -= new EventHandler(tryLogInTimer_Tick);
            HtmlElement btnLogin = browser.Document.GetElementById("btnLogin");
            if (btnLogin != null)
            {
                SaveFileLog("clicked MainContent_btnLogin");
                btnLogin.InvokeMember("click");
            }
            SaveFileLog("numMainContent_btnLogin: " + numMainContent_btnLogin.ToString());
            if (numMainContent_btnLogin++ > 10)
            {
                numMainContent_btnLogin = 0;
                tryLogInTimer.Tick -= new EventHandler(tryLogInTimer_Tick);
                if (btnLogin != null)
                {
                    SaveFileLog("restart1");
                }
            }
        }

        /// <summary>
        /// Any text in the "message" element ends the run: an empty text becomes "Nieznany błąd",
        /// the authentication error becomes a generic 400 message, and any other text is sent as a
        /// 401 error.
        /// </summary>
        public void onLogInCheckError()
        {
            HtmlElement errorBlock = browser.Document.GetElementById("message");
            if (errorBlock != null)
            {
                string error = errorBlock.InnerText;
                if (error == null || error == "")
                {
                    error = "Nieznany błąd";
                }
                if (error.Trim() == "Błąd uwierzytelnienia.")
                {
                    sendDataStatus("err", 400, "Nie udało się wczytać danych. Prosimy spróbować ponownie.", true);
                } else
                {
                    sendDataStatus("err", 401, error, true);
                }
            }
        }
        /// <summary>
        /// Needs tryLogIn to have run first, because it attaches its click handler to the
        /// still-running tryLogInTimer, so the click happens on that timer's next tick.
        /// </summary>
        public void onLogInCompletedPart1(object sender = null, WebBrowserDocumentCompletedEventArgs e = null)
        {
            onLogInCheckError();
            browser.Document.GetElementById("amount3").SetAttribute("value", kwotaNadplatyZaplaty);
            WaitForLoad();
            _refreshInputs();

            browser.Document.GetElementById("amount3").SetAttribute("value", kwotaNadplatyZaplaty);
            WaitForLoad();
            _refreshInputs();

            tryLogInTimer.Tick += new EventHandler(tryLogInTimerPart1_Tick);
        }

        /// <summary>
        /// Fires once, because it unsubscribes itself before clicking.
        /// </summary>
        private void tryLogInTimerPart1_Tick(object sender, EventArgs e)
        {
            tryLogInTimer.Tick -= new EventHandler(tryLogInTimerPart1_Tick);
            if (browser.Document.GetElementById("btnLogin") != null)
            {
                browser.Document.GetElementById("btnLogin").InvokeMember("click");
            }
        }

        void browser_Navigated(object sender, EventArgs e)
        {
            if (e is WebBrowserNavigatedEventArgs)
            {
                // Injects a script that shows the browser. Every 5 s the script posts to the
                // TryAuthenticate endpoint and redirects to the return URL 3 s after a 200 reply;
                // it gives up after validSeconds/5 - 1 attempts, for example 23 attempts for 120.
                if (((WebBrowserNavigatedEventArgs)e).Url.AbsolutePath == "/mObywatel/AccessCode")
                {
                    string script = @"function setEvents1(){$(""#btnAgain"").click(function(){window.location.reload()});$(""#btnBack"").click(function(){var n=""/account/select""+window.location.search;window.location.href=n})};function _tryAuth() {setTimeout(_tryAuth, 1000);if (!document.getElementById('btnAgain')) return; var t;if ($(""#cookieConsentButton"")) $(""#cookieConsentButton"").click();$(""#btnAgain"").hide();var n=5,i=parseInt($(""#validSeconds"").val(),10),r=Math.floor(i/n)-1,u=$('input[name=""__RequestVerificationToken""]').val();setEvents1();t=setInterval(function(){r--<=0&&(clearInterval(t),$(""#codeFailureBox"").show(),$(""#btnAgain"").show(),$(""#mobywatelQRCodeImg"").prop(""hidden"",""hidden""));$.ajax({type:""POST"",url:""/mObywatel/TryAuthenticate"",data:{__RequestVerificationToken:u,RecipientId:$(""#recipientId"").val(),ReturnUrl:$(""#returnUrlVal"").val()},contentType:""application/x-www-form-urlencoded"",statusCode:{200:function() { onSuccess1()}},timeout:2e3})},n*1e3);}setTimeout(_tryAuth, 1000);function onSuccess1() {setTimeout(function(){window.location.href=$(""#returnUrlVal"").val()},3e3)}";
                    browser.Document.InvokeScript("eval", new object[] { script });
                    ShowBrowser(false);
                }
                if (((WebBrowserNavigatedEventArgs)e).Url.AbsolutePath == "/yourpit/current" ||
                    ((WebBrowserNavigatedEventArgs)e).Url.AbsolutePath == "/yourpit/sent/2019"
                    || ((WebBrowserNavigatedEventArgs)e).Url.AbsolutePath.StartsWith("/yourpit/edit"))
                {
                    // The window.__TwojeEpitEvent guard keeps repeat runs from wrapping
                    // XMLHttpRequest twice. Wrapped open records the URL, wrapped send adds a load
                    // listener, and responses from the listed endpoints are written to
                    // document.title with their prefix one second later, which fires
                    // Browser_DocumentTitleChanged.
                    string script = @"if (!window.__TwojeEpitEvent) { function setTitle(title, timeOut) { if (timeOut) {setTimeout(setTitle, 1000, title); } else {window.document.title = title} }window.__TwojeEpitEvent = true; (function (send) {    XMLHttpRequest.prototype.send = function (body) {    this.addEventListener('load', function(aaa) { if (this._url.indexOf('/api/epit/GetPrepareForms/2020/1/') >= 0 || this._url.indexOf('/api/epit/PrepareFormWithSpouse') >= 0) { setTitle('_twojEPIT:' + this.responseText, true) } else if (this._url.indexOf('/api/epit/GetSubmittedForms/2019/1') >= 0 || this._url.indexOf('/api/epit/GetCorrect') >= 0) { setTitle('_twojEPITPoprz:' + this.responseText, true); }}, false); send.call(this, body, false);     };})(XMLHttpRequest.prototype.send); (function (open) {    XMLHttpRequest.prototype.open = function (bstrMethod, bstrUrl, varAsync, varUser, varPassword) {   this._url = bstrUrl; open.call(this, bstrMethod, bstrUrl, varAsync, varUser, varPassword);     };})(XMLHttpRequest.prototype.open);}";
                    browser.Document.InvokeScript("eval", new object[] { script });
                    yourpitcurrent = true;
                }
            }


        }

        void browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // After the portal sign-in callback, a one-shot 2 s timer refreshes the page if it is
            // still titled "Working...".
            if (e.Url.AbsoluteUri.IndexOf("https://epit.podatki.gov.pl/signin-oidc") == 0)
            {
                Progress(50);
                userConsentTimer = new System.Windows.Forms.Timer();
                userConsentTimer.Interval = 2000; // in miliseconds
                userConsentTimer.Tick += new EventHandler(userConsentTimer_Tick);
                userConsentTimer.Start();
            }

            // The watchdog is created at most once, only under PODPIS_KWOTA.
            if (typAutoryzacji == PODPIS_KWOTA && watchDogTimer == null && e.Url.AbsoluteUri == "https://epit.podatki.gov.pl/account/wsfed-signin")
            {
                watchDogTimer = new System.Windows.Forms.Timer();
                watchDogTimer.Interval = 3000; // in miliseconds
                watchDogTimer.Tick += new EventHandler(WatchDogTimer_Tick);
                watchDogTimer.Start();
            }
        }
        /// <summary>
        /// Fires once, because it stops itself before checking the title.
        /// </summary>
        private void userConsentTimer_Tick(object sender, EventArgs e)
        {
            userConsentTimer.Stop();
            if (browser.Document.Title == "Working...")
            {
                browser.Refresh(WebBrowserRefreshOption.Continue);
            }
        }

        /// <summary>
        /// Handles a captured response. After spouse authorization, a response with an "ER" result
        /// code and either a null formId or a null identitySpouse becomes a warning (its reason
        /// picked by error code), followed by the stored taxpayer-only data as final. Otherwise the
        /// response is stored, and the spouse flow starts if a spouse is pending; if not, the
        /// response is sent as final.
        /// </summary>
        public void sendData(string dane, string danePoprzRok)
        {
            yourpitSent = true;

            if (malzonekAuth)
            {
                if ((dane.IndexOf("{\"formId\":null") == 0 || dane.Contains("identitySpouse\":null")) && dane.Contains("resultCode\":\"ER"))
                {
                    string message = "Nie wczytano danych współmałżonka";
                    if (dane.Contains("identitySpouse\":null"))
                    {
                        message += ", ponieważ podano nieprawidłowe dane logowania dla małżonka";
                    }
                    else if (dane.Contains("ER2503"))
                    {
                        message += ", ponieważ małżonek prowadzi działalność gospodarczą lub najem";
                    }
                    else if (dane.Contains("ER2505"))
                    {
                        message += ", ponieważ małżonek prowadzi działalność gospodarczą opodatkowaną podatkiem liniowym";
                    }
                    else if (dane.Contains("ER2507"))
                    {
                        message += ", ponieważ małżonek już rozliczył PIT";
                    }
                    else
                    {
                        message += ", ponieważ jedno z Was prowadzi działalność gospodarczą lub już rozliczył PIT";
                    }
                    message += ". Czy kontynuować wczytanie danych tylko z jednego e-PIT?";
                    //warning Nie wczytano danych współmałżonka ponieważ podano nieprawidłowe dane logowania dla współmałżonka. Czy kontynuować wczytanie danych tylko z jednego e-PIT?
                    sendDataStatus("warning", 200, message);
                    SaveFileLog("OK", true);
                    sendDataEnd(returnData, true);
                    return;
                }
            }
            returnData = dane;

            if (malzonekAuth == false && NIPPESELM != null)
            {
                onLogInCompleted();
            }
            else
            {
                SaveFileLog("OK", true);
                sendDataEnd(returnData, true);
            }
        }

        /// <summary>
        /// Removes two portal hints from error and warning texts, logs the message, and sends the
        /// status as JSON. For example, ("err", 401, "x", true) sends
        /// {"type":"err","value":"x","status":401} as a final error chunk.
        /// </summary>
        private void sendDataStatus(string type, int status, string message, bool end = false)
        {
            if (message != null && ((type == "err") || (type == "warning")))
            {
                message = message.Replace("Możesz też skorzystać z profilu zaufanego.", "").Replace("Uwierzytelnij się przy użyciu profilu zaufanego – sprawdź, jak go założyć.", "");
            }
            TwojEpitStatus st = new TwojEpitStatus();
            st.status = status;
            st.value = message;
            st.type = type;
            SaveFileLog(message, end);
            sendDataEnd(JsonConvert.SerializeObject(st), end, type == "err", status);
        }

        /// <summary>
        /// A final call may be downgraded: with no mock, no error, wczytajKwotePoprzRok set and no
        /// earlier detour, it navigates to the sent-forms page and stays non-final; otherwise it
        /// sends 100%. Progress writes its message before this chunk.
        /// </summary>
        private void sendDataEnd(string returnData, bool end = false, bool error = false, int status = 0)
        {
            if (end)
            {
                if (!_mock && !error && wczytajKwotePoprzRok && !przejdzDoWyslanychPITow)
                {
                    przejdzDoWyslanychPITow = true;
                    browser.Navigate("https://epit.podatki.gov.pl/yourpit/sent/2019");
                    end = false;
                    Progress(80);
                }
                else
                {
                    Progress(100);
                }
            }
            // A null result is replaced by a final 402 error; the recursion stops there because
            // the JSON passed back in is never null.
            if (returnData == null) {
                sendDataStatus("err", 402, "Nie udało się wczytać danych podatnika - podatnik prowadził działalność gospodarczą lub najem", true);
                return;
            }
            OutData = OutData + returnData + "|||||\r\n";
            if (networkStream != null)
            {
                byte[] sendBytes = Encoding.UTF8.GetBytes(returnData + "|||||");
                try
                {
                    networkStream.Write(sendBytes, 0, sendBytes.Length);
                    networkStream.Flush();
                }
                catch (System.Exception)
                {
                    // A failed write ends the run even if the chunk was not final.
                    end = true;
                }
            }
            if (end)
            {
                // OutData already includes the chunk just added.
                base.ThreadAbortFunction(0, OutData);
            }
        }

        /// <summary>
        /// A non-zero exit code is first sent to the client as an err status with outData as its
        /// text (which also appends it to OutData); the base class then always receives code 0 and
        /// the accumulated OutData.
        /// </summary>
        protected override void ThreadAbortFunction(int exitCode, string outData)
        {
            if (exitCode != 0)
            {
                sendDataStatus("err", exitCode, outData);
            }
            base.ThreadAbortFunction(0, OutData);
        }

        private int numMainContent_btnLogin = 0;

        /// <summary>
        /// Set once the spouse amount input has been focused, so the next scan looks for the
        /// father's-name input instead.
        /// </summary>
        private bool przejdzDoWpisaniaImieniaOjca = false;

        /// <summary>
        /// One step of the spouse login, called again by onLogInCompletedTimer. Each call scans the
        /// body's elements in document order and takes at most one action before it breaks or
        /// returns. Under PODPIS_KWOTA it stops tryLogInTimer and userConsentTimer, so both must
        /// exist by then.
        /// </summary>
        public void onLogInCompleted(object sender=null, WebBrowserDocumentCompletedEventArgs e=null)
        {
            if (typAutoryzacji == PODPIS_KWOTA)
            {
                tryLogInTimer.Stop();
                userConsentTimer.Stop();
            }

            // Lets pending browser events run before the DOM is read.
            Application.DoEvents();
            SaveFileLog("onLogInCompleted");
            int timerInterval = 500;
            
            if (browser.Document.Body != null) { 
                foreach (HtmlElement element in browser.Document.Body.All)
                {
                    string error = null;
                    // A page error ends the run when no taxpayer data is held yet; otherwise it
                    // becomes a warning and the taxpayer-only data is sent as final.
                    if ((element.GetAttribute("className") == "error-message" || element.GetAttribute("className") == "error-text") && element.InnerText != null)                    {
                        error = "Nie wczytano danych małżonka. " + element.InnerText;
                    }
                    if (element.InnerText != null && element.InnerText.IndexOf("Nie udało się pobrać twoich złożonych dokumentów, spróbuj ponownie później") >= 0)
                    {
                        error = "Nie udało się pobrać twoich złożonych dokumentów, spróbuj ponownie później";
                    }
                    if (error != null)
                    {
                        if (returnData == null)
                        {
                            sendDataStatus("err", 401, error, true);
                        }
                        else
                        {
                            sendDataStatus("warning", 200, error);
                            sendDataEnd(returnData, true);
                        }
                        return;
                    }
                    // The submitted-documents link is clicked without breaking, so the scan goes
                    // on.
                    if (element.TagName == "A" && element.InnerText == " złożone dokumentydok.")
                    {
                        element.InvokeMember("click");
                    }
                    else if (element.InnerText == "pobieramy twoje dokumenty...")
                    {
                        HideBrowser();
                        SaveFileLog("pobieramy twoje dokumenty...");
                        break;
                    }
                    else if (NIPPESELM != null && !malzonekAuth && element.InnerText != null)
                    {
                        wspolnieZMalzonkiemStart = true;
                        Progress(70);
                        if (element.TagName == "BUTTON" && element.InnerText.IndexOf("Wspólnie z małżonkiem") > -1)
                        {
                            wspolnieZMalzonkiem = true;
                            // With NIPPESELM "X", taxpayer data that contains "<PESEL>X</PESEL" or
                            // "<NIP>X</NIP" means the spouse is the taxpayer, so only the
                            // taxpayer's data is sent.
                            if (returnData.IndexOf("<PESEL>" + NIPPESELM + "</PESEL") != -1 
                                || returnData.IndexOf("<NIP>" + NIPPESELM + "</NIP") != -1)
                            {
                                sendDataStatus("warning", 200, "Nie wczytano danych współmałżonka ponieważ NIP/PESEL: " + NIPPESELM + " małżonka jest taki sam jak podatnika. Czy kontynuować wczytanie danych tylko z jednego e-PIT?");
                                SaveFileLog("OK", true);
                                sendDataEnd(returnData, true);
                                return;
                            }
                            else
                            {
                                SaveFileLog("wspólnie z małżonkiem");
                                element.InvokeMember("click");
                                break;
                            }
                        } else if (element.TagName == "BUTTON" && element.InnerText.IndexOf("Potwierdź") > -1)
                        {
                            SaveFileLog(" potwierdz");
                            element.InvokeMember("click");
                            potwierdzMalzonek = true;
                            break;
                        }
                        else if (potwierdzMalzonek)
                        {
                            HtmlElementCollection inputs = browser.Document.Body.GetElementsByTagName("INPUT");
                            for (int j = 0; j < inputs.Count; j++)
                            {
                                if (inputs[j].GetAttribute("type") != "text")
                                {
                                    continue;
                                }
                                if (inputs[j].OuterHtml.IndexOf("PESEL albo NIP małżonka") > -1)
                                {
                                    inputs[j].SetAttribute("value", NIPPESELM);
                                }
                                if (inputs[j].OuterHtml.IndexOf("dd.mm.rrrr") > -1)
                                {
                                    inputs[j].SetAttribute("value", dataUrodzeniaM);
                                }
                                //Przychód za rok 2019 Kwota nadpłaty/do zapłaty z PIT za rok 2019
                                if (inputs[j].Parent.Parent.OuterHtml.IndexOf("Przychód za rok 2019") > -1)
                                {
                                    inputs[j].SetAttribute("value", kwotaPoprzedniRokM);
                                }
                                if (inputs[j].Parent.Parent.OuterHtml.IndexOf("Przychód za rok 2020") > -1)
                                {
                                    inputs[j].SetAttribute("value", kwotaAktualnyRokM);
                                }
                                WaitForLoad();
                            }
                            _refreshInputs();
                            timerInterval = 1000;
                            zalogujMalzonek = true;
                            potwierdzMalzonek = false;
                            break;
                        } else if (zalogujMalzonek == true && element.TagName == "BUTTON" && element.InnerText.Trim() == "zaloguj małżonka" && element.OuterHtml.IndexOf("disabled") == -1)
                        {
                            timerInterval = 2000;
                            SaveFileLog(" zaloguj małżonka ");
                            element.InvokeMember("click");
                            zalogujMalzonek = false;
                            zatwierdzMalzonek = true;
                            break;
                        }
                        else if (!zatwierdzMalzonekiWpisalKwote && zatwierdzMalzonek == true)
                        {
                            HtmlElementCollection inputs = browser.Document.Body.GetElementsByTagName("INPUT");
                            for (int j = 0; j < inputs.Count; j++)
                            {
                                if (inputs[j].GetAttribute("type") != "text")
                                {
                                    continue;
                                }
                                if (!przejdzDoWpisaniaImieniaOjca && inputImieOjcaM == null && inputs[j].Parent.Parent.OuterHtml.IndexOf("Kwota nadpłaty/do zapłaty z PIT za rok 2019") > -1)
                                {
                                    inputKwotaNadplatyZaplatyM = inputs[j];
                                    inputKwotaNadplatyZaplatyM.Focus();
                                    zatwierdzMalzonekiWpisalKwote = kwotaNadplatyZaplatyM != "0,00";
                                    inputKwotaNadplatyZaplatyM.GotFocus += new HtmlElementEventHandler(InputMalzonekOnGotFocus);
                                    onLogInCompletedTimer = null;
                                    return;
                                }
                                if (przejdzDoWpisaniaImieniaOjca 
                                    && inputs[j].Parent.Parent.OuterHtml.IndexOf("Podaj imię ojca twojego małżonka") > -1)
                                {
                                    inputImieOjcaM = inputs[j];
                                    inputImieOjcaM.Focus();
                                    zatwierdzMalzonekiWpisalKwote = true;
                                    inputs[j].GotFocus += new HtmlElementEventHandler(InputMalzonekOnGotFocus);
                                    onLogInCompletedTimer = null;
                                    return;
                                }
                                WaitForLoad();
                            }
                        } else if (zatwierdzMalzonekiWpisalKwote == true && element.TagName == "BUTTON" && element.InnerText.Trim() == "zatwierdź" && element.OuterHtml.IndexOf("disabled") == -1) {
                            Progress(80);
                            SaveFileLog(" Zatwierdź małżonka ");
                            element.InvokeMember("click");
                            zatwierdzMalzonekiWpisalKwote = false;
                            malzonekAuth = true;
                            break;
                        }
                    }
                }

                // A spouse was requested and texts were scanned, but no "Wspólnie z małżonkiem"
                // button was ever found, so the run ends with code 100.
                if (NIPPESELM != null && !malzonekAuth && wspolnieZMalzonkiemStart && !wspolnieZMalzonkiem)
                {
                    sendDataStatus("err", 100, "W systemie Twój e-PIT nie znaleziono żadnej wstępnie wypełnionej deklaracji - nie została przygotowana lub już została wysłana.", true);
                }
            }
            // The timer is reused unless a focus step set it to null; the interval is 500 ms by
            // default, 1000 ms after filling inputs and 2000 ms after the spouse login click.
            if (onLogInCompletedTimer == null)
            {
                onLogInCompletedTimer = new System.Windows.Forms.Timer();
                onLogInCompletedTimer.Tick += new EventHandler(timer_Tick);
            }
            onLogInCompletedTimer.Interval = timerInterval;
            onLogInCompletedTimer.Start();
        }
        
        protected override void Dispose(bool disposing)
        {

            if (clientSocket != null)
            {
                networkStream.Close();
                this.clientSocket.Close();
                this.serverSocket.Stop();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Dispatches a non-bubbling, cancelable "input" event to every INPUT element ten times
        /// over.
        /// </summary>
        private void _refreshInputs()
        {
            for (int i = 0; i < 10; i++)
            {
                browser.Document.InvokeScript("eval", new object[] { @"var __inputs = document.getElementsByTagName('INPUT'); for (__i = 0; __i < __inputs.length; __i++) { var event = document.createEvent('Event');event.initEvent('input', false, true);__inputs[__i].dispatchEvent(event);}" });
            }
        }

        /// <summary>
        /// Three stages: with only the amount input known, it types the amount and runs the next
        /// scan; with both inputs known, it types the father's name, focuses the amount input and
        /// forgets it; with only the father's-name input left, it focuses that input and runs the
        /// next scan.
        /// </summary>
        private void InputMalzonekOnGotFocus(object sender, HtmlElementEventArgs e)
        {
            if (inputImieOjcaM == null && inputKwotaNadplatyZaplatyM != null)
            {
                przejdzDoWpisaniaImieniaOjca = true;
                inputKwotaNadplatyZaplatyM.SetAttribute("value", kwotaNadplatyZaplatyM);
                _refreshInputs();
                inputKwotaNadplatyZaplatyM.RemoveFocus();

                inputKwotaNadplatyZaplatyM.SetAttribute("value", kwotaNadplatyZaplatyM);
                _refreshInputs();
                onLogInCompleted();
            }
            else if (inputKwotaNadplatyZaplatyM != null)
            {
                inputImieOjcaM.SetAttribute("value", imieOjcaM);
                _refreshInputs();
                inputImieOjcaM.RemoveFocus();

                inputImieOjcaM.SetAttribute("value", imieOjcaM);
                _refreshInputs();

                inputKwotaNadplatyZaplatyM.Focus();
                inputKwotaNadplatyZaplatyM = null;
            } else
            {
                inputImieOjcaM.Focus();
                onLogInCompleted();
            }
        }

        /// <summary>
        /// The timer is stopped before the step runs, so steps never overlap; onLogInCompleted
        /// restarts it when it ends normally.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (onLogInCompletedTimer != null)
            {
                onLogInCompletedTimer.Stop();
            }
            onLogInCompleted();
        }

        /// <summary>
        /// In socket mode the browser is undocked and sized to the primary screen; otherwise it
        /// fills the form. It starts hidden, and aTimer is created with a 60 s default only under
        /// PODPIS_KWOTA, which Start may shorten or lengthen.
        /// </summary>
        protected override void InitializeComponent()
        {
            base.InitializeComponent();

            browser = new WebBrowserExtended();
            browser.Location = new System.Drawing.Point(0, 0);
            browser.MinimumSize = new System.Drawing.Size(20, 20);
            browser.Name = "browser";
            if (port != 0)
            {
                browser.Dock = DockStyle.None;
                browser.Size = new System.Drawing.Size(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
            }
            else
            {
                browser.Dock = DockStyle.Fill;
                browser.Size = new System.Drawing.Size(526, 88);
            }
            browser.TabIndex = 0;
            browser.Hide();
            this.Controls.Add(browser);

            
            if (typAutoryzacji == PODPIS_KWOTA)
            {
                aTimer = new System.Windows.Forms.Timer();
                aTimer.Tick += new EventHandler(aTimer_Tick);
                aTimer.Interval = 60000; // in miliseconds
                aTimer.Start();
            }

            this.Text = "Pobieranie danych z Twojego e-PITa";
        }

        /// <summary>
        /// Stops the step, login and consent timers, then ends the run with a final 400 error.
        /// </summary>
        private void aTimer_Tick(object sender, EventArgs e)
        {
            if (onLogInCompletedTimer != null)
            {
                onLogInCompletedTimer.Stop();
            }
            if (tryLogInTimer != null)
            {
                tryLogInTimer.Stop();
            }
            if (userConsentTimer != null) {
                userConsentTimer.Stop();
            }
            sendDataStatus("err", 400, "Nie udało się wczytać danych. Prosimy spróbować później lub wypełnić PIT samodzielnie.", true);
        }

        private void TwojEpit_Load(object sender, EventArgs e)
        {

        }
    }
}
