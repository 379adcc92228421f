using System.Runtime.InteropServices;

namespace IxriRa.Core;

/// <summary>
/// Verifies a Windows Authenticode signature against WinTrust — the same digital signature a
/// Windows machine itself recognises as the publisher's — so a virus scanner is PROVEN to be who
/// it claims to be (e.g. Broadcom, the publisher of VIPRE), not assumed from its folder.
///
/// <para>At runtime it only ever <i>adds</i> trust: if it cannot run, the feature falls back to the
/// existing key+filename check, so nothing is lost.</para>
/// </summary>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// Returns whether the file carries a valid Authenticode signature whose certificate
    /// organisation (O=) begins with the whole word(s) <paramref name="expectedSignerFlat"/> (pass a
    /// lower-case, letters/digits only string, e.g. "broadcom"), and a human-readable reason.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static (bool IsSigned, string Detail) VerifySigner(string filePath, string expectedSignerFlat)
    {
        // A non-Windows caller gets a plain false instead of a failure to load wintrust.dll.
        if (!OperatingSystem.IsWindows())
            return (false, "Authenticode can only be checked on Windows.");

        var actionId = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        var pathPtr  = IntPtr.Zero;
        var fileInfo = IntPtr.Zero;
        var data     = IntPtr.Zero;

        try
        {
            // WinTrust reads the path and both structures through unmanaged pointers, so each is
            // allocated here and freed in the finally.
            pathPtr = Marshal.StringToHGlobalUni(filePath);

            var info = new WINTRUST_FILE_INFO
            {
                cbStruct        = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath   = pathPtr,
                hFile           = IntPtr.Zero,
                pgKnownSubject  = IntPtr.Zero,
            };
            // cbStruct must equal the marshalled size, since WinTrust uses it to recognise the
            // structure it is given.
            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(info, fileInfo, false);

            var wtd = new WINTRUST_DATA
            {
                cbStruct            = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice          = 2,           // WTD_UI_NONE — never prompt
                fdwRevocationChecks = 0,           // WTD_REVOKE_NONE
                dwUnionChoice       = 1,           // WTD_CHOICE_FILE
                pFile               = fileInfo,
                dwStateAction       = 1,           // WTD_STATEACTION_VERIFY
                dwProvFlags         = 0x00000100, // WTD_SAFER_FLAG
            };
            data = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            Marshal.StructureToPtr(wtd, data, false);

            // 0 means the signature verified and chains to a root this machine trusts.
            int status = WinVerifyTrust(IntPtr.Zero, ref actionId, data);

            // Always close the state, verified or not (WTD_STATEACTION_CLOSE).
            var closed = Marshal.PtrToStructure<WINTRUST_DATA>(data);
            // The structure is read back first so the state handle the verify call stored in
            // hWVTStateData goes with the close call and is released.
            closed.dwStateAction = 2;
            Marshal.StructureToPtr(closed, data, false);
            WinVerifyTrust(IntPtr.Zero, ref actionId, data);

            // The close above runs before this return, so a failed check also releases its state.
            if (status != 0)
                return (false, $"Authenticode verification failed (0x{status:X8}) — unsigned, tampered with, or not trusted by this machine.");

            // Signature is valid; now check WHO signed it.
            string subject;
            string[] orgWords;
            try
            {
                // This reads only the signer's certificate; the trust decision already came from
                // WinVerifyTrust.
                using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(filePath);
                subject = cert.Subject ?? "";
                // Only the organisation names the publisher — not the CN, OU or any other field.
                var org = new System.Security.Cryptography.X509Certificates.X500DistinguishedName(subject)
                    .EnumerateRelativeDistinguishedNames()
                    .FirstOrDefault(r => !r.HasMultipleElements && r.GetSingleElementType().Value == "2.5.4.10")
                    ?.GetSingleElementValue() ?? "";
                orgWords = org.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception ex)
            {
                return (false, $"the signer certificate could not be read ({ex.GetType().Name}).");
            }

            // Whole leading words: "Broadcom Inc." matches "broadcom", "NotBroadcom Ltd" does not.
            return Enumerable.Range(1, orgWords.Length).Any(n => Flatten(string.Concat(orgWords.Take(n))) == expectedSignerFlat)
                ? (true,  $"signed by {subject}")
                : (false, $"validly signed, but by the WRONG publisher: {subject}");
        }
        catch (Exception ex)
        {
            return (false, $"signature check could not run ({ex.GetType().Name}): {ex.Message}");
        }
        finally
        {
            // Each block is freed only if it was allocated, so a failure partway frees just what
            // exists.
            if (data     != IntPtr.Zero) Marshal.FreeHGlobal(data);
            if (fileInfo != IntPtr.Zero) Marshal.FreeHGlobal(fileInfo);
            if (pathPtr  != IntPtr.Zero) Marshal.FreeHGlobal(pathPtr);
        }
    }

    /// <summary>Lower-cases and strips everything but letters/digits so a certificate "O=Broadcom
    /// Corporation" matches the expected token "broadcom" regardless of spacing or punctuation.</summary>
    public static string Flatten(string subject) =>
        new string(subject.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// The result comes back as the return value, so no last-error code is captured.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    // Field order matches the Win32 SDK headers. Reserved fields are kept for correct layout/size.
#pragma warning disable CS0169, CS0649
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;       // LPCWSTR
        public IntPtr hFile;               // HANDLE (leave 0)
        public IntPtr pgKnownSubject;      // GUID* (leave 0)
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint   cbStruct;
        public IntPtr pPolicyCallbackData; // (leave 0)
        public IntPtr pSIPClientData;      // (leave 0)
        public uint   dwUIChoice;
        public uint   fdwRevocationChecks;
        public uint   dwUnionChoice;
        public IntPtr pFile;               // -> WINTRUST_FILE_INFO
        public uint   dwStateAction;
        public IntPtr hWVTStateData;       // (leave 0)
        public IntPtr pwszURLReference;    // (leave 0)
        public uint   dwProvFlags;
        public uint   dwUIContext;
        public IntPtr pSignatureSettings;  // (leave 0)
    }
#pragma warning restore CS0169, CS0649
}
