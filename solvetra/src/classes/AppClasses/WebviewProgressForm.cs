/*
 * A WinForms progress window hosts a WebView2 browser and switches between a small progress view
 * and a full browser view. The constructor and InitializeComponent create the timeout timer. Its
 * tick writes an error result and exits the application. initWebview must run before ShowBrowser,
 * because ShowBrowser resizes webView2. While the browser is shown, the timer is stopped. A
 * successful HideBrowser restarts it, so the timeout only counts time spent in the progress view.
 * The file also declares two enums of numeric document and form codes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using solvetra.classes.WelteTix;

namespace solvetra.classes.AppClasses
{
    public class WebviewProgressForm : telviRio.ProgressForm
    {
        public LogWriter logWriter;
        public System.Windows.Forms.Timer timerTimeout = null;
        public string userAgent = null;
        public solvetra.WelteTix.GeneralFunctions2 generalFunctions2 = null;
        public Microsoft.Web.WebView2.WinForms.WebView2 webView2 = null;
        public Microsoft.Web.WebView2.Core.CoreWebView2 webView = null;
        public WebViewTools webViewTools = null;
        protected String sourceUrl;

        public WebviewProgressForm() : base()
        {
            logWriter = new LogWriter("Logger start", false);
            timerTimeout = new System.Windows.Forms.Timer();
            generalFunctions2 = new solvetra.WelteTix.GeneralFunctions2();

        }
        /// <summary>
        /// The interval is in milliseconds, so 80 * 1000 gives 80 seconds before TimerTimeout ends
        /// the run.
        /// </summary>
        protected async override void InitializeComponent()
        {
            base.InitializeComponent();
            timerTimeout = new System.Windows.Forms.Timer();
            timerTimeout.Interval = (80 * 1000);
            timerTimeout.Enabled = true;
            timerTimeout.Tick += new EventHandler(this.TimerTimeout);
            timerTimeout.Start();
        }
        public async Task initWebview()
        {
            // getWebView2 returns null when the core is not ready after its polling, and the next
            // line then throws.
            this.webView2 = await new WebViewComponent(this.sourceUrl).getWebView2();
            this.webView = this.webView2.CoreWebView2;
            // WebViewTools captures CoreWebView2 when it is constructed, so it is built only after
            // the core exists.
            this.webViewTools = new WebViewTools(this.webView2);

            this.Controls.Add(webView2);
        }
        private async void TimerTimeout(object sender, EventArgs e)
        {
            this.ThreadAbortFunction("Nie udało się podpisać - zbyt długi czas oczekiwania", true);
        }

        protected void ThreadAbortFunction(string outData, bool error = false)
        {
            // The result file is written before Application.Exit closes the forms.
            LogWriter.ResultFile(outData, error, 1);
            Application.Exit();
        }

        public override void ShowBrowser(bool manualShow = false)
        {
            // Stopping the timer gives the user unlimited time while the browser is visible.
            this.timerTimeout.Stop();
            base.ShowBrowser(manualShow);
            progressBar1.Visible = false;
            MaximizeBox = true;
            ClientSize = new Size(1200, 670);
            webView2.Size = new Size(1200, 670);
            TopMost = false;
            CenterToScreen();
        }

        public override bool HideBrowser()
        {
            // The timer restarts from zero, and the compact 526x88 layout is applied, only when
            // the base class reports that it hid the browser.
            if(base.HideBrowser())
            {
                this.timerTimeout.Start();
                progressBar1.Visible = true;
                MaximizeBox = false;
                TopMost = true;
                ClientSize = new Size(526, 88);
                CenterToScreen();
                return true;
            }
            return false;          
        }
    }
}

namespace WelteTix.Enums
{
    public enum DocumentType
    {
        None = 0,
        Deklaracja = 1000,
        Informacja = 1001,
        Zeznanie = 1002,
        Zgloszenie = 1003,
        Zawiadomienie = 1004,
        Oswiadczenie = 1005
    }
    /// <summary>
    /// The codes run from 1020 to 1033, with 1030 unused.
    /// </summary>
    public enum PitFormType
    {
        PIT36 = 1020,
        PIT36L = 1021,
        PIT37 = 1022,
        PITOP = 1023,
        PIT4R = 1024,
        PIT19A = 1025,
        PIT28 = 1026,
        PIT39 = 1027,
        PIT8AR = 1028,
        PIT38 = 1029,
        PITDZ = 1031,
        PITCSR = 1032,
        PITRB = 1033
    }
}
