using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using IxriRa.Core;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.WinForms;

namespace IxriRa.Sandbox
{
    /// <summary>
    /// The desktop window: the web UI in a WebView2 on the local server (http://127.0.0.1:{port}/)
    /// and the tray icon. It is Application.OpenForms[0], the owner of the dialogs the routes open.
    ///
    /// Closing the window hides it to the tray: the server keeps running (other devices, deadline
    /// alerts) and the tray hook gets its chance (the scheduled update, UpdateTiming.OnTrayMinimise).
    /// "Ukončiť" in the tray menu ends the program: Application.Exit, so Application.Run returns.
    /// Started with --hidden / --tray, the window stays in the tray until "Otvoriť".
    /// </summary>
    internal sealed class DesktopWindow : Form
    {
        /// <summary>
        /// Static so that ShowNotification and the status properties reach the window from server
        /// threads; volatile for reads outside the UI thread.
        /// </summary>
        private static volatile DesktopWindow? _current;

        private readonly NotifyIcon _tray;
        private readonly Action? _hiddenToTray;
        private bool _mayShow;            // false while started in the tray and not yet opened
        private volatile bool _inTray;
        private bool _trayHintShown;

        /// <summary>True from the window's creation until it is disposed.</summary>
        public static bool WindowExists => _current is { IsDisposed: false };

        /// <summary>True while the window is in the tray (hidden there, or started there).</summary>
        public static bool IsHiddenToTray => _current is { IsDisposed: false } window && window._inTray;

        // WinForms set-up for the process, before any window exists (this is the first one).
        static DesktopWindow()
        {
            // This has to run before the first window is created, and the static constructor runs
            // before the first instance.
            Application.EnableVisualStyles();
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        }

        /// <param name="url">the local server's UI, http://127.0.0.1:{port}/</param>
        /// <param name="startHidden">--hidden / --tray: start in the tray</param>
        /// <param name="hiddenToTray">called each time the window goes to the tray (the update hook:
        /// AppState.TryApplyScheduledUpdateGuarded)</param>
        public DesktopWindow(string url, bool startHidden, Action? hiddenToTray = null)
        {
            _mayShow = !startHidden;
            _inTray = startHidden;
            _hiddenToTray = hiddenToTray;

            Text = "DynamicAdvocate";
            // Uses the process's own icon, and keeps the current Icon if none is found.
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? Icon;
            Size = new Size(1280, 820);
            StartPosition = FormStartPosition.CenterScreen;

            // The WebView2 profile lives in the data folder: the program folder is replaced on every update.
            var webView = new WebView2
            {
                Dock = DockStyle.Fill,
                CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(AppPaths.AppFolder, "WebView2") },
                Source = new Uri(url),
            };
            // On failure the window stays open but shows nothing, and the same UI is opened in the
            // browser instead.
            webView.CoreWebView2InitializationCompleted += (_, e) =>
            {
                if (e.IsSuccess) return;
                // No (working) WebView2 runtime: the same UI in the default browser.
                Program.SLog($"[WINDOW] WebView2 did not start ({e.InitializationException?.Message}) — opening {url} in the browser.");
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { Program.SLog("[WINDOW] Browser fallback failed: " + ex.Message); }
            };
            Controls.Add(webView);

            var menu = new ContextMenuStrip();
            // The icon is visible from the start, so a window started in the tray can still be
            // reached.
            _tray = new NotifyIcon { Icon = Icon, Text = "DynamicAdvocate", ContextMenuStrip = menu, Visible = true };
            _tray.DoubleClick += (_, _) => ShowFromTray();
            menu.Items.Add("Otvoriť").Click += (_, _) => ShowFromTray();
            menu.Items.Add("Ukončiť").Click += (_, _) =>
            {
                // The icon is hidden before exiting, so no stale icon remains.
                _tray.Visible = false;
                Application.Exit();
            };

            FormClosing += (_, e) =>
            {
                // Only a user close hides the window. Exit and shutdown are not cancelled, or the
                // process could never end.
                if (e.CloseReason != CloseReason.UserClosing)
                {
                    _tray.Visible = false;                             // Application.Exit, Windows shutdown: close
                    return;
                }
                e.Cancel = true;
                HideToTray();
            };

            // Set last, so ShowNotification only sees a fully built window. Its handle may still
            // be missing, which ShowNotification checks.
            _current = this;
        }

        /// <summary>A desktop notification: a Windows toast, else a balloon from the tray icon.
        /// Returns the channel used: "toast", "balloon", or "none" (no window to carry a balloon).</summary>
        public static string ShowNotification(string title, string message)
        {
            try
            {
                // This throws where toasts are not available, and the balloon is then used
                // instead.
                new ToastContentBuilder().AddText(title).AddText(message).Show();
                return "toast";
            }
            catch (Exception ex)
            {
                Program.SLog($"[NOTIFY] Toast not available ({ex.GetType().Name}: {ex.Message}) — using the tray balloon.");
            }

            // A local copy, so the checks and the call see the same window.
            DesktopWindow? window = _current;
            // BeginInvoke needs a handle; a window started in the tray gets one in SetVisibleCore.
            if (window is null || window.IsDisposed || !window.IsHandleCreated) return "none";
            try
            {
                // Posted to the UI thread, because callers run on other threads. It returns before
                // the balloon appears.
                window.BeginInvoke(() => window._tray.ShowBalloonTip(10000, title, message, ToolTipIcon.Info));
                return "balloon";
            }
            catch (Exception ex)
            {
                Program.SLog("[NOTIFY] Tray balloon failed: " + ex.Message);
                return "none";
            }
        }

        // Started in the tray: the window gets its handle (Invoke, balloons) but stays hidden until "Otvoriť".
        protected override void SetVisibleCore(bool value)
        {
            // While started in the tray, every show becomes a hide, but the handle is still
            // created so Invoke and balloons work.
            if (!_mayShow)
            {
                value = false;
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        private void ShowFromTray()
        {
            _mayShow = true;
            _inTray = false;
            Show();
            // Restores a minimized window, otherwise Show would leave it minimized.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        private void HideToTray()
        {
            Hide();
            _inTray = true;
            // The hint balloon is shown once per run.
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray.ShowBalloonTip(5000, "DynamicAdvocate beží ďalej",
                    "Program zostáva v oblasti oznámení. Ukončíte ho cez ikonu → Ukončiť.", ToolTipIcon.Info);
            }
            // The hook runs after the hide; a failure is logged so that closing the window cannot
            // end the program.
            try { _hiddenToTray?.Invoke(); }
            catch (Exception ex) { Program.SLog("[WINDOW] Tray hook failed: " + ex.Message); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _tray.Visible = false;          // no ghost icon left in the tray
                _tray.ContextMenuStrip?.Dispose();
                _tray.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
