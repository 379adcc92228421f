// Stand-in for the Windows desktop host (WinForms/WebView2/toast notifications), used in the
// non-Windows build so the project's code runs. Only the Microsoft.Toolkit.Uwp.Notifications
// members the code calls. Toasts are a Windows feature: Show throws, so the caller's own
// fallback (the tray balloon) runs.
using System;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public class ToastContentBuilder
    {
        public ToastContentBuilder AddText(string text) => this;

        public void Show() =>
            throw new PlatformNotSupportedException("Toast notifications are not available here (no Windows notification platform).");
    }
}
