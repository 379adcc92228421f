using System.Security.Cryptography;
using System.Text;

namespace IxriRa.Core.Auth;

/// <summary>
/// Encrypts the values the database must not hold in the clear (names, usernames, e-mail and
/// phone, TOTP secrets, the SMTP password, the wrapped backup key) under <c>server.key</c>.
///
/// - AES-256-GCM, a fresh 12-byte nonce per value.
/// - Every purpose ("UserData", "TotpSecret", "SmtpPassword", "BackupExport") has its own subkey,
///   derived from the key with HKDF-SHA256, so a value only decrypts under the purpose it was
///   written for.
/// - Ciphertext is base64 text of nonce | tag | cipher.
/// - The empty string stays empty both ways: callers store "" for "no value".
///
/// Decrypt throws when the key or purpose is wrong or the value was altered.
/// </summary>
public sealed class EncryptionService
{
    private const int NonceSize = 12;
    private const int TagSize   = 16;

    private readonly byte[] _key;

    public EncryptionService(byte[] key)
    {
        // The key is copied, so a caller that later clears or reuses its array does not change
        // this instance's key.
        _key = (byte[])key.Clone();
    }

    public string Encrypt(string plaintext, string purpose)
    {
        // Null also maps to "".
        if (string.IsNullOrEmpty(plaintext)) return "";

        byte[] plain  = Encoding.UTF8.GetBytes(plaintext);
        // Example: a 5-byte UTF-8 value takes 12 + 16 + 5 = 33 bytes, which is 44 base64
        // characters.
        byte[] output = new byte[NonceSize + TagSize + plain.Length];
        var nonce  = output.AsSpan(0, NonceSize);
        var tag    = output.AsSpan(NonceSize, TagSize);
        var cipher = output.AsSpan(NonceSize + TagSize);

        // Because the nonce is random, the same plaintext encrypts differently each time, so
        // stored ciphertexts cannot be compared for equality.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(SubkeyFor(purpose), TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Convert.ToBase64String(output);
    }

    public string Decrypt(string ciphertext, string purpose)
    {
        if (string.IsNullOrEmpty(ciphertext)) return "";

        // Text that is not base64 throws FormatException, not CryptographicException.
        byte[] input = Convert.FromBase64String(ciphertext);
        // 28 bytes is the shortest valid value, an encrypted empty string. "" itself never reaches
        // here.
        if (input.Length < NonceSize + TagSize)
            throw new CryptographicException("Ciphertext is too short.");

        byte[] plain = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(SubkeyFor(purpose), TagSize);
        // AesGcm.Decrypt takes nonce, cipher, tag, plaintext, which differs from the stored order
        // nonce | tag | cipher.
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize),
                    input.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>True when <paramref name="ciphertext"/> decrypts under <paramref name="key32"/>
    /// for <paramref name="purpose"/> — how a candidate key from a backup is recognised.</summary>
    public static bool CanDecryptWith(byte[] key32, string ciphertext, string purpose)
    {
        try
        {
            new EncryptionService(key32).Decrypt(ciphertext, purpose);
            // Any exception, bad base64 included, counts as "not this key".
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes a key file atomically: the bytes go to <c>path.tmp</c>, are flushed to disk, and the
    /// file is then moved over <paramref name="path"/>. A crash leaves either the old key or the
    /// new one, never half a key (a stale <c>.tmp</c> is swept at startup).
    /// </summary>
    public static void WriteKeyFile(string path, byte[] key)
    {
        // The .tmp file sits beside the target, so the move stays on one volume.
        string tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(key);
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// With an empty salt the subkey depends only on the key and the purpose, which is what lets
    /// stored values decrypt later. Changing the info text makes every stored value unreadable.
    /// </summary>
    private byte[] SubkeyFor(string purpose) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, _key, 32,
                       salt: Array.Empty<byte>(),
                       info: Encoding.UTF8.GetBytes("IxriRa.EncryptionService/" + purpose));
}
