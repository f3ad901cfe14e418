// Stand-in for the WebView2 renderer (CoreWebView2 of Microsoft Edge WebView2), which this machine lacks.
// Not the real browser: it holds no page and reaches no network. Navigation keeps the address and, after a
// second (the time a page load takes), reports it: http(s) addresses fail, since nothing is reachable here,
// other ones (about:blank) load as an empty page. Scripts answer as on an empty page ("null"), there are no cookies.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private int _navigationId;

        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // nothing is ever downloaded: no page loads
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore CS0067

        public async void Navigate(string uri)
        {
            Uri target = new Uri(uri);
            int id = ++_navigationId;
            Source = target.AbsoluteUri;
            DocumentTitle = "";
            await Task.Delay(1000);
            if (id != _navigationId)
                return; // a later navigation replaced this one
            bool success = target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        public void Reload()
        {
            Navigate(Source);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }
    }

    public static class CoreWebView2Environment
    {
        // The stand-in is the runtime here: its version is the version of this assembly.
        public static string GetAvailableBrowserVersionString()
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }

    public class CoreWebView2CookieManager
    {
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            return Task.FromResult(new List<CoreWebView2Cookie>());
        }
    }
}
