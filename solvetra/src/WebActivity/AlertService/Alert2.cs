using Microsoft.Web.WebView2.WinForms;

namespace solvetra.WebActivity.AlertService
{
    // wrapper do normalnego wywołania, nie trzeba tworzyć obiektu
    public static class Alert2
    {
        public static bool Show(WebView2 driver, string message, string messageType = "text")
        {
            TextAlert2 alert = new TextAlert2();
            return alert.Alert(driver, message);
        }
    }
}
