using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxriRa.Core;

namespace IxriRa.Sandbox
{
    internal partial class Program
    {
        static void Main(string[] args)
        {
            bool launchedHidden = args.Contains("--hidden");

            var bindAddresses = new List<string>();
            string[] corsOrigins = Array.Empty<string>();

            try
            {
                string dbPath = AppPaths.DatabasePath;

                SemaphoreSlim updateCheckSem = new SemaphoreSlim(1, 1);
                SemaphoreSlim applySem = new SemaphoreSlim(1, 1);
                string appFolder = AppPaths.AppDataRoot;

                Console.WriteLine("[STARTUP] STEP 3 - Building web server...");
                var builder = WebApplication.CreateBuilder(new WebApplicationOptions
                {
                    WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
                });

                builder.WebHost.ConfigureKestrel(serverOptions =>
                {
                    serverOptions.AddServerHeader = false;  // suppress "Server: Kestrel" detection response header
                    foreach (var ip in bindAddresses)
                    {
                        Console.WriteLine($"[STARTUP] Binding to http://{ip}:7891");
                        serverOptions.Listen(System.Net.IPAddress.Parse(ip), 7891);
                    }
                });

                builder.Services.AddCors(options =>
                {
                    options.AddPolicy("AllowVueApp", policy =>
                    {
                        policy.WithOrigins(corsOrigins)
                              .AllowAnyHeader()
                              .AllowAnyMethod()
                              .WithExposedHeaders("X-Company-Grace-Remaining", "Content-Disposition");
                    });
                });

                string jwtSecret = System.Security.Cryptography.RandomNumberGenerator.GetHexString(64);
                var jwtKey = new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(jwtSecret));

                builder.Services.AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme;
                    options.DefaultChallengeScheme    = Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme;
                })
                .AddJwtBearer(options =>
                {
                    options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                    {
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey         = jwtKey,
                        ValidateIssuer           = false,
                        ValidateAudience         = false,
                        ClockSkew                = TimeSpan.FromSeconds(30)
                    };
                });

                builder.Logging.ClearProviders();

                var app = builder.Build();

                // ── Paths reachable without a Bearer token ──
                var publicAuthPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "/api/auth/login/step1",
                    "/api/auth/login/step2",
                    "/api/auth/update/check",
                    "/api/auth/update/install",
                    "/api/auth/db/downloads",
                    "/api/auth/company/check",
                    "/api/query/search-docs",
                    "/api/auth/check-first-run"
                };

                var jwtHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();

                // Create once, reused in every request
                var fullTvp = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey         = jwtKey,
                    ValidateIssuer           = false,
                    ValidateAudience         = false,
                    ValidateLifetime         = true,
                    ClockSkew                = TimeSpan.FromSeconds(30)
                };

                var encSvc   = new IxriRa.Core.Auth.EncryptionService(jwtKey.Key);
                var totpSvc  = new IxriRa.Core.Auth.TotpService(encSvc);

                // ── Revoked sessions and disabled companies ──
                var userTokenVersions = new ConcurrentDictionary<int, long>();
                var disabledCompanies = new ConcurrentDictionary<int, DateTime>();

                // ── Document metadata cache ──
                // Caches FileName + FilePath + LastModified + Category + ExtractedText per document ID.
                var docMetaCache         = new ConcurrentDictionary<int, (string N, string P, string L, string Cat, string T)>();

                Action<int, string> updateCachedCategory = (id, category) =>
                {
                    if (docMetaCache.TryGetValue(id, out var cached))
                    {
                        docMetaCache[id] = (cached.N, cached.P, cached.L, category, cached.T);
                    }
                };

                Action<string, string> refreshCachedDocument = (filePath, text) =>
                {
                    try
                    {
                        using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + dbPath);
                        conn.Open();
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "SELECT Id, FileName, LastModified, Category FROM Documents WHERE FilePath = @p";
                        cmd.Parameters.AddWithValue("@p", filePath);
                        using var reader = cmd.ExecuteReader();
                        if (!reader.Read()) return;

                        int id = reader.GetInt32(0);
                        string lastModified = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        if (!docMetaCache.ContainsKey(id) && docMetaCache.Count >= 10000) return;

                        docMetaCache[id] = (
                            reader.IsDBNull(1) ? "Neznámy dokument" : reader.GetString(1),
                            filePath,
                            DateTime.TryParse(lastModified, out DateTime modified) ? modified.ToString("dd. MM. yyyy") : lastModified,
                            reader.IsDBNull(3) ? "Nezaradené" : reader.GetString(3),
                            text.Length > 4000 ? text.Substring(0, 4000) : text);
                    }
                    catch (Exception ex)
                    {
                        SLog("[OCR_BACKLOG] Cache refresh failed for " + filePath + ": " + ex.Message);
                    }
                };

                static bool IsEmbeddingModelId(string m) =>
                    m.StartsWith("fastembed", StringComparison.OrdinalIgnoreCase) ||
                    m.EndsWith("-onnx", StringComparison.OrdinalIgnoreCase) ||
                    m.EndsWith("-onnx-q", StringComparison.OrdinalIgnoreCase) ||
                    m.Contains("minilm") ||
                    m.StartsWith("slavicbert", StringComparison.OrdinalIgnoreCase);

                var partialTvp = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey         = jwtKey,
                    ValidateIssuer           = false,
                    ValidateAudience         = false,
                    ValidateLifetime         = true,
                    ClockSkew                = TimeSpan.FromSeconds(30)
                };

                string adminUrl;
                IHttpClientFactory? adminHttp;

                int backendPort  = builder.Configuration.GetValue<int>("Kestrel:Endpoints:Http:Port", 7891);

                var embeddingCache = new ConcurrentDictionary<int, List<(float[] Vector, string Path)>>();

                var openByPathAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // ── Concurrency guard: exactly one ingest run may execute at a time ──
                var ingestSem = new SemaphoreSlim(1, 1);

                string AppVersion = IxriRa.Core.AppPaths.RegistryAppVersion;
                string ReleasesRepo = "example-owner/example-releases";
                string releasesUrl = $"https://api.github.com/repos/{ReleasesRepo}/releases/latest";
                string GithubToken = Environment.GetEnvironmentVariable("IXRIRA_GITHUB_TOKEN") ?? "";
                adminUrl = $"http://{AppPaths.AdminServer}:{AppPaths.AdminPort}/api/admin/building/verify-update-status";
                adminHttp = null;
                bool updateDownloaded = false;

                // ── Document link check ──
                _ = Task.Run(() =>
                {
                    try
                    {
                        DocumentLinkReport report = DocumentLinkGuardian.EnsureDocumentLinks(dbPath, SLog);
                        SLog($"[STARTUP] STEP 2.51 — document links: {report}");
                        DocumentLinkGuardian.WriteNoticeFor(dbPath, report, SLog);
                    }
                    catch (Exception ex)
                    {
                        SLog("[STARTUP] STEP 2.51 document link check failed (" + ex.GetType().Name + "): " + ex.Message);
                    }
                });

                // ── Bearer token check for every non-public /api/ path ──
                app.Use(async (HttpContext ctx, RequestDelegate next) =>
                {
                    string path = ctx.Request.Path.Value ?? "";
                    bool isPublic = publicAuthPaths.Contains(path);
                    if (!isPublic && path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                    {
                        string? authHeader = ctx.Request.Headers.Authorization.FirstOrDefault();
                        if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer "))
                        {
                            ctx.Response.StatusCode = 401;
                            ctx.Response.ContentType = "application/json";
                            await ctx.Response.WriteAsync("{\"error\":\"Authentication required.\"}");
                            return;
                        }

                        string token = authHeader.Substring(7);
                        try
                        {
                            ClaimsPrincipal principal = jwtHandler.ValidateToken(token, fullTvp, out _);
                            string step = principal.FindFirstValue("step") ?? "";
                            if (step != "full")
                            {
                                ctx.Response.StatusCode = 401;
                                ctx.Response.ContentType = "application/json";
                                await ctx.Response.WriteAsync("{\"error\":\"Two-factor verification required.\"}");
                                return;
                            }

                            ctx.User = principal;

                            if (int.TryParse(principal.FindFirstValue("sub"), out int userId))
                            {
                                long tokenVersion = long.TryParse(principal.FindFirstValue("tv"), out long tv) ? tv : 0L;
                                if (userTokenVersions.TryGetValue(userId, out long currentVersion) && tokenVersion < currentVersion)
                                {
                                    ctx.Response.StatusCode = 401;
                                    ctx.Response.ContentType = "application/json";
                                    await ctx.Response.WriteAsync("{\"error\":\"session_revoked\"}");
                                    return;
                                }
                            }

                            if (int.TryParse(principal.FindFirstValue("company_id"), out int companyId) &&
                                disabledCompanies.TryGetValue(companyId, out DateTime disabledAt))
                            {
                                double elapsed = (DateTime.UtcNow - disabledAt).TotalSeconds;
                                if (elapsed >= 900)
                                {
                                    ctx.Response.StatusCode = 401;
                                    ctx.Response.ContentType = "application/json";
                                    await ctx.Response.WriteAsync("{\"error\":\"company_disabled\"}");
                                    return;
                                }
                                int graceRemaining = (int)(900 - elapsed);
                                ctx.Response.Headers["X-Company-Grace-Remaining"] = graceRemaining.ToString();
                            }
                        }
                        catch (Exception)
                        {
                            ctx.Response.StatusCode = 401;
                            ctx.Response.ContentType = "application/json";
                            await ctx.Response.WriteAsync("{\"error\":\"Invalid or expired token.\"}");
                            return;
                        }
                    }
                    await next(ctx);
                });

                // ── Backups: list automatic and manual backup files ──
                app.MapGet("/api/backup/list", (HttpContext ctx) =>
                {
                    var backups = new List<object>();
                    if (Directory.Exists(AppPaths.BackupsAutoFolder))
                    {
                        foreach (FileInfo file in new DirectoryInfo(AppPaths.BackupsAutoFolder).GetFiles("*.zip")
                                     .OrderByDescending(f => f.LastWriteTimeUtc))
                        {
                            backups.Add(ToBackupInfo(file, "auto"));
                        }
                    }
                    if (Directory.Exists(AppPaths.BackupsManualFolder))
                    {
                        foreach (FileInfo file in new DirectoryInfo(AppPaths.BackupsManualFolder).GetFiles("*.*")
                                     .Where(f => f.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                                                 f.Extension.Equals(".dsbackup", StringComparison.OrdinalIgnoreCase))
                                     .OrderByDescending(f => f.LastWriteTimeUtc))
                        {
                            backups.Add(ToBackupInfo(file, "manual"));
                        }
                    }
                    return Results.Ok(new { backups });
                });

                // ── Backups: pick a backup file for restore (host machine only) ──
                app.MapPost("/api/backup/choose-file", (HttpContext ctx) =>
                {
                    if (!LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress))
                    {
                        return Results.Json(new { error = "This action is only available on the host machine." }, statusCode: 403);
                    }
                    try
                    {
                        string selected = string.Empty;
                        System.Windows.Forms.Form? mainForm = System.Windows.Forms.Application.OpenForms.Count > 0
                            ? System.Windows.Forms.Application.OpenForms[0]
                            : null;
                        if (mainForm is null)
                        {
                            return Results.Ok(new { path = selected });
                        }
                        mainForm.Invoke(new Action(() =>
                        {
                            using var dialog = new System.Windows.Forms.OpenFileDialog
                            {
                                Title = "Vyberte súbor zálohy",
                                Filter = "Záloha DynamicAdvocate (*.dsbackup)|*.dsbackup|Staršia záloha (*.zip)|*.zip",
                                CheckFileExists = true,
                                Multiselect = false
                            };
                            if (dialog.ShowDialog(mainForm) == System.Windows.Forms.DialogResult.OK)
                            {
                                selected = dialog.FileName;
                            }
                        }));
                        SLog("[RESTORE] File chosen for restore: '" + selected + "'");
                        return Results.Ok(new { path = selected });
                    }
                    catch (Exception ex)
                    {
                        SLog("[RESTORE] Open-file dialog failed: " + ex.Message);
                        return Results.Ok(new { path = string.Empty });
                    }
                });

                // ── OCR: installed tessdata languages ──
                app.MapGet("/api/ocr/tessdata", () =>
                {
                    string tessPath = Environment.GetEnvironmentVariable("TESSDATA_PREFIX") ?? Path.Combine(AppContext.BaseDirectory, "tessdata");
                    var languages = new List<string>();
                    if (Directory.Exists(tessPath))
                    {
                        foreach (string file in Directory.GetFiles(tessPath, "*.traineddata"))
                        {
                            languages.Add(Path.GetFileNameWithoutExtension(file));
                        }
                    }
                    return Results.Ok(new { path = tessPath, languages, installed = languages.Count > 0 });
                });

                // ── OCR: download missing tessdata languages ──
                app.MapPost("/api/ocr/tessdata/install", async (HttpContext ctx) =>
                {
                    string tessPath = Environment.GetEnvironmentVariable("TESSDATA_PREFIX") ?? Path.Combine(AppContext.BaseDirectory, "tessdata");
                    try
                    {
                        Directory.CreateDirectory(tessPath);
                    }
                    catch (Exception ex)
                    {
                        return Results.Problem("Nemožno vytvoriť tessdata adresár: " + ex.Message);
                    }

                    (string FileName, string Url)[] files =
                    {
                        ("slk.traineddata", "https://raw.githubusercontent.com/tesseract-ocr/tessdata/main/slk.traineddata"),
                        ("ces.traineddata", "https://raw.githubusercontent.com/tesseract-ocr/tessdata/main/ces.traineddata"),
                        ("eng.traineddata", "https://raw.githubusercontent.com/tesseract-ocr/tessdata/main/eng.traineddata")
                    };

                    using var http = new HttpClient();
                    http.Timeout = TimeSpan.FromMinutes(10);
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("DynamicAdvocate/1.0 (tessdata-installer)");

                    foreach (var (fileName, url) in files)
                    {
                        string dest = Path.Combine(tessPath, fileName);
                        if (File.Exists(dest))
                        {
                            SLog("[TESSDATA] Already present, skipping: " + fileName);
                            continue;
                        }

                        string tempDest = dest + ".tmp";
                        try
                        {
                            SLog("[TESSDATA] Downloading " + fileName + " from GitHub…");
                            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                            response.EnsureSuccessStatusCode();
                            await using (var fs = new FileStream(tempDest, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                            {
                                await response.Content.CopyToAsync(fs);
                                fs.Close();
                                File.Move(tempDest, dest, true);
                                double sizeMb = new FileInfo(dest).Length / 1024d / 1024d;
                                SLog($"[TESSDATA] Saved {fileName} ({sizeMb:F1} MB)");
                            }
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                if (File.Exists(tempDest)) File.Delete(tempDest);
                            }
                            catch
                            {
                            }
                            SLog("[TESSDATA] Failed to download " + fileName + ": " + ex.Message);
                            return Results.Problem("Sťahovanie " + fileName + " zlyhalo: " + ex.Message);
                        }
                    }
                    return Results.Ok(new { success = true, path = tessPath });
                });

                // ── OCR: deferred OCR status ──
                app.MapGet("/api/ocr/status", () =>
                {
                    try
                    {
                        DeferredOcrService ocr = DeferredOcrService.Instance;
                        return Results.Ok(new
                        {
                            pending = DeferredOcrService.CountPendingCached(),
                            isRunning = ocr.IsRunning,
                            currentFile = ocr.CurrentFile,
                            completed = ocr.CompletedThisRun,
                            failed = ocr.FailedThisRun,
                            haltReason = ocr.HaltReason
                        });
                    }
                    catch (Exception ex)
                    {
                        SLog("[ocr/status ERROR] " + ex.Message);
                        return Results.Problem("An internal error occurred.");
                    }
                });

                // ── OCR: start or resume deferred OCR ──
                app.MapPost("/api/ocr/run", () =>
                {
                    try
                    {
                        DeferredOcrService ocr = DeferredOcrService.Instance;
                        bool wasReset = ocr.ResetFailures();
                        bool alreadyRunning = !wasReset && ocr.IsRunning;
                        if (!alreadyRunning)
                        {
                            ocr.EnsureRunning();
                        }
                        return Results.Ok(new
                        {
                            started = !alreadyRunning,
                            alreadyRunning,
                            reset = wasReset,
                            pending = DeferredOcrService.CountPending(),
                            isRunning = ocr.IsRunning,
                            currentFile = ocr.CurrentFile,
                            completed = ocr.CompletedThisRun,
                            failed = ocr.FailedThisRun,
                            haltReason = ocr.HaltReason
                        });
                    }
                    catch (Exception ex)
                    {
                        SLog("[ocr/run ERROR] " + ex.Message);
                        return Results.Problem("An internal error occurred.");
                    }
                });

                // ── Disk encryption status ──
                app.MapGet("/api/health/disk-encryption", () =>
                {
                    var (encrypted, percent) = GetDiskEncryptionStatus();
                    return Results.Ok(new { encrypted, percent });
                });

                // ── Open the Windows disk encryption settings ──
                app.MapPost("/api/health/disk-encryption/open", () =>
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        return Results.Ok(new { opened = false });
                    }
                    (string Target, string Arguments)[] targets =
                    {
                        ("ms-settings:deviceencryption", ""),
                        ("control", "/name Microsoft.BitLockerDriveEncryption")
                    };
                    foreach (var (target, arguments) in targets)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true });
                            return Results.Ok(new { opened = true });
                        }
                        catch (Exception ex)
                        {
                            SLog($"[DISKENC] could not open {target}: ({ex.GetType().Name}) {ex.Message}");
                        }
                    }
                    return Results.Ok(new { opened = false });
                });

                // ── Recovery notice (public) ──
                app.MapGet("/health/recovery-notice", () =>
                {
                    try
                    {
                        if (!File.Exists(AppPaths.RecoveryNoticePath))
                        {
                            return Results.Ok(new { notice = (object?)null });
                        }
                        RecoveryNotice? notice = JsonSerializer.Deserialize<RecoveryNotice>(File.ReadAllText(AppPaths.RecoveryNoticePath));
                        if (notice is null)
                        {
                            return Results.Ok(new { notice = (object?)null });
                        }
                        return Results.Ok(new
                        {
                            notice = new
                            {
                                notice.Kind,
                                notice.Severity,
                                notice.Timestamp,
                                notice.RestoredFromBackup,
                                notice.BackupDate,
                                notice.RowCountsAfter,
                                notice.Detail
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        SLog("[health] public recovery-notice read error: " + ex.Message);
                        return Results.Ok(new { notice = (object?)null });
                    }
                });

                // ── Recovery notice acknowledgement ──
                app.MapPost("/api/health/recovery-notice/ack", () =>
                {
                    try
                    {
                        if (File.Exists(AppPaths.RecoveryNoticePath))
                        {
                            File.Delete(AppPaths.RecoveryNoticePath);
                        }
                        return Results.Ok(new { ok = true });
                    }
                    catch (Exception ex)
                    {
                        SLog("[health] recovery notice ack failed: " + ex.Message);
                        return Results.Problem("An internal error occurred.");
                    }
                });

                // ── Settings: browse for the documents folder ──
                app.MapPost("/api/settings/browse-folder", () =>
                {
                    try
                    {
                        string selectedPath = string.Empty;
                        System.Windows.Forms.Form? mainForm = System.Windows.Forms.Application.OpenForms.Count > 0
                            ? System.Windows.Forms.Application.OpenForms[0]
                            : null;
                        if (mainForm is null)
                        {
                            return Results.Ok(new { path = selectedPath });
                        }
                        mainForm.Invoke(new Action(() =>
                        {
                            using var dialog = new System.Windows.Forms.FolderBrowserDialog
                            {
                                Description = "Vyberte priečinok dokumentov",
                                UseDescriptionForTitle = true,
                                ShowNewFolderButton = true
                            };
                            if (dialog.ShowDialog(mainForm) == System.Windows.Forms.DialogResult.OK)
                            {
                                selectedPath = dialog.SelectedPath;
                            }
                        }));
                        SLog("[SETTINGS/BROWSE] Folder selected: '" + selectedPath + "'");
                        return Results.Ok(new { path = selectedPath });
                    }
                    catch (Exception ex)
                    {
                        SLog("[SETTINGS/BROWSE] Error opening folder dialog: " + ex.Message);
                        return Results.Ok(new { path = string.Empty });
                    }
                });

                // ── Test notification ──
                app.MapPost("/api/notify/test", async (HttpContext ctx) =>
                {
                    JsonElement body = await ParseBodyAsync(ctx);
                    string? title = body.TryGetProperty("title", out JsonElement titleElement) ? titleElement.GetString()?.Trim() : null;
                    string? message = body.TryGetProperty("body", out JsonElement bodyElement) ? bodyElement.GetString()?.Trim() : null;

                    if (string.IsNullOrWhiteSpace(title))
                        title = "⏰ Skúšobné upozornenie";
                    if (string.IsNullOrWhiteSpace(message))
                        message = "Takto vyzerá upozornenie na termín. Ak toto vidíte, upozornenia fungujú.";
                    if (title.Length > 120)
                        title = title.Substring(0, 120);
                    if (message.Length > 400)
                        message = message.Substring(0, 400);

                    string sentVia = DesktopWindow.ShowNotification(title, message);
                    SLog("[NOTIFY-TEST] Sent via: " + sentVia);
                    return Results.Ok(new { sentVia });
                });

                app.Lifetime.ApplicationStopping.Register(() => {
                    System.Console.WriteLine("[SHUTDOWN] Application stopping — cancelling background tasks…");
                    _autoBackupCts.Cancel();
                    _backupCopyCts.Cancel();
                });

                // ────────────────────────────────────────────────────
                //  FATAL UI EXCEPTION HANDLER
                //  Replaces silent crashes with a descriptive dialog + log entry.
                // ────────────────────────────────────────────────────
                System.Windows.Forms.Application.ThreadException += (sender, tea) =>
                {
                    SLog($"[FATAL] Unhandled UI-thread exception: ({tea.Exception.GetType().Name}) {tea.Exception.Message}\n{tea.Exception.StackTrace}");
                    System.Windows.Forms.MessageBox.Show(
                        "An unexpected error caused DynamicAdvocate to close.\n\n" +
                        tea.Exception.Message + "\n\n" +
                        "Check the session log for details:\n" + _sessionLogPath,
                        "DynamicAdvocate — Fatal Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    System.Windows.Forms.Application.Exit();
                };
            }
            catch (Exception globalEx)
            {
                SLog($"[LAUNCH] ERROR: Global server configuration or launch sequence failed: ({globalEx.GetType().Name}) {globalEx.Message}\n{globalEx.StackTrace}");
                Console.WriteLine($"[LAUNCH] FATAL ENGINE ERROR: {globalEx.Message}");
            }
        }
    }
}
