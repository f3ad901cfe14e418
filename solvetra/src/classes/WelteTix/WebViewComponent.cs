/*
 * Builds a WebView2 control for a given URL, using a fresh temporary user-data folder for each
 * instance, and lets callers poll until its core is ready. The constructor runs createWebView to
 * completion, because that method contains no awaits. createWebView sets process-wide WebView2
 * environment variables, configures the control and subscribes to initialization. The completion
 * handler sets the ready flag, which getWebView2 polls. An ApplicationExit handler deletes the
 * data folder afterwards.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace solvetra.classes.WelteTix
{
    public class WebViewComponent
    {
        private WebView2 webView2 = null;
        private string DataFolderPath = null;
        private bool webView2Initialized = false;
        protected string _source;
        public WebViewComponent(string sourceUrl)
        {
            _source = sourceUrl;
            createWebView();
        }
        /// <summary>
        /// Delays 200 ms before each check. tryCount reaches 21 before the condition fails, so
        /// there are 21 checks, about 4.2 s, before it returns null.
        /// </summary>
        public async Task<WebView2> getWebView2()
        {
            int tryCount = 0;
            int tryLimit = 20;
            do
            {
                await Task.Delay(200);
                tryCount++;
                if (this.webView2Initialized)
                {
                    return webView2;
                }
            }
            while (tryCount <= tryLimit);
 
            return null;
        }

        private async void createWebView()
        {
            // GetTempPath ends with a separator, so the folder is created directly inside temp.
            // The GUID keeps each instance's folder distinct.
            DataFolderPath = Path.GetTempPath() + "WebView2DataFolder_" + Guid.NewGuid().ToString();

            // The static event keeps this instance reachable until the application exits.
            Application.ApplicationExit += new EventHandler(this.ApplicationOnApplicationExit);

            // WebView2 reads these variables when its environment is created, so they must be set
            // before initialization starts. They stay set for the whole process.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", DataFolderPath);
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--log-level=3 --disable-logging --disable-auto-reload", EnvironmentVariableTarget.Process);
            this.webView2 = new WebView2();
            this.webView2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView2.Location = new System.Drawing.Point(0, 0);
            this.webView2.Margin = new System.Windows.Forms.Padding(4);
            this.webView2.MinimumSize = new System.Drawing.Size(1200, 670);
            this.webView2.Name = "webView";
            this.webView2.Size = new System.Drawing.Size(1200, 670);
            this.webView2.Visible = true;
            this.webView2.TabIndex = 0;
            // Setting Source starts core initialization, which raises the event subscribed below.
            this.webView2.Source = new Uri(this._source);
            webView2.CoreWebView2InitializationCompleted += WebView2OnCoreWebView2InitializationCompleted;

        }

        private void ApplicationOnApplicationExit(object sender, EventArgs e)
        {
            if(DataFolderPath != null)
            {
                // Each attempt sleeps 1 s first. continue jumps to the post-increment test, so
                // there are up to 11 attempts, about 11 s, during exit.
                int tryCount = 0;
                do
                {
                    try
                    {
                        System.Threading.Thread.Sleep(1000);
                        System.IO.Directory.Delete(DataFolderPath, true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        continue;
                    }
                    break;
                }
                while (tryCount++ < 10);
            }
        }
        private void WebView2OnCoreWebView2InitializationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
        {
            webView2.EnsureCoreWebView2Async();
            // A failed initialization leaves the core null and the flag false, so getWebView2 ends
            // with null.
            webView2Initialized = webView2.CoreWebView2 != null;
        }
    }
}
