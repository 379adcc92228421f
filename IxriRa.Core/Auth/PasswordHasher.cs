using System.Security.Cryptography;
using System.Text;

namespace IxriRa.Core.Auth;

/// <summary>
/// Password hashes for <c>Users.PasswordHash</c>: PBKDF2-HMAC-SHA256, a random 16-byte salt per
/// password, stored as <c>pbkdf2-sha256$iterations$salt(base64)$hash(base64)</c> so the iteration
/// count can be raised later without breaking stored hashes. An empty stored hash is a passwordless
/// profile and never verifies here.
/// </summary>
public static class PasswordHasher
{
    private const string Scheme     = "pbkdf2-sha256";
    private const int    Iterations = 210_000;
    private const int    SaltSize   = 16;
    private const int    HashSize   = 32;

    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        // A null password is hashed as "", as in Verify, so the two agree.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"{Scheme}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash)) return false;
        string[] parts = storedHash.Split('$');
        // The iteration count comes from the stored hash, not the constant, so hashes made with
        // another count still verify.
        if (parts.Length != 4 || parts[0] != Scheme || !int.TryParse(parts[1], out int iterations) || iterations <= 0)
            return false;
        try
        {
            byte[] salt     = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            // The derived length follows the stored hash rather than HashSize.
            byte[] actual   = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            // A constant-time compare, so timing does not show how many leading bytes matched.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException) { return false; }
    }
}
