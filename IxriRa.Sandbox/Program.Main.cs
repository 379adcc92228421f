/*
 * Starts the desktop application and its local web backend in one process. Main prepares the data
 * folder and session log, carries out a pending reset, checks and migrates the SQLite database and
 * loads or creates the server key. It then builds a Kestrel server bound to loopback and, on a
 * tailnet host, to the tailnet address. Requests under /api/ that are not on the public list pass
 * a bearer-token check and a read-only gate before they reach routes mapped here or through the
 * handler objects and route classes. Once Kestrel is up, a Windows Forms window runs the message
 * loop, and closing it stops the server.
 */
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
using Velopack;

namespace IxriRa.Sandbox
{
    internal partial class Program
    {
        // ── Shared state: Main sets it once, the route handlers and background loops read it ──
        static bool launchedHidden;
        /// <summary>
        /// Addresses Kestrel listens on, in insertion order: loopback always comes first, then the
        /// tailnet address when the host settings ask for it. Main fills this list before
        /// ConfigureKestrel iterates it.
        /// </summary>
        static List<string> bindAddresses = new List<string>();
        /// <summary>
        /// Path of the SQLite database file, taken from AppPaths at start-up and handed to the
        /// route classes and background work that Main sets up.
        /// </summary>
        static string dbPath = "";
        /// <summary>
        /// Both semaphores start with one free slot out of one, so at most one caller at a time
        /// gets past Wait on each. They serialize whichever update-check or apply code waits on
        /// them.
        /// </summary>
        static SemaphoreSlim updateCheckSem = new SemaphoreSlim(1, 1);
        static SemaphoreSlim applySem = new SemaphoreSlim(1, 1);
        static string appFolder = "";
        /// <summary>
        /// Signing key for the JWTs, assigned in Main before any route is mapped; the
        /// null-forgiving initializer only covers the time before that assignment.
        /// </summary>
        static Microsoft.IdentityModel.Tokens.SymmetricSecurityKey jwtKey = null!;
        /// <summary>
        /// MapInboundClaims is off, so short claim names such as sub, step, tv and company_id come
        /// back from ValidateToken unchanged, and the bearer check can read them by those names.
        /// </summary>
        static System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler jwtHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler { MapInboundClaims = false };
        /// <summary>
        /// Token validation settings stored statically, so code outside Main can validate tokens
        /// against the same jwtKey; Main assigns them after the web app is built.
        /// </summary>
        static Microsoft.IdentityModel.Tokens.TokenValidationParameters partialTvp = null!;
        /// <summary>
        /// Built from the key file under AppPaths.ServerKeyPath; TOTP handling and the team and
        /// settings routes take this instance.
        /// </summary>
        static IxriRa.Core.Auth.EncryptionService encSvc = null!;
        static IxriRa.Core.Auth.TotpService totpSvc = null!;
        /// <summary>
        /// Per user id, the lowest token version still accepted. The bearer check rejects a token
        /// whose tv claim is below it; a user with no entry here is never rejected on this ground,
        /// and a token without tv counts as version 0.
        /// </summary>
        static ConcurrentDictionary<int, long> userTokenVersions = new ConcurrentDictionary<int, long>();
        /// <summary>
        /// Company id mapped to the UTC moment it was disabled; the bearer check compares it with
        /// DateTime.UtcNow and allows 900 seconds of grace from that moment.
        /// </summary>
        static ConcurrentDictionary<int, DateTime> disabledCompanies = new ConcurrentDictionary<int, DateTime>();
        /// <summary>
        /// Per document id, as refreshCachedDocument fills it: N file name, P file path, L
        /// last-modified date formatted for display, Cat category, T extracted text cut to 4000
        /// characters.
        /// </summary>
        static ConcurrentDictionary<int, (string N, string P, string L, string Cat, string T)> docMetaCache = new();
        /// <summary>
        /// Base URL of the admin server, built from AppPaths and replaced at start-up by a cached
        /// endpoint, but only when that cached value is an https URL.
        /// </summary>
        static string adminUrl = "";
        /// <summary>
        /// Set from the built app's service container, so it stays null until builder.Build has
        /// run.
        /// </summary>
        static IHttpClientFactory? adminHttp;
        static string adminSubmitKey = "";
        /// <summary>
        /// The default applies only until Main reads the port from configuration.
        /// </summary>
        static int backendPort = 7891;
        /// <summary>
        /// Per int key, a list of embedding vectors paired with file paths; Main only creates it
        /// and passes it to the search endpoints.
        /// </summary>
        static ConcurrentDictionary<int, List<(float[] Vector, string Path)>> embeddingCache = new();
        /// <summary>
        /// The comparer ignores case, so an extension such as ".PDF" matches the ".pdf" entry that
        /// Main adds.
        /// </summary>
        static HashSet<string> openByPathAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The start-up ingestion holds this one-slot semaphore for the whole folder scan, so any
        /// other code that waits on it runs only after that ingest ends.
        /// </summary>
        static SemaphoreSlim ingestSem = new SemaphoreSlim(1, 1);
        static string AppVersion = "";
        static string ReleasesRepo = "";
        /// <summary>
        /// Latest-release URL of the GitHub REST API, built from ReleasesRepo in Main.
        /// </summary>
        static string releasesUrl = "";
        /// <summary>
        /// Read from the IXRIRA_GITHUB_TOKEN environment variable; it stays empty when the variable
        /// is unset.
        /// </summary>
        static string GithubToken = "";
        static bool updateDownloaded;
        static string updateCheckStatus = "";
        static string? pendingVersion;
        static bool pendingMandatory;
        static int updateFailCount;
        static long _lastManualCheckTicks;
        /// <summary>
        /// Null until Main builds the per-launch file name. The fatal-error dialog and the support
        /// routes receive this path.
        /// </summary>
        static string? _sessionLogPath;
        static readonly object _logLock = new object();
        static int _slogWriteCount;
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes.
        /// </summary>
        const long SlogMaxBytes = 8 * 1024 * 1024;
        /// <summary>
        /// 2 × 1024 × 1024 = 2,097,152 bytes.
        /// </summary>
        const int SlogKeepBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Both sources are cancelled from the ApplicationStopping callback in Main, which is how
        /// the backup loops learn that the app is shutting down.
        /// </summary>
        static CancellationTokenSource _autoBackupCts = new CancellationTokenSource();
        static CancellationTokenSource _backupCopyCts = new CancellationTokenSource();

        // ── One instance of each handler class; Main maps their methods ──
        static readonly AppState appState = new AppState();
        /// <summary>
        /// Each handler object is created once, when the class is initialized. Main maps their
        /// instance methods, so every request to those routes goes through the same instance.
        /// </summary>
        static readonly ServerState serverState = new ServerState();
        static readonly VersionState versionState = new VersionState();
        static readonly ServerScope serverScope = new ServerScope();
        static readonly EndpointHandlers endpointHandlers = new EndpointHandlers();
        static readonly ApiContext apiContext = new ApiContext();
        static readonly ApiEndpoints apiEndpoints = new ApiEndpoints();

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread; the desktop window,
        /// the message loop and the file and folder dialogs all run on this thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Velopack has to run first: it handles its install, update and uninstall hooks here
            // and can end the process before the rest of Main runs.
            VelopackApp.Build().Run();

            // Either flag starts the window hidden; the value is passed to DesktopWindow when the
            // window is created at the end of start-up.
            launchedHidden = args.Contains("--hidden") || args.Contains("--tray");

            string[] corsOrigins = Array.Empty<string>();

            // Any exception from here to shutdown lands in the catch at the bottom, which logs it
            // and lets Main return, ending the process.
            try
            {
                dbPath = AppPaths.DbPath;

                appFolder = AppPaths.AppFolder;
                // The data folders have to exist before the logs folder and the session log inside
                // them can be created.
                AppPaths.EnsureDirectories();
                Directory.CreateDirectory(Path.Combine(appFolder, "logs"));
                // The launch time in the file name gives each launch its own log, and the names
                // sort in time order, e.g. session_20240101_093000.log style names.
                _sessionLogPath = Path.Combine(appFolder, "logs", $"session_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                SLog($"[STARTUP] STEP 0 - session log, data folder {appFolder}");

                // A reset request takes the form of a manifest file in the temp folder. It is
                // carried out before the database is touched, so a wiped installation is rebuilt
                // by the steps that follow.
                string resetManifest = Path.Combine(Path.GetTempPath(), "dynamicadvocate_reset.json");
                if (File.Exists(resetManifest))
                {
                    PerformInstallationReset(resetManifest);
                    // The reset can remove the app folders, so they are created again before the
                    // database and log steps write into them.
                    AppPaths.EnsureDirectories();
                    Directory.CreateDirectory(Path.Combine(appFolder, "logs")); // "all" wipes the data folder, session log included
                }
                // Runs after any reset and before the database checks, so those checks see the
                // folder after the sweep.
                SweepCrashLeftovers();

                Console.WriteLine("[STARTUP] STEP 1 - Checking database...");
                // The database is checked before InitializeDatabase opens it for schema work;
                // EnsureMigrated then runs against the initialized file. Both report through the
                // session log.
                DatabaseGuardian.EnsureHealthy(dbPath, SLog);
                Console.WriteLine("[STARTUP] STEP 2 - Creating and migrating database...");
                new DatabaseManager(dbPath).InitializeDatabase();
                DatabaseGuardian.EnsureMigrated(dbPath, SLog);

                // The 32 random bytes are written only when the key file is absent, so later
                // launches load the same key instead of making a new one.
                if (!File.Exists(AppPaths.ServerKeyPath))
                {
                    IxriRa.Core.Auth.EncryptionService.WriteKeyFile(AppPaths.ServerKeyPath, System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                }
                // The key is read from disk at every launch rather than kept from the branch
                // above, so a freshly created key and an existing one follow the same path.
                encSvc = new IxriRa.Core.Auth.EncryptionService(File.ReadAllBytes(AppPaths.ServerKeyPath));

                Console.WriteLine("[STARTUP] STEP 3 - Building web server...");
                // WebRootPath points at wwwroot beside the executable, not at the working
                // directory, so static files are found however the app is started.
                var builder = WebApplication.CreateBuilder(new WebApplicationOptions
                {
                    Args = args,
                    WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
                });

                // Order of precedence: Kestrel:Endpoints:Http:Port, then IXRIRA_PORT, then 7891.
                // With neither key set the server listens on 7891; with IXRIRA_PORT=8000 and no
                // Kestrel key it listens on 8000.
                backendPort = builder.Configuration.GetValue<int>("Kestrel:Endpoints:Http:Port", builder.Configuration.GetValue<int>("IXRIRA_PORT", 7891));
                bindAddresses.Add("127.0.0.1");
                // The firm's host also answers devices on its tailnet address (the firewall rule admits 100.64.0.0/10).
                if (appState.LoadSetting("headscale_role") == "server" || (appState.LoadSetting("tailscale_host_mode") ?? "").Trim().ToLowerInvariant() == "true")
                {
                    // Reading settings here depends on the database having been migrated above.
                    // Host mode matches the setting in any case and with surrounding spaces, so "
                    // True " counts. When no tailnet IPv4 is found, the server stays
                    // loopback-only.
                    string? tailnetIp = FindTailnetIPv4();
                    if (tailnetIp != null) bindAddresses.Add(tailnetIp);
                }
                corsOrigins = new[] { $"http://127.0.0.1:{backendPort}", $"http://localhost:{backendPort}" };

                builder.WebHost.ConfigureKestrel(serverOptions =>
                {
                    serverOptions.AddServerHeader = false;  // suppress "Server: Kestrel" detection response header
                    foreach (var ip in bindAddresses)
                    {
                        Console.WriteLine($"[STARTUP] Binding to http://{ip}:{backendPort}");
                        // IPAddress.Parse throws on a malformed entry, which ends start-up through
                        // the global catch at the bottom.
                        serverOptions.Listen(System.Net.IPAddress.Parse(ip), backendPort);
                    }
                });

                builder.Services.AddCors(options =>
                {
                    options.AddPolicy("AllowVueApp", policy =>
                    {
                        // The exposed headers let browser script read the company grace countdown
                        // the bearer check sets, and the file name of downloads.
                        policy.WithOrigins(corsOrigins)
                              .AllowAnyHeader()
                              .AllowAnyMethod()
                              .WithExposedHeaders("X-Company-Grace-Remaining", "Content-Disposition");
                    });
                });

                // 64 hex characters encoded as UTF-8 give a 64-byte HMAC key. The key is new at
                // every launch, so a token signed before a restart fails signature validation
                // afterwards.
                string jwtSecret = System.Security.Cryptography.RandomNumberGenerator.GetHexString(64);
                jwtKey = new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(jwtSecret));

                builder.Services.AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme;
                    options.DefaultChallengeScheme    = Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme;
                })
                .AddJwtBearer(options =>
                {
                    options.MapInboundClaims = false;  // keep "sub", as the bearer middleware and GetUserId read it
                    // Signature validation uses the same jwtKey; issuer and audience are not
                    // checked, and 30 seconds of skew are tolerated, so a token that expired 20
                    // seconds ago still passes.
                    options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                    {
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey         = jwtKey,
                        ValidateIssuer           = false,
                        ValidateAudience         = false,
                        ClockSkew                = TimeSpan.FromSeconds(30)
                    };
                });

                builder.Services.AddAuthorization();
                // Named clients resolved through IHttpClientFactory: admin calls time out after 15
                // seconds, model calls after 5 minutes, and model search after 30 seconds. A
                // caller asking for a name not registered here gets a client with default
                // settings.
                builder.Services.AddHttpClient("admin-api", c => c.Timeout = TimeSpan.FromSeconds(15));
                // GitHub's API rejects requests that carry no User-Agent header, so the
                // release-notes client always sends one.
                builder.Services.AddHttpClient("release-notes", c => c.DefaultRequestHeaders.UserAgent.ParseAdd("DynamicAdvocate/1.0"));
                builder.Services.AddHttpClient("ollama", c => c.Timeout = TimeSpan.FromMinutes(5));
                builder.Services.AddHttpClient("ollama-search", c => c.Timeout = TimeSpan.FromSeconds(30));

                // With every logging provider removed, framework messages go nowhere, and the
                // app's own diagnostics go through SLog and the console.
                builder.Logging.ClearProviders();

                var app = builder.Build();
                // CORS is registered before the bearer check, so it runs first on each request and
                // answers preflight OPTIONS requests before they could be turned away with 401.
                app.UseCors("AllowVueApp");

                // ── Paths reachable without a Bearer token ──
                var publicAuthPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "/api/auth/login/step1",
                    "/api/auth/login/step2",
                    "/api/login",
                    "/api/login/totp/verify",
                    "/api/auth/device-renew",
                    "/api/auth/update/check",
                    "/api/auth/update/install",
                    "/api/auth/db/downloads",
                    "/api/auth/company/check",
                    "/api/query/search-docs",
                    "/api/auth/check-first-run",
                    "/api/device/connect",
                    "/api/device/precheck",
                    "/api/device/seats",
                    "/api/device/release",
                    "/api/sandbox/headscale/status",
                    "/api/health",
                    "/api/auth/verify-backup-code"
                };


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

                // The TOTP service wraps encSvc, so it can only be built after the server key has
                // been loaded above.
                totpSvc  = new IxriRa.Core.Auth.TotpService(encSvc);

                Action<int, string> updateCachedCategory = (id, category) =>
                {
                    if (docMetaCache.TryGetValue(id, out var cached))
                    {
                        docMetaCache[id] = (cached.N, cached.P, cached.L, category, cached.T);
                    }
                };

                // Subscribed to DeferredOcrService.DocumentCompleted further down: when background
                // OCR finishes a file, it updates that document's cache entry with the new text.
                // Each call opens its own short-lived connection, since it runs on the OCR worker
                // rather than in a request.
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
                        // A path with no Documents row leaves the cache untouched.
                        if (!reader.Read()) return;

                        int id = reader.GetInt32(0);
                        string lastModified = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        // The cache is capped at 10,000 entries. With 10,000 entries present, a
                        // document that is already cached is still refreshed, but a new id is
                        // skipped.
                        if (!docMetaCache.ContainsKey(id) && docMetaCache.Count >= 10000) return;

                        // A null name or category gets a fixed placeholder. A parsable date is
                        // reformatted to day. month. year with two-digit day and month; an
                        // unparsable one is kept as stored. The text is cut to its first 4000
                        // characters.
                        docMetaCache[id] = (
                            reader.IsDBNull(1) ? "Neznámy dokument" : reader.GetString(1),
                            filePath,
                            DateTime.TryParse(lastModified, out DateTime modified) ? modified.ToString("dd. MM. yyyy") : lastModified,
                            reader.IsDBNull(3) ? "Nezaradené" : reader.GetString(3),
                            text.Length > 4000 ? text.Substring(0, 4000) : text);
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed, so a failed refresh never reaches the
                        // OCR service that raised the event.
                        SLog("[OCR_BACKLOG] Cache refresh failed for " + filePath + ": " + ex.Message);
                    }
                };

                static bool IsEmbeddingModelId(string m) =>
                    m.StartsWith("fastembed", StringComparison.OrdinalIgnoreCase) ||
                    m.EndsWith("-onnx", StringComparison.OrdinalIgnoreCase) ||
                    m.EndsWith("-onnx-q", StringComparison.OrdinalIgnoreCase) ||
                    m.Contains("minilm") ||
                    m.StartsWith("slavicbert", StringComparison.OrdinalIgnoreCase);

                // Stored in a static field so code outside Main can validate tokens with the same
                // key, lifetime check and 30-second skew.
                partialTvp = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey         = jwtKey,
                    ValidateIssuer           = false,
                    ValidateAudience         = false,
                    ValidateLifetime         = true,
                    ClockSkew                = TimeSpan.FromSeconds(30)
                };

                // The version is read from AppPaths and also passed to the export and support
                // routes below.
                AppVersion = IxriRa.Core.AppPaths.RegistryAppVersion;
                ReleasesRepo = "example-owner/example-releases";
                releasesUrl = $"https://api.github.com/repos/{ReleasesRepo}/releases/latest";
                GithubToken = Environment.GetEnvironmentVariable("IXRIRA_GITHUB_TOKEN") ?? "";
                // This URL is handed to the owner, settings and support routes by value while they
                // are mapped, so it has to hold its final start-up value before those calls.
                adminUrl = $"http://{AppPaths.AdminServer}:{AppPaths.AdminPort}";
                // The admin endpoint found last time, before the routes below take adminUrl.
                try
                {
                    // A cached value that is empty, missing, or not https leaves the URL built
                    // from AppPaths in place; a read error is logged and start-up continues.
                    string cachedAdmin = File.Exists(VersionState.adminEndpointCache) ? File.ReadAllText(VersionState.adminEndpointCache).Trim() : "";
                    if (cachedAdmin.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) adminUrl = cachedAdmin;
                }
                catch (Exception ex) { SLog("[ADMIN] Cached admin endpoint unreadable: " + ex.Message); }
                // The factory can only be resolved from the built app, so this assignment has to
                // follow builder.Build.
                adminHttp = app.Services.GetRequiredService<IHttpClientFactory>();

                // ── Document link check ──
                Task documentLinkCheck = Task.Run(() =>
                {
                    try
                    {
                        // The link check runs on the thread pool while the routes are mapped; the
                        // start-up ingestion waits for it, so document caches are loaded only
                        // after any moved paths have been remapped.
                        DocumentLinkReport report = DocumentLinkGuardian.EnsureDocumentLinks(dbPath, SLog);
                        SLog($"[STARTUP] Document links: {report}");
                        DocumentLinkGuardian.WriteNoticeFor(dbPath, report, SLog);
                    }
                    catch (Exception ex)
                    {
                        // The exception is caught inside the task, so the Wait in the ingestion
                        // task below does not see a fault from the link check itself.
                        SLog("[STARTUP] Document link check failed (" + ex.GetType().Name + "): " + ex.Message);
                    }
                });

                // ── Bearer token check for every non-public /api/ path ──
                app.Use(async (HttpContext ctx, RequestDelegate next) =>
                {
                    // Matching against the public list is exact and ignores case. Paths outside
                    // /api/, such as /health/recovery-notice and the static web files, skip this
                    // check entirely.
                    string path = ctx.Request.Path.Value ?? "";
                    bool isPublic = publicAuthPaths.Contains(path);
                    if (!isPublic && path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                    {
                        string? authHeader = ctx.Request.Headers.Authorization.FirstOrDefault();
                        // The prefix check is case-sensitive and needs the single space, so
                        // "bearer xyz" or a missing header gets 401 here.
                        if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer "))
                        {
                            ctx.Response.StatusCode = 401;
                            ctx.Response.ContentType = "application/json";
                            await ctx.Response.WriteAsync("{\"error\":\"Authentication required.\"}");
                            return;
                        }

                        // Drops the seven characters of "Bearer " and keeps the raw token.
                        string token = authHeader.Substring(7);
                        try
                        {
                            // Validates against fullTvp, which checks signature and lifetime with
                            // 30 seconds of skew. Any failure throws and ends in the "Invalid or
                            // expired token" 401 from the catch below.
                            ClaimsPrincipal principal = jwtHandler.ValidateToken(token, fullTvp, out _);
                            string step = principal.FindFirstValue("step") ?? "";
                            // Only a token whose step claim is "full" passes. A token from the
                            // first login step, or one with no step claim, gets the two-factor 401
                            // even though its signature is valid.
                            if (step != "full")
                            {
                                ctx.Response.StatusCode = 401;
                                ctx.Response.ContentType = "application/json";
                                await ctx.Response.WriteAsync("{\"error\":\"Two-factor verification required.\"}");
                                return;
                            }

                            // The principal is set only after the step check, so handlers reading
                            // ctx.User never see a half-logged-in user.
                            ctx.User = principal;

                            if (int.TryParse(principal.FindFirstValue("sub"), out int userId))
                            {
                                // A token without a numeric tv claim counts as version 0. With a
                                // stored version of 3, tokens carrying tv 0 to 2 are revoked and
                                // tv 3 or higher passes.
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
                                // Example: disabled 600 seconds ago, elapsed is 600, the request
                                // passes, and the header carries 300. At 900 seconds or more,
                                // every request with that company_id is refused.
                                if (elapsed >= 900)
                                {
                                    ctx.Response.StatusCode = 401;
                                    ctx.Response.ContentType = "application/json";
                                    await ctx.Response.WriteAsync("{\"error\":\"company_disabled\"}");
                                    return;
                                }
                                int graceRemaining = (int)(900 - elapsed);
                                // The cast truncates, so 299.7 seconds left is reported as 299.
                                ctx.Response.Headers["X-Company-Grace-Remaining"] = graceRemaining.ToString();
                            }
                        }
                        catch (Exception)
                        {
                            // Covers every exception from validation and the claim checks,
                            // including an expired or wrongly signed token, with the same 401
                            // body.
                            ctx.Response.StatusCode = 401;
                            ctx.Response.ContentType = "application/json";
                            await ctx.Response.WriteAsync("{\"error\":\"Invalid or expired token.\"}");
                            return;
                        }
                    }
                    await next(ctx);
                });

                // ── Read-only gate: once the paid period and its grace are over, mutating routes not on its list get 423 ──
                ReadOnlyMode.Load(dbPath);
                // The gate is added after the bearer check, so it runs only on requests that have
                // already passed authentication or are public or outside /api/. Load runs first so
                // the gate starts with the state read from the database.
                ReadOnlyMode.UseGate(app);

                // ── Backups: list automatic and manual backup files ──
                app.MapGet("/api/backup/list", (HttpContext ctx) =>
                {
                    // Automatic backups come first, then manual ones, each sorted newest first by
                    // last write time; a missing folder just contributes nothing.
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
                        // Manual backups accept .zip and .dsbackup in any case, while the
                        // automatic folder lists only .zip files.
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
                    // The loopback check comes before anything else, so a request over the tailnet
                    // address gets 403 and no dialog opens on the host.
                    if (!LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress))
                    {
                        return Results.Json(new { error = "This action is only available on the host machine." }, statusCode: 403);
                    }
                    try
                    {
                        string selected = string.Empty;
                        // The dialog has to run on the UI thread, so it is invoked onto the first
                        // open form. With no form open, an empty path is returned and nothing is
                        // shown.
                        System.Windows.Forms.Form? mainForm = System.Windows.Forms.Application.OpenForms.Count > 0
                            ? System.Windows.Forms.Application.OpenForms[0]
                            : null;
                        if (mainForm is null)
                        {
                            return Results.Ok(new { path = selected });
                        }
                        // Invoke blocks this request until the user closes the dialog, so the
                        // response waits for the choice.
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
                                // A cancelled dialog leaves selected empty, so cancel and a failed
                                // dialog both return an empty path to the caller.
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
                    // TESSDATA_PREFIX, when set, wins over the tessdata folder beside the
                    // executable; the install route below resolves the folder the same way, so
                    // both routes see the same place.
                    string tessPath = Environment.GetEnvironmentVariable("TESSDATA_PREFIX") ?? Path.Combine(AppContext.BaseDirectory, "tessdata");
                    var languages = new List<string>();
                    if (Directory.Exists(tessPath))
                    {
                        foreach (string file in Directory.GetFiles(tessPath, "*.traineddata"))
                        {
                            // Language codes are the file names without .traineddata, e.g.
                            // eng.traineddata is listed as eng.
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

                    // A dedicated client with a 10-minute timeout is used instead of the named
                    // clients, because the language files are large downloads.
                    using var http = new HttpClient();
                    http.Timeout = TimeSpan.FromMinutes(10);
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("DynamicAdvocate/1.0 (tessdata-installer)");

                    foreach (var (fileName, url) in files)
                    {
                        string dest = Path.Combine(tessPath, fileName);
                        // Files already present are skipped, so running the install again only
                        // fetches what is missing.
                        if (File.Exists(dest))
                        {
                            SLog("[TESSDATA] Already present, skipping: " + fileName);
                            continue;
                        }

                        // Each download goes to a .tmp file and is moved into place only after the
                        // copy finishes, so an interrupted download never leaves a partial file
                        // under the final name.
                        string tempDest = dest + ".tmp";
                        try
                        {
                            SLog("[TESSDATA] Downloading " + fileName + " from GitHub…");
                            // ResponseHeadersRead streams the body straight into the file instead
                            // of buffering the whole download in memory.
                            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                            response.EnsureSuccessStatusCode();
                            await using (var fs = new FileStream(tempDest, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                            {
                                await response.Content.CopyToAsync(fs);
                                // The stream is closed before the move, because a file still open
                                // for writing with FileShare.None cannot be renamed.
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
                            // The first failure stops the loop and returns a problem; languages
                            // downloaded earlier in the same request stay installed.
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
                        // ResetFailures reports whether a halt was cleared. After a reset the
                        // service is treated as not running, so EnsureRunning is called again even
                        // if IsRunning was still true.
                        bool wasReset = ocr.ResetFailures();
                        bool alreadyRunning = !wasReset && ocr.IsRunning;
                        if (!alreadyRunning)
                        {
                            ocr.EnsureRunning();
                        }
                        // The response echoes the service state read after the start request, so
                        // the caller sees isRunning and the counters without a second status call.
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
                    // Returns the values GetDiskEncryptionStatus reports, as the pair encrypted
                    // and percent.
                    var (encrypted, percent) = GetDiskEncryptionStatus();
                    return Results.Ok(new { encrypted, percent });
                });

                // ── Open the Windows disk encryption settings ──
                app.MapPost("/api/health/disk-encryption/open", () =>
                {
                    // On non-Windows systems the route reports opened false and starts nothing.
                    if (!OperatingSystem.IsWindows())
                    {
                        return Results.Ok(new { opened = false });
                    }
                    (string Target, string Arguments)[] targets =
                    {
                        ("ms-settings:deviceencryption", ""),
                        ("control", "/name Microsoft.BitLockerDriveEncryption")
                    };
                    // The device-encryption settings page is tried first and the BitLocker control
                    // panel second; the first start that succeeds returns opened true, and each
                    // failure is logged before the next target is tried.
                    foreach (var (target, arguments) in targets)
                    {
                        try
                        {
                            // UseShellExecute is required so the ms-settings: URI and the control
                            // command are resolved by the shell.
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
                    // The path lacks the /api/ prefix, so this route is reachable without a token;
                    // it returns only the listed notice fields.
                    try
                    {
                        if (!File.Exists(AppPaths.RecoveryNoticePath))
                        {
                            // A missing file, JSON null, and a read or parse error all return
                            // notice null, so the caller sees the same shape in every case.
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
                        // Acknowledging deletes the notice file, so the public notice route
                        // returns null from then on.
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
                        // Same UI-thread pattern as the backup file chooser: with no open form, an
                        // empty path is returned and no dialog opens.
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
                                // A cancelled dialog leaves the path empty, which the caller
                                // receives as no selection.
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
                    // A missing or blank title or body falls back to a default text; values are
                    // trimmed before the blank test.
                    string? title = body.TryGetProperty("title", out JsonElement titleElement) ? titleElement.GetString()?.Trim() : null;
                    string? message = body.TryGetProperty("body", out JsonElement bodyElement) ? bodyElement.GetString()?.Trim() : null;

                    if (string.IsNullOrWhiteSpace(title))
                        title = "⏰ Skúšobné upozornenie";
                    if (string.IsNullOrWhiteSpace(message))
                        message = "Takto vyzerá upozornenie na termín. Ak toto vidíte, upozornenia fungujú.";
                    // Over-long input is cut, so a 150-character title keeps its first 120
                    // characters and a message keeps at most 400.
                    if (title.Length > 120)
                        title = title.Substring(0, 120);
                    if (message.Length > 400)
                        message = message.Substring(0, 400);

                    // The return value names the channel the notification went out through, and it
                    // is logged and echoed to the caller.
                    string sentVia = DesktopWindow.ShowNotification(title, message);
                    SLog("[NOTIFY-TEST] Sent via: " + sentVia);
                    return Results.Ok(new { sentVia });
                });

                // ── Sign-in ──
                MapLoginEndpoints(app);

                // ── Team, owner, account and settings ──
                MapTeamEndpoints(app, dbPath, encSvc, userTokenVersions);
                // Receives encSvc and the dictionary the bearer check reads, so a token version
                // raised by those routes revokes older tokens on the very next request.
                RegisterOwnerAndSettingsEndpoints(app, adminUrl, adminSubmitKey, encSvc);
                // (Delegate): a Task<IResult>(HttpContext) method group would otherwise bind as a RequestDelegate and drop its result
                app.MapPost("/api/team/users/{id:int}/role", serverScope.ChangeRoleAsync);
                app.MapPost("/api/team/claim-ownership/request", (Delegate)serverScope.RequestOwnerClaimAsync);
                app.MapPost("/api/team/claim-ownership", (Delegate)serverScope.VerifyOwnerClaimAsync);
                app.MapPost("/api/auth/backup-codes/generate", (Delegate)endpointHandlers.GenerateBackupCodesAsync);
                app.MapGet("/api/auth/backup-codes/status", endpointHandlers.GetBackupCodesStatus);
                app.MapPost("/api/auth/verify-backup-code", (Delegate)endpointHandlers.VerifyBackupCodeAsync);
                app.MapPost("/api/settings/signature-image", (Delegate)endpointHandlers.SaveSignatureImageAsync);
                app.MapDelete("/api/settings/signature-image", endpointHandlers.ClearSignatureImage);
                app.MapGet("/api/settings/gcal-credentials", endpointHandlers.GetGoogleCalendarCredentials);
                app.MapPost("/api/settings/gcal-credentials", (Delegate)endpointHandlers.SaveGoogleCalendarCredentialsAsync);
                app.MapGet("/api/settings/gcal-token", endpointHandlers.GetGoogleCalendarToken);
                app.MapPost("/api/settings/gcal-token", (Delegate)endpointHandlers.SaveGoogleCalendarTokenAsync);
                app.MapGet("/api/settings/smtp", endpointHandlers.GetSmtpSettings);
                app.MapPut("/api/settings/smtp", (Delegate)endpointHandlers.SaveSmtpSettingsAsync);
                app.MapPost("/api/settings/smtp/test", (Delegate)endpointHandlers.TestSmtpConnectionAsync);
                app.MapPost("/api/settings/deadline-alert-days", (Delegate)appState.SaveDeadlineAlertDays);

                // ── Clients, case files, tasks, events, time entries, invoices, import, export, support ──
                TaskClientEventRoutes.Map(app, dbPath);
                // Each route class receives the database path and maps its own routes; all of them
                // sit behind the bearer check and the read-only gate added above.
                TimeEntryRoutes.Map(app, dbPath);
                InvoiceRoutes.Map(app, dbPath);
                EInvoiceRoutes.Map(app, dbPath);
                ImportRoutes.Map(app, dbPath, appFolder);
                ExportRoutes.Map(app, dbPath, AppVersion);
                // Support attachments live beside the data: {appFolder}/support/{suggestions|bug-reports}/{timestamp}/
                // (Map also starts the relay loop that sends queued reports to the admin server)
                SupportRoutes.Map(app, dbPath, Path.Combine(appFolder, "support"), adminHttp!, adminUrl,
                                  adminSubmitKey, _sessionLogPath ?? "", AppVersion);

                // ── Documents ──
                // Open by path: the document types search and the folder listing return, and .asice containers.
                openByPathAllowed.UnionWith(new[] { ".pdf", ".docx", ".doc", ".txt", ".odt", ".xlsx", ".xls", ".asice" });
                // Shares the static document and embedding caches with search, so entries loaded
                // at start-up and refreshed by OCR are what search reads.
                MapSearchEndpoints(app, dbPath, docMetaCache, embeddingCache);
                // A missing path query parameter becomes an empty string before it is passed to
                // ListDocuments.
                app.MapGet("/api/documents", (string? path) => versionState.ListDocuments(path ?? ""));
                app.MapPost("/api/ingest", (Delegate)serverState.IngestFolderAsync);
                app.MapPost("/api/documents/embed", serverState.EmbedMissingAsync);
                app.MapPost("/api/documents/{id}/open", serverState.OpenDocument);
                app.MapPost("/api/documents/open-by-path", (Delegate)serverState.OpenByPathAsync);
                app.MapPost("/api/documents/add-files", (Delegate)serverState.AddFilesAsync);
                app.MapGet("/api/recent-files", endpointHandlers.ListRecentFiles);
                app.MapPost("/api/documents/{id}/ocr", endpointHandlers.OcrDoc);
                app.MapPost("/api/documents/{id}/re-extract", endpointHandlers.ReExtractText);
                app.MapGet("/api/system/documents/links", endpointHandlers.DocLinksEnsure);
                app.MapPost("/api/system/documents/relink", (Delegate)endpointHandlers.DocLinksRelink);
                app.MapPost("/api/system/repair", endpointHandlers.Repair);
                // /api/health is on the public list, so this check answers without a token, while
                // /api/health/disk-encryption and the notice ack still need one.
                app.MapGet("/api/health", endpointHandlers.Health);

                // ── Backups ──
                app.MapPost("/api/backup", (Delegate)HandleBackupSave);
                // The backup handlers are static methods on this class; the ones cast to Delegate
                // have their returned result written to the response.
                app.MapPost("/api/backup/passphrase", (Delegate)HandleSetBackupPassphrase);
                app.MapGet("/api/backup/auto-settings", HandleGetBackupSettings);
                app.MapPut("/api/backup/auto-settings", (Delegate)HandlePutBackupSettings);
                app.MapGet("/api/backup/copy", HandleGetBackupCopyStatus);
                app.MapPut("/api/backup/copy", (Delegate)HandlePostBackupCopy);
                app.MapPost("/api/backup/copy/run", (Delegate)HandleBackupCopyRunNow);
                app.MapPost("/api/backup/restore", (Delegate)HandleBackupRestore);
                app.MapPost("/api/backup/restore-file", (Delegate)HandleBackupRestoreFile);

                // ── Updates, device heartbeat, licence ──
                app.MapGet("/api/update/status", appState.GetUpdateStatus);
                // Manual update checks and the 6-hour background loop both go through appState.
                app.MapPost("/api/update/check", appState.CheckForUpdateNow);
                app.MapPost("/api/update/defer", appState.DeferUpdate);
                app.MapPost("/api/update/timing", (Delegate)appState.SetUpdateTiming);
                app.MapPost("/api/update/apply", (Delegate)appState.ApplyUpdate);
                app.MapGet("/api/update/just-updated", versionState.GetJustUpdatedAsync);
                app.MapPost("/api/update/changelog-acknowledged", versionState.AcknowledgeChangelog);
                app.MapGet("/api/licence/status", GetLicenceStatusView);
                app.MapPost("/api/licence/refresh", serverScope.RefreshLicenceNowAsync);
                app.MapPost("/api/licence/add-advocate", (Delegate)AddAdvocateSeatAsync);

                // ── Remote access ──
                app.MapPost("/api/auth/headscale/activate", (Delegate)apiContext.ActivateCode);
                app.MapPost("/api/auth/headscale/enroll-server", (Delegate)apiContext.EnrollServer);
                app.MapPost("/api/auth/headscale/enroll-device", (Delegate)EnrollDeviceAsync);
                app.MapPost("/api/auth/headscale/unenroll", (Delegate)UnenrollDeviceAsync);
                app.MapPost("/api/auth/tailscale/host-mode", (Delegate)endpointHandlers.SetTailscaleHostModeAsync);
                app.MapGet("/api/auth/headscale/diagnostics", (Delegate)apiContext.RunRemoteAccessDiagnostics);
                app.MapGet("/api/auth/headscale/info", (Delegate)endpointHandlers.GetHeadscaleInfoAsync);
                app.MapGet("/api/sandbox/headscale/status", (Delegate)endpointHandlers.GetHeadscaleStatusAsync);
                app.MapPost("/api/device/connect", (Delegate)apiEndpoints.ConnectDeviceAsync);
                app.MapPost("/api/device/precheck", (Delegate)apiEndpoints.PrecheckDeviceAsync);
                // Both seat routes share one body: the loop variable is captured per iteration, so
                // each lambda forwards to its own path. A body that fails to parse gets 400 before
                // anything is forwarded.
                foreach (string seatPath in new[] { "/api/device/seats", "/api/device/release" })
                {
                    app.MapPost(seatPath, async (HttpContext ctx) =>
                    {
                        JsonElement body;
                        try { body = await ParseBodyAsync(ctx); }
                        catch { return Results.BadRequest(new { error = "Invalid request body." }); }
                        return await apiContext.ForwardSeatRequest(seatPath, body);
                    });
                }

                // On shutdown the backup loops are cancelled, deferred OCR is stopped, and the
                // Windows Forms loop is ended so that Application.Run below returns.
                app.Lifetime.ApplicationStopping.Register(() => {
                    System.Console.WriteLine("[SHUTDOWN] Application stopping — cancelling background tasks…");
                    _autoBackupCts.Cancel();
                    _backupCopyCts.Cancel();
                    DeferredOcrService.Instance.Stop();
                    System.Windows.Forms.Application.Exit();
                });

                // ────────────────────────────────────────────────────
                //  FATAL UI EXCEPTION HANDLER
                //  Replaces silent crashes with a descriptive dialog + log entry.
                // ────────────────────────────────────────────────────
                System.Windows.Forms.Application.ThreadException += (sender, tea) =>
                {
                    // UI-thread exceptions are logged with their stack trace and shown with the
                    // session log path before the app exits, instead of closing without a trace.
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

                // ── Background work ──
                // Updates, device heartbeat, licence: endpoint discovery (the one found last time is read above);
                // the scheduled apply at launch; the heartbeat at start-up and every 15 min; an update check every 6 h.
                _ = Task.Run(() => appState.TryApplyScheduledUpdate(UpdateTrigger.Launch, Array.Empty<string>()));
                // Admin endpoint discovery finishes before the first heartbeat. The do-while sends
                // one heartbeat at once and then one every 15 minutes until shutdown cancels the
                // wait.
                _ = Task.Run(async () =>
                {
                    await versionState.DiscoverAdminEndpointAsync();
                    using var hbTimer = new PeriodicTimer(TimeSpan.FromMinutes(15));
                    // Cancellation makes WaitForNextTickAsync throw OperationCanceledException,
                    // which ends the loop quietly.
                    try { do await SendHeartbeatAsync(); while (await hbTimer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping)); }
                    catch (OperationCanceledException) { }
                });
                _ = Task.Run(async () =>
                {
                    using var checkTimer = new PeriodicTimer(TimeSpan.FromHours(6));
                    // The first update check runs right away; later checks follow every 6 hours
                    // until the app stops.
                    try { do await appState.DoUpdateCheck(); while (await checkTimer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping)); }
                    catch (OperationCanceledException) { }
                });
                // Starts the automatic backup schedule with the resolved database and data-folder
                // paths.
                RestartAutoBackupTimer(dbPath, appFolder);
                _ = Task.Run(serverScope.RunBackupCopyLoop);
                // Documents: background OCR results refresh the document cache; the caches are loaded from the
                // database once the link check has remapped any moved paths, then the documents folder is
                // ingested (one ingest at a time; scans wait for OCR).
                DeferredOcrService.Instance.DocumentCompleted += refreshCachedDocument;
                // Waits for the link check so cached paths match remapped files, loads the caches,
                // then ingests the configured documents folder. A missing or blank setting, or a
                // folder that no longer exists, skips the ingest.
                _ = Task.Run(() =>
                {
                    documentLinkCheck.Wait();
                    LoadDocumentCaches();
                    string? documentsFolder = appState.LoadSetting("documents_folder");
                    if (string.IsNullOrWhiteSpace(documentsFolder) || !Directory.Exists(documentsFolder)) return;
                    // The ingest holds ingestSem for its whole run, and the finally releases it
                    // even if the ingest throws.
                    ingestSem.Wait();
                    try { new BackgroundIngestion { ingestionPath = documentsFolder }.Run(); }
                    finally { ingestSem.Release(); }
                });

                Console.WriteLine("[STARTUP] STEP 4 - Starting web server...");
                // Blocks until Kestrel is listening, so the window never loads before the server
                // answers. OnKestrelStarted runs as a continuation once the start task completes.
                Task kestrel = app.StartAsync();
                kestrel.ContinueWith(serverScope.OnKestrelStarted);
                kestrel.GetAwaiter().GetResult();

                // The window loads the loopback URL, so it works whether or not the tailnet
                // address is bound. The callback passed in lets the window trigger a guarded
                // scheduled update.
                using (var window = new DesktopWindow($"http://127.0.0.1:{backendPort}/", launchedHidden,
                           () => appState.TryApplyScheduledUpdateGuarded(Array.Empty<string>())))
                {
                    // Blocks on the UI thread until the window closes or Application.Exit is
                    // called from shutdown or the fatal-error handler.
                    System.Windows.Forms.Application.Run(window);
                }

                SLog("[SHUTDOWN] Window closed — stopping web server.");
                // Stops the web server after the window loop ends, which fires the
                // ApplicationStopping callback registered above.
                app.StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception globalEx)
            {
                // Start-up and shutdown failures are logged with their type and stack trace and
                // echoed to the console; Main then returns without rethrowing.
                SLog($"[LAUNCH] ERROR: Global server configuration or launch sequence failed: ({globalEx.GetType().Name}) {globalEx.Message}\n{globalEx.StackTrace}");
                Console.WriteLine($"[LAUNCH] FATAL ENGINE ERROR: {globalEx.Message}");
            }
        }
    }
}
