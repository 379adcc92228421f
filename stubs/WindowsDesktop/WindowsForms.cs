// Stand-in for the Windows desktop host (WinForms/WebView2/toast notifications), used in the
// non-Windows build so the project's code runs. Only the System.Windows.Forms members the code
// calls. There is no screen here: a file or folder dialog answers OK with the path(s) that
// WINDOWSDESKTOP_STUB_CHOICE names (several files separated by the platform's path-list
// separator), read at each ShowDialog, and Cancel while it is unset; Application.Run blocks until
// Application.Exit, Invoke runs the delegate on the caller's thread, a tray balloon is logged.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace System.Windows.Forms
{
    public interface IWin32Window { }

    public enum DialogResult { OK = 1, Cancel = 2 }
    public enum MessageBoxButtons { OK = 0 }
    public enum MessageBoxIcon { Error = 16 }
    public enum ToolTipIcon { Info = 1 }
    public enum DockStyle { Fill = 5 }
    public enum FormWindowState { Normal = 0, Minimized = 1 }
    public enum FormStartPosition { CenterScreen = 1 }
    public enum CloseReason { UserClosing = 3, ApplicationExitCall = 6 }
    public enum HighDpiMode { PerMonitorV2 = 3 }

    public static class Application
    {
        private static readonly object s_loop = new object();
        private static bool s_exitRequested;

        /// <summary>The forms shown so far and not yet closed, in the order they were shown.</summary>
        public static FormCollection OpenForms { get; } = new FormCollection();

        public static event ThreadExceptionEventHandler? ThreadException;

        public static void EnableVisualStyles() { }

        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;

        /// <summary>Shows the main form, then blocks until <see cref="Exit"/>.</summary>
        public static void Run(Form mainForm)
        {
            lock (s_loop) s_exitRequested = false;
            mainForm.Show();
            lock (s_loop)
            {
                while (!s_exitRequested) Monitor.Wait(s_loop);
            }
        }

        /// <summary>Asks every open form to close (FormClosing, reason ApplicationExitCall); when
        /// none cancels, they close and <see cref="Run"/> returns.</summary>
        public static void Exit()
        {
            Form[] forms = OpenForms.Snapshot();
            foreach (Form form in forms)
            {
                if (!form.RaiseFormClosing(CloseReason.ApplicationExitCall)) return;
            }
            foreach (Form form in forms) OpenForms.Remove(form);
            lock (s_loop)
            {
                s_exitRequested = true;
                Monitor.PulseAll(s_loop);
            }
        }

        // An exception in a BeginInvoke'd delegate goes where WinForms sends it: ThreadException.
        internal static void OnThreadException(Exception ex)
        {
            ThreadExceptionEventHandler? handler = ThreadException;
            if (handler is null)
            {
                Console.Error.WriteLine("[WINFORMS STAND-IN] Unhandled UI exception: " + ex);
                return;
            }
            handler(null!, new ThreadExceptionEventArgs(ex));
        }
    }

    public class FormCollection
    {
        private readonly List<Form> _forms = new List<Form>();

        public int Count { get { lock (_forms) return _forms.Count; } }

        public Form? this[int index] { get { lock (_forms) return _forms[index]; } }

        internal void Add(Form form) { lock (_forms) if (!_forms.Contains(form)) _forms.Add(form); }
        internal void Remove(Form form) { lock (_forms) _forms.Remove(form); }
        internal Form[] Snapshot() { lock (_forms) return _forms.ToArray(); }
    }

    public class Control : Component, IWin32Window
    {
        public Control() { Controls = new ControlCollection(); }

        public string Text { get; set; } = "";
        public Size Size { get; set; }
        public DockStyle Dock { get; set; }
        public ControlCollection Controls { get; }
        public bool IsHandleCreated { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Show() => SetVisibleCore(true);
        public void Hide() => SetVisibleCore(false);

        protected virtual void SetVisibleCore(bool value)
        {
            if (value && !IsHandleCreated) CreateHandle();
        }

        protected void CreateHandle() => IsHandleCreated = true;

        /// <summary>Runs the delegate on the caller's thread (there is no UI thread here).</summary>
        public void Invoke(Action method) => method();

        /// <summary>Runs the delegate on the thread pool; an exception goes to Application.ThreadException.</summary>
        public IAsyncResult BeginInvoke(Action method) => Task.Run(() =>
        {
            try { method(); }
            catch (Exception ex) { Application.OnThreadException(ex); }
        });

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Control child in Controls.Snapshot()) child.Dispose();
            }
            IsDisposed = true;
            IsHandleCreated = false;
            base.Dispose(disposing);
        }

        public class ControlCollection
        {
            private readonly List<Control> _controls = new List<Control>();

            public virtual void Add(Control? value) { if (value is not null) lock (_controls) _controls.Add(value); }

            internal Control[] Snapshot() { lock (_controls) return _controls.ToArray(); }
        }
    }

    public class Form : Control
    {
        public Icon? Icon { get; set; }
        public FormStartPosition StartPosition { get; set; }
        public FormWindowState WindowState { get; set; }

        public event FormClosingEventHandler? FormClosing;

        public void Activate() { }

        // A form joins Application.OpenForms when it is first shown, as in WinForms (OnLoad).
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            if (value) Application.OpenForms.Add(this);
        }

        internal bool RaiseFormClosing(CloseReason reason)
        {
            var e = new FormClosingEventArgs(reason, false);
            FormClosing?.Invoke(this, e);
            return !e.Cancel;
        }

        protected override void Dispose(bool disposing)
        {
            Application.OpenForms.Remove(this);
            base.Dispose(disposing);
        }
    }

    public delegate void FormClosingEventHandler(object? sender, FormClosingEventArgs e);

    public class FormClosingEventArgs : CancelEventArgs
    {
        public FormClosingEventArgs(CloseReason closeReason, bool cancel) : base(cancel) { CloseReason = closeReason; }

        public CloseReason CloseReason { get; }
    }

    public static class MessageBox
    {
        /// <summary>Nobody can read it here: the text goes to the console and the only button, OK, is the answer.</summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Console.Error.WriteLine($"[WINFORMS STAND-IN] MessageBox ({icon}) '{caption}': {text}");
            return DialogResult.OK;
        }
    }

    public abstract class CommonDialog : Component
    {
        /// <summary>No one to answer here: OK with the path(s) in WINDOWSDESKTOP_STUB_CHOICE, else Cancel.</summary>
        public DialogResult ShowDialog(IWin32Window? owner)
        {
            string? choice = Environment.GetEnvironmentVariable("WINDOWSDESKTOP_STUB_CHOICE");
            if (string.IsNullOrEmpty(choice))
            {
                Console.WriteLine($"[WINFORMS STAND-IN] {GetType().Name} answered Cancel (no desktop).");
                return DialogResult.Cancel;
            }
            Console.WriteLine($"[WINFORMS STAND-IN] {GetType().Name} answered OK with '{choice}'.");
            Choose(choice.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
            return DialogResult.OK;
        }

        private protected abstract void Choose(string[] paths);
    }

    public abstract class FileDialog : CommonDialog
    {
        public string Title { get; set; } = "";
        public string Filter { get; set; } = "";
        public string FileName { get; set; } = "";
        public string[] FileNames { get; private set; } = Array.Empty<string>();
        public bool CheckFileExists { get; set; }
        public string DefaultExt { get; set; } = "";
        public bool AddExtension { get; set; }
        public string InitialDirectory { get; set; } = "";

        private protected override void Choose(string[] paths)
        {
            FileNames = paths;
            FileName = paths.Length > 0 ? paths[0] : "";
        }
    }

    public sealed class OpenFileDialog : FileDialog
    {
        public bool Multiselect { get; set; }
    }

    public sealed class SaveFileDialog : FileDialog
    {
        public bool OverwritePrompt { get; set; }
    }

    public sealed class FolderBrowserDialog : CommonDialog
    {
        public string Description { get; set; } = "";
        public bool UseDescriptionForTitle { get; set; }
        public bool ShowNewFolderButton { get; set; }
        public string SelectedPath { get; set; } = "";

        private protected override void Choose(string[] paths) => SelectedPath = paths.Length > 0 ? paths[0] : "";
    }

    public sealed class NotifyIcon : Component
    {
        public Icon? Icon { get; set; }
        public string Text { get; set; } = "";
        public bool Visible { get; set; }
        public ContextMenuStrip? ContextMenuStrip { get; set; }

        // Nobody double-clicks here: never raised.
        public event EventHandler? DoubleClick { add { } remove { } }

        /// <summary>Logs the balloon (shown only while the icon is in the tray, as in WinForms).</summary>
        public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
        {
            if (!Visible) return;
            Console.WriteLine($"[WINFORMS STAND-IN] Tray balloon ({tipIcon}) '{tipTitle}': {tipText}");
        }
    }

    public class ContextMenuStrip : Component
    {
        public ToolStripItemCollection Items { get; } = new ToolStripItemCollection();
    }

    public class ToolStripItemCollection
    {
        public ToolStripItem Add(string text) => new ToolStripItem();
    }

    public class ToolStripItem : Component
    {
        internal ToolStripItem() { }

        // Nobody clicks here: never raised.
        public event EventHandler? Click { add { } remove { } }
    }
}
