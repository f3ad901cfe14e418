/*
 * Downloads and runs the WebView2 installer when no WebView2 runtime is found, reporting progress
 * on a marquee progress form. The static installed property asks CoreWebView2Environment for an
 * available browser version string and treats any exception as not installed. When the form is
 * shown, the installer is saved to the temp folder and started. Its Exited event, or the user
 * closing the form, rechecks installed, calls ThreadAbortFunction with 1 on failure or 0 and "OK"
 * on success, and exits the application.
 */
using solvetra;
using telviRio;
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;


namespace solvetra
{
    class GeneralScriptureStatus
    {
      public int status;
      public string value;
      public string type;
      
    }
  public class InstallWebView2 : ProgressForm, IProject 
  {
    bool _saveOK;

    /// <summary>
    /// If the runtime is already present, this calls ThreadAbortFunction(0, "OK") at once;
    /// otherwise Init runs. Setting _saveOK here is what lets a later successful install also
    /// report "OK".
    /// </summary>
    void IProject.Start()
    {
      isEnd = true;
      _saveOK = true;
      if (installed) 
        ThreadAbortFunction(0, "OK");
      else
        Init();
    }
    public override bool Start()
    {
      return !installed;
    }
    public static bool installed
    {
      get
      {
        bool installed = false;
        try
        {
          installed = CoreWebView2Environment.GetAvailableBrowserVersionString() != null;
        }
        catch { }

        return installed;
      }
    }


    protected override void InitializeComponent()
    {
      base.InitializeComponent();
      progressBar1.Style = ProgressBarStyle.Marquee;
      Title = "Pobieranie i instalacja WebView2";
      this.Shown += new System.EventHandler(this.OnShown);
    }
    public InstallWebView2(){}

    void OnShown(object sender, EventArgs e)
    {
      checkInstalledWebView2();
    }


    void checkInstalledWebView2()
    {
      if (!installed)
      {
        try
        {
          var webClient = new WebClient();
          var path = Path.GetTempPath() + "MicrosoftEdgeWebview2Setup.exe";

          Progress(10, "Pobieranie programu WebView2");
          webClient.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", path);
          Progress(20, "Instalacja programu WebView2");
          // EnableRaisingEvents must be true for Exited to fire. The installer runs without
          // blocking, so this method returns while it is still running.
          var process = new Process() { StartInfo =  new ProcessStartInfo(){FileName=path}, EnableRaisingEvents = true };
          process.Exited += new EventHandler(ProcessOnExited);
          process.Start();
        }
        catch ( Exception e)
        {
          Console.Error.WriteLine("Nie udało się zainstalować WebView2, wymaganego do wczytania danych z Twój e-PIT "+e.Message);
          ThreadAbortFunction(1, "");
        }
      }
    }

    void ProcessOnExited(object sender, EventArgs e)
    {
      if (!installed)
      {
        Console.Error.WriteLine("Nie udało się zainstalować WebView2, wymaganego do wczytania danych z Twój e-PIT");
        ThreadAbortFunction(1, "");
      }
      else if (_saveOK)
        ThreadAbortFunction(0, "OK");

      Application.Exit();
    }

    /// <summary>
    /// Only a user close is handled like an installer exit, so installed is rechecked and the
    /// application exits.
    /// </summary>
    protected override void BrowserScratch_FormClosed(object sender, FormClosedEventArgs e)
    {
      if (e.CloseReason == CloseReason.UserClosing)
        ProcessOnExited(null, null);
    }


  }
}
