using System.Security.Cryptography;
using System.Text;

namespace IxriRa.Core.Auth;

/// <summary>
/// Generates and hashes one-time backup codes for MFA bypass.
///
/// - 10 codes are generated at once.
/// - Code format: "XXXXX-XXXXX-XXXXX" (15 chars + separators) from an alphabet
///   without ambiguous characters (I/O/0).
/// - Stored as SHA-256 hex hashes.  No salt needed: backup codes are already
///   high-entropy.
///
/// The service does no I/O; the caller is responsible for storing the hashes.
/// </summary>
public static class BackupCodeService
{
    /// <summary>Character alphabet for code generation (no ambiguous chars I, O, 0).</summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int CodeCount   = 10;
    /// <summary>
    /// GenerateOne slices fixed offsets 0, 5 and 10 of length 5, so changing this value without
    /// updating that format breaks or throws.
    /// </summary>
    private const int RawLen      = 15;   // 3 × 5-char groups, excluding dashes

    // -----------------------------------------------------------------------

    /// <summary>
    /// Generate <see cref="CodeCount"/> backup codes and return the plaintext codes.
    /// Display these once, then call <see cref="GenerateHashes"/> to get the hashes to store.
    /// </summary>
    public static string[] GenerateCodes()
    {
        var codes = new string[CodeCount];
        for (int i = 0; i < CodeCount; i++)
            codes[i] = GenerateOne();
        return codes;
    }

    /// <summary>
    /// Produce SHA-256 hex hashes for each plaintext code.  Order is preserved so
    /// index-based verification is deterministic.
    /// </summary>
    public static string[] GenerateHashes(string[] plaintextCodes) =>
        plaintextCodes.Select(HashCode).ToArray();

    /// <summary>SHA-256 hash → 64-char lowercase hex.</summary>
    public static string HashCode(string code)
    {
        // Hashing the normalised form lets "abcde fghjk mnpqr" and "ABCDE-FGHJK-MNPQR" yield the
        // same hash as the stored one.
        var normalised = Normalise(code);
        var bytes      = SHA256.HashData(Encoding.UTF8.GetBytes(normalised));
        // 32 hash bytes become 64 hex characters; Verify ignores case, so the lowercase form only
        // matters for storage consistency.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Return true if <paramref name="inputCode"/> matches <paramref name="storedHash"/>.
    /// The hex comparison is case-insensitive.
    ///
    /// NOTE: does NOT mark the code as used.  Call sites must burn the code in their own
    /// transaction after verification succeeds.
    /// </summary>
    public static bool Verify(string inputCode, string storedHash) =>
        string.Equals(HashCode(inputCode), storedHash, StringComparison.OrdinalIgnoreCase);

    // -----------------------------------------------------------------------
    // Internals
    // -----------------------------------------------------------------------

    private static string GenerateOne()
    {
        // Generate 15 raw chars from the alphabet using cryptographic RNG.
        var chars = new char[RawLen];
        // GetInt32 draws uniformly over the 31 symbols without modulo bias, so 15 characters give
        // about 15 × log2(31) ≈ 74 bits per code.
        for (int i = 0; i < RawLen; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];

        // Insert dashes at positions 5, 10 → "XXXXX-XXXXX-XXXXX".
        return $"{new string(chars, 0, 5)}-{new string(chars, 5, 5)}-{new string(chars, 10, 5)}";
    }

    /// <summary>Remove dashes + spaces, uppercase — user may paste without dashes.</summary>
    private static string Normalise(string code) =>
        code.Replace("-", "").Replace(" ", "").ToUpperInvariant();
}
