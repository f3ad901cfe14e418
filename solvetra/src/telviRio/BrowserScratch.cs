/*
 * A ProgressForm holding a WebBrowser that switches between two views. The progress view is small
 * (526×88) and topmost, with the progress bar shown; the browser view is large (1200×670) and
 * maximizable. The window is re-centred on each switch, and HideBrowser changes the layout only
 * when the base HideBrowser returns true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telviRio
{
    public class BrowserScratch : ProgressForm
    {
        public WebBrowserExtended browser;
        private Uri _lastUrl;

        public virtual void Progress(int value)
        {
            if (Title == null)
                Title = Text;
            Progress(value, value.ToString() + "%");
        }

        public void WaitForLoad()
        {
            // Pumps the message loop so the page keeps loading on this thread; the call returns
            // only once the document is complete.
            while (browser.ReadyState != WebBrowserReadyState.Complete)
                Application.DoEvents();
        }

        public void restart(bool force)
        {
            // A busy browser still on the address seen at the previous call counts as stuck and is
            // reloaded; force reloads at once.
            if (force || (browser.IsBusy && browser.Url == _lastUrl))
            {
                browser.Stop();
                browser.Navigate(browser.Url);
            }
            _lastUrl = browser.Url;
        }

        public override void ShowBrowser(bool manualShow = false)
        {
            base.ShowBrowser(manualShow);
            progressBar1.Visible = false;
            browser.Show();
            MaximizeBox = true;
            TopMost = false;
            ClientSize = new Size(1200, 670);
            CenterToScreen();
        }

        public override bool HideBrowser()
        {
            if (base.HideBrowser())
            {
                browser.Hide();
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
