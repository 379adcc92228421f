using Microsoft.Data.Sqlite;

namespace IxriRa.Core;

/// <summary>
/// Key-by-key write of a client import (no restore, no archive files). New
/// clients are appended; names that already exist are skipped — or, when
/// <c>skipDuplicates</c> is off, written as a new row of their own. Rows with
/// a blank name are counted and skipped. The caller supplies the open
/// <see cref="SqliteConnection"/>; we start and commit the transaction ourselves so a
/// failure part-way through leaves the table untouched.
/// </summary>
public static class ClientImportWriter
{
    /// <summary>The default <c>Status</c> for imported clients (CS: "Aktívny").
    /// Centralized here so a workbook mapping without a status column still
    /// imports.</summary>
    public const string DefaultStatus = "Aktívny";

    /// <summary>The number of skipped account names we keep verbatim for the
    /// wizard's preview pane (CS-in-details); the rest are counted but not
    /// individually listed. Without the cap a 2,000-row all-duplicate file
    /// would push user text far past any reasonable summary line.</summary>
    private const int MaxReportedSkips = 20;

    /// <summary>Writes the parsed import inside one transaction. Reuses one
    /// command for every row; parameters are bound per-row rather than
    /// re-prepared. <paramref name="rows"/> are the parsed data rows
    /// (<c>[headerIdx]</c> excluded); <paramref name="mapping"/> is workbook
    /// column index → DB field-key, as produced by
    /// <see cref="ClientImportParser.MapHeaders"/>. The name column must be
    /// mapped (the wizard insists on it). When <paramref name="skipDuplicates"/>
    /// is false, accounts with the same name are written as separate rows
    /// instead of being skipped.</summary>
    public static Summary Write(SqliteConnection conn, string[] mapping, List<string[]> rows, bool skipDuplicates)
    {
        // Name is required by the wizard, so by the time we reach here the
        // mapping always carries a non-negative name index.
        int nameIdx = Array.IndexOf(mapping, "name");
        if (nameIdx < 0)
            throw new ArgumentException("One column must be mapped to \"name\".", nameof(mapping));
        int phoneIdx = Array.IndexOf(mapping, "phone");
        int emailIdx = Array.IndexOf(mapping, "email");
        int statusIdx = Array.IndexOf(mapping, "status");

        // Pre-load every existing normalized name once, so the duplicate
        // check is one set lookup per row instead of a query per row.
        var existing = new HashSet<string>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Name FROM Clients";
            using var r = cmd.ExecuteReader();
            while (r.Read()) existing.Add(ClientImportParser.NormalizeName(r.GetString(0)));
        }

        int created = 0, skipped = 0, blank = 0;
        var skippedNames = new List<string>();

        using var tx = conn.BeginTransaction();
        using var cmd2 = conn.CreateCommand();
        cmd2.Transaction = tx;
        cmd2.CommandText = @"INSERT INTO Clients (Name, Phone, Email, Status, CreatedAt)
                            VALUES (@name, @phone, @email, @status, @created)";
        var pName = cmd2.Parameters.Add("@name", SqliteType.Text);
        var pPhone = cmd2.Parameters.Add("@phone", SqliteType.Text);
        var pEmail = cmd2.Parameters.Add("@email", SqliteType.Text);
        var pStatus = cmd2.Parameters.Add("@status", SqliteType.Text);
        var pCreated = cmd2.Parameters.Add("@created", SqliteType.Text);

        var now = DateTime.Now.ToString("o");
        foreach (var row in rows)
        {
            var name = Cell(row, nameIdx);
            if (name.Length == 0) { blank++; continue; }
            if (!existing.Add(ClientImportParser.NormalizeName(name)) && skipDuplicates)
            {
                // Add returns false when the key was already in the set —
                // either pre-existing or added earlier in this import.
                skipped++;
                if (skippedNames.Count < MaxReportedSkips) skippedNames.Add(name);
                continue;
            }

            var status = Cell(row, statusIdx);
            pName.Value = name;
            pPhone.Value = Cell(row, phoneIdx);
            pEmail.Value = Cell(row, emailIdx);
            pStatus.Value = status.Length > 0 ? status : DefaultStatus;
            pCreated.Value = now;
            cmd2.ExecuteNonQuery();
            created++;
        }
        tx.Commit();
        return new Summary(created, skipped, blank, skippedNames);
    }

    /// <summary>Reads one cell by mapped column index, guarding both
    /// mis-shaped rows (shorter than the header) and the unmapped-column
    /// sentinel (-1). Returns empty for both.</summary>
    private static string Cell(string[] row, int idx) =>
        idx >= 0 && idx < row.Length ? row[idx].Trim() : "";

    /// <param name="Created">Rows actually inserted.</param>
    /// <param name="Skipped">Rows dropped because the name already existed.</param>
    /// <param name="Blank">Rows dropped because the name cell was empty.</param>
    /// <param name="SkippedNames">First <see cref="MaxReportedSkips"/> skipped
    /// names for the wizard's preview; <c>Skipped</c> may exceed the list
    /// length.</param>
    public sealed record Summary(int Created, int Skipped, int Blank, List<string> SkippedNames);
}
