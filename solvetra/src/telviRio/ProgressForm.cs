/*
 * Base window that shows a topmost progress bar on the calling thread's own message loop and ends
 * the whole process through Environment.Exit. Init builds the controls and asks the overridable
 * Start whether to run. Only if Start returns true does it show the form and enter
 * Application.Run. Progress can be called from any thread and hands values to the UI thread
 * through Invoke. A system-menu item and Ctrl+Y both mark the browser as manually shown, which
 * makes HideBrowser refuse to clear isShown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using solvetra;

namespace telviRio
{
    public class ProgressForm : Form
    {
        #region WIN32 DLL FUNCTIONS
        private const int WM_SYSCOMMAND = 274;
        private const int MF_STRING = 0x0;
        private const int MF_SEPARATOR = 0x800;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        private int SYSMENU_SHOW_BROWSER_ID = 1;

        #endregion

        #region EVENTS
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return; // user32's system menu exists only on Windows; Ctrl+Y still shows the browser
            // With bRevert false, GetSystemMenu returns the window's menu copy for editing, so the
            // separator and item are appended to this window's menu.
            IntPtr hMenu = GetSystemMenu(this.Handle, false);
            AppendMenu(hMenu, MF_SEPARATOR, 0, string.Empty);
            AppendMenu(hMenu, MF_STRING, SYSMENU_SHOW_BROWSER_ID, "&Pokaż przeglądarkę");
        }

        protected override void WndProc(ref Message m)
        {
            // Default handling runs first, so system commands keep their normal effect and only
            // the custom item id adds ShowBrowser.
            base.WndProc(ref m);

            if ((m.Msg == WM_SYSCOMMAND) && ((int)m.WParam == SYSMENU_SHOW_BROWSER_ID))
            {
                ShowBrowser(true);
            }
        }
        #endregion

        #region VARIABLES
        private string _title;
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                this.Text = _title;
            }
        }
        /// <summary>
        /// When true, ThreadAbortFunction writes its outData through LogWriter.ResultFile before
        /// exiting, and any close ends the process with code 0.
        /// </summary>
        public bool isEnd = false;
        protected System.Windows.Forms.ProgressBar progressBar1;
        public String logFilePath;
        public bool isShown = false;
        private bool _manualShow = false;
        #endregion
        #region CONSTRUCTOR
        public ProgressForm() { }

        public virtual void Init()
        {
            SaveFileLog("----------------------THREAD START----------------------");
            try
            {
                InitializeComponent();

                // Application.Run without a form keeps looping after the window closes, so the
                // thread only finishes when something calls Environment.Exit.
                if (Start())
                {
                    Show();
                    Application.Run();

                }
            }
            catch (System.Exception e)
            {
                // Any exception from setup or the message loop ends the process with code 400.
                ThreadAbortFunction(400, e.Message);
            }
        }

        public virtual bool Start() => true;


        protected virtual void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();

            this.progressBar1.Size = new System.Drawing.Size(526, 88);
            this.progressBar1.TabIndex = 1;
            this.progressBar1.Dock = DockStyle.Fill;
            this.progressBar1.UseWaitCursor = true;

            this.Controls.Add(this.progressBar1);
            this.Icon = Resource1.solvetra;
            this.FormClosed += new FormClosedEventHandler(BrowserScratch_FormClosed);
            this.KeyDown += new KeyEventHandler(BrowserScratch_KeyDown);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(526, 88);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PZSigner";
            this.TopMost = true;
            this.UseWaitCursor = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        protected virtual void BrowserScratch_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (isEnd)
                ThreadAbortFunction(0, "OK");
            else
            {
                // A user close before isEnd writes the interruption result with code 100 and does
                // not call Environment.Exit here. Other close reasons exit with 0.
                if (e.CloseReason == CloseReason.UserClosing)
                    LogWriter.ResultFile("Operacja została przerwana przez użytkownika (1)", true, 100);
                else
                    ThreadAbortFunction(0, "OK");
            }
        }
        protected void SaveFileLog(string logMessage, bool force = false)
        {
            // Logging happens only when force is true. Calls without it, such as those in Init and
            // Progress, return at once.
            if (!force)
                return;
            var written = false;
            // Loops, sleeping 100 ms after each failed write, until a write succeeds. A null
            // logFilePath counts as success.
            do
            {
                try
                {
                    if (logFilePath != null)
                    {
                        string s = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString()
                                                                   + "|" + logMessage;

                        // The console copy has CR and LF removed so it fits on one line. The file
                        // gets the message unchanged.
                        Console.WriteLine("LOG : " + s.Replace("\n", "").Replace("\r", ""));
#pragma warning disable SCS0001
                        var file = new System.IO.StreamWriter(logFilePath, true);
#pragma warning restore SCS0001
                        file.WriteLine(s);
                        file.Close();
                    }

                    written = true;
                }
                catch (System.Exception)
                {
                    Thread.Sleep(100);
                }
            } while (!written);
        }

        protected virtual void ThreadAbortFunction(int exitCode, string outData)
        {
            if (isEnd)
                LogWriter.ResultFile(outData);

            Environment.Exit(exitCode);
        }


        /// <summary>
        /// _progressBarValue carries the value to ProgressInvoke on the UI thread. _actualProgress
        /// holds the last value so repeats are skipped.
        /// </summary>
        private int _progressBarValue = 0;
        private int _actualProgress = 0;
        public virtual void Progress(int value, string text)
        {
            // For example, Progress(50, "a") then Progress(50, "b") sets the bar once but changes
            // the title on both calls.
            if (_actualProgress != value)
            {
                _actualProgress = value;
                Console.WriteLine("Progress: " + value.ToString() + " " + text);
                SaveFileLog("progress: " + value.ToString());
                if (progressBar1 != null)
                {
                    if (progressBar1.InvokeRequired)
                    {
                        _progressBarValue = value;
                        progressBar1.Invoke(new Action(ProgressInvoke));
                    }
                    else
                        progressBar1.Value = value;
                }
            }

            // The title is rebuilt from _title on every call, so the suffix never accumulates.
            if (InvokeRequired)
                Invoke(new Action(() => Text = _title + " : " + text));
            else
                Text = _title + " : " + text;
        }

        private void ProgressInvoke()
        {
            this.progressBar1.Value = this._progressBarValue;
        }
        #endregion

        #region EVENTS
        protected void BrowserScratch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control == true && e.KeyCode == Keys.Y)
                ShowBrowser(true);
        }
        #endregion

        #region BROWSER STUFF
        public virtual void ShowBrowser(bool manualShow = false)
        {
            // A manual show is sticky: once set, _manualShow is never cleared in this class.
            if (manualShow)
                _manualShow = true;
            isShown = true;
        }

        public virtual bool HideBrowser()
        {
            // Returns true only when this call actually hid an automatically shown browser.
            if (isShown && !_manualShow)
            {
                isShown = false;
                return true;
            }

            return false;
        }
        #endregion
    }
}
