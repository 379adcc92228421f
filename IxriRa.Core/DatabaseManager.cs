using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;

#nullable enable

namespace IxriRa.Core
{
    /// <summary>
    /// This class owns one SQLite file. InitializeDatabase creates the base tables and
    /// RunMigrations upgrades older files. Each of them opens and disposes its own connection.
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// Both fields are set once in the constructor. _connectionString is used by
        /// InitializeDatabase and _dbPath by RunMigrations.
        /// </summary>
        private readonly string _dbPath;
        private readonly string _connectionString;
        // Schema version stamped into PRAGMA user_version once RunMigrations has
        // brought the database fully up to date.
        public const long CurrentSchemaVersion = 17;
        /// <summary>
        /// This flag is static, so it is shared by every instance and reflects the latest
        /// InitializeDatabase call from any of them. volatile lets other threads see the newest
        /// value without a lock.
        /// </summary>
        public static volatile bool LastInitFailed = false;
        public DatabaseManager()
            : this(AppPaths.DbPath) { }

        /// <summary>
        /// No exception escapes the constructor. Any failure leaves both fields empty, and
        /// InitializeDatabase and RunMigrations test for that. A path with no directory part makes
        /// GetDirectoryName return null or empty, which CreateDirectory rejects, so that case also
        /// ends in the catch.
        /// </summary>
        public DatabaseManager(string dbFilePath)
        {
            try
            {
                // Auto-create the folder in AppData if it's missing
                string dir = Path.GetDirectoryName(dbFilePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                _dbPath = dbFilePath;
                _connectionString = $"Data Source={_dbPath}";
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[CRITICAL_SYSTEM_ERROR] Could not access AppData. Reason: {ex.Message}");
                // These empty values mean construction failed. InitializeDatabase tests
                // _connectionString and RunMigrations tests _dbPath.
                _dbPath = string.Empty;
                _connectionString = string.Empty;
            }
        }

        public void InitializeDatabase()
        {
            // Prevent NullReferenceException if the constructor failed
            if (string.IsNullOrEmpty(_connectionString))
            {
                LastInitFailed = true;
                System.Console.WriteLine("[DATABASE_FATAL_ERROR] No connection string — AppData was not accessible at construction time.");
                // Callers learn of this failure only through LastInitFailed, because the method
                // returns nothing.
                return;
            }

            try
            {
                // The flag is cleared at the start so a failure from an earlier call doesn't
                // persist after a successful retry.
                LastInitFailed = false;
                using (var connection = new SqliteConnection(_connectionString))
                {
                    connection.Open();

                    // Durability pragmas. WAL lets readers and a writer overlap;
                    // synchronous=FULL fsyncs after each transaction so an
                    // ungraceful shutdown can't leave the file out of step with
                    // committed pages.
                    using (var pragmaCmd = connection.CreateCommand())
                    {
                        // journal_mode=WAL is stored in the database file and holds for later
                        // connections. synchronous is a per-connection setting and applies only to
                        // this connection.
                        pragmaCmd.CommandText = "PRAGMA journal_mode=WAL;";
                        pragmaCmd.ExecuteNonQuery();
                    }
                    using (var pragmaCmd = connection.CreateCommand())
                    {
                        pragmaCmd.CommandText = "PRAGMA synchronous=FULL;";
                        pragmaCmd.ExecuteNonQuery();
                    }

                    // One command is reused, with CommandText replaced before each execute. Every
                    // table uses IF NOT EXISTS, so reruns are harmless. No statement here adds a
                    // column to an existing table; that is RunMigrations' job.
                    using (var command = connection.CreateCommand())
                    {
                        // Create Clients Table
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Clients (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Name TEXT NOT NULL,
                            Phone TEXT,
                            Email TEXT,
                            Status TEXT,
                            CreatedAt TEXT
                        );";
                        command.ExecuteNonQuery();

                        // Create Documents Table
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Documents (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            FilePath TEXT UNIQUE NOT NULL,
                            FileName TEXT NOT NULL,
                            ExtractedText TEXT,
                            LastModified TEXT,
                            Category TEXT,
                            IsTemplate INTEGER DEFAULT 0,
                            ClientId INTEGER,
                            FOREIGN KEY(ClientId) REFERENCES Clients(Id)
                        );";
                        command.ExecuteNonQuery();

                        // Create Tasks Table
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Tasks (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ClientId INTEGER,
                            Title TEXT NOT NULL,
                            IsDone INTEGER DEFAULT 0,
                            IsUrgent INTEGER DEFAULT 0,
                            DueDate TEXT,
                            CreatedAt TEXT,
                            FOREIGN KEY(ClientId) REFERENCES Clients(Id)
                        );";
                        command.ExecuteNonQuery();

                        // Create Events Table
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Events (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ClientId INTEGER,
                            Title TEXT NOT NULL,
                            EventDate TEXT NOT NULL,
                            EventTime TEXT,
                            Category TEXT,
                            GoogleEventId TEXT,
                            FOREIGN KEY(ClientId) REFERENCES Clients(Id)
                        );";
                        command.ExecuteNonQuery();

                        // Create Invoices Table
                        // All invoice columns are present here so the table is complete
                        // on a fresh install.
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Invoices (
                            Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                            ClientId      INTEGER,           -- nullable: client may not exist in DB
                            InvoiceNumber TEXT,
                            Amount        REAL    DEFAULT 0, -- always set by the API handler
                            IssueDate     TEXT,
                            DueDate       TEXT,
                            IsPaid        INTEGER DEFAULT 0,
                            InvoiceType   TEXT,
                            Items         INTEGER DEFAULT 0,
                            Vat           TEXT,
                            Vs            TEXT,
                            Note          TEXT,
                            CreatedAt     TEXT,
                            Payload       TEXT,              -- full FullInvoice JSON from UI
                            EInvoiceXml   TEXT,              -- last generated Peppol BIS UBL (10y archival)
                            EInvoiceStatus TEXT,             -- none|generated|exported|sent|reported|failed
                            PeppolMessageId TEXT,            -- reserved for digital-postman transmission id
                            FOREIGN KEY(ClientId) REFERENCES Clients(Id)
                        );";
                        command.ExecuteNonQuery();

                        // Calculator history: one row per calculation.
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS CalculatorHistory (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            CalculationType TEXT NOT NULL,
                            InputsJSON TEXT,
                            ResultValue REAL,
                            CreatedAt TEXT
                        );";
                        command.ExecuteNonQuery();

                        // Companies: one row per registered firm.
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Companies (
                            Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                            LoginCode   TEXT    UNIQUE NOT NULL,
                            CompanyId   TEXT    UNIQUE NOT NULL,
                            CompanyName TEXT,
                            MaxUsers    INTEGER NOT NULL DEFAULT 5,
                            ExpiresAt   TEXT,
                            CreatedAt   TEXT    NOT NULL
                        );";
                        command.ExecuteNonQuery();

                        // Users: one row per user within a company.
                        // Sensitive fields (name, username, phone, email, security Q+A)
                        // are stored in the *Encrypted columns.
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Users (
                            Id                       INTEGER PRIMARY KEY AUTOINCREMENT,
                            CompanyId                INTEGER NOT NULL,
                            PasswordHash             TEXT    NOT NULL,  -- '' (empty) = passwordless profile: may sign in only from the host loopback
                            FullNameEncrypted        TEXT    NOT NULL,
                            UsernameEncrypted        TEXT,
                            EmailEncrypted           TEXT,
                            PhoneEncrypted           TEXT,
                            SecurityQuestionEncrypted TEXT,
                            SecurityAnswerEncrypted  TEXT,
                            PasswordHint             TEXT,
                            TotpSecret               TEXT,
                            TotpEnabled              INTEGER NOT NULL DEFAULT 0,
                            EmailTwoFaEnabled        INTEGER NOT NULL DEFAULT 0,
                            MachineFingerprint       TEXT,
                            CreatedAt                TEXT    NOT NULL,
                            LastLoginAt              TEXT,
                            IsOwner                  INTEGER NOT NULL DEFAULT 0,  -- 1 = firm owner (first user); gates the Team panel
                            Role                     TEXT    NOT NULL DEFAULT 'advocate',  -- 'advocate' (counts against the licence) | 'trainee' (koncipient, free)
                            FOREIGN KEY(CompanyId) REFERENCES Companies(Id)
                        );";
                        // PasswordHint is already in this CREATE, so the ALTER below also fails on
                        // fresh installs, which is expected.
                        command.ExecuteNonQuery();

                        // Soft-migration: add PasswordHint to existing DBs.
                        // SQLite has no "ADD COLUMN IF NOT EXISTS", so we just try the
                        // ALTER and swallow the exception SQLite throws when the column
                        // already exists.
                        foreach (var stmt in new[]
                        {
                            "ALTER TABLE Users ADD COLUMN PasswordHint TEXT",
                        })
                        {
                            // Every exception from the ALTER is discarded, not only the
                            // duplicate-column one.
                            try
                            {
                                command.CommandText = stmt;
                                command.ExecuteNonQuery();
                            }
                            catch { /* intentional: duplicate column on rerun */ }
                        }

                        // Login attempts — rate-limit log per IP / user.
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS LoginAttempts (
                            Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                            IpAddress   TEXT    NOT NULL,
                            AttemptedAt TEXT    NOT NULL,
                            Success     INTEGER NOT NULL DEFAULT 0,
                            UserId      INTEGER
                        );";
                        command.ExecuteNonQuery();

                        // App-level settings — key/value store for admin-configurable options
                        // like whether SMTP / email-2FA delivery is enabled at all.
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS AppSettings (
                            Key   TEXT PRIMARY KEY,
                            Value TEXT NOT NULL
                        );";
                        command.ExecuteNonQuery();
                        // OR IGNORE seeds a default only when the key is missing, so a changed
                        // value survives restarts. Values are stored as the text 'false' or
                        // 'true'.
                        command.CommandText = @"
                        INSERT OR IGNORE INTO AppSettings (Key, Value)
                        VALUES ('smtp_enabled', 'false');";
                        command.ExecuteNonQuery();
                        // Tailscale host mode — default OFF (opt-in).
                        command.CommandText = @"
                        INSERT OR IGNORE INTO AppSettings (Key, Value)
                        VALUES ('tailscale_host_mode', 'false');";
                        command.ExecuteNonQuery();

                        // Backup codes — one-time-use second-factor codes, stored hashed.
                        // UsedAt is NULL until consumed; once set, the code is dead.
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS BackupCodes (
                            Id        INTEGER PRIMARY KEY AUTOINCREMENT,
                            UserId    INTEGER NOT NULL,
                            CodeHash  TEXT    NOT NULL,
                            UsedAt    TEXT,
                            CreatedAt TEXT    NOT NULL,
                            FOREIGN KEY (UserId) REFERENCES Users(Id)
                        );";
                        command.ExecuteNonQuery();

                        // Remember-me tokens — long-lived session tokens, revocable by
                        // deleting the row.
                        command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS RememberTokens (
                            Id        INTEGER PRIMARY KEY AUTOINCREMENT,
                            UserId    INTEGER NOT NULL,
                            Token     TEXT    NOT NULL UNIQUE,
                            ExpiresAt TEXT    NOT NULL,
                            CreatedAt TEXT    NOT NULL,
                            FOREIGN KEY (UserId) REFERENCES Users(Id)
                        );";
                        command.ExecuteNonQuery();
                    }
                }

                // This is reached only after every statement above has succeeded.
                System.Console.WriteLine($"[DATABASE_READY] SQLite Vault securely locked and loaded at: {_dbPath}");
            }
            catch (Exception ex)
            {
                // Statements run in autocommit mode, so tables created before the failure remain
                // in the file.
                LastInitFailed = true;
                System.Console.WriteLine($"[DATABASE_FATAL_ERROR] ({ex.GetType().Name}) Reason: {ex.Message}");
            }
        }

        // ── Versioned schema migrations ---------------------------------------
        // SQLite's PRAGMA user_version is the source of truth for "where the
        // schema currently stands". On startup we read it once; if it's already
        // at CurrentSchemaVersion we return immediately — no per-migration
        // PRAGMA queries, no ALTER attempts.
        //
        // Adding a new migration: bump CurrentSchemaVersion and add the new
        // statements, guarded by column-existence checks or a version gate.
        public void RunMigrations()
        {
            // This returns without logging or setting LastInitFailed when the constructor left the
            // path empty.
            if (string.IsNullOrEmpty(_dbPath)) return;

            using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
            {
                // RunMigrations alters Documents, Tasks, Events, Companies and Users, which only
                // InitializeDatabase creates, so InitializeDatabase must run first. Exceptions
                // here reach the caller apart from the locally caught blocks.
                connection.Open();

                // The value is read once, before any change. Gates such as the below-9 Google
                // cleanup compare against this pre-migration value. A new database reads 0, so it
                // takes every gate.
                long currentVersion = ReadUserVersion(connection);
                // The check uses >= so that a database stamped with a higher version is also left
                // untouched. For example, a file at 18 takes this fast path.
                if (currentVersion >= CurrentSchemaVersion)
                {
                    Console.WriteLine($"[MIGRATIONS] Schema already at v{currentVersion} — fast-path skip.\n");
                    return;
                }

                // Each column is added only if PRAGMA table_info shows it missing.

                var docCols = GetColumns(connection, "Documents");
                if (!docCols.Contains("AiCategorized"))
                    ExecSql(connection, "ALTER TABLE Documents ADD COLUMN AiCategorized INTEGER DEFAULT 0");
                // Documents.Type is not part of the CREATE TABLE above, so it is
                // added here for every install.
                if (!docCols.Contains("Type"))
                    ExecSql(connection, "ALTER TABLE Documents ADD COLUMN Type TEXT");

                // ClientSubCategories table — projects/cases under a client
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS ClientSubCategories (
            Id          INTEGER PRIMARY KEY AUTOINCREMENT,
            ClientId    INTEGER NOT NULL,
            Name        TEXT    NOT NULL,
            Description TEXT,
            CreatedAt   TEXT,
            FOREIGN KEY(ClientId) REFERENCES Clients(Id)
        )");
                // Columns are read after the CREATE, so a freshly created table also gets every
                // column through the ALTERs below. A column added with a DEFAULT reads that
                // default on existing rows.
                var subCatCols = GetColumns(connection, "ClientSubCategories");
                if (!subCatCols.Contains("CaseNumber"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN CaseNumber TEXT");
                if (!subCatCols.Contains("Court"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN Court TEXT");
                if (!subCatCols.Contains("OpposingParty"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN OpposingParty TEXT");
                if (!subCatCols.Contains("Status"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN Status TEXT DEFAULT 'Otvorený'");
                if (!subCatCols.Contains("Responsible"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN Responsible TEXT");
                if (!subCatCols.Contains("OpposingRepName"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN OpposingRepName TEXT");
                if (!subCatCols.Contains("OpposingRepType"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN OpposingRepType TEXT");
                if (!subCatCols.Contains("OpposingRepEmail"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN OpposingRepEmail TEXT");
                if (!subCatCols.Contains("OpposingRepPhone"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN OpposingRepPhone TEXT");
                // ClosedAt is set when a case is closed.
                if (!subCatCols.Contains("ClosedAt"))
                    ExecSql(connection, "ALTER TABLE ClientSubCategories ADD COLUMN ClosedAt TEXT");

                // Documents: link to a sub-category
                if (!docCols.Contains("SubCategoryId"))
                    ExecSql(connection, "ALTER TABLE Documents ADD COLUMN SubCategoryId INTEGER REFERENCES ClientSubCategories(Id)");

                // Tasks: optional description + responsible text fields + sub-category link
                var taskCols = GetColumns(connection, "Tasks");
                if (!taskCols.Contains("Description"))
                    ExecSql(connection, "ALTER TABLE Tasks ADD COLUMN Description TEXT");
                if (!taskCols.Contains("Responsible"))
                    ExecSql(connection, "ALTER TABLE Tasks ADD COLUMN Responsible TEXT");
                // SQLite allows adding a REFERENCES column only when its default is NULL, as it is
                // here.
                if (!taskCols.Contains("SubCategoryId"))
                    ExecSql(connection, "ALTER TABLE Tasks ADD COLUMN SubCategoryId INTEGER REFERENCES ClientSubCategories(Id)");
                // Explicit manual sort priority (0 = normal).
                if (!taskCols.Contains("Priority"))
                    ExecSql(connection, "ALTER TABLE Tasks ADD COLUMN Priority INTEGER NOT NULL DEFAULT 0");

                // Events: extended calendar fields (time range, location, repeat, color, note, all-day)
                var evCols = GetColumns(connection, "Events");
                if (!evCols.Contains("EndTime"))
                    ExecSql(connection, "ALTER TABLE Events ADD COLUMN EndTime TEXT");
                if (!evCols.Contains("Location"))
                    ExecSql(connection, "ALTER TABLE Events ADD COLUMN Location TEXT");
                if (!evCols.Contains("Repeat"))
                    ExecSql(connection, "ALTER TABLE Events ADD COLUMN Repeat TEXT");
                if (!evCols.Contains("Color"))
                    ExecSql(connection, "ALTER TABLE Events ADD COLUMN Color TEXT");
                if (!evCols.Contains("Note"))
                    ExecSql(connection, "ALTER TABLE Events ADD COLUMN Note TEXT");
                if (!evCols.Contains("AllDay"))
                    ExecSql(connection, "ALTER TABLE Events ADD COLUMN AllDay INTEGER DEFAULT 0");

                // EventClients: multi-client events. SubCategoryId mirrors
                // Tasks.SubCategoryId — nullable reference to ClientSubCategories.Id.
                bool evClientsExists;
                // The table's existence is checked explicitly rather than using CREATE IF NOT
                // EXISTS, so the backfill below runs only on the run that creates the table.
                using (var chk = connection.CreateCommand())
                {
                    chk.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='EventClients'";
                    evClientsExists = Convert.ToInt32(chk.ExecuteScalar()) > 0;
                }
                if (!evClientsExists)
                {
                    // The composite primary key allows one row per event and client pair.
                    ExecSql(connection, @"CREATE TABLE EventClients (
                EventId       INTEGER NOT NULL REFERENCES Events(Id),
                ClientId      INTEGER NOT NULL REFERENCES Clients(Id),
                SubCategoryId INTEGER NULL REFERENCES ClientSubCategories(Id),
                PRIMARY KEY (EventId, ClientId)
            )");
                    // Existing single-client links are copied once. Events with a NULL ClientId
                    // get no row. OR IGNORE keeps the (EventId, ClientId) key unique.
                    ExecSql(connection, @"INSERT OR IGNORE INTO EventClients (EventId, ClientId)
                            SELECT Id, ClientId FROM Events WHERE ClientId IS NOT NULL");
                }
                // Add SubCategoryId column if EventClients was created before this migration
                if (!GetColumns(connection, "EventClients").Contains("SubCategoryId"))
                    ExecSql(connection, "ALTER TABLE EventClients ADD COLUMN SubCategoryId INTEGER REFERENCES ClientSubCategories(Id)");
                // Defensive cleanup — clear any SubCategoryId that no longer matches its client.
                ExecSql(connection, @"UPDATE EventClients SET SubCategoryId = NULL
                        WHERE SubCategoryId IS NOT NULL AND SubCategoryId NOT IN (
                            SELECT Id FROM ClientSubCategories WHERE ClientId = EventClients.ClientId)");

                // Below v9 only — one-shot cleanup of duplicated Google calendar events.
                if (currentVersion < 9)
                {
                    // Remove google-category App duplicates (duplicate pair: same title+date)
                    ExecSql(connection, @"DELETE FROM Events
                            WHERE Category = 'google' AND Id NOT IN (
                                SELECT MIN(Id) FROM Events WHERE Category = 'google'
                                GROUP BY lower(trim(Title)), EventDate, COALESCE(EventTime,''))");

                    // Remove Google Calendar duplicates of real App events
                    ExecSql(connection, @"DELETE FROM Events
                            WHERE Category = 'google' AND EXISTS (
                                SELECT 1 FROM Events e2
                                WHERE COALESCE(e2.Category,'') <> 'google'
                                  AND lower(trim(e2.Title)) = lower(trim(Events.Title))
                                  AND e2.EventDate = Events.EventDate)");

                    // Clean up stale EventClients rows for removed events
                    ExecSql(connection, @"DELETE FROM EventClients WHERE EventId NOT IN (SELECT Id FROM Events)");
                }

                // RecentFiles table — "Recent Files" panel + dashboard widget.
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS RecentFiles (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            DocumentId INTEGER NOT NULL,
            OpenedAt TEXT NOT NULL,
            FOREIGN KEY(DocumentId) REFERENCES Documents(Id) ON DELETE CASCADE
        )");

                // Invoices table — CREATE IF NOT EXISTS adds it to DBs that lack it.
                // Older schemas are then brought to the full column set below, and
                // orphaned Invoices_v2 rows from a previously crashed rebuild are
                // recovered before the temp table is dropped.
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS Invoices (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            ClientId INTEGER,
            InvoiceNumber TEXT,
            Amount REAL DEFAULT 0,
            IssueDate TEXT,
            DueDate TEXT,
            IsPaid INTEGER DEFAULT 0,
            InvoiceType TEXT,
            Items INTEGER DEFAULT 1,
            Vat TEXT,
            Vs TEXT,
            Note TEXT,
            CreatedAt TEXT,
            FOREIGN KEY(ClientId) REFERENCES Clients(Id)
        )");

                var invCols = GetColumns(connection, "Invoices");

                // Reconcile leftover Invoices_v2 first — if a prior session crashed
                // mid-rebuild, the data is still there and shouldn't be dropped.
                if (TableExists(connection, "Invoices_v2"))
                {
                    try
                    {
                        var v2Cols = GetColumns(connection, "Invoices_v2");
                        // The column list keeps the order in which invCols enumerates. The same
                        // list is used in both the INSERT and the SELECT, so positions match.
                        var colIntersect = invCols.Where(c => v2Cols.Contains(c)).ToList();
                        // Id is required because the copy filters on Id. A count above 1 ensures
                        // at least one data column is copied besides Id. For example, Invoices
                        // {Id, ClientId, Amount} and Invoices_v2 {Id, ClientId, Amount, Payload}
                        // give "Id, ClientId, Amount".
                        if (colIntersect.Contains("Id") && colIntersect.Count > 1)
                        {
                            var colList = string.Join(", ", colIntersect);
                            ExecSql(connection, $@"INSERT INTO Invoices ({colList})
                        SELECT {colList} FROM Invoices_v2
                        WHERE Id NOT IN (SELECT Id FROM Invoices)");
                        }
                        // This runs whether or not rows were copied above.
                        ExecSql(connection, "DROP TABLE Invoices_v2");
                        Console.WriteLine("[MIGRATIONS] Reconciled orphaned Invoices_v2 — invoice rows recovered.");
                        invCols = GetColumns(connection, "Invoices");
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and the migrations continue, so Invoices_v2 stays in
                        // place.
                        Console.WriteLine($"[MIGRATIONS] WARNING: Invoices_v2 reconcile failed ({ex.GetType().Name}): {ex.Message}");
                    }
                }

                // Legacy: ClientId was NOT NULL — rebuild without the constraint.
                bool invClientIdNotNull = false;
                using (var chk = connection.CreateCommand())
                {
                    // Each table_info row is (cid, name, type, notnull, dflt_value, pk). Index 1
                    // is the column name and index 3 is the NOT NULL flag.
                    chk.CommandText = "PRAGMA table_info(Invoices)";
                    using var r = chk.ExecuteReader();
                    while (r.Read())
                    {
                        if (r.GetString(1) == "ClientId" && r.GetInt32(3) == 1)
                        { invClientIdNotNull = true; break; }
                    }
                }
                if (invClientIdNotNull)
                {
                    // SQLite's ALTER TABLE cannot drop a NOT NULL constraint, so the table is
                    // rebuilt. The transaction makes the create, copy, drop and rename steps
                    // succeed or fail together.
                    using var legacyTx = connection.BeginTransaction();
                    try
                    {
                        // Every statement in this block passes legacyTx. Microsoft.Data.Sqlite
                        // refuses to run a command on a connection with an open transaction unless
                        // the command's Transaction is set.
                        ExecSql(connection, @"
                    CREATE TABLE IF NOT EXISTS Invoices_v2 (
                        Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                        ClientId      INTEGER,
                        InvoiceNumber TEXT,
                        Amount        REAL    DEFAULT 0,
                        IssueDate     TEXT,
                        DueDate       TEXT,
                        IsPaid        INTEGER DEFAULT 0,
                        InvoiceType   TEXT,
                        Items         INTEGER DEFAULT 0,
                        Vat           TEXT,
                        Vs            TEXT,
                        Note          TEXT,
                        CreatedAt     TEXT,
                        Payload       TEXT,
                        FOREIGN KEY(ClientId) REFERENCES Clients(Id)
                    )", legacyTx);
                        // Carry every later column the legacy table already has, so no invoice data is lost.
                        var laterCols = string.Concat(new[] { "InvoiceType", "Items", "Vat", "Vs", "Note", "CreatedAt", "Payload" }
                            .Where(invCols.Contains).Select(c => ", " + c));
                        // Optional columns are copied only when the old table has them, and they
                        // are appended to both lists in the same fixed order so positions line up.
                        // For example, a legacy table with Vat and Note gives ", Vat, Note",
                        // producing "IsPaid, Vat, Note" on both sides. Ids are copied unchanged so
                        // rows that point at Invoices(Id) still match. COALESCE turns a NULL
                        // Amount into 0, because an explicit NULL in the INSERT would bypass the
                        // DEFAULT.
                        ExecSql(connection, $@"
                    INSERT INTO Invoices_v2 (Id, ClientId, InvoiceNumber, Amount, IssueDate, DueDate, IsPaid{laterCols})
                    SELECT Id, ClientId, InvoiceNumber, COALESCE(Amount,0), IssueDate, DueDate, IsPaid{laterCols}
                    FROM Invoices", legacyTx);
                        // The old table must be dropped before the rename, because the name
                        // Invoices has to be free first.
                        ExecSql(connection, "DROP TABLE Invoices", legacyTx);
                        ExecSql(connection, "ALTER TABLE Invoices_v2 RENAME TO Invoices", legacyTx);
                        legacyTx.Commit();
                    }
                    catch
                    {
                        // Rollback can itself throw if the transaction has already ended. That
                        // error is discarded so the original exception is the one rethrown.
                        try { legacyTx.Rollback(); } catch { }
                        // The exception leaves RunMigrations before SetUserVersion runs, so the
                        // stored version stays below CurrentSchemaVersion and the next startup
                        // runs the migrations again.
                        throw; // propagate so the migration block fails loudly rather than silently
                    }
                    // Refresh invCols from the rebuilt table before the column-add checks below.
                    invCols = GetColumns(connection, "Invoices");
                }

                // Add every modern column if missing.
                if (!invCols.Contains("InvoiceType")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN InvoiceType TEXT");
                if (!invCols.Contains("Items")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN Items INTEGER DEFAULT 0");
                if (!invCols.Contains("Vat")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN Vat TEXT");
                if (!invCols.Contains("Vs")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN Vs TEXT");
                if (!invCols.Contains("Note")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN Note TEXT");
                if (!invCols.Contains("CreatedAt")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN CreatedAt TEXT");
                if (!invCols.Contains("Payload")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN Payload TEXT");
                // E-invoicing — per-invoice archival of the last generated XML and its status.
                if (!invCols.Contains("EInvoiceXml")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN EInvoiceXml TEXT");
                if (!invCols.Contains("EInvoiceStatus")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN EInvoiceStatus TEXT");
                // PeppolMessageId is reserved for the digital-postman transmission identifier.
                if (!invCols.Contains("PeppolMessageId")) ExecSql(connection, "ALTER TABLE Invoices ADD COLUMN PeppolMessageId TEXT");

                // DocumentChunks — per-chunk embeddings for RAG retrieval.
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS DocumentChunks (
            Id          INTEGER PRIMARY KEY AUTOINCREMENT,
            DocumentId  INTEGER NOT NULL,
            ChunkIndex  INTEGER NOT NULL,
            ChunkText   TEXT    NOT NULL,
            Embedding   BLOB,
            FOREIGN KEY(DocumentId) REFERENCES Documents(Id) ON DELETE CASCADE
        )");
                // This is a partial index. A query can use it only if its WHERE clause implies
                // Embedding IS NOT NULL.
                ExecSql(connection, @"CREATE INDEX IF NOT EXISTS idx_chunks_docid_embedded
            ON DocumentChunks(DocumentId) WHERE Embedding IS NOT NULL");

                // ── Indexes ─────────────────────────────────────────────────────
                // No index is created for "FilePath UNIQUE" — UNIQUE already
                // implies an internal index, so an explicit one would be redundant.
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_documents_modified ON Documents(LastModified DESC)");
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_tasks_client    ON Tasks(ClientId)");
                // This must stay after the Tasks.SubCategoryId ALTER above. On an older database
                // the column would not exist yet and the CREATE INDEX would fail.
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_tasks_subcat    ON Tasks(SubCategoryId)");
                // The column order and directions match the IsDone ASC, IsUrgent DESC, DueDate ASC
                // sort, so an ORDER BY in that order can be served from the index.
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_tasks_sort ON Tasks(IsDone ASC, IsUrgent DESC, DueDate ASC)");
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_subcats_client  ON ClientSubCategories(ClientId)");
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_documents_client ON Documents(ClientId)");
                // Like idx_tasks_subcat, this depends on Documents.SubCategoryId having been added
                // above.
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_documents_subcat ON Documents(SubCategoryId)");
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_events_client    ON Events(ClientId)");
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_invoices_client  ON Invoices(ClientId)");
                // TimeEntries — billable time per client / case.
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS TimeEntries (
            Id              INTEGER PRIMARY KEY AUTOINCREMENT,
            ClientId        INTEGER NOT NULL,
            SubCategoryId   INTEGER,
            Description     TEXT,
            StartedAt       TEXT    NOT NULL,
            DurationMinutes INTEGER NOT NULL DEFAULT 0,
            HourlyRate      REAL    NOT NULL DEFAULT 0,
            Responsible     TEXT,
            Billed          INTEGER NOT NULL DEFAULT 0,
            InvoiceId       INTEGER,
            CreatedAt       TEXT    NOT NULL,
            FOREIGN KEY(ClientId)      REFERENCES Clients(Id),
            FOREIGN KEY(SubCategoryId) REFERENCES ClientSubCategories(Id),
            FOREIGN KEY(InvoiceId)     REFERENCES Invoices(Id)
        )");
                // ClientId leads, so the index serves lookups by client alone as well as by client
                // and Billed.
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_timeentries_client ON TimeEntries(ClientId, Billed)");
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_events_date     ON Events(EventDate)");
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_clients_name    ON Clients(Name)");
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS idx_recentfiles_opened ON RecentFiles(OpenedAt DESC)");

                // ── FTS5 ────────────────────────────────────────────────────────
                // Create the virtual table + the three sync triggers IF NOT EXISTS,
                // then build the index from existing rows once if it's empty.
                ExecSql(connection, @"CREATE VIRTUAL TABLE IF NOT EXISTS DocumentsFTS USING fts5(
            FileName,
            ExtractedText,
            content='Documents',
            content_rowid='Id',
            tokenize='unicode61 remove_diacritics 2'
        )");
                // Content is read from Documents by Id. These triggers are the only thing here
                // that keeps the token index in step with inserts, updates and deletes.
                ExecSql(connection, @"CREATE TRIGGER IF NOT EXISTS docs_ai_fts
            AFTER INSERT ON Documents BEGIN
                INSERT INTO DocumentsFTS(rowid, FileName, ExtractedText)
                VALUES (new.Id, COALESCE(new.FileName,''), COALESCE(new.ExtractedText,''));
            END");
                // This is an external-content FTS5 table, so it stores only tokens. The 'delete'
                // command must receive the same values that were indexed. That is why both
                // triggers apply the same COALESCE to old and new values.
                ExecSql(connection, @"CREATE TRIGGER IF NOT EXISTS docs_au_fts
            AFTER UPDATE ON Documents BEGIN
                INSERT INTO DocumentsFTS(DocumentsFTS, rowid, FileName, ExtractedText)
                VALUES ('delete', old.Id, COALESCE(old.FileName,''), COALESCE(old.ExtractedText,''));
                INSERT INTO DocumentsFTS(rowid, FileName, ExtractedText)
                VALUES (new.Id, COALESCE(new.FileName,''), COALESCE(new.ExtractedText,''));
            END");
                ExecSql(connection, @"CREATE TRIGGER IF NOT EXISTS docs_ad_fts
            AFTER DELETE ON Documents BEGIN
                INSERT INTO DocumentsFTS(DocumentsFTS, rowid, FileName, ExtractedText)
                VALUES ('delete', old.Id, COALESCE(old.FileName,''), COALESCE(old.ExtractedText,''));
            END");

                // Check if FTS index needs building: FTS5 exposes its internal
                // table as `<name>_data` and `<name>_docsize`. If empty, rebuild.
                try
                {
                    using (var checkCmd = connection.CreateCommand())
                    {
                        // The docsize shadow table holds one row per indexed document. A count of
                        // zero means the index is empty, and with no documents the rebuild is
                        // cheap.
                        checkCmd.CommandText = "SELECT count(*) FROM DocumentsFTS_docsize";
                        var ftsCount = Convert.ToInt64(checkCmd.ExecuteScalar() ?? 0L);
                        if (ftsCount == 0)
                        {
                            // 'rebuild' discards the index and re-reads every row of Documents
                            // through content_rowid.
                            ExecSql(connection, "INSERT INTO DocumentsFTS(DocumentsFTS) VALUES('rebuild')");
                            Console.WriteLine("[FTS5] Index built from existing documents.");
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure of the count falls through to a rebuild attempt, and a failure
                    // of that attempt is ignored.
                    try { ExecSql(connection, "INSERT INTO DocumentsFTS(DocumentsFTS) VALUES('rebuild')"); }
                    catch (Exception) { /* Non-critical if FTS5 unavailable */ }
                }

                // Multi-org disable support: per-company active flag and disable timestamp.
                var coCols = GetColumns(connection, "Companies");
                // SQLite accepts ADD COLUMN ... NOT NULL only with a non-NULL default. Existing
                // companies read IsActive = 1.
                if (!coCols.Contains("IsActive"))
                    ExecSql(connection, "ALTER TABLE Companies ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1");
                if (!coCols.Contains("DisabledAt"))
                    ExecSql(connection, "ALTER TABLE Companies ADD COLUMN DisabledAt TEXT");

                // Firm-owner flag: when the column is first added, the earliest user
                // per company is backfilled as owner.
                var usrCols = GetColumns(connection, "Users");
                // Owners are backfilled only on the run that adds the column. MIN(Id) picks the
                // earliest inserted user per company. For example, company 3 with users 7, 9 and
                // 12 makes user 7 the owner. Fresh installs already have IsOwner from
                // InitializeDatabase, so this branch never runs for them.
                if (!usrCols.Contains("IsOwner"))
                {
                    ExecSql(connection, "ALTER TABLE Users ADD COLUMN IsOwner INTEGER NOT NULL DEFAULT 0");
                    ExecSql(connection, @"UPDATE Users SET IsOwner = 1
                            WHERE Id IN (SELECT MIN(Id) FROM Users GROUP BY CompanyId)");
                }

                // Team roles. 'advocate' counts against MaxUsers; 'trainee' is a free
                // koncipient seat. Existing rows backfill to 'advocate' via the
                // column DEFAULT.
                if (!usrCols.Contains("Role"))
                    ExecSql(connection, "ALTER TABLE Users ADD COLUMN Role TEXT NOT NULL DEFAULT 'advocate'");

                // Session-revocation epoch for issued tokens.
                if (!usrCols.Contains("TokenVersion"))
                    ExecSql(connection, "ALTER TABLE Users ADD COLUMN TokenVersion INTEGER NOT NULL DEFAULT 0");

                // Orders, Suggestions, BugReports tables — intake feeds, each with a
                // status column. No FKs — they are not joined back to clients.
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS Orders (
            Id        INTEGER PRIMARY KEY AUTOINCREMENT,
            Reference TEXT,
            Status    TEXT NOT NULL DEFAULT 'pending',
            CreatedAt TEXT NOT NULL,
            Details   TEXT
        )");
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS Suggestions (
            Id          INTEGER PRIMARY KEY AUTOINCREMENT,
            Header      TEXT NOT NULL,
            Description TEXT NOT NULL,
            Status      TEXT NOT NULL DEFAULT 'sent',
            CreatedAt   TEXT NOT NULL,
            FilePaths   TEXT
        )");
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS BugReports (
            Id          INTEGER PRIMARY KEY AUTOINCREMENT,
            Header      TEXT NOT NULL,
            Description TEXT NOT NULL,
            Status      TEXT NOT NULL DEFAULT 'sent',
            CreatedAt   TEXT NOT NULL,
            FilePaths   TEXT,
            LogText     TEXT
        )");
                // Device-token storage. Single-row table — Id is locked to 1 so only
                // one token is ever stored.
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS LocalDeviceToken (
            Id           INTEGER PRIMARY KEY CHECK (Id = 1),
            DeviceToken  TEXT NOT NULL,
            LoginCode    TEXT NOT NULL,
            RegisteredAt TEXT NOT NULL,
            LastHeartbeat TEXT
        )");
                // Feedback conversation columns: AdminId, Category, ClientKey.
                // Additive-only ALTERs so existing DBs upgrade in place.
                var sugCols = GetColumns(connection, "Suggestions");
                // The snapshot is read once and used for all Suggestions checks below. None of
                // those ALTERs adds a name another check tests.
                if (!sugCols.Contains("AdminId"))
                    ExecSql(connection, "ALTER TABLE Suggestions ADD COLUMN AdminId INTEGER");
                if (!sugCols.Contains("Category"))
                    ExecSql(connection, "ALTER TABLE Suggestions ADD COLUMN Category TEXT NOT NULL DEFAULT 'suggestion'");
                // The same single-snapshot rule applies to BugReports.
                var bugCols = GetColumns(connection, "BugReports");
                if (!bugCols.Contains("AdminId"))
                    ExecSql(connection, "ALTER TABLE BugReports ADD COLUMN AdminId INTEGER");
                if (!sugCols.Contains("ClientKey"))
                    ExecSql(connection, "ALTER TABLE Suggestions ADD COLUMN ClientKey TEXT");
                if (!bugCols.Contains("ClientKey"))
                    ExecSql(connection, "ALTER TABLE BugReports ADD COLUMN ClientKey TEXT");
                // Reply fields live on the feedback row itself; existing rows read
                // NULL (no reply yet).
                if (!sugCols.Contains("Reply"))
                    ExecSql(connection, "ALTER TABLE Suggestions ADD COLUMN Reply TEXT");
                if (!sugCols.Contains("RepliedAt"))
                    ExecSql(connection, "ALTER TABLE Suggestions ADD COLUMN RepliedAt TEXT");
                if (!bugCols.Contains("Reply"))
                    ExecSql(connection, "ALTER TABLE BugReports ADD COLUMN Reply TEXT");
                if (!bugCols.Contains("RepliedAt"))
                    ExecSql(connection, "ALTER TABLE BugReports ADD COLUMN RepliedAt TEXT");

                // Normalise: strip a leading \\?\ verbatim prefix from Documents.FilePath.
                ExecSql(connection, @"UPDATE Documents
            SET FilePath = SUBSTR(FilePath, 5)
            WHERE FilePath LIKE '\\?\%'");

                // Owner transfers:
                //   OwnerTransfers: one row per ownership handover or claim.
                //   OwnerTransferNotices: per-user acknowledgement of a transfer.
                //   OwnerClaimProtections: per-user claim protection linked to a transfer.
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS OwnerTransfers (
            Id                INTEGER PRIMARY KEY AUTOINCREMENT,
            CompanyId         INTEGER NOT NULL,
            FromUserId        INTEGER NOT NULL,
            FromNameEncrypted TEXT,
            ToUserId          INTEGER NOT NULL,
            ToNameEncrypted   TEXT,
            SteppedDown       INTEGER NOT NULL DEFAULT 0,
            TransferredAt     TEXT    NOT NULL,
            Kind              TEXT    NOT NULL DEFAULT 'handover'
        )");
                // The index covers per-company lookups ordered by Id.
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS IX_OwnerTransfers_Company ON OwnerTransfers(CompanyId, Id)");
                // Defensive ALTER in case an existing table lacks the column.
                if (!GetColumns(connection, "OwnerTransfers").Contains("Kind"))
                    ExecSql(connection, "ALTER TABLE OwnerTransfers ADD COLUMN Kind TEXT NOT NULL DEFAULT 'handover'");
                // The composite key allows one acknowledgement row per transfer and user; a
                // duplicate pair is rejected.
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS OwnerTransferNotices (
            TransferId     INTEGER NOT NULL,
            UserId         INTEGER NOT NULL,
            AcknowledgedAt TEXT,
            PRIMARY KEY (TransferId, UserId)
        )");
                ExecSql(connection, @"CREATE TABLE IF NOT EXISTS OwnerClaimProtections (
            TransferId INTEGER NOT NULL,
            UserId     INTEGER NOT NULL,
            PRIMARY KEY (TransferId, UserId)
        )");
                // The primary key starts with TransferId, so lookups by UserId alone need this
                // separate index.
                ExecSql(connection, "CREATE INDEX IF NOT EXISTS IX_OwnerClaimProtections_User ON OwnerClaimProtections(UserId)");

                // ── Stamp current version and return ───────────────────────────
                // Always persisted last so a half-finished migration doesn't
                // claim it's fully at the target version on the next startup. If
                // anything before this throws, the next startup re-runs everything
                // (idempotent via column-existence guards) and tries again.
                SetUserVersion(connection, CurrentSchemaVersion);
                // This is reached only after the version stamp has been written.
                Console.WriteLine($"[MIGRATIONS] Schema up to date (v{CurrentSchemaVersion}).\n");
            }
        }

        // ── Migration helper functions ---------------------------------------

        private static HashSet<string> GetColumns(SqliteConnection conn, string tableName)
        {
            using var cmd = conn.CreateCommand();
            // Every caller here passes a literal table name. A missing table yields an empty set
            // rather than an exception.
            cmd.CommandText = $"PRAGMA table_info({tableName})";
            // The comparison ignores case because SQLite column names do, so "type" matches
            // "Type".
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(1));
            return cols;
        }

        /// <summary>
        /// When a transaction is open on conn, tx must be passed.
        /// </summary>
        private static void ExecSql(SqliteConnection conn, string sql, SqliteTransaction? tx = null)
        {
            using var cmd = conn.CreateCommand();
            if (tx is not null) cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        // ── Integrity checks + schema-version helpers -------------------------
        // QuickCheck is the cheap pass (skips indexes); IntegrityCheck is the
        // full pass. Returns "ok" on a clean DB; otherwise the first reported
        // problem, or "error: ..." if the pragma itself failed.
        public static string QuickCheck(SqliteConnection conn) => RunCheckPragma(conn, "quick_check");
        public static string IntegrityCheck(SqliteConnection conn) => RunCheckPragma(conn, "integrity_check");

        private static string RunCheckPragma(SqliteConnection conn, string pragma)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"PRAGMA {pragma}";
                var result = cmd.ExecuteScalar()?.ToString();
                // Both pragmas return "ok" on a clean DB; everything else is
                // a problem description we surface verbatim.
                return result ?? "ok";
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }

        public static long ReadUserVersion(SqliteConnection conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA user_version";
            // SQLite returns integers as Int64, and a new database reports 0.
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }

        public static void SetUserVersion(SqliteConnection conn, long version)
        {
            ExecSql(conn, $"PRAGMA user_version = {version}");
        }

        public static bool TableExists(SqliteConnection conn, string name)
        {
            using var cmd = conn.CreateCommand();
            // Only tables match, not views or indexes. No row gives a null scalar, which returns
            // false.
            cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@n LIMIT 1";
            cmd.Parameters.AddWithValue("@n", name);
            return cmd.ExecuteScalar() is not null;
        }
    }
}
