/*
 * Manages optional encrypted backup copies written to a user-chosen folder. BackupCopyState
 * rebuilds the feature's settings from a key/value dictionary and checks where the chosen folder
 * sits relative to the app folder. BackupCopyWriter.Write zips into a private temp folder and
 * encrypts the zip with BackupCrypto. It then stages the result as a partial file in the target,
 * decrypts that partial again to check the database inside, and renames it into place before
 * pruning older copies. BackupGate is a process-wide single slot that callers hold around a whole
 * backup run.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace IxriRa.Core;

public sealed record BackupCopyState(bool Enabled, string Folder, DateTime? EnabledAtUtc, DateTime? LastSuccessUtc,
                                     string? LastFile, DateTime? LastAttemptUtc, BackupCopyOutcome? LastOutcome,
                                     string? LastError)
{
    /// <summary>
    /// Settings keys under which each field of the state is stored; AllKeys lists all eight.
    /// </summary>
    public const string KeyEnabled      = "backup_copy_enabled";
    public const string KeyFolder       = "backup_copy_folder";
    public const string KeyEnabledAt    = "backup_copy_enabled_at";
    public const string KeyLastOkAt     = "backup_copy_last_ok_at";
    public const string KeyLastOkFile   = "backup_copy_last_ok_file";
    public const string KeyLastAttempt  = "backup_copy_last_attempt_at";
    public const string KeyLastOutcome  = "backup_copy_last_outcome";
    public const string KeyLastError    = "backup_copy_last_error";

    public static readonly string[] AllKeys = { KeyEnabled, KeyFolder, KeyEnabledAt, KeyLastOkAt,
        KeyLastOkFile, KeyLastAttempt, KeyLastOutcome, KeyLastError };

    public static BackupCopyState FromSettings(IReadOnlyDictionary<string, string> s)
    {
        // Missing, empty or whitespace-only values all read as null, so every field falls back the
        // same way.
        string? G(string k) => s.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        // Enabled is true only for the text "true" in any letter case, so "1" or "yes" read as
        // disabled, and a missing folder becomes an empty string.
        return new BackupCopyState(
            Enabled: string.Equals(G(KeyEnabled), "true", StringComparison.OrdinalIgnoreCase),
            Folder: G(KeyFolder) ?? "",
            EnabledAtUtc: ParseUtc(G(KeyEnabledAt)),
            LastSuccessUtc: ParseUtc(G(KeyLastOkAt)),
            LastFile: G(KeyLastOkFile),
            LastAttemptUtc: ParseUtc(G(KeyLastAttempt)),
            LastOutcome: BackupCopyOutcomes.FromKey(G(KeyLastOutcome)),
            LastError: G(KeyLastError));
    }

    /// <summary>
    /// RoundtripKind keeps a trailing Z or offset, so "…Z" stays UTC; a string with no zone parses
    /// as unspecified and ToUniversalTime treats it as local time. Unparseable or null input yields
    /// null.
    /// </summary>
    internal static DateTime? ParseUtc(string? v) =>
        DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToUniversalTime() : null;

    public static bool IsSameVolume(string folder, string appFolder)
    {
        try
        {
            // Compares only path roots, case-insensitively: "D:\Copies" and "d:\App" share the
            // root "D:\", so this returns true.
            var a = Path.GetPathRoot(Path.GetFullPath(folder));
            var b = Path.GetPathRoot(Path.GetFullPath(appFolder));
            // A path that throws during normalisation, or one that yields an empty root, counts as
            // a different volume.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static bool IsInsideAppFolder(string folder, string appFolder)
    {
        try
        {
            // Appending a separator to both paths stops "C:\AppData" from matching "C:\App" as a
            // prefix; the folder itself, with or without a trailing separator, still counts as
            // inside.
            var f = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            var a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appFolder)) + Path.DirectorySeparatorChar;
            return f.StartsWith(a, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}

/// <summary>
/// Pruned is the number of full copies deleted after a successful write; stale partials are not
/// counted.
/// </summary>
public sealed record BackupCopyResult(BackupCopyOutcome Outcome, string? FileName = null,
                                      string? Error = null, int Pruned = 0);

public static class BackupCopyWriter
{
    /// <summary>Write one encrypted copy into <paramref name="targetFolder"/> and prune older
    /// copies. Every write goes through <c>&lt;name&gt;.part</c> so Syncthing (and external backup
    /// programs) never see a partial file; the rename is atomic.</summary>
    public static BackupCopyResult Write(string targetFolder, Func<string, string> createPlainZip,
                                         byte[] key, byte[] salt, int iterations, DateTime nowLocal,
                                         Action<string>? log = null)
    {
        log ??= _ => { };
        // A blank or absent target is reported as TargetMissing before any temp work starts.
        if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
            return new BackupCopyResult(BackupCopyOutcome.TargetMissing);

        var name = BackupCopyNaming.FileNameFor(nowLocal);
        var final = Path.Combine(targetFolder, name);
        var part = final + BackupCopyNaming.PartSuffix;
        // A GUID-named temp folder keeps concurrent or leftover runs from sharing staging files;
        // the finally block removes it, including any plaintext zip.
        var staging = Path.Combine(Path.GetTempPath(), "ds_copy_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            // The callback receives the staging folder and returns the path of the plain zip it
            // wrote there.
            var zip = createPlainZip(staging);
            var enc = Path.Combine(staging, name);
            BackupCrypto.EncryptFile(zip, enc, key, salt, iterations);
            // The unencrypted zip is removed as soon as the encrypted file exists, rather than
            // waiting for the staging cleanup.
            TryDelete(zip);

            File.Copy(enc, part, overwrite: true);
            // Verification reads the .part in the target, not the staged file, so it checks the
            // bytes that actually landed there.
            var verifyError = VerifyEncryptedCopy(part, key, staging);
            if (verifyError != null)
            {
                TryDelete(part);
                return new BackupCopyResult(BackupCopyOutcome.Failed, Error: verifyError);
            }
            // Only a verified copy gets its final name; a failed check leaves neither a partial
            // nor a final file behind.
            File.Move(part, final, overwrite: true);

            // Pruning runs only after the new copy exists, so older copies are never deleted in
            // favour of a copy that failed.
            var pruned = Prune(targetFolder, name, log);
            return new BackupCopyResult(BackupCopyOutcome.Ok, FileName: name, Pruned: pruned);
        }
        catch (Exception ex)
        {
            TryDelete(part);
            // Rechecking the folder reports a target that vanished mid-write as TargetMissing
            // rather than as a generic failure.
            if (!Directory.Exists(targetFolder))
                return new BackupCopyResult(BackupCopyOutcome.TargetMissing);
            return new BackupCopyResult(BackupCopyOutcome.Failed, Error: ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
        }
    }

    /// <summary>Decrypt the copy, extract it, and ask SQLite whether the database is intact.
    /// Returns an error message, or null when the copy is good.</summary>
    public static string? VerifyEncryptedCopy(string encPath, byte[] key, string staging)
    {
        // The verification files get their own subdirectory so they never mix with the staged copy.
        string verify = Path.Combine(staging, "verify");
        try
        {
            // The zip is extracted beside copy.zip, and the database is expected at the archive
            // root as ixrira.db.
            Directory.CreateDirectory(verify);
            string zip = Path.Combine(verify, "copy.zip");
            BackupCrypto.DecryptToFile(encPath, zip, key);
            ZipFile.ExtractToDirectory(zip, verify, overwriteFiles: true);
            var db = Path.Combine(verify, "ixrira.db");
            if (!File.Exists(db)) return "verification: the copy contains no database";
            if (!DatabaseGuardian.VerifyDb(db)) return "verification: the database in the copy failed its integrity check";
            return null;
        }
        catch (Exception ex)
        {
            // Decrypt failures such as a wrong key or a changed file, and extraction failures,
            // come back as messages rather than exceptions.
            return "verification: " + ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            // Release pooled SQLite handles so the extracted database can be deleted.
            SqliteConnection.ClearAllPools();
            try { if (Directory.Exists(verify)) Directory.Delete(verify, recursive: true); } catch { }
        }
    }

    /// <summary>Delete beyond-policy copies and stale own partials. Never deletes a file this
    /// feature did not write (<see cref="BackupCopyNaming.IsOurs"/>), never the copy just written,
    /// and never an own partial younger than a day (a copy may be in flight).</summary>
    internal static int Prune(string targetFolder, string justWritten, Action<string> log)
    {
        int pruned = 0;
        string[] files;
        // The folder is listed once; both passes below work from this snapshot. A listing failure
        // is logged and nothing is pruned.
        try { files = Directory.GetFiles(targetFolder).Select(Path.GetFileName).ToArray()!; }
        catch (Exception ex) { log("[BACKUP-COPY] Could not list '" + targetFolder + "' for pruning: " + ex.Message); return 0; }

        // The retention policy decides which names go; the checks below still veto any name not
        // ours and the copy just written.
        foreach (var doomed in BackupCopyRetention.SelectForPruning(files))
        {
            if (!BackupCopyNaming.IsOurs(doomed)) continue;          // belt and braces
            if (string.Equals(doomed, justWritten, StringComparison.OrdinalIgnoreCase)) continue;
            // Each file is deleted and counted separately, so one locked file does not stop the
            // rest.
            try { File.Delete(Path.Combine(targetFolder, doomed)); pruned++; log("[BACKUP-COPY] Pruned: " + doomed); }
            catch (Exception ex) { log("[BACKUP-COPY] Prune error on " + doomed + ": " + ex.Message); }
        }

        // Stale own partials from a copy that crashed mid-write. Strictly our own pattern.
        DateTime oneDayAgo = DateTime.UtcNow.AddDays(-1);
        // A partial last written within 24 hours is kept, e.g. one from three hours ago, because a
        // copy may still be writing it.
        foreach (var p in files.Where(BackupCopyNaming.IsOurPartial))
        {
            try
            {
                var full = Path.Combine(targetFolder, p);
                if (File.GetLastWriteTimeUtc(full) > oneDayAgo) continue;
                File.Delete(full);
                log("[BACKUP-COPY] Removed stale partial: " + p);
            }
            catch { }
        }
        return pruned;
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}

/// <summary>One backup at a time across BOTH paths, so the scheduled daily backup can never race
/// the user's manual Backup Now (two live snapshots of the same folder).</summary>
public static class BackupGate
{
    /// <summary>
    /// Static and sized one, so every caller in the process shares a single slot.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

    /// <summary>Holds the gate until disposed; null if another backup is already running.</summary>
    public static IDisposable? TryAcquire(TimeSpan wait)
    {
        // Returns null when the slot stays taken for the whole wait; a zero wait checks once
        // without blocking.
        if (!Gate.Wait(wait)) return null;
        return new Releaser();
    }

    /// <summary>Async variant for the scheduled daily path.</summary>
    public static async Task<IDisposable?> TryAcquireAsync(TimeSpan wait, CancellationToken ct = default)
    {
        // A cancelled token makes WaitAsync throw instead of returning null.
        if (!await Gate.WaitAsync(wait, ct).ConfigureAwait(false)) return null;
        return new Releaser();
    }

    private sealed class Releaser : IDisposable
    {
        private int _done;
        /// <summary>
        /// Interlocked.Exchange makes Dispose idempotent: a second call cannot release a slot that
        /// another backup may now hold.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) Gate.Release(); }
    }
}

/// <summary>
/// Authenticated encryption for backup/update files. AES-256-GCM so a tampered or mis-keyed file
/// is REJECTED at decrypt rather than imported as a corrupt database; the key derives via PBKDF2.
/// File layout: magic(6) | version(1) | salt(16) | iterations(4) | nonce(12) | tag(16) | ciphertext.
/// </summary>
public static class BackupCrypto
{
    private static readonly byte[] Magic = "DSBKP1"u8.ToArray();
    private const byte Version = 1;
    /// <summary>
    /// HeaderLen is 6+1+16+4+12+16 = 55. Salt starts at byte 7, iterations at 23, nonce at 27, tag
    /// at 39 and ciphertext at 55.
    /// </summary>
    private const int SaltLen = 16, NonceLen = 12, TagLen = 16, HeaderLen = 6 + 1 + SaltLen + 4 + NonceLen + TagLen;
    public const int DefaultIterations = 310_000;
    public const string FileExtension = ".dsbackup";

    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltLen);

    /// <summary>
    /// PBKDF2 with SHA-256 producing 32 bytes, the key size for AES-256.
    /// </summary>
    public static byte[] DeriveKey(string passphrase, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iterations, HashAlgorithmName.SHA256, 32);

    public static bool IsEncryptedBackup(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> buf = stackalloc byte[6];
            // Files shorter than six bytes, and files that cannot be opened, count as not
            // encrypted.
            return fs.Read(buf) == 6 && buf.SequenceEqual(Magic);
        }
        catch { return false; }
    }

    public static (byte[] salt, int iterations) ReadHeader(string path)
    {
        using var fs = File.OpenRead(path);
        var header = new byte[HeaderLen];
        if (fs.Read(header, 0, HeaderLen) != HeaderLen || !header.AsSpan(0, 6).SequenceEqual(Magic))
            throw new InvalidDataException("Not a DynamicAdvocate encrypted backup.");
        if (header[6] != Version) throw new InvalidDataException($"Unsupported encrypted-backup version {header[6]}.");
        var salt = header.AsSpan(7, SaltLen).ToArray();
        // The iteration count is little-endian; counts outside 10,000 to 10,000,000 are rejected
        // before anyone spends time deriving a key.
        int iters = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(7 + SaltLen, 4));
        if (iters < 10_000 || iters > 10_000_000) throw new InvalidDataException("Encrypted backup has an implausible KDF work factor.");
        return (salt, iters);
    }

    public static void EncryptFile(string zipPath, string destPath, byte[] key, byte[] salt, int iterations)
    {
        // The whole zip is held in memory, and GCM output is the same length as its input.
        var plain = File.ReadAllBytes(zipPath);
        // A fresh random nonce on each call, so the same key never reuses a nonce across files.
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagLen];
        using (var g = new AesGcm(key, TagLen))
            g.Encrypt(nonce, plain, cipher, tag, associatedData: null);

        // Salt and iterations are written so ReadHeader can recover them to rederive the key; the
        // key itself comes from the caller.
        var iterBytes = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(iterBytes, iterations);
        // The header and ciphertext go to a .tmp file renamed into place, so destPath never holds
        // a half-written file; on error the temp file is removed and the exception rethrown.
        string tmp = destPath + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                fs.Write(Magic); fs.WriteByte(Version); fs.Write(salt); fs.Write(iterBytes); fs.Write(nonce); fs.Write(tag); fs.Write(cipher);
            }
            File.Move(tmp, destPath, overwrite: true);
        }
        catch { try { File.Delete(tmp); } catch { } throw; }
    }

    /// <summary>Authenticated decrypt. Throws if the file was tampered with or the key is wrong.</summary>
    public static void DecryptToFile(string encPath, string destZipPath, byte[] key)
    {
        var all = File.ReadAllBytes(encPath);
        // The file must be strictly longer than the 55-byte header, so a file with only a header
        // is rejected as well.
        if (all.Length <= HeaderLen || !all.AsSpan(0, 6).SequenceEqual(Magic))
            throw new InvalidDataException("Not a DynamicAdvocate encrypted backup.");
        var nonce = all.AsSpan(7 + SaltLen + 4, NonceLen).ToArray();
        var tag = all.AsSpan(7 + SaltLen + 4 + NonceLen, TagLen).ToArray();
        var cipher = all.AsSpan(HeaderLen).ToArray();
        var plain = new byte[cipher.Length];
        using var g = new AesGcm(key, TagLen);
        // Decrypt throws on a tag mismatch before anything is written, so a bad file produces no
        // output zip.
        g.Decrypt(nonce, cipher, tag, plain, associatedData: null);
        File.WriteAllBytes(destZipPath, plain);
    }
}
