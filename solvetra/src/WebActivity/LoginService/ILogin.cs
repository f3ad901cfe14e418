/*
 * Contract for a login step run inside a WebView2 control, given parsed parameters and an element
 * to wait for.
 */
using solvetra.ParamsParser;
using Microsoft.Web.WebView2.WinForms;

namespace solvetra.WebActivity.LoginService
{
    public interface ILogin
    {
        bool Login(WebView2 webView2, IParser ParamsParser, string ElementToWaitAfterLogin);
    }
}
