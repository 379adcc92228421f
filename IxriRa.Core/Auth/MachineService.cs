using System.Security.Cryptography;
using System.Text;

namespace IxriRa.Core.Auth;

/// <summary>
/// A stable id of this machine (<c>Users.MachineFingerprint</c>, device registration): the SHA-256 hex
/// of the hardware UUID from WMI (Win32_ComputerSystemProduct) on Windows, of /etc/machine-id elsewhere,
/// and of the machine name when neither can be read. Computed once per run.
/// </summary>
public static class MachineService
{
    /// <summary>
    /// Lazy is thread-safe by default, so concurrent first calls compute the fingerprint once.
    /// </summary>
    private static readonly Lazy<string> _fingerprint = new(Compute);

    public static string GetFingerprint() => _fingerprint.Value;

    private static string Compute()
    {
        string id = "";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (var o in searcher.Get())
                {
                    id = o["UUID"]?.ToString() ?? "";
                    // The first non-empty UUID wins.
                    if (id.Length > 0) break;
                }
            }
            else if (File.Exists("/etc/machine-id"))
            {
                id = File.ReadAllText("/etc/machine-id").Trim();
            }
        }
        catch { }
        // Any WMI or file error ends here too, so such a machine's fingerprint changes if it is
        // renamed.
        if (string.IsNullOrWhiteSpace(id)) id = Environment.MachineName;
        // 32 bytes as lower-case hex is always 64 characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    }
}
