// Stand-in for the WebView2 renderer (event arguments, cookies and downloads of Microsoft Edge WebView2),
// which this machine lacks. Not the real thing: only the members solveTra reads or sets.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// The real WebView2 arguments also give WebErrorStatus, which this stub lacks.
        /// </summary>
        public bool IsSuccess { get; }

        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime Expires { get; set; }
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public string ResultFilePath { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
    }

    public enum CoreWebView2DownloadState
    {
        InProgress,
        Interrupted,
        Completed
    }

    public enum CoreWebView2DownloadInterruptReason
    {
        /// <summary>
        /// Only None here, where the real WebView2 enum names many interrupt reasons.
        /// </summary>
        None
    }

    public class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; }
#pragma warning disable CS0067 // nothing is ever downloaded
        public event EventHandler<object> StateChanged;
#pragma warning restore CS0067
    }
}
