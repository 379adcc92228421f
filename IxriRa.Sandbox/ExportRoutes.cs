/*
 * Writes all firm data as a ZIP archive through FirmDataExport.Write and delivers it in one of two
 * ways. A request from a non-loopback address, or one whose body sets download, gets the archive
 * built in memory and returned as a file. A local request instead shows a native save dialog on
 * the first open Windows Forms form. The archive is then written to a temporary staging folder and
 * moved to the chosen path only once it is complete. Both paths log the export counts through
 * Program.SLog, and any failure is logged and answered with a generic 500.
 */
using IxriRa.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Net.Http.Headers;

namespace IxriRa.Sandbox;

internal static class ExportRoutes
{
    /// <summary>
    /// appVersion and the request's timestamp are passed into every archive written here.
    /// </summary>
    internal static void Map(WebApplication app, string dbPath, string appVersion)
    {
        app.MapPost("/api/export/all-data", async (HttpContext ctx) =>
        {
            // Optional body { title } — the caption of the save dialog.
            // Optional { download } — send the file as a browser download even
            // for a local request.
            string title = "";
            bool download = false;
            try
            {
                // ReadFromJsonAsync throws on an empty body or a non-JSON content type; the catch
                // below turns that into the defaults.
                var doc = await ctx.Request.ReadFromJsonAsync<System.Text.Json.JsonElement>();
                if (doc.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    if (doc.TryGetProperty("title", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String)
                        title = DialogCaption(t.GetString() ?? "");
                    // Only a JSON true sets download; a string "true" or the number 1 is ignored.
                    if (doc.TryGetProperty("download", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.True)
                        download = true;
                }
            }
            catch { /* no body: the default caption, no forced download */ }

            // One timestamp feeds both the suggested file name and the archive contents, so the
            // two cannot differ.
            var now = DateTimeOffset.Now;
            var fileName = FirmDataExport.SuggestedFileName(now);

            // A request from another machine can't use the save dialog, which
            // would open on this machine; it gets the file as a download.
            var remote = !LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress);

            try
            {
                // Remote or forced: straight to a browser download, no dialog.
                if (remote || download)
                {
                    // The whole archive is held in memory; the log shows whole kilobytes by
                    // integer division, so 1,500 bytes appears as 1 KB.
                    using var ms = new MemoryStream();
                    FirmDataExport.Summary summary;
                    // The connection is disposed as soon as writing ends, before the bytes are
                    // copied out for the response.
                    using (var conn = Program.OpenDb(dbPath))
                        summary = FirmDataExport.Write(conn, ms, now, appVersion);
                    Program.SLog(
                        $"[EXPORT] All firm data sent as a download ({ms.Length / 1024} KB, {Describe(summary)})" +
                        (remote ? " to a remote device." : "."));
                    return Results.File(ms.ToArray(), "application/zip", fileName);
                }

                // Local (this machine): the native save dialog, on the main form's
                // thread; the archive is staged and moved over only on OK.
                var mainForm = System.Windows.Forms.Application.OpenForms.Count > 0
                    ? System.Windows.Forms.Application.OpenForms[0] : null;
                // The first open form is taken as the owner of the dialog; with no form open,
                // there is nothing to show it on, so the request fails with a 500.
                if (mainForm is null)
                {
                    Program.SLog("[EXPORT] No main form — cannot show the save dialog.");
                    return Results.Problem("An internal error occurred.", statusCode: 500);
                }

                string? target = null;
                // SaveFileDialog has to run on the UI thread. Invoke blocks this request until the
                // dialog closes, so target is already set when it is read below.
                mainForm.Invoke(() =>
                {
                    using var dlg = new System.Windows.Forms.SaveFileDialog
                    {
                        Title = string.IsNullOrWhiteSpace(title)
                            ? "Exportovať všetky dáta" : title,
                        FileName = fileName,
                        DefaultExt = "zip",
                        AddExtension = true,
                        Filter = "ZIP (*.zip)|*.zip",
                        OverwritePrompt = true,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    };
                    // Only OK sets target; Cancel or closing the dialog leaves it null, and the
                    // route answers 200 with cancelled=true.
                    if (dlg.ShowDialog(mainForm) == System.Windows.Forms.DialogResult.OK)
                        target = dlg.FileName;
                });

                if (string.IsNullOrEmpty(target))
                    return Results.Ok(new { cancelled = true });

                // A GUID-named folder keeps concurrent exports from colliding; the staged file
                // uses the suggested name, not the name the user chose.
                var staging = Path.Combine(Path.GetTempPath(), $"ds_export_{Guid.NewGuid():N}");
                Directory.CreateDirectory(staging);
                try
                {
                    var staged = Path.Combine(staging, fileName);
                    FirmDataExport.Summary summary;
                    // Both the file stream and the connection close when this statement ends,
                    // which must happen before File.Move, or the file would still be open.
                    await using (var fs = File.Create(staged))
                    using (var conn = Program.OpenDb(dbPath))
                        summary = FirmDataExport.Write(conn, fs, now, appVersion);
                    // overwrite is true because the dialog's OverwritePrompt has already asked the
                    // user before replacing a file.
                    File.Move(staged, target, overwrite: true);
                    Program.SLog($"[EXPORT] All firm data saved to '{target}' ({Describe(summary)}).");
                    // The response carries only four of the counts; the log line above has all of
                    // them.
                    return Results.Ok(new
                    {
                        cancelled = false,
                        path = target,
                        fileName = Path.GetFileName(target),
                        summary.Clients,
                        summary.Spisy,
                        summary.Documents,
                        summary.Invoices,
                    });
                }
                finally
                {
                    // Cleanup errors are ignored so they cannot replace the result. After a
                    // successful move the folder is normally empty; after a failure this removes
                    // the partial archive.
                    try { Directory.Delete(staging, recursive: true); } catch { }
                }
            }
            catch (Exception ex)
            {
                Program.SLog($"[EXPORT] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                return Results.Problem("An internal error occurred.", statusCode: 500);
            }
        }).RequireSession();
    }

    /// <summary>The counts of an export, for the log.</summary>
    private static string Describe(FirmDataExport.Summary s) =>
        $"{s.Clients} clients, {s.Spisy} spisy, {s.Tasks} tasks, {s.Events} events, {s.Invoices} invoices, " +
        $"{s.TimeEntries} time entries, {s.Documents} documents, {s.EInvoiceXmls} eFaktúra XML";

    /// <summary>The save dialog's caption, without '|' or control characters
    /// and capped at 60 characters.</summary>
    private static string DialogCaption(string s) =>
        new string((s ?? "").Where(c => c != '|' && !char.IsControl(c)).Take(60).ToArray()).Trim();
}
