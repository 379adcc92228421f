// Stand-in for the Windows desktop host (WinForms/WebView2/toast notifications), used in the
// non-Windows build so the project's code runs. Only the System.Drawing members the code calls
// that net10.0 lacks off Windows (System.Drawing.Common is Windows-only).
namespace System.Drawing
{
    public sealed class Icon
    {
        private Icon() { }

        /// <summary>The icon of a file; here a placeholder, there is no shell to ask.</summary>
        public static Icon? ExtractAssociatedIcon(string filePath) => new Icon();
    }
}

// SupportRoutes.cs names this namespace in a using; nothing in it is called.
namespace System.Drawing.Imaging
{
}
