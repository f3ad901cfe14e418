/*
 * Drives a WebView2 window through the online document-signing flow. When the upload page loads,
 * the file named by the parser is posted with the browser's cookies and validated over HttpClient,
 * and then the view moves to the signing page. Every NavigationCompleted event runs checkUrl,
 * which matches the current address and advances one step. Four boolean flags make each step start
 * at most once, even when the same page finishes loading again. At the download page a signed-file
 * address is fetched and opened, and the download handler saves the file over the input path and
 * exits the application when the download completes.
 */
using solvetra.classes;
using solvetra.classes.AppClasses;
using solvetra.WelteTix;
using solvetra.ParamsParser;
using solvetra.WebActivity.LoginService;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace solvetra
{
    /// <summary>
    /// Form that hosts the signing flow. Start prepares the window, and InitializeComponent
    /// attaches the navigation and download handlers once the WebView2 control is ready.
    /// </summary>
    public class FileSignWebview : WebviewProgressForm, IProject
    {
        public FileSignParser paramsParser;
        /// <summary>
        /// Starting page, handed to the base form through sourceUrl. checkUrl starts the upload
        /// when the address begins with this page's path.
        /// </summary>
        private readonly string SiteUrl = "https://moj.gov.pl/praca-i-biznes/podpisz-dokument-elektronicznie-wykorzystaj-podpis-zaufany/usluga-online/signer/upload?xFormsAppName=SIGNER&xFormsOrigin=EXTERNAL";
        private readonly string SignDocumentUrl = "https://moj.gov.pl/nforms/signer/signDocument";
        /// <summary>
        /// Queried by validateFile after the upload. A 200 or 204 reply counts as a valid document.
        /// </summary>
        private readonly string ValidateDocumentUrl = "https://moj.gov.pl/nforms/rest/signer/file/validateDocument";

        public FileSignWebview(FileSignParser ParamsParser)
        {
            paramsParser = ParamsParser;
            // Set here so the base form loads the upload page when it starts.
            this.sourceUrl = SiteUrl;
        }

        void IProject.Start()
        {
            Init();
        }

        /// <summary>
        /// Each flag is set when its step begins and is never reset. This keeps repeated loads of
        /// the same page from uploading, clicking or downloading a second time.
        /// </summary>
        private bool _uploadFileStarted = false;
        private bool _confirmSignFile = false;
        private bool _startSignFile = false;
        private bool _startDownloadFile = false;

        public override bool Start()
        {
            SystemVersion.Show();
            StartPosition = FormStartPosition.CenterScreen;
            Progress(0, "Wczytywanie strony");
            this.Title = "Podpisywanie dokumentu";
            return base.Start();
        }

        /// <summary>
        /// The handlers are attached only after initWebview is awaited, because CoreWebView2 cannot
        /// be used before then. Because the method is async void, its caller does not wait for this
        /// setup.
        /// </summary>
        protected override async void InitializeComponent()
        {
            base.InitializeComponent();
            await initWebview();
            webView2.CoreWebView2.NavigationCompleted += checkUrl;
            webView.DownloadStarting += CoreWebView2_DownloadStarting;

            StandardLogin StandardLogin = new StandardLogin(this, paramsParser);
            StandardLogin.HandleLoginSteps();
            this.Title = "Podpisywanie dokumentu";
        }

        /// <summary>
        /// Takes over the browser's download. Setting Handled suppresses the default download UI,
        /// and ResultFilePath writes the signed file to the same path that was uploaded, replacing
        /// that file.
        /// </summary>
        private async void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            Progress(80, "Pobieranie podpisanego pliku");
            e.Handled = true;
            e.ResultFilePath = paramsParser.filePath;
            CoreWebView2DownloadOperation download = e.DownloadOperation;
            download.StateChanged += delegate (object sender2, object args2)
            {
                switch (download.State)
                {
                    case CoreWebView2DownloadState.InProgress:
                        break;
                    // An interrupted download is logged with its reason, but the application stays
                    // open.
                    case CoreWebView2DownloadState.Interrupted:
                        LogWriter.ResultFile("Download failed: Interrupted: " + download.InterruptReason.ToString(), false, 1);
                        logWriter.LogWrite("Download failed: Interrupted: " + download.InterruptReason.ToString());
                        break;
                    case CoreWebView2DownloadState.Completed:
                        LogWriter.ResultFile("OK", false, 1);
                        logWriter.LogWrite("END - Scraping finished without errors");
                        // A completed download ends the whole application, which is the normal end
                        // of the flow.
                        Application.Exit();
                        break;
                    default:
                        break;
                }
            };

        }

        private async void TimerTimeout(object sender, EventArgs e)
        {
            ThreadAbortFunction("Nie udało się podpisać - zbyt długi czas oczekiwania");
        }

        /// <summary>
        /// The four address checks are separate ifs rather than else-ifs, so one load may satisfy
        /// more than one of them. The flags decide whether each matching step still runs.
        /// </summary>
        private async void checkUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string absoluteUri = webView.Source;

            // The address is lower-cased before matching. The flag is set before the awaits, so a
            // load that arrives while the upload is still in progress does not start a second
            // upload.
            if (absoluteUri.ToLower().IndexOf("https://moj.gov.pl/praca-i-biznes/podpisz-dokument-elektronicznie-" +
                "wykorzystaj-podpis-zaufany/usluga-online/") > -1 && _uploadFileStarted == false)
            {
                _uploadFileStarted = true;
                Progress(20, "Załadowanie pliku");

                // The && short-circuits, so validation is requested only after a successful
                // upload.
                bool fileUploaded = await uploadFile() && await validateFile();

                if (fileUploaded)
                {
                    webView.Navigate(SignDocumentUrl);
                }
                else
                {
                    ThreadAbortFunction("Błąd przy załadowaniu pliku");
                    return;
                }
            }

            if (absoluteUri.IndexOf("https://pz.gov.pl/pz/pages/documentPreview") > -1)
            {
                Progress(40, "Podpisywanie pliku");
                HideBrowser();
                string idButtonSign = "tp_signing_form:confirm-tp-signing-popup1";
                string idButtonSignConfirm = "confirm_tp_signing_in_external_system_overlay_form:confirmInExternalSystemBtn";
                bool buttonSignExist = await webViewTools.elementByIdExist(idButtonSign);
                bool buttonSignConfirmExist = await webViewTools.elementByIdExist(idButtonSignConfirm);
                bool confirmSms = await webViewTools.elementByIdExist("confirm-tp-signing-popup-overlay");
                bool errorMessage = await webViewTools.elementExist("#globalMessages .message");

                // An SMS prompt or an error message needs the user, so the browser is shown and no
                // button is clicked. Example: the first load shows only the sign button, which is
                // clicked and sets _confirmSignFile. A later load shows the confirm button, which
                // is clicked and sets _startSignFile. Any further loads click nothing.
                if (confirmSms || errorMessage)
                {
                    ShowBrowser();
                }
                else if (!_confirmSignFile && buttonSignExist)
                {
                    _confirmSignFile = true;
                    await webView.ExecuteScriptAsync("document.getElementById('" + idButtonSign + "').click()");
                }
                else if (buttonSignConfirmExist && _confirmSignFile && !_startSignFile)
                {
                    _startSignFile = true;
                    await webView.ExecuteScriptAsync("document.getElementById('" + idButtonSignConfirm + "').click()");
                }
            }

            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/SingleSignOnService") > -1)
            {
                await Task.Delay(1000);
                ShowBrowser();
            }

            // The flag is set before awaiting the address, so later loads of this page do not
            // request another one.
            if (absoluteUri.ToLower().IndexOf("https://moj.gov.pl/uslugi/signer/download") > -1 && _startDownloadFile == false)
            {
                HideBrowser();
                _startDownloadFile = true;
                Progress(60, "Generowanie pliku");
                string signedFileUrl = await getSignedFileUrl();

                if (!string.IsNullOrEmpty(signedFileUrl))
                {
                    webView.Navigate(signedFileUrl);
                }
                else
                {
                    ThreadAbortFunction("Nie można pobrać adresu podpisanego pliku");
                }
            }
        }

        /// <summary>
        /// Sends a GET through GeneralFunctions2 with the webview and reads the JSON field random
        /// as the file's address. It returns an empty string when random is null or empty, or when
        /// any exception occurs, including a null deserialization result. checkUrl treats an empty
        /// string as failure.
        /// </summary>
        private async Task<string> getSignedFileUrl()
        {
            string RandomUrl = "https://moj.gov.pl/nforms/rest/signer/file/random";
            try
            {
                GeneralFunctions2 oRequest = new GeneralFunctions2();
                string result = await oRequest.readRequest(
                    RandomUrl,
                    "application/json, text/javascript, */*; q=0.01",
                    "GET",
                    null,
                    webView2,
                    null);
                GetSignedFileUrlResponse signedFileUrlResponse = JsonConvert.DeserializeObject<GetSignedFileUrlResponse>(result);
                if (!string.IsNullOrEmpty(signedFileUrlResponse.random))
                {
                    return signedFileUrlResponse.random;
                }
            }
            catch (Exception ex)
            {
                logWriter.LogWrite("Nie można pobrać pliku do pobrania. Error: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Copies the cookies for the current page into a new handler, so the HttpClient requests
        /// share the browser's session.
        /// </summary>
        private async Task<HttpClientHandler> getHttpClientHandler()
        {
            var cookiesUrl = await webView.CookieManager.GetCookiesAsync(webView.Source);
            HttpClientHandler handler = new HttpClientHandler();
            foreach (var cookie in cookiesUrl)
            {
                string domain = cookie.Domain;
                if (domain.StartsWith(".")) domain = domain.TrimStart('.'); // remove the wildcard in cookie domain URL
                handler.CookieContainer.Add(new Uri("https://" + domain), new Cookie(cookie.Name, cookie.Value));
            }
            return handler;
        }

        private async Task<bool> validateFile()
        {
            try
            {
                HttpClientHandler handler = await getHttpClientHandler();
                var httpRequest = new HttpRequestMessage(HttpMethod.Get, ValidateDocumentUrl);

                // Disposing the client also disposes the handler it was given.
                using (var client = new HttpClient(handler))
                {
                    var response = await client.SendAsync(httpRequest);
                    var code = response.StatusCode;
                    return code == HttpStatusCode.NoContent || code == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                logWriter.LogWrite("Nie można zwalidować pliku. Error: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Waits a second, then posts the file bytes as the multipart field "file" under the file's
        /// own name. It returns true only when the reply's status is exactly "OK". On any other
        /// status, or on an exception such as an unreadable file, it aborts through
        /// ThreadAbortFunction with a message and returns false.
        /// </summary>
        private async Task<bool> uploadFile()
        {
            await Task.Delay(1000);

            try
            {
                HttpClientHandler handler = await getHttpClientHandler();
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri("https://moj.gov.pl/nforms/rest/signer/file", UriKind.Absolute));
                var multiForm = new MultipartFormDataContent();
                var file = new ByteArrayContent(System.IO.File.ReadAllBytes(paramsParser.filePath));
                multiForm.Add(file, "file", System.IO.Path.GetFileName(paramsParser.filePath));
                httpRequest.Content = multiForm;

                using (var client = new HttpClient(handler))
                {
                    var response = await client.SendAsync(httpRequest);
                    var resultJson = await response.Content.ReadAsStringAsync();
                    var uploadResponse = JsonConvert.DeserializeObject<UploadFileResponse>(resultJson);
                    if (uploadResponse.status == "OK")
                    {
                        return true;
                    }
                    else
                    {
                        ThreadAbortFunction("Nie udało się załadować pliku, plik jest niepoprawny.");
                    }
                }
            }
            catch (Exception ex)
            {
                ThreadAbortFunction("Nie udało się załadować pliku. Error: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Focuses the element and scrolls it into view, then assigns the value as a JSON string
        /// literal, so quotes in the value stay inside the script. A null value becomes empty.
        /// Finally it calls refreshInputs.
        /// </summary>
        private async void _setValueElementById(string id, string value)
        {
            await _getElementById(id, ".focus()");
            await _getElementById(id, ".scrollIntoView()");
            await _getElementById(id, ".value = " + JsonConvert.SerializeObject(value ?? ""));
            webViewTools.refreshInputs();
        }

        /// <summary>
        /// Appends attr to the element lookup, runs the script and returns the result after
        /// webViewTools.unescape. Any exception while running the script makes it return null.
        /// </summary>
        private async Task<String> _getElementById(string id, string attr = "")
        {
            try
            {
                var result = await webView.ExecuteScriptAsync("document.getElementById('" + id + "')" + attr);
                return webViewTools.unescape(result);
            }
            catch (Exception)
            {
            }
            return null;
        }

    }

    /// <summary>
    /// Reply to the upload request. Only status is read, and it is compared with "OK".
    /// </summary>
    class UploadFileResponse
    {
        public string status { get; set; }
    }

    /// <summary>
    /// Reply to the random-address request. random holds the address that checkUrl navigates to for
    /// the signed file.
    /// </summary>
    class GetSignedFileUrlResponse
    {
        public string random { get; set; }
    }
}
