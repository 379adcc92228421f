using System.Reflection;

namespace IxriRa.Core;

/// <summary>
/// Where the application keeps its data, and where the admin server is.
///
/// Every path sits in the database's own folder: <c>ixrira.db</c>, <c>server.key</c>,
/// <c>recovery_notice.json</c> and <c>backups\auto|manual|corrupt</c>.  DatabaseGuardian and
/// DocumentLinkGuardian work the same layout out from the database path, so the server reads the
/// very notice, key and backups the guardians write.
///
/// The folder, the admin server and its port are settings (environment variables), so a test or
/// a trial run works on its own folder and points at its own machine:
/// <c>IXRIRA_APP_FOLDER</c>, <c>IXRIRA_ADMIN_SERVER</c>, <c>IXRIRA_ADMIN_PORT</c>.
/// </summary>
public static class AppPaths
{
    /// <summary>The data folder: <c>IXRIRA_APP_FOLDER</c>, else <c>%LOCALAPPDATA%\IxriRa</c>.</summary>
    public static string AppFolder
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable("IXRIRA_APP_FOLDER");
            // The variable is read on every access, so changing it moves every path below. A blank
            // value counts as unset and falls back to a "DynamicAdvocate" folder under local
            // application data. A relative value is resolved against the current directory at the
            // moment of reading.
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DynamicAdvocate")
                : Path.GetFullPath(configured);
        }
    }

    public static string DbPath => Path.Combine(AppFolder, "ixrira.db");
    public static string ServerKeyPath => Path.Combine(AppFolder, "server.key");
    public static string RecoveryNoticePath => Path.Combine(AppFolder, "recovery_notice.json");
    public static string BackupsAutoFolder => Path.Combine(AppFolder, "backups", "auto");
    public static string BackupsManualFolder => Path.Combine(AppFolder, "backups", "manual");
    public static string BackupsCorruptFolder => Path.Combine(AppFolder, "backups", "corrupt");

    /// <summary>Creates the data folder and its three backup folders.</summary>
    public static void EnsureDirectories()
    {
        // CreateDirectory does nothing for a folder that already exists and creates missing
        // parents, so this can run at every start.
        Directory.CreateDirectory(AppFolder);
        Directory.CreateDirectory(BackupsAutoFolder);
        Directory.CreateDirectory(BackupsManualFolder);
        Directory.CreateDirectory(BackupsCorruptFolder);
    }

    /// <summary>Admin/licensing server host: <c>IXRIRA_ADMIN_SERVER</c>, else this machine.</summary>
    public static string AdminServer
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable("IXRIRA_ADMIN_SERVER");
            // Surrounding white space is trimmed. An unset or blank value means the loopback
            // address.
            return string.IsNullOrWhiteSpace(configured) ? "127.0.0.1" : configured.Trim();
        }
    }

    /// <summary>Admin/licensing server port: <c>IXRIRA_ADMIN_PORT</c>, else 7890.</summary>
    public static int AdminPort =>
        int.TryParse(Environment.GetEnvironmentVariable("IXRIRA_ADMIN_PORT"), out int port) ? port : 7890;

    /// <summary>
    /// The installed version as "x.y.z": on Windows the <c>DisplayVersion</c> the installer wrote
    /// under <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\IxriRa</c>; without it,
    /// the version of the running program.
    /// </summary>
    public static string RegistryAppVersion
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxriRa");
                    // Only a non-blank string value counts. Any failure to open or read the key
                    // falls through to the program's own version.
                    if (key?.GetValue("DisplayVersion") is string installed && !string.IsNullOrWhiteSpace(installed))
                        return installed.Trim();
                }
                catch { /* no readable value: fall back to the program's own version */ }
            }

            // GetEntryAssembly is null when the process was not started by a managed entry point,
            // so this library's assembly is used instead.
            Version? v = (Assembly.GetEntryAssembly() ?? typeof(AppPaths).Assembly).GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        }
    }
}
