// Stand-in for the Windows desktop host (WinForms/WebView2/toast notifications), used in the
// non-Windows build so the project's code runs. Only the Microsoft.Web.WebView2 members the code
// calls. There is no browser engine here: the control keeps its address and never initialises.
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; }
        public Exception? InitializationException { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string? UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties? CreationProperties { get; set; }
        public Uri? Source { get; set; }

        // No engine, so initialisation never completes: never raised.
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted { add { } remove { } }
    }
}
