/*
 * Stores extracted document text in a SQLite Documents table and reads back each file's stored
 * change stamp. SaveDocuments splits the input into batches of at most 64 rows. SaveTransaction
 * writes each batch in a single transaction and retries the whole batch when SQLite reports busy
 * or locked. Results come back as a bool array that lines up index for index with the input, so
 * callers can see which documents were stored. GetFileTimestamps returns the stored stamps keyed
 * by path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace IxriRa.Core;

public readonly record struct DocumentSave(string FilePath, string ExtractedText);

public class DocumentRepository
{
    private readonly string _connectionString;
    private const int MaxRowsPerTransaction = 64;
    private const int MaxRetries = 3;
    private const int RetryDelayMilliseconds = 500;

    public DocumentRepository()
    {
        AppPaths.EnsureDirectories();
        _connectionString = $"Data Source={AppPaths.DbPath}";
    }

    /// <summary>
    /// Keys compare case-insensitively, so stored paths that differ only in case collapse to the
    /// last row read, and a NULL LastModified becomes an empty string. On any error the entries
    /// read so far, possibly none, are returned after logging.
    /// </summary>
    public Dictionary<string, string> GetFileTimestamps()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT FilePath, COALESCE(LastModified,'') FROM Documents";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                map[reader.GetString(0)] = reader.GetString(1);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DB_ERROR] GetFileTimestamps failed: {ex.Message}");
        }
        return map;
    }

    /// <summary>
    /// Returns false when the text is blank or the write fails.
    /// </summary>
    public bool SaveDocument(string filePath, string extractedText) =>
        SaveDocuments(new[] { new DocumentSave(filePath, extractedText) })[0];

    public bool[] SaveDocuments(IReadOnlyList<DocumentSave> documents)
    {
        var results = new bool[documents.Count];
        if (documents.Count == 0)
            return results;

        // Example: 130 documents run at offsets 0, 64 and 128, with lengths 64, 64 and 2, and each
        // batch fills only its own slice of results.
        for (var offset = 0; offset < documents.Count; offset += MaxRowsPerTransaction)
        {
            var length = Math.Min(MaxRowsPerTransaction, documents.Count - offset);
            SaveTransaction(documents, offset, length, results);
        }
        return results;
    }

    /// <summary>
    /// When a path already exists, only the text and the stamp change, and FileName keeps the value
    /// from the first insert.
    /// </summary>
    private const string UpsertSql = """
        INSERT INTO Documents (FilePath, FileName, ExtractedText, LastModified)
        VALUES (@FilePath, @FileName, @ExtractedText, @LastModified)
        ON CONFLICT(FilePath) DO UPDATE SET
            ExtractedText = excluded.ExtractedText,
            LastModified  = excluded.LastModified;
        """;

    private void SaveTransaction(IReadOnlyList<DocumentSave> documents, int start, int length, bool[] results)
    {
        // Modification times are read before the transaction opens, so slow
        // storage does not lengthen the write lock.
        var modifiedTimes = new string[length];
        for (var index = 0; index < length; index++)
        {
            var document = documents[start + index];
            // Blank rows are skipped here and again in the write loop, so their result always
            // stays false.
            if (string.IsNullOrWhiteSpace(document.ExtractedText))
                continue;
            try
            {
                // Round-trip format preserves the full timestamp and parses
                // back reliably.
                modifiedTimes[index] = File.GetLastWriteTime(document.FilePath).ToString("o");
            }
            catch (Exception mtimeException)
            {
                // The file may have vanished or be locked; the row is still
                // stored, without a change stamp.
                Console.WriteLine($"[DB_WARN] {Path.GetFileName(document.FilePath)}: mtime unreadable ({mtimeException.Message}); stored without a change stamp.");
                // The unreadable stamp is stored as empty text rather than NULL, which matches the
                // COALESCE default in GetFileTimestamps.
                modifiedTimes[index] = string.Empty;
            }
        }

        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            // Cleared at the start of every attempt, so flags set by an attempt that was rolled
            // back do not carry into the next one.
            Array.Clear(results, start, length);
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = UpsertSql;
                var pathParameter = command.Parameters.Add("@FilePath", SqliteType.Text);
                var nameParameter = command.Parameters.Add("@FileName", SqliteType.Text);
                var textParameter = command.Parameters.Add("@ExtractedText", SqliteType.Text);
                var modifiedParameter = command.Parameters.Add("@LastModified", SqliteType.Text);

                for (var index = 0; index < length; index++)
                {
                    var document = documents[start + index];
                    if (string.IsNullOrWhiteSpace(document.ExtractedText))
                        continue;

                    var fileName = Path.GetFileName(document.FilePath);
                    try
                    {
                        pathParameter.Value = document.FilePath;
                        nameParameter.Value = fileName;
                        textParameter.Value = document.ExtractedText;
                        modifiedParameter.Value = modifiedTimes[index];
                        command.ExecuteNonQuery();
                        results[start + index] = true;
                    }
                    catch (SqliteException dbException) when (IsBusy(dbException))
                    {
                        // A busy or locked error aborts the transaction so the whole batch is
                        // retried, while any other per-row error below skips only that row and the
                        // rest still commit.
                        throw;
                    }
                    catch (Exception itemException)
                    {
                        Console.WriteLine($"[DB_ERROR] Skipping {fileName}. Reason: {itemException.Message}");
                    }
                }
                // A busy error from Commit also reaches the retry handler, and disposing the
                // uncommitted transaction rolls back the rows marked true, which is why the
                // handlers clear results again.
                transaction.Commit();
                break;
            }
            catch (SqliteException ex) when (IsBusy(ex))
            {
                Array.Clear(results, start, length);
                // At most three attempts run, 500 ms apart, and after the last one every result in
                // the batch stays false.
                if (attempt == MaxRetries)
                    Console.WriteLine($"[DB_LOCKED] Failed to save {length} document(s) after {MaxRetries} attempts. Vault is continuously busy.");
                else
                    Thread.Sleep(RetryDelayMilliseconds);
            }
            catch (Exception ex)
            {
                // Any other failure, such as opening the connection, ends the batch without a
                // retry and leaves every row marked unsaved.
                Array.Clear(results, start, length);
                Console.WriteLine($"[DB_ERROR] Fatal error saving batch of {length}. Reason: {ex.Message}");
                break;
            }
        }
    }

    /// <summary>
    /// Codes 5 and 6 are SQLite's SQLITE_BUSY and SQLITE_LOCKED, the only errors treated as
    /// transient.
    /// </summary>
    private static bool IsBusy(SqliteException ex) =>
        ex.SqliteErrorCode is 5 or 6;
}
