/*
 * Holds static application state shared across projects: a close flag, an error message and a
 * progress value that is capped at 100 and logged on each update.
 */
using telviRio;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Runtime.Remoting.Channels;
using System.Web;
using System.Windows.Forms.VisualStyles;

namespace solvetra
{
  public abstract class Project
  {
    protected bool AppStatus { get; set; } = true;
    public static bool CloseAppStatus = false;
    public static string AppErrorMessage { get; set; } = "Przepraszamy, wystąpił nieoczekiwany błąd aplikacji. Spróbuj ponowić operację.";

    public static int ProgressValue { get; set; } = 0;

    /// <summary>
    /// A negative value keeps the previous progress, so progress(-1, true) only sets
    /// CloseAppStatus. A value above 100, such as 150, is stored as 100.
    /// </summary>
    protected static int progress(int value = 0, bool ok = false)
    {
      if (ok) CloseAppStatus = true;
      
      if (value >= 0)
      {
        ProgressValue = value;
      }
      if (ProgressValue > 100) ProgressValue = 100;

      Console.WriteLine("Progress: " + ProgressValue.ToString());
      new LogWriter("Progress: " + ProgressValue.ToString(), false);

      return ProgressValue;
    }



  }
}
