// Stand-in for the WebView2 renderer (the Microsoft Edge WebView2 control), which this machine lacks.
// Not the real control: it renders nothing and reaches no network; it holds only what solveTra calls.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri _source;
        private Task _initialization;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        // Setting Source before initialisation starts it, as the real control does; the page loads once it is done.
        public Uri Source
        {
            get => CoreWebView2 != null ? new Uri(CoreWebView2.Source) : _source;
            set
            {
                _source = value;
                if (CoreWebView2 != null)
                    CoreWebView2.Navigate(value.AbsoluteUri);
                else
                    EnsureCoreWebView2Async();
            }
        }

        public Task EnsureCoreWebView2Async()
        {
            if (_initialization == null)
                _initialization = Initialize();
            return _initialization;
        }

        private async Task Initialize()
        {
            await Task.Yield(); // completes on a later turn of the message loop, never inside the caller
            string userDataFolder = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
            if (!string.IsNullOrEmpty(userDataFolder))
                Directory.CreateDirectory(userDataFolder); // the runtime keeps its profile there; the callers delete it at exit
            CoreWebView2 = new CoreWebView2();
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            if (_source != null && _source.AbsoluteUri != CoreWebView2.Source)
                CoreWebView2.Navigate(_source.AbsoluteUri);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            if (CoreWebView2 == null)
                throw new InvalidOperationException("CoreWebView2 is not initialized");
            return CoreWebView2.ExecuteScriptAsync(javaScript);
        }
    }
}
