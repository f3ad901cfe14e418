/*
 * Drives a WebView2 browser through sending a general letter to a public body. It may first sign
 * the PDF attachments, then moves through the login pages by clicking buttons and filling fields,
 * fills and saves the form through the site's JSON API, waits for the user to sign, and finally
 * reads the UPP document from the inbox. CheckUrl runs after each finished navigation and acts on
 * the current URL, and the flags _statusChooseContext, _startLogin, _statusEnding and _statusSent
 * tell it which phase the session is in. The window switches between a small topmost progress view
 * (HideBrowser) and the full browser (ShowBrowser) whenever the user has to act, and an 80-second
 * timer runs while the progress view is shown. Results are reported through SendDataStatus, which
 * writes one JSON result and exits the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using solvetra.ParamsParser;
using solvetra.classes.FileOperation;
using solvetra.classes.WelteTix;
using solvetra.WelteTix;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using telviRio;

namespace solvetra
{
    public class GeneralScripture2 : ProgressForm, IProject
    {
        /// <summary>
        /// Source of the letter's data: login, password, attachment folder, department name and
        /// URI, title, content and kind.
        /// </summary>
        private readonly GeneralScriptureParser _paramsParser;
        private WebView2 _webView2;
        private CoreWebView2 _webView;
        /// <summary>
        /// Department lookup endpoint; RunCalvitroMethod appends the URL-escaped department name
        /// right after the trailing "term=".
        /// </summary>
        private readonly string _departmentsUrl = "https://moj.gov.pl/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/dictionary/departments?term=";
        /// <summary>
        /// Watchdog timer: when it fires it ends the run with a status-400 error. ShowBrowser stops
        /// it while the user acts, and HideBrowser starts it again.
        /// </summary>
        private System.Windows.Forms.Timer _aTimer;
        private string _dataFolderPath;
        /// <summary>
        /// Counts failed navigations that were retried. One counter covers every page for the whole
        /// run, so more than 10 failures in total end the run.
        /// </summary>
        private int _reloads = 0;
        /// <summary>
        /// Set when the context-choice page appears, and cleared when the form page is then filled,
        /// so the form is filled once for each context choice.
        /// </summary>
        private bool _statusChooseContext = false;
        /// <summary>
        /// Once true, CheckUrl handles only the signing and UPP pages and returns before the login
        /// handlers run.
        /// </summary>
        private bool _statusEnding = false;
        /// <summary>
        /// Set by SendDataStatus, so that closing the form afterwards does not report a second
        /// result.
        /// </summary>
        private bool _statusEnded = false;
        /// <summary>
        /// Set when the summary page follows signing. From then on, SendDataStatus turns any error
        /// into status 200 with an empty value.
        /// </summary>
        private bool _statusSent = false;
        /// <summary>
        /// Makes the automatic login fill run only once. A later visit to the login page shows the
        /// browser so the user can log in by hand.
        /// </summary>
        private bool _startLogin = false;

        public GeneralScripture2(GeneralScriptureParser paramsParser)
        {
            _paramsParser = paramsParser;
        }

        void IProject.Start()
        {
            Init();
        }

        /// <summary>
        /// Runs only when the attachment folder holds PDF files. It asks the user for a signing
        /// method, stores a non-empty choice in the settings as the next default, and then signs
        /// with the tool the user chose. Cancelling the dialog reports a user-cancel error, which
        /// ends the run. Choosing not to sign does nothing more.
        /// </summary>
        private async Task SignPdfAttachmentsIfExists()
        {
            string[] fileArray = FileHelper.GetPdfFilesFromDirectory(_paramsParser.attachmentsPath);
            if (fileArray.Length > 0)
            {
                // The form is hidden and the watchdog stopped while the dialog and the signing
                // run, so the user's time spent choosing does not trigger the 80-second timeout.
                this.Hide();
                _aTimer.Stop();
                Properties.Settings settings = Properties.Settings.Default;
                string currentAttachmentSignMethod = settings.AttachmentSignMethod;
                WebActivity.MessageBoxRadio messageBoxRadio = new WebActivity.MessageBoxRadio();
                List<WebActivity.RadioItem> items = new List<WebActivity.RadioItem>();

                items.Add(new WebActivity.RadioItem(classes.WelteTix.AttachmentSignMethods.BezPodpisu, "Nie podpisuj załączników"));
                items.Add(new WebActivity.RadioItem(classes.WelteTix.AttachmentSignMethods.Kwalifikowany, "Podpis kwalifikowany"));
                items.Add(new WebActivity.RadioItem(classes.WelteTix.AttachmentSignMethods.ProfilZaufany, "Profil zaufany"));

                string description = "Zgodnie z uchwałą NSA deklaracje powinny być przed wysyłką podpisane podpisem kwalifikowanym, tak aby podpis był widoczny na druku deklaracji. ";
                string[] fileArrayOther = FileHelper.GetNonPdfFiles(_paramsParser.attachmentsPath);

                // Example: two PDFs and one DOCX file give an extra sentence with the count 1, and
                // the list below it names only the two PDFs.
                if (fileArrayOther.Length > 0)
                {
                    description += $"Zostaną podpisane tylko pliki PDF. Inne pliki niż PDF nie zostaną podpisane (liczba innych plików: {fileArrayOther.Length}). ";
                }

                description += "\n\nPliki PDF do podpisania: \n\n" + FileHelper.GetFileNamesFromDirectory(_paramsParser.attachmentsPath, "*.pdf", Environment.NewLine, " -");

                string title = "Podpisywanie załączników";
                string text =
                    "Zgodnie z uchwałą NSA deklaracje powinny być przed wysyłką podpisane podpisem kwalifikowanym," +
                    "\ntak aby podpis był widoczny na druku deklaracji. Zostaną podpisane tylko pliki PDF. Inne pliki" +
                    "\n niż PDF nie zostaną podpisane (liczba innych plików: 1). Zgodnie z uchwałą NSA deklaracje powinny" +
                    "\n być przed wysyłką podpisane podpisem kwalifikowanym, tak aby podpis był widoczny na druku deklaracji." +
                    "\n Zostaną podpisane tylko pliki PDF. Inne pliki niż PDF nie zostaną podpisane (liczba innych plików: 1). ";
                // The saved method is passed as the preselected option. An empty or null return is
                // treated as a cancel.
                string newAttachmentSignMethod = messageBoxRadio.FormRadioBox(title, description, items, "Wybierz metodę podpisu", currentAttachmentSignMethod, text);

                if (!string.IsNullOrEmpty(newAttachmentSignMethod))
                {
                    settings.AttachmentSignMethod = newAttachmentSignMethod;
                    settings.Save();
                }

                if (newAttachmentSignMethod == classes.WelteTix.AttachmentSignMethods.ProfilZaufany)
                {
                    await PodpiszZalacznikiProfilZaufany(fileArray);
                }
                else if (newAttachmentSignMethod == classes.WelteTix.AttachmentSignMethods.Kwalifikowany)
                {
                    await PodpiszZalacznikiPodpisKwalifikowany(_paramsParser.attachmentsPath);
                }
                else if (string.IsNullOrEmpty(newAttachmentSignMethod))
                {
                    SendDataStatus("err", 100, "Operacja została przerwana przez użytkownika");
                }

                // Restores the watchdog and the form on every path except a cancel, where
                // SendDataStatus has already asked the application to exit.
                _aTimer.Start();
                base.Show();
            }
        }

        /// <summary>
        /// Logs, shows the version and resets progress to 0. Setting Source to a blank page makes
        /// the WebView2 control create its core, which raises CoreWebView2InitializationCompleted
        /// and starts the real flow.
        /// </summary>
        public override bool Start()
        {
            new LogWriter("START - Pismo ogólne", true);
            SystemVersion.Show();
            Progress(0, "Wczytywanie strony");
            new LogWriter("END - Pismo ogólne", true);
            _webView2.Source = new Uri("about:blank");            

            return base.Start();
        }

        /// <summary>
        /// Runs the WebView2 install helper before the control is created, builds the form and the
        /// browser control, and starts the 80000 ms (80-second) watchdog right away, so even the
        /// first page load is timed.
        /// </summary>
        protected override void InitializeComponent()
        {
            InstallWebView2 installPackage = new InstallWebView2();
            installPackage.Init();
            base.InitializeComponent();
            CreateWebView();
            Title = "Wysyłka pisma ogólnego";

            _aTimer = new System.Windows.Forms.Timer();
            _aTimer.Tick += new EventHandler(aTimer_Tick);
            _aTimer.Interval = 80000;
            _aTimer.Start();
        }

        /// <summary>
        /// Reaching this handler means 80 seconds passed while the progress view was shown, so the
        /// run ends with a status-400 timeout error.
        /// </summary>
        private void aTimer_Tick(Object sender, EventArgs e)
        {
            SendDataStatus("err", 400, "Nie udało się wczytać danych - zbyt długi czas oczekiwania. Prosimy spróbować ponownie wysłać pismo.");
        }

        /// <summary>
        /// Gives each run its own browser profile folder in the temp directory. The environment
        /// variable has to be set before the control creates its core, and the folder is removed on
        /// application exit.
        /// </summary>
        private void CreateWebView()
        {
            _dataFolderPath = System.IO.Path.GetTempPath() + "WebView2DataFolder_" + Guid.NewGuid().ToString();
            Application.ApplicationExit += ApplicationOnApplicationExit;
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", _dataFolderPath);
            
            _webView2 = new WebView2();
            _webView2.Dock = System.Windows.Forms.DockStyle.Fill;
            _webView2.Location = new Point(0, 0);
            _webView2.Margin = new Padding(4);
            _webView2.MinimumSize = new Size(1200, 670);
            _webView2.Name = "webView";
            _webView2.Size = new Size(1200, 670);
            _webView2.Visible = true;
            _webView2.TabIndex = 0;
            
            Controls.Add(_webView2);
            _webView2.CoreWebView2InitializationCompleted += WebView2OnCoreWebView2InitializationCompleted;
        }

        /// <summary>
        /// Deletes the run's profile folder, making up to 11 attempts (i from 0 to 10), each after
        /// a 1-second pause. The pause gives the browser processes time to release their files.
        /// Failures are only written to the console.
        /// </summary>
        private void ApplicationOnApplicationExit(object sender, EventArgs e)
        {
            if (_dataFolderPath != null)
            {
                int i = 0;
                while (true)
                {
                    try
                    {
                        Thread.Sleep(1000);
                        System.IO.Directory.Delete(_dataFolderPath, true);
                        break;
                    }
                    catch (Exception e2)
                    {
                        Console.WriteLine(e2.Message);
                    }

                    if (i >= 10)
                    {
                        break;
                    }

                    i++;
                }
            }
        }

        /// <summary>
        /// Signing happens before the navigation handler is attached and before the form page is
        /// opened, so no login automation runs while the signing dialog is open.
        /// </summary>
        private async void WebView2OnCoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            await SignPdfAttachmentsIfExists();

            _webView = _webView2.CoreWebView2;
            _webView.NavigationCompleted += CheckUrl;
            _webView2.Source = new Uri("https://moj.gov.pl/pismo-ogolne/usluga-online/pages/xf/create.do?xFormsAppName=PismoOgolneDoPodmiotuPublicznego&xFormsFormName=Wniosek&xFormsOrigin=EXTERNAL");
        }

        /// <summary>
        /// When no result has been reported yet, it warns if the letter was already sent but the
        /// UPP was not read. A close done by the user is then reported as a cancel. Closes caused
        /// by SendDataStatus are skipped, because it sets _statusEnded first.
        /// </summary>
        protected override void BrowserScratch_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (!_statusEnded)
            {
                if (_statusSent)
                {
                    MessageBox.Show("Pismo ogólne zostało wysłane, jednak nie udało się wczytać Urzędowego Poświadczenia Przedłożenia (UPP). Prosimy sprawdzić w ePUAP, czy pismo zostało poprawnie wysłane.");
                }

                if (e.CloseReason == CloseReason.UserClosing && !_statusEnded)
                {
                    SendDataStatus("err", 100, "Operacja została przerwana przez użytkownika");
                }
            }
        }

        /// <summary>
        /// The central state machine. Each check compares the current URL: IndexOf == 0 means the
        /// URL starts with the prefix, and &gt; -1 means it contains it anywhere. Several checks
        /// can match one navigation, and they run in the order written.
        /// </summary>
        private async void CheckUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            String absoluteUri = _webView.Source;
            
            Console.WriteLine(absoluteUri);

            if (!e.IsSuccess)
            {
                // A visible progress bar means the browser is hidden and automation is running, so
                // the page is reloaded every 2 seconds, up to 10 times in the run. The 11th
                // failure ends the run. When the browser is shown, the user handles the failure,
                // so it is only logged.
                if (progressBar1.Visible == true)
                {
                    _reloads++;
                    if (_reloads <= 10)
                    {
                        await Task.Delay(2000);
                        _webView.Reload();
                    }
                    else
                    {
                        SendDataStatus("err", 400, "Nie ma połączenia z internetem w Edge dla strony: " + absoluteUri + ". Prosimy włączyć internet i spróbować ponownie");
                    }
                }
                else
                {
                    Console.WriteLine("błąd wcztywania: " + absoluteUri);
                }
            }

            // Dismisses the "remind later" prompt on the trusted-profile publicity page so that
            // login continues.
            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/pages/publicity", StringComparison.Ordinal) > -1)
            {
                _clickElementById("form:remindLaterBtn");
            }

            // The user has to pick the acting context. The flag makes the next arrival at the form
            // page trigger form filling.
            if (absoluteUri.IndexOf("https://serwis.epuap.gov.pl/mlpz/chooseContext", StringComparison.Ordinal) == 0)
            {
                solvetra.WebActivity.AlertService.Alert2.Show(_webView2, "Wybierz odpowiedni kontekst", "text");
                _statusChooseContext = true;
                ShowBrowser(false);
            }

            // Handles the steps after form-data was saved: the user signs on the preview page, the
            // summary page marks the letter as sent, then the portal and inbox pages are opened in
            // turn to find the UPP.
            if (_statusEnding)
            {
                if (absoluteUri.IndexOf("https://pz.gov.pl/pz/pages/documentPreview?doc=", StringComparison.Ordinal) == 0)
                {
                    solvetra.WebActivity.AlertService.Alert2.Show(_webView2, "Przejrzyj dokument i kliknij Podpisz profilem zaufanym", "text");
                    ShowBrowser(false);
                }

                if (absoluteUri.IndexOf("https://moj.gov.pl/nforms/engine/ng/index?summary=true#", StringComparison.Ordinal) == 0)
                {
                    _statusSent = true;
                    Progress(60, "Pobieranie UPP");
                    HideBrowser();
                    _webView2.Source = new Uri("https://epuap.gov.pl/wps/myportal");
                }

                if (absoluteUri.IndexOf("https://epuap.gov.pl/wps/myportal", StringComparison.Ordinal) == 0)
                {
                    HideBrowser();
                    Progress(70, "Pobieranie UPP");
                    _webView2.Source = new Uri("https://epuap.gov.pl/warehouse/jsf/received.xhtml");
                }

                // Looks at the first 10 inbox rows for a thread named signatureTitle + ".xml",
                // clicks it, and waits up to 10 seconds for the document link. The link's href is
                // cut from character 60 on and used as the id of the document content URL. When
                // nothing matches, success is reported with an empty value.
                if (absoluteUri.IndexOf("https://epuap.gov.pl/warehouse/jsf/received.xhtml", StringComparison.Ordinal) == 0)
                {
                    Progress(80, "Pobieranie UPP");
                    for (int i = 0; i < 10; i++)
                    {
                        string name = await _getElementById("threadsForm:threadsDataTable:" + i + ":linkSubjectThread", ".innerText");
                        if (name == _paramsParser.signatureTitle + ".xml")
                        {
                            _clickElementById("threadsForm:threadsDataTable:" + i + ":linkSubjectThread");
                            // The row index i is used for both the thread row and the document row
                            // inside it.
                            string url = await _getElementById("threadsForm:threadsDataTable:" + i + ":threadDocumentsDataTable:" + i + ":linkSubject1", ".href", 10000);
                            if (url != null && url != "")
                            {
                                url = "https://epuap.gov.pl/warehouse/feDocContent?id=" + url.Substring(60) + "&type=EPUAP_XML";
                                _webView2.Source = new Uri(url);
                                return;
                            }
                        }
                    }

                    SendDataStatus("value", 200, "");
                }

                if (absoluteUri.IndexOf("https://epuap.gov.pl/warehouse/feDocContent?id=", StringComparison.Ordinal) == 0)
                {
                    Progress(90, "Pobieranie UPP");
                    // Takes the inner HTML of the first element with class "tekst" on the document
                    // page as the UPP text and reports it with status 200, which ends the run.
                    string upp = await _getElementByClass("tekst", 0, ".innerHTML");
                    SendDataStatus("value", 200, upp);
                }

                // Stops here, so in the ending phase none of the login or form handlers below run.
                return;
            }

            if (absoluteUri.IndexOf("https://serwis.epuap.gov.pl/mlpz/login?ORIGIN=nforms_PismoOgolneDoPodmiotuPublicznego", StringComparison.Ordinal) > -1)
            {
                _clickElementById("js-go-to-pz-button");
                Progress(10, "Logowanie");
            }

            // The first test lower-cases the URL before searching, so that login error page
            // matches in any letter case. The second test needs an exact starting prefix.
            if (absoluteUri.ToLower().IndexOf("https://login.mf.gov.pl/home/error", StringComparison.Ordinal) > -1 ||
                absoluteUri.IndexOf("https://login.gov.pl/login/pages/error/internal.jsp", StringComparison.Ordinal) == 0)
            {
                SendDataStatus("err", 400, "Błąd logowania - spróbuj ponownie");
            }

            // Checked on every navigation outside the ending phase: a page with this title ends
            // the run with an error and skips all checks below.
            if (_webView.DocumentTitle == "Strona chwilowo niedostępna")
            {
                SendDataStatus("err", 400, "Strona epit.podatki.gov.pl jest chwilowo niedostępna. Spróbuj ponownie później.");
                return;
            }

            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/pages/transferContactDetailsToRDK", StringComparison.Ordinal) > -1)
            {
                HideBrowser();
                _clickElementById("Form:remindLaterBtn");
            }

            if (absoluteUri.IndexOf("https://login.mf.gov.pl/connect/authorize/callback", StringComparison.Ordinal) == 0)
            {
                Progress(40, "Logowanie");
            }

            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/login/login", StringComparison.Ordinal) > -1)
            {
                // An empty login means manual login, so the browser is shown. Otherwise the fields
                // are filled and the error element is read with no wait; with no error shown, a
                // page-side timer clicks the login button 3.5 seconds later. With an error shown,
                // the page is scrolled to the top and shown to the user.
                if (_paramsParser.epuapLogin != ""  && !_startLogin)
                {
                    _startLogin = true;
                    Progress(30, "Logowanie");
                    _setValueElementById("loginForm:login", _paramsParser.epuapLogin);
                    _setValueElementById("loginForm:hasło", _paramsParser.epuapPass);
                    // _setValueElementById is async void, so this read and the delayed click are
                    // not ordered after the field writes above.
                    string errorMessage = await _getElementById("nFormsErrorMessage", ".innerText", 0);
                    if (errorMessage == null)
                    {
                        await _webView.ExecuteScriptAsync("setTimeout(function(){document.getElementById('loginForm:loginButton').click();}, 3500);");
                    } else
                    {
                        await _webView2.ExecuteScriptAsync("window.scrollTo(0,0)");
                        ShowBrowser(false);
                    }
                }
                else
                {
                    ShowBrowser(false);
                }
            }

            // With a stored login, the trusted-profile option is clicked. Without one, the user
            // picks the login method in the browser.
            if (absoluteUri.IndexOf("https://login.gov.pl/login/login?ssot=", StringComparison.Ordinal) > -1)
            {
                Progress(20, "Logowanie");
                if (_paramsParser.epuapLogin != "")
                {
                    _clickElementById("go-pz");
                }
                else
                {
                    ShowBrowser(false);
                }
            }

            if (absoluteUri.IndexOf("https://login.mf.gov.pl/mObywatel/AccessCode", StringComparison.Ordinal) == 0)
            {
                ShowBrowser(false);
            }

            if (absoluteUri == "https://login.gov.pl/login/SingleSignOnClientService" ||
                absoluteUri.IndexOf("https://login.mf.gov.pl/connect/authorize/callback", StringComparison.Ordinal) > -1)
            {
                Progress(40, "Logowanie");
                HideBrowser();
            }

            // Form filling runs only when the context page was seen before. On success, the page's
            // unload listeners are cleared, the browser goes to the sign page, and the ending
            // phase begins.
            if (absoluteUri.IndexOf("https://moj.gov.pl/pismo-ogolne/usluga-online/engine/ng/index?xFormsAppName=PismoOgolneDoPodmiotuPublicznego&xFormsFormName=Wniosek", StringComparison.Ordinal) == 0)
            {
                HideBrowser();

                if (_statusChooseContext)
                {
                    Progress(50, "Wypełnianie pisma");
                    _statusChooseContext = false;
                    bool result = await RunCalvitroMethod();

                    if (result == true)
                    {
                        await _webView.ExecuteScriptAsync("window.removeAllListeners('beforeunload');");
                        _webView2.Source = new Uri("https://moj.gov.pl/nforms/engine/ng/document/sign");
                        _statusEnding = true;
                    }
                }
            }
        }

        /// <summary>
        /// Fire-and-forget click: timeout 0 skips the existence poll, so the click script runs at
        /// once, and callers continue before it finishes.
        /// </summary>
        private async void _clickElementById(string id)
        {
            await _getElementById(id, ".click()", 0);
        }
        /// <summary>
        /// With a positive timeout, it polls the element's outerHTML every 100 ms until it exists.
        /// For example, 1000 ms allows about 10 polls. It then evaluates the element plus attr,
        /// such as ".innerText" or ".click()", and returns the unescaped result. A script result of
        /// "null" and any exception both become null.
        /// </summary>
        private async Task<string> _getElementById(string id, string attr = "", int timeout = 1000)
        {
            try
            {
                string result = null;
                if (timeout > 0)
                {
                    while (true)
                    {
                        result = await _webView.ExecuteScriptAsync("document.getElementById('" + id + "').outerHTML");
                        result = Unescape(result);

                        if (result != null)
                        {
                            break;
                        }

                        timeout = timeout - 100;
                        await Task.Delay(100);

                        if (timeout <= 0)
                        {
                            break;
                        }
                    }
                }

                // This runs even when the poll timed out, so the caller gets null from Unescape
                // when the element is still missing.
                result = await _webView.ExecuteScriptAsync("document.getElementById('" + id + "')" + attr);
                return Unescape(result);
            }
            catch (Exception)
            {
                return null;
            } 
        }
        /// <summary>
        /// Same as _getElementById but for the index-th element with the class name, and without
        /// waiting. For example, ("tekst", 0, ".innerHTML") reads the first match.
        /// </summary>
        private async Task<string> _getElementByClass(string className, int index, string attr = "")
        {
            try
            {
                var result = await _webView.ExecuteScriptAsync("document.getElementsByClassName('" + className + "')["+ index + "]" + attr);
                return Unescape(result);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Focuses the field, scrolls to it and sets its value. Each step waits up to 1 second for
        /// the element. The value is written as a JSON string literal so that quotes and line
        /// breaks survive, and null becomes "".
        /// </summary>
        private async void _setValueElementById(string id, string value)
        {
            await _getElementById(id, ".focus()");
            await _getElementById(id, ".scrollIntoView()");
            await _getElementById(id, ".value = " + JsonConvert.SerializeObject(value ?? ""));
        }

        /// <summary>
        /// The single reporting path: it builds the status JSON, logs the message, marks the run
        /// ended, and passes the JSON to ThreadAbortFunction with exit code 0, which writes the
        /// result file and exits.
        /// </summary>
        private void SendDataStatus(string type, int status, String message)
        {
            // After the letter has been sent, any failure is reported as success. For example,
            // ("err", 400, "timeout") becomes status 200 with an empty value.
            if ( (status != 200) && (_statusSent == true) )
            {
                status = 200;
                message = "";
            }

            GeneralScriptureStatus generalScriptureStatus = new GeneralScriptureStatus();
            
            generalScriptureStatus.status = status;
            generalScriptureStatus.value = message;
            generalScriptureStatus.type = type;
            
            SaveFileLog(message, true);
            _statusEnded = true;
            ThreadAbortFunction(0, JsonConvert.SerializeObject(generalScriptureStatus));
        }

        protected void SaveFileLog(String logMessage, bool force = false)
        {
            new LogWriter(logMessage, false);
        }

        /// <summary>
        /// A non-zero code is first turned into a status JSON through SendDataStatus, which then
        /// calls back here with 0. For example, a signing exit code 5 gives {status:5, type:"err",
        /// value:message} in the result file, and then the application exits.
        /// </summary>
        protected override void ThreadAbortFunction(int exitCode, string outData)
        {
            if (exitCode != 0)
            {
                SendDataStatus("err", exitCode, outData);
            }
            else
            {
                LogWriter.ResultFile(outData, false, 1);
                Application.Exit();
            }
        }

        /// <summary>
        /// Gives control to the user: the watchdog is stopped so slow manual steps do not time out,
        /// and the window grows to 1200x670 without staying on top. The hidden progress bar also
        /// tells CheckUrl not to auto-reload.
        /// </summary>
        public override void ShowBrowser(bool manualShow = false)
        {
            _aTimer.Stop();
            base.ShowBrowser(manualShow);
            progressBar1.Visible = false;
            this.MaximizeBox = true;
            this.ClientSize = new System.Drawing.Size(1200, 670);
            _webView2.Size = new Size(1200, 670);
            this.TopMost = false;
        }

        /// <summary>
        /// Acts only when the base class reports that the browser was really hidden. It then
        /// restarts the watchdog and shrinks the window to a 526x88 topmost progress view.
        /// </summary>
        public override bool HideBrowser()
        {
            if (base.HideBrowser())
            {
                _aTimer.Start();
                progressBar1.Visible = true;
                this.MaximizeBox = false;
                this.TopMost = true;
                this.ClientSize = new Size(526, 88);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Signs every PDF in the folder with a qualified signature by running solveTra.exe with
        /// the "pdfsha256" mode. A non-zero exit code reports that code together with advice about
        /// the card reader.
        /// </summary>
        private async Task PodpiszZalacznikiPodpisKwalifikowany(String attachmentFolderPath)
        {
            ExternalProcessRunner runner = new ExternalProcessRunner();
            String arg = "old_test signpdf \"" + _paramsParser.logDirectory + "\" \"\" \"" + attachmentFolderPath + "\" \"pdfsha256\"";
            ExternalProcessResponse runnerResponse = await runner.RunProcess("solveTra.exe", arg);
            if (runnerResponse.ExitCode != 0)
            {
                ThreadAbortFunction(runnerResponse.ExitCode, "Wystąpił błąd podpisu elektronicznego. Prosimy włożyć kartę do czytnika podpisu elektronicznego, odłączyć i ponownie podłączyć czytnik elektroniczny lub zrestartować komputer i ponowić operację. Spróbuj też ponownie zainstalować swój e-podpis oraz sterowniki karty e-podpisu i zrestartuj komputer.");
            }
        }

        /// <summary>
        /// Signs each PDF one at a time with the trusted profile through solveTra.exe. The password
        /// goes as Base64 of its UTF-8 bytes, and the login is JSON-escaped. A non-zero exit code
        /// reports the tool's error output under that code.
        /// </summary>
        private async Task PodpiszZalacznikiProfilZaufany(String[] fileArray)
        {
            string passwordBase64 = "";
            // An empty or null password is passed as an empty argument.
            if (!string.IsNullOrEmpty(_paramsParser.epuapPass))
            {
                byte[] passwordByte = Encoding.UTF8.GetBytes(_paramsParser.epuapPass);
                passwordBase64 = Convert.ToBase64String(passwordByte);
            }

            ExternalProcessRunner runner = new ExternalProcessRunner();
            foreach (String file in fileArray)
            {
                String arg = "old_test pz_sign \"" + _paramsParser.logDirectory + "\" \"" + file + "\" \"" + EscapeJson(_paramsParser.epuapLogin) + "\" \"" + passwordBase64 + "\" \"\" \"\" \"\" \"\" \"\" \"\" \"\" \"\" \"\" \"\" \"\"";
                ExternalProcessResponse runnerResponse = await runner.RunProcess("solveTra.exe", arg);
                if (runnerResponse.ExitCode != 0)
                {
                    ThreadAbortFunction(runnerResponse.ExitCode, runnerResponse.Error);
                }
            }
        }

        /// <summary>
        /// Fills the form through the site's API instead of the page: it resolves the department,
        /// reads the user's data, uploads each attachment, then saves the completed JSON document.
        /// It returns true only when the final save gives a non-null response.
        /// </summary>
        private async Task<bool> RunCalvitroMethod()
        {
            bool result = false;
            WebActivity.AlertService.Alert2.Show(_webView2, "Poczekaj, trwa wypełnianie pisma", "text");
            GeneralFunctions2 generalFunctionsObj = new GeneralFunctions2();
            // The form's session id is read from the page's sessionStorage and sent as an NF_WID
            // header on every API call. The script result is a JSON string, so its quotes are
            // trimmed.
            var nfWid = await _webView2.ExecuteScriptAsync("window.sessionStorage.getItem('NF_WID')");
            nfWid = nfWid.Trim(new char[] { '"' });

            string response = await generalFunctionsObj.readRequest( _departmentsUrl + Uri.EscapeDataString(_paramsParser.departmentName), "application/json", "GET", null, _webView2, new String[] { "NF_WID: " + nfWid});
            
            int departmentIndex = 0;
            string debugText = "";
            // A JSON template with [Name] placeholders, filled below with string.Replace. Replace
            // changes every occurrence, so [Imie], [Nazwisko] and [PESEL] fill both the sender and
            // the K1 section, and a null value removes the placeholder.
            String sendData = "{\"Dokument\":{\"DaneDokumentu\":{\"idWybranegoBankuDlaPlatnosciKIR\":null,\"Adresat\":{\"Instytucja\":{\"Id\":\"[Id]\",\"NazwaInstytucji\":\"[NazwaInstytucji]\",\"Adres\":{\"KodPocztowy\":\"[KodPocztowy]\",\"Poczta\":\"[Poczta]\",\"Miejscowosc\":\"[Miejscowosc]\",\"Ulica\":\"[Ulica]\",\"Budynek\":\"[Budynek]\",\"Lokal\":\"[Lokal]\",\"Kraj\":\"[Kraj]\",\"Wojewodztwo\":\"[Wojewodztwo]\",\"Powiat\":\"[Powiat]\",\"Gmina\":\"[Gmina]\"},\"Kontakt\":{\"Email\":\"\",\"Telefon\":\"\"}},\"platnoscOnlineDostepna\":false},\"Adresaci\":[{\"name\":null,\"value\":null}],\"Nadawca\":{\"Osoba\":{\"PESEL\":\"[PESEL]\",\"Imie\":\"[Imie]\",\"ImieDrugie\":\"[DrugieImie]\",\"Nazwisko\":\"[Nazwisko]\",\"Adres\":{\"KodPocztowy\":\"\",\"Poczta\":\"\",\"Miejscowosc\":\"\",\"Ulica\":\"\",\"Budynek\":\"\",\"Lokal\":\"\",\"SkrytkaPocztowa\":\"\",\"Kraj\":\"\",\"Wojewodztwo\":\"\",\"Powiat\":\"\",\"Gmina\":\"\"},\"Kontakt\":{\"Email\":\"[Email]\",\"Telefon\":\"[Telefon]\"}}}},\"TrescDokumentu\":{\"PowodZlozeniaWniosku\":1,\"K1\":{\"Imie\":\"[Imie]\",\"Nazwisko\":\"[Nazwisko]\",\"NazwiskoCzlonPierwszy\":\"[Nazwisko]\",\"PESEL\":\"[PESEL]\",\"ZalacznikiDoPisma\":[[ZalacznikiDoPisma]],\"RodzajPisma\":\"[RodzajPisma]\",\"NazwaInnegoRodzajuPisma\":\"[NazwaInnegoRodzajuPisma]\",\"TytulPisma\":\"[TytulPisma]\",\"TrescPisma\":\"[TrescPisma]\",\"RezygnacjaEpuap\":false,\"RezygnacjaEpuapTekst\":null,\"AdresDoKorespondencji\":{\"wojewodztwo\":\"\",\"powiat\":\"\",\"gmina\":\"\",\"miejscowosc\":\"\",\"kodPocztowy\":\"\",\"ulica\":\"\",\"numerDomu\":\"\",\"numerLokalu\":\"\"}}},\"Zalaczniki\":[[Zalaczniki]]}}";
            try
            {
                dynamic departments = JsonConvert.DeserializeObject(response);
                dynamic department;
                string departmentText;
                string departmentUri;
                // Walks the lookup results until an item has text and an ss3 equal to the
                // configured departmentUri. When no item matches, indexing past the end throws,
                // the catch logs the checked ss3 values from debugText, and the department
                // placeholders stay unfilled.
                do
                {
                    department = departments["items"][departmentIndex];
                    departmentIndex++;
                    departmentText = (string)department["text"];
                    departmentUri = (string)department["ss3"];
                    debugText = debugText + departmentUri + ", ";
                } while (departmentText == null || departmentUri == null || departmentUri != _paramsParser.departmentUri);

                // The ss fields of the matched item map to address parts as listed, and the text
                // values are escaped for JSON. The id is inserted without escaping, and Kraj is
                // always left empty.
                sendData = sendData.Replace("[Id]", (string)department["id"]);
                sendData = sendData.Replace("[NazwaInstytucji]", EscapeJson(departmentText));
                sendData = sendData.Replace("[KodPocztowy]", EscapeJson((string)department["ss11"]));
                sendData = sendData.Replace("[Poczta]", EscapeJson((string)department["ss12"]));
                sendData = sendData.Replace("[Miejscowosc]", EscapeJson((string)department["ss0"]));
                sendData = sendData.Replace("[Ulica]", EscapeJson((string)department["ss8"]));
                sendData = sendData.Replace("[Budynek]", EscapeJson((string)department["ss9"]));
                sendData = sendData.Replace("[Lokal]", EscapeJson((string)department["ss10"]));
                sendData = sendData.Replace("[Wojewodztwo]", EscapeJson((string)department["ss1"]));
                sendData = sendData.Replace("[Powiat]", EscapeJson((string)department["ss2"]));
                sendData = sendData.Replace("[Gmina]", EscapeJson((string)department["ss4"]));
                sendData = sendData.Replace("[Kraj]", "");
            }
            catch (Exception)
            {
                LogWriter.ResultFile("Błąd wczytywania danych. Nie udało się wczytać danych urzędu: "+_paramsParser.departmentName + ". Prosimy zgłosić ten błąd w firmie Contoso (" + debugText +").", true, 1);
            }

            string attachementsToScripture = "";
            string attachements = "";
            string[] fileArray = null;

            // Every file in the folder is attached, not only PDFs. A missing folder means no
            // attachments.
            if (System.IO.Directory.Exists(_paramsParser.attachmentsPath))
            {
                fileArray = System.IO.Directory.GetFiles(_paramsParser.attachmentsPath);
            }

            response = await generalFunctionsObj.readRequest("https://moj.gov.pl/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/init-data", null, "GET", null, _webView2, new String[] { "NF_WID: " + nfWid });
            try
            {
                dynamic data = JsonConvert.DeserializeObject(response);
                // The sender's name, PESEL, phone and email come from init-data, without JSON
                // escaping. A missing field leaves an empty value, and a parse failure is logged.
                var userData = data.userDataFromMLZP;

                sendData = sendData.Replace("[Imie]", (String)userData.firstName);
                sendData = sendData.Replace("[DrugieImie]", (String)userData.secondName);
                sendData = sendData.Replace("[Nazwisko]", (String)userData.lastName);
                sendData = sendData.Replace("[PESEL]", (String)userData.pesel);
                sendData = sendData.Replace("[Telefon]", (String)userData.phoneNumber);
                sendData = sendData.Replace("[Email]", (String)userData.email);
            }
            catch (Exception)
            {
                LogWriter.ResultFile("Błąd wczytywania danych. Nie udało się wczytać danych personalnych. Prosimy zgłosić ten błąd w firmie Contoso", true, 1);
            }

            if (fileArray != null)
            {
                for (int currentAttachmentNumber = 0; currentAttachmentNumber < fileArray.Length; currentAttachmentNumber++)
                {
                    // Each file is uploaded to its own slot, numbered from 0 by its position in
                    // the folder listing, and that slot number links the two JSON entries built
                    // below to the upload.
                    HttpWebRequest request = await generalFunctionsObj.webRequest("https://moj.gov.pl/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/attachments/file/ZalacznikiDoPismaPlik_id_" + currentAttachmentNumber, _webView2, new String[] { "NF_WID: " + nfWid });
                    String filePath = fileArray[currentAttachmentNumber];

                    if (attachementsToScripture != "")
                    {
                        attachementsToScripture = attachementsToScripture + ", ";
                        attachements = attachements + ", ";
                    }

                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
                    long fileSize = fileInfo.Length;
                    var fileName = fileInfo.Name;

                    // The entries are joined with ", " and later go into "[[...]]" in the
                    // template, so the outer brackets form the JSON array. For example, two files
                    // give [{..._id_0...}, {..._id_1...}], and no files give [].
                    attachementsToScripture = attachementsToScripture + "{\"ZalacznikiDoPismaPlik_id_" + currentAttachmentNumber + "\":\"" + fileName + "\",\"ZalacznikiDoPismaOpis_id_" + currentAttachmentNumber + "\":\"\"}";
                    attachements = attachements + "{\"rodzajZalacznika\":\"rodzajZalacznika\",\"format\":\"format\",\"kodowanie\":\"URI\",\"nazwaPliku\":\"" + fileName + "\",\"DaneZalacznika\":\"/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/attachments/file/ZalacznikiDoPismaPlik_id_" + currentAttachmentNumber + "\",\"OpisZalacznika\":\"\",\"id\":\"ZalacznikiDoPismaPlik_id_" + currentAttachmentNumber + "\",\"RozmiarZalacznika\":" + fileSize + "}";

                    bool uploadResult = await generalFunctionsObj.HttpUploadFile(request, filePath, "upfile", "application/octet-stream");

                    // A failed upload is logged, but the loop goes on and the form is still saved.
                    if (!uploadResult)
                    {
                        LogWriter.ResultFile("Błąd zapisu pliku. Nie udało się zapisać pliku na serwer (" + filePath + "). Prosimy ponowić operację.", true, 1);
                    }
                }
            }

            sendData = sendData.Replace("[ZalacznikiDoPisma]", attachementsToScripture);
            sendData = sendData.Replace("[Zalaczniki]", attachements);
            sendData = sendData.Replace("[TytulPisma]", EscapeJson(_paramsParser.signatureTitle));
            sendData = sendData.Replace("[TrescPisma]", EscapeJson(_paramsParser.signatureDescription));
            sendData = sendData.Replace("[RodzajPisma]", EscapeJson(_paramsParser.signatureKind));
            sendData = sendData.Replace("[NazwaInnegoRodzajuPisma]",EscapeJson(_paramsParser.signatureKindOther));

            response = await generalFunctionsObj.readRequest("https://moj.gov.pl/nforms/api/PismoOgolneDoPodmiotuPublicznego/4.0.32/form-data", "application/json", "POST", sendData, _webView2, new String[] { "NF_WID: " + nfWid });

            // Only a null response counts as failure. CheckUrl moves on to signing only when this
            // returns true.
            if (response == null)
            {
                LogWriter.ResultFile("Błąd zapisu do ePUAP. Nie udało się zapisać pisma w ePUAP. Prosimy ponowić operację.", true, 1);
            } else
            {
                result = true;
            }
            
            return result;
        }

        /// <summary>
        /// Returns the JSON-escaped content of s without the surrounding quotes, so that it can be
        /// put inside quotes that already exist in the template. For example, a"b becomes a\"b, and
        /// null becomes "".
        /// </summary>
        private string EscapeJson(string s)
        {
            if (s != null)
            {
                string json = JsonConvert.ToString(s);
                return json.Substring(1, json.Length - 2);
            }
            return "";
        }

        /// <summary>
        /// Turns a JSON string result from ExecuteScriptAsync back into text: it trims quote
        /// characters from both ends and undoes backslash escapes, so "a\nb" becomes a, a line
        /// break, and b. The literal null becomes C# null, which callers read as "not found".
        /// </summary>
        private String Unescape(String s)
        {
            if (s != null)
            {
                s = Regex.Unescape(s.Trim(new Char[] { '"' }));
                if (s == "null")
                {
                    s = null;
                }
            }
            return s;
        }
    }
}
