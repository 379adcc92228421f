/*
 * Reads a volume's BitLocker protection status through the Windows Shell COM object: set root,
 * call ReadProtection, then read raw. MEMORYSTATUSEX mirrors the Win32 memory-status layout field
 * for field.
 */
namespace IxriRa.Sandbox;

internal partial class Program
{
    private sealed partial class BitLockerProbe
    {
        internal string root = "";
        internal int? raw;

        internal void ReadProtection()
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType is null) return;
                dynamic shell = Activator.CreateInstance(shellType)!;
                // Each null-conditional step leaves value null when the folder, its item or the
                // property is missing.
                object? value = shell.NameSpace(root)?.Self?.ExtendedProperty("System.Volume.BitLockerProtection");
                // Only an int result is stored, and raw is never cleared here, so a failed read
                // keeps any earlier value.
                if (value is int status) raw = status;
            }
            catch
            {
            }
        }
    }

    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
