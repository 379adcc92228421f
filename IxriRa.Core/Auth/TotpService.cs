using OtpNet;

namespace IxriRa.Core.Auth;

/// <summary>
/// Authenticator-app codes (RFC 6238: 6 digits, 30 s, SHA-1 — what every phone app expects).
///
/// - <see cref="GenerateSecret"/>: a fresh 160-bit secret as Base32 text (the form the app reads).
/// - <see cref="GetQrUri"/>: the otpauth:// URI the setup screen turns into a QR code.
/// - <see cref="Verify"/>: accepts the current code and one step either side (phone clock drift).
///
/// Secrets are stored by the caller, encrypted with <see cref="EncryptionService"/> purpose "TotpSecret".
/// </summary>
public sealed class TotpService
{
    private const string Issuer = "DynamicAdvocate";

    private readonly EncryptionService _enc;

    public TotpService(EncryptionService enc)
    {
        _enc = enc;
    }

    /// <summary>
    /// 20 random bytes are 160 bits, or 32 Base32 characters.
    /// </summary>
    public string GenerateSecret() => Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));

    /// <summary>
    /// A blank username falls back to the issuer name as the account label.
    /// </summary>
    public string GetQrUri(string secret, string username) =>
        new OtpUri(OtpType.Totp, secret, string.IsNullOrWhiteSpace(username) ? Issuer : username, Issuer).ToString();

    public bool Verify(string secret, string code)
    {
        if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(code)) return false;
        // Spaces are removed, so "123 456", as many apps display it, is accepted.
        code = code.Replace(" ", "").Trim();
        // Exactly six ASCII digits; digits from other scripts are rejected.
        if (code.Length != 6 || !code.All(char.IsAsciiDigit)) return false;
        try
        {
            var totp = new Totp(Base32Encoding.ToBytes(secret));
            // One step either side accepts codes from the 30 s step before the current one through
            // the step after it.
            return totp.VerifyTotp(code, out _, new VerificationWindow(previous: 1, future: 1));
        }
        catch (ArgumentException) { return false; }
    }
}
