/*
 * Brings the application's database schema up to date on each start, on SQLite or on any other
 * provider reached through the connection factory. MigrateAsync opens one connection and runs a
 * fixed sequence of steps over it. It creates tables with CREATE TABLE IF NOT EXISTS, adds later
 * columns after checking that each is absent, renames the Homolog environment column and values in
 * place, rebuilds runner_jobs once on SQLite so runner_id is nullable, and inserts built-in Python
 * library rows. Each step either checks the schema or data before acting or is harmless to repeat,
 * so the sequence can run again on an already migrated database. The steps depend on their order,
 * because later ones read or copy columns that earlier ones create.
 */
using System.Data.Common;
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Infrastructure.Database;

/// <summary>
/// Holds only the connection factory. Every helper is static and receives the already open
/// connection, so no state passes between steps except the database itself.
/// </summary>
public class DatabaseMigrator
{
    /// <summary>
    /// Used once per MigrateAsync call to open the connection that every step shares.
    /// TestConnectionAsync takes its own factory instead of this one.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public DatabaseMigrator(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Runs all steps on one connection, with no transaction around the sequence. A failure part
    /// way through leaves the steps that already finished applied. The same token is passed to
    /// every command, so cancellation stops at the next awaited call.
    /// </summary>
    public async Task MigrateAsync(CancellationToken ct = default)
    {
        // Disposed when the method returns or throws, so the connection stays open across all
        // steps below.
        await using var conn = await _db.OpenAsync(ct);

        // IF NOT EXISTS leaves an existing table exactly as it is. On an older database these
        // statements therefore add only tables that are wholly new, and the columns its old tables
        // lack are supplied by AddMissingColumnsAsync next.
        foreach (var sql in CreateTableStatements())
            await ExecAsync(conn, sql, ct);

        // Add columns that were introduced after the initial schema design.
        // Each column is checked for existence before it is added, so the
        // migration can run on every startup.
        await AddMissingColumnsAsync(conn, ct);
        // Runs after AddMissingColumnsAsync, which guarantees that the asset_environment columns
        // this step rewrites exist even on databases created before them.
        await RenameHomologToStagingAsync(conn, ct);
        // Must follow AddMissingColumnsAsync. The SQLite rebuild copies columns by name out of the
        // old runner_jobs table, and on an old database several of those columns exist only once
        // that step has added them.
        await RelaxRunnerJobsRunnerIdAsync(conn, ct);
        // Last, because it inserts into python_libraries, a table that the CREATE statements above
        // guarantee exists by this point.
        await SeedSystemLibrariesAsync(conn, ct);
    }

    /// <summary>
    /// Reports only whether a connection can be opened. The connection is closed again at once and
    /// no query is sent, so a reachable server with a missing schema still returns true.
    /// </summary>
    public static async Task<bool> TestConnectionAsync(IDbConnectionFactory db, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await db.OpenAsync(ct);
            // Returning inside the await using scope still disposes the connection before the
            // result reaches the caller.
            return true;
        }
        catch
        {
            // The bare catch turns every exception into false, including cancellation through ct.
            // A caller therefore sees a cancelled check and an unreachable server the same way.
            return false;
        }
    }

    /// <summary>
    /// The environment "Homolog" is now "Staging" (value only). The column was added
    /// already named value_homolog on existing databases, so it must be renamed in
    /// place rather than recreated — recreating would drop the stored values. No-op
    /// when the column is already named value_staging, so fresh and already-migrated
    /// databases are unaffected.
    /// </summary>
    private static async Task RenameHomologToStagingAsync(DbConnection conn, CancellationToken ct)
    {
        // The stored values move with the column, so existing asset rows keep what they held under
        // the old name. RenameColAsync checks the new name first, so a table that somehow has both
        // columns is left untouched rather than failing.
        await RenameColAsync(conn, "assets", "value_homolog", "value_staging", ct);

        // Values stored under the old "Homolog" environment value.
        foreach (var (table, column) in new[]
        {
            ("runner_jobs", "asset_environment"),
            ("triggers", "asset_environment"),
            ("queues", "asset_environment"),
            ("workflow_executions", "asset_environment"),
        })
        {
            // For a table that does not exist, both branches of ColumnExistsAsync report false, so
            // this skips missing tables as well as missing columns instead of letting the UPDATE
            // throw.
            if (!await ColumnExistsAsync(conn, table, column, ct)) continue;
            // The comparison is exact and, under default collation, case-sensitive: only 'Homolog'
            // changes, and a value such as 'homolog' stays as it is. A rerun finds no matching
            // rows, so the step repeats harmlessly.
            await ExecAsync(conn, $"UPDATE {table} SET {column} = 'Staging' WHERE {column} = 'Homolog'", ct);
        }
    }

    /// <summary>
    /// A workflow job has no runner until it is claimed, and a runner group resolves
    /// to a runner at READ time (GetNextJobAsync), not at enqueue. So
    /// runner_jobs.runner_id must be nullable — before this, a workflow against a
    /// runner group hit "NOT NULL constraint failed: runner_jobs.runner_id" and died
    /// at the very first command. The bot path (trigger/queue) always sets a concrete
    /// runner and is unaffected.
    ///
    /// One-time table recreation, only on SQLite (the production Postgres column is
    /// already nullable — CreateTable no longer carries NOT NULL). Idempotent: a
    /// fresh DB's CREATE TABLE already yields a nullable column, so it is a no-op.
    /// </summary>
    private static async Task RelaxRunnerJobsRunnerIdAsync(DbConnection conn, CancellationToken ct)
    {
        // On Postgres, DROP NOT NULL is harmless when the column is already nullable.
        if (conn is not Microsoft.Data.Sqlite.SqliteConnection)
        {
            // Runs on every start for any connection that is not a Microsoft.Data.Sqlite one.
            // SQLite has no ALTER COLUMN form, which is why it takes the rebuild path below
            // instead.
            await ExecAsync(conn, "ALTER TABLE runner_jobs ALTER COLUMN runner_id DROP NOT NULL", ct);
            return;
        }

        if (!await ColumnIsNotNullAsync(conn, "runner_jobs", "runner_id", ct))
            return; // fresh DB, or already relaxed

        // Renaming first frees the runner_jobs name for the new definition while keeping every
        // row. The next two statements copy those rows back and remove the renamed table.
        await ExecAsync(conn, "ALTER TABLE runner_jobs RENAME TO runner_jobs_old", ct);
        // This definition replaces the whole table, so it must carry every runner_jobs column with
        // the same type and default that CREATE and AddMissingColumnsAsync give it. runner_id is
        // declared without NOT NULL. A column added to runner_jobs later must also be added here
        // and to both column lists of the INSERT below. Otherwise a database rebuilt at that point
        // keeps it only in the dropped table, and AddCol re-adds it empty on the next start.
        await ExecAsync(conn, @"CREATE TABLE runner_jobs (
    id                    TEXT PRIMARY KEY,
    runner_id             TEXT,
    runner_group_id       TEXT,
    runner_name           TEXT NOT NULL DEFAULT '',
    target_type           TEXT NOT NULL,
    target_id             TEXT NOT NULL DEFAULT '',
    target_name           TEXT NOT NULL DEFAULT '',
    payload               TEXT NOT NULL DEFAULT '',
    status                TEXT NOT NULL DEFAULT 'Pending',
    created_at            TEXT NOT NULL,
    started_at            TEXT,
    finished_at           TEXT,
    exit_code             INTEGER,
    log_tail              TEXT,
    queue_execution_id    TEXT,
    queue_item_order      INTEGER NOT NULL DEFAULT 0,
    attempt_number        INTEGER NOT NULL DEFAULT 1,
    workflow_execution_id TEXT,
    workflow_node_id      TEXT,
    is_dry_run            INTEGER NOT NULL DEFAULT 0,
    asset_environment     TEXT NOT NULL DEFAULT 'Dev',
    bot_version           INTEGER NOT NULL DEFAULT 0,
    payload_encrypted     INTEGER NOT NULL DEFAULT 1,
    reported_hash         TEXT,
    hash_matched          INTEGER,
    action_tally_json     TEXT,
    time_saved_seconds    REAL
)", ct);
        // Copies by naming every column rather than using SELECT *. ADD COLUMN appends at the end,
        // so the old table's physical column order can differ from the new one, and a positional
        // copy would put values in the wrong columns. Each listed column must exist in
        // runner_jobs_old, or the statement fails.
        await ExecAsync(conn, @"INSERT INTO runner_jobs
    (id, runner_id, runner_group_id, runner_name, target_type, target_id, target_name, payload, status,
     created_at, started_at, finished_at, exit_code, log_tail, queue_execution_id, queue_item_order,
     attempt_number, workflow_execution_id, workflow_node_id, is_dry_run, asset_environment, bot_version,
     payload_encrypted, reported_hash, hash_matched, action_tally_json, time_saved_seconds)
SELECT
    id, runner_id, runner_group_id, runner_name, target_type, target_id, target_name, payload, status,
    created_at, started_at, finished_at, exit_code, log_tail, queue_execution_id, queue_item_order,
    attempt_number, workflow_execution_id, workflow_node_id, is_dry_run, asset_environment, bot_version,
    payload_encrypted, reported_hash, hash_matched, action_tally_json, time_saved_seconds
FROM runner_jobs_old", ct);
        // Dropped only after the copy has succeeded. If the copy throws, runner_jobs_old stays in
        // place next to the new, empty runner_jobs.
        await ExecAsync(conn, "DROP TABLE runner_jobs_old", ct);
    }

    /// <summary>True when the column exists on the table and is declared NOT NULL. Sqlite only.</summary>
    private static async Task<bool> ColumnIsNotNullAsync(DbConnection conn, string table, string column, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table})";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Names compare case-insensitively, as SQLite resolves identifiers. The first matching
            // row decides the answer, and no further rows are read.
            if (r.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase))
                return r.GetInt32(3) == 1;
        }
        return false;
    }

    /// <summary>
    /// Renames only when the target name is absent and the source name is present, so repeated runs
    /// do nothing. For example, an old assets table holding value_homolog passes both checks and is
    /// renamed, while a fresh table created with value_staging stops at the first check.
    /// </summary>
    private static async Task RenameColAsync(DbConnection conn, string table, string oldName, string newName, CancellationToken ct)
    {
        if (await ColumnExistsAsync(conn, table, newName, ct)) return;
        if (!await ColumnExistsAsync(conn, table, oldName, ct)) return;
        // RENAME COLUMN keeps the column's data and definition, unlike dropping the column and
        // adding it again.
        await ExecAsync(conn, $"ALTER TABLE {table} RENAME COLUMN {oldName} TO {newName}", ct);
    }

    /// <summary>
    /// Each call is a check followed by an add, so this list only grows and its order within a
    /// table sets where new columns land. A fresh database ends up with the union of its CREATE
    /// columns and these, and entries already present in CREATE are no-ops there. Every NOT NULL
    /// definition carries a DEFAULT, which SQLite requires for ADD COLUMN and which fills the rows
    /// already present.
    /// </summary>
    private static async Task AddMissingColumnsAsync(DbConnection conn, CancellationToken ct)
    {
        // assets: some installations were created before these columns were added
        await AddCol(conn, "assets", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "assets", "description", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "assets", "bot_id", "TEXT NOT NULL DEFAULT ''", ct);

        // triggers: legacy columns
        await AddCol(conn, "triggers", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "triggers", "bot_name", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "triggers", "bot_file_path", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "triggers", "is_one_shot", "INTEGER NOT NULL DEFAULT 0", ct);

        // triggers: columns added after initial release
        await AddCol(conn, "triggers", "webhook_token", "TEXT", ct);
        await AddCol(conn, "triggers", "watch_events", "INTEGER NOT NULL DEFAULT 1", ct);
        await AddCol(conn, "triggers", "email_host", "TEXT", ct);
        await AddCol(conn, "triggers", "email_port", "INTEGER NOT NULL DEFAULT 993", ct);
        await AddCol(conn, "triggers", "email_use_ssl", "INTEGER NOT NULL DEFAULT 1", ct);
        await AddCol(conn, "triggers", "email_user", "TEXT", ct);
        await AddCol(conn, "triggers", "email_password", "TEXT", ct);
        await AddCol(conn, "triggers", "email_poll_minutes", "INTEGER NOT NULL DEFAULT 5", ct);

        // triggers: email filters, hotkey, process and idle settings
        await AddCol(conn, "triggers", "email_filter_from", "TEXT", ct);
        await AddCol(conn, "triggers", "email_filter_subject", "TEXT", ct);
        await AddCol(conn, "triggers", "email_filter_body", "TEXT", ct);
        // This column is not in the triggers CREATE statement, so fresh databases get it from here
        // as well. The same holds for webhook_token, email_filter_attachment_ext, last_fired_at,
        // cron_timezone and asset_environment.
        await AddCol(conn, "triggers", "email_filter_has_attachment", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddCol(conn, "triggers", "email_filter_attachment_ext", "TEXT", ct);
        await AddCol(conn, "triggers", "email_mark_as_read", "INTEGER NOT NULL DEFAULT 1", ct);
        await AddCol(conn, "triggers", "email_move_to_folder", "TEXT", ct);
        await AddCol(conn, "triggers", "hotkey_key1", "TEXT", ct);
        await AddCol(conn, "triggers", "hotkey_key2", "TEXT", ct);
        await AddCol(conn, "triggers", "hotkey_key3", "TEXT", ct);
        await AddCol(conn, "triggers", "process_name", "TEXT", ct);
        await AddCol(conn, "triggers", "window_title", "TEXT", ct);
        await AddCol(conn, "triggers", "process_event", "TEXT NOT NULL DEFAULT 'Started'", ct);
        await AddCol(conn, "triggers", "idle_minutes", "INTEGER NOT NULL DEFAULT 15", ct);
        await AddCol(conn, "triggers", "removed", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddCol(conn, "triggers", "runner_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "triggers", "last_fired_at", "TEXT", ct);
        await AddCol(conn, "triggers", "cron_timezone", "TEXT", ct);

        // users
        await AddCol(conn, "users", "password_hash", "TEXT NOT NULL DEFAULT ''", ct);

        // executions
        await AddCol(conn, "executions", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "executions", "bot_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "executions", "bot_name", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "executions", "error_message", "TEXT", ct);
        await AddCol(conn, "executions", "healing_suggestion", "TEXT", ct);
        await AddCol(conn, "executions", "queue_execution_id", "TEXT", ct);

        // queues
        await AddCol(conn, "queues", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "queues", "description", "TEXT", ct);
        await AddCol(conn, "queues", "removed", "INTEGER NOT NULL DEFAULT 0", ct);

        // queue_items
        await AddCol(conn, "queue_items", "item_type", "TEXT NOT NULL DEFAULT 'Bot'", ct);
        await AddCol(conn, "queue_items", "bot_name", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "queue_items", "bot_file_path", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "queue_items", "workflow_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "queue_items", "workflow_name", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "queue_items", "runner_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "queue_items", "runner_name", "TEXT NOT NULL DEFAULT ''", ct);

        // queue_executions
        await AddCol(conn, "queue_executions", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "queue_executions", "queue_name", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "queue_executions", "triggered_by", "TEXT", ct);

        // workflow_executions
        await AddCol(conn, "workflow_executions", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "workflow_executions", "error_message", "TEXT", ct);
        await AddCol(conn, "workflow_executions", "log_tail", "TEXT", ct);
        await AddCol(conn, "workflow_executions", "current_node_id", "TEXT", ct);
        await AddCol(conn, "workflow_executions", "content_json", "TEXT NOT NULL DEFAULT '{}'", ct);

        // queue_executions: workflow step tracking
        await AddCol(conn, "queue_executions", "workflow_execution_id", "TEXT", ct);
        await AddCol(conn, "queue_executions", "workflow_node_id", "TEXT", ct);

        // runners
        await AddCol(conn, "runners", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "runners", "description", "TEXT NOT NULL DEFAULT ''", ct);

        // runner_jobs
        await AddCol(conn, "runner_jobs", "runner_name", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "runner_jobs", "target_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "runner_jobs", "target_name", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "runner_jobs", "payload", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "runner_jobs", "log_tail", "TEXT", ct);
        // The runner_jobs CREATE statement is short, so on a fresh database columns such as this
        // one, attempt_number and the workflow ids are actually added here rather than skipped.
        await AddCol(conn, "runner_jobs", "queue_execution_id", "TEXT", ct);
        await AddCol(conn, "runner_jobs", "queue_item_order", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddCol(conn, "runner_jobs", "attempt_number", "INTEGER NOT NULL DEFAULT 1", ct);
        await AddCol(conn, "runner_jobs", "workflow_execution_id", "TEXT", ct);
        await AddCol(conn, "runner_jobs", "workflow_node_id", "TEXT", ct);

        // queue_executions: item iteration state
        await AddCol(conn, "queue_executions", "next_item_order", "INTEGER NOT NULL DEFAULT 1", ct);
        // Queue executions that already exist on an upgrade receive next_item_order 1,
        // current_attempt 1 and pending_async_jobs 0 from these defaults.
        await AddCol(conn, "queue_executions", "current_attempt", "INTEGER NOT NULL DEFAULT 1", ct);
        await AddCol(conn, "queue_executions", "pending_async_jobs", "INTEGER NOT NULL DEFAULT 0", ct);

        // pending_executions
        await AddCol(conn, "pending_executions", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);

        // workflows
        await AddCol(conn, "workflows", "workspace_id", "TEXT NOT NULL DEFAULT ''", ct);
        // Existing workflow rows receive '{}', an empty JSON object, rather than an empty string.
        await AddCol(conn, "workflows", "content_json", "TEXT NOT NULL DEFAULT '{}'", ct);
        await AddCol(conn, "workflows", "removed", "INTEGER NOT NULL DEFAULT 0", ct);

        // bots: origin tagging (Studio / Botcity) and bot storage type
        await AddCol(conn, "bots", "storage_type", "TEXT NOT NULL DEFAULT 'Generated'", ct);
        await AddCol(conn, "bots", "artifact_backend", "TEXT NOT NULL DEFAULT 'Filesystem'", ct);
        await AddCol(conn, "bots", "artifact_path", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "bots", "artifact_version", "INTEGER NOT NULL DEFAULT 1", ct);
        await AddCol(conn, "bots", "origin", "TEXT NOT NULL DEFAULT 'Studio'", ct);
        await AddCol(conn, "bots", "runner_id", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "bots", "notifications_json", "TEXT NOT NULL DEFAULT ''", ct);

        // runner_jobs: dry run flag (Studio preview runs)
        await AddCol(conn, "runner_jobs", "is_dry_run", "INTEGER NOT NULL DEFAULT 0", ct);

        // runner replica pool: resolve by runner group
        await AddCol(conn, "runner_jobs", "runner_group_id", "TEXT", ct);

        // environments: which value set of an asset/credential executes against
        await AddCol(conn, "runner_jobs", "asset_environment", "TEXT NOT NULL DEFAULT 'Dev'", ct);
        // blue/green: versao do bot gravada no despacho (0 = nao registrado)
        await AddCol(conn, "runner_jobs", "bot_version", "INTEGER NOT NULL DEFAULT 0", ct);
        // preview-update (dry run reopen): agent-browser DOM snapshot of the bot's URL
        await AddCol(conn, "bot_versions", "session_content", "TEXT", ct);
        // Environment onto the rest of the action hierarchy
        // Dispatch is authoritative; the parent rows carry the same value so the
        // listing pages can display what an execution was run against without
        // joining through runner_jobs.
        await AddCol(conn, "triggers", "asset_environment", "TEXT NOT NULL DEFAULT 'Dev'", ct);
        // On an older database, every existing trigger, queue and workflow execution row gets
        // 'Dev' from the default. ADD COLUMN does not read the environment stored on the related
        // runner_jobs rows.
        await AddCol(conn, "queues", "asset_environment", "TEXT NOT NULL DEFAULT 'Dev'", ct);
        await AddCol(conn, "workflow_executions", "asset_environment", "TEXT NOT NULL DEFAULT 'Dev'", ct);

        // runner groups applied to the rest of the action hierarchy
        await AddCol(conn, "bots", "runner_group_id", "TEXT", ct);
        // bots, queue_items and trigger_bots all declare runner_group_id in their CREATE
        // statements already, so these three calls change only databases created before that.
        await AddCol(conn, "queue_items", "runner_group_id", "TEXT", ct);
        await AddCol(conn, "trigger_bots", "runner_group_id", "TEXT", ct);

        // Agent-side decryption: payload on runner_jobs is now ECDH(P-256)+HKDF+AES-256-GCM
        // encrypted to the agent's public key (replaces the fleet-wide workspace AES key).
        // Backfill default is 1 (encrypted) for any rows enqueued before this flag existed.
        await AddCol(conn, "runner_jobs", "payload_encrypted", "INTEGER NOT NULL DEFAULT 1", ct);

        // Strict mode: server-side hash integrity verification (anti-MITM)
        await AddCol(conn, "bots", "last_known_hash", "TEXT NOT NULL DEFAULT ''", ct);
        await AddCol(conn, "bots", "strict_mode_enabled", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddCol(conn, "bots", "last_verified_at", "TEXT", ct);
        await AddCol(conn, "runner_jobs", "reported_hash", "TEXT", ct);
        // Left nullable, so jobs recorded before this column existed read NULL rather than a 0
        // that would look like a failed match.
        await AddCol(conn, "runner_jobs", "hash_matched", "INTEGER", ct);
        await AddCol(conn, "bot_versions", "hash", "TEXT", ct);

        // Existing workspaces start with the default of 300 and a NULL sync time until another
        // part of the application writes these columns.
        await AddCol(conn, "workspaces", "cached_execution_limit", "INTEGER NOT NULL DEFAULT 300", ct);
        await AddCol(conn, "workspaces", "cached_limit_synced_at", "TEXT", ct);

        await AddCol(conn, "runner_jobs", "action_tally_json", "TEXT", ct);
        await AddCol(conn, "runner_jobs", "time_saved_seconds", "REAL", ct);
        await AddCol(conn, "bots", "time_saved_override_seconds", "REAL", ct);
        await AddCol(conn, "bots", "automation_kind", "TEXT NOT NULL DEFAULT 'Web'", ct);
        await AddCol(conn, "runners", "os_family", "TEXT NOT NULL DEFAULT 'Unknown'", ct);

        // --- IA usage + error analysis telemetry (Sub-project 2) ---
        await AddCol(conn, "bots", "ai_error_analysis_enabled", "INTEGER NOT NULL DEFAULT 0", ct);
        await AddCol(conn, "bots", "ai_error_analysis_key_id", "TEXT", ct);
    }

    /// <summary>
    /// The column is appended at the end of the table, so an upgraded table's physical column order
    /// differs from a freshly created one. The definition text is placed verbatim after the column
    /// name.
    /// </summary>
    private static async Task AddCol(DbConnection conn, string table, string column, string definition, CancellationToken ct)
    {
            // A missing table reads as a missing column, and the ALTER would then fail. The CREATE
            // statements run first so that every table named in AddMissingColumnsAsync already
            // exists.
            if (await ColumnExistsAsync(conn, table, column, ct)) return;
            await ExecAsync(conn, $"ALTER TABLE {table} ADD COLUMN {column} {definition}", ct);
    }

    private static async Task<bool> ColumnExistsAsync(DbConnection conn, string table, string column, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // Detection rests on the concrete connection type alone. Anything that is not a
        // Microsoft.Data.Sqlite connection takes the information_schema branch.
        var isSqlite = conn is Microsoft.Data.Sqlite.SqliteConnection;
        if (isSqlite)
            cmd.CommandText = $"PRAGMA table_info({table})";
        else
            cmd.CommandText = "SELECT COUNT(*) FROM information_schema.columns\nWHERE table_name = @t AND column_name = @c";

        if (isSqlite)
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Case-insensitive match that returns on the first hit without reading the
                // remaining rows.
                if (r.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        else
        {
            // Here table and column are passed as parameters rather than placed into the text.
            // They are compared with = against the names as the catalog stores them, so case
            // matters; every name used in this file is lower case.
            cmd.AddParam("@t", table);
            cmd.AddParam("@c", column);
            var result = await cmd.ExecuteScalarAsync(ct);
            // COUNT(*) comes back as a provider-specific integer type, and Convert.ToInt32 turns
            // it into an int. Any count above zero means the column was found.
            return Convert.ToInt32(result) > 0;
        }
    }

    /// <summary>
    /// Makes sure each listed import name has a system-flagged row in python_libraries. Each row is
    /// checked before it is inserted, so later starts add nothing new.
    /// </summary>
    private static async Task SeedSystemLibrariesAsync(DbConnection conn, CancellationToken ct)
    {
        // Pairs of import name and pip package name. The import name is what the existence check
        // matches, and the pip name is what gets stored. The two differ for several entries; for
        // example, bs4 comes from beautifulsoup4.
        var libs = new[]
        {
            ("playwright", "playwright"),
            ("openpyxl", "openpyxl"),
            ("pandas", "pandas"),
            ("requests", "requests"),
            ("bs4", "beautifulsoup4"),
            ("lxml", "lxml"),
            ("psycopg2", "psycopg2-binary"),
            ("sqlalchemy", "SQLAlchemy"),
            ("PIL", "Pillow"),
            ("dotenv", "python-dotenv"),
            ("pyautogui", "pyautogui"),
            ("pynput", "pynput"),
            ("pywinauto", "pywinauto"),
            ("win32gui", "pywin32"),
            ("comtypes", "comtypes"),
        };

        // Each pair runs its own check and insert, with no batching. A failure on one entry leaves
        // the earlier entries inserted, and later ones are not attempted.
        foreach (var (importName, pipPackage) in libs)
        {
            await using var check = conn.CreateCommand();
            // Only rows with is_system = 1 count. A non-system row with the same import name
            // therefore does not block the system row. pip_package is not compared, so changing a
            // pair above never updates a row that already exists.
            check.CommandText = "SELECT COUNT(*) FROM python_libraries WHERE import_name = @imp AND is_system = 1";
            check.AddParam("@imp", importName);
            var existingObj = await check.ExecuteScalarAsync(ct);
            // Converted as in ColumnExistsAsync, because the COUNT result type depends on the
            // provider.
            var existing = Convert.ToInt32(existingObj);
            if (existing > 0) continue;

            await using var cmd = conn.CreateCommand();
            // System rows go in already 'Approved', with added_by and approved_by both 'system'
            // and an empty version_range.
            cmd.CommandText = """
                INSERT INTO python_libraries
                    (id, workspace_id, import_name, pip_package, version_range, status, is_system, added_by, approved_by, created_at)
                VALUES
                    (@id, '', @imp, @pip, '', 'Approved', 1, 'system', 'system', @now)
                """;
            // A new GUID string for each row serves as the TEXT primary key.
            cmd.AddParam("@id", Guid.NewGuid().ToString());
            cmd.AddParam("@imp", importName);
            cmd.AddParam("@pip", pipPackage);
            // UTC in the round-trip "O" format, a fixed-width ISO 8601 string that sorts in time
            // order when compared as TEXT.
            cmd.AddParam("@now", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Runs a single statement with no parameters and discards the affected-row count. Callers pass
    /// complete SQL text, with any table or column names already written in.
    /// </summary>
    private static async Task ExecAsync(DbConnection conn, string sql, CancellationToken ct = default)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Every entry is CREATE TABLE IF NOT EXISTS and none declares a foreign key, so list order
    /// does not matter and reruns do nothing. These definitions describe only what a new table
    /// starts with; later columns for these tables come from AddMissingColumnsAsync. Only TEXT and
    /// INTEGER types appear, so the same text runs on both providers. Timestamps are stored as
    /// TEXT, and flags as 0 or 1 integers.
    /// </summary>
    private static IEnumerable<string> CreateTableStatements() =>
    [
        """
        CREATE TABLE IF NOT EXISTS users (
            email         TEXT PRIMARY KEY,
            display_name  TEXT NOT NULL DEFAULT '',
            password_hash TEXT NOT NULL DEFAULT '',
            created_at    TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS workspaces (
            id          TEXT PRIMARY KEY,
            name        TEXT NOT NULL,
            owner_email TEXT NOT NULL,
            created_at  TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS workspace_members (
            workspace_id TEXT NOT NULL,
            user_email   TEXT NOT NULL,
            role         TEXT NOT NULL DEFAULT 'Dev',
            invited_at   TEXT NOT NULL,
            accepted_at  TEXT,
            PRIMARY KEY (workspace_id, user_email)
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS bots (
            id                  TEXT PRIMARY KEY,
            workspace_id        TEXT NOT NULL DEFAULT '',
            name                TEXT NOT NULL,
            url                 TEXT NOT NULL DEFAULT '',
            source_type         TEXT NOT NULL DEFAULT 'None',
            file_path           TEXT NOT NULL DEFAULT '',
            sheet_name          TEXT NOT NULL DEFAULT '',
            separator           TEXT NOT NULL DEFAULT ';',
            connection_string   TEXT NOT NULL DEFAULT '',
            table_name          TEXT NOT NULL DEFAULT '',
            bot_file_path       TEXT NOT NULL DEFAULT '',
            session_id          TEXT NOT NULL DEFAULT '',
            selected_ai_key_id  TEXT NOT NULL DEFAULT '',
            output_target       TEXT NOT NULL DEFAULT 'None',
            output_file_path    TEXT NOT NULL DEFAULT '',
            output_sheet_name   TEXT NOT NULL DEFAULT '',
            enable_screenshots  INTEGER NOT NULL DEFAULT 0,
            download_folder     TEXT NOT NULL DEFAULT '',
            on_error_behavior   TEXT NOT NULL DEFAULT 'StopBot',
            on_error_retry_count INTEGER NOT NULL DEFAULT 3,
            is_removed          INTEGER NOT NULL DEFAULT 0,
            origin              TEXT NOT NULL DEFAULT 'Studio',
            artifact_backend    TEXT NOT NULL DEFAULT 'Filesystem',
            artifact_path       TEXT NOT NULL DEFAULT '',
            artifact_version    INTEGER NOT NULL DEFAULT 1,
            runner_id           TEXT NOT NULL DEFAULT '',
            runner_group_id     TEXT,
            created_at          TEXT NOT NULL,
            updated_at          TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS workspace_preferences (
            workspace_id              TEXT PRIMARY KEY,
            bot_output_folder         TEXT NOT NULL DEFAULT '',
            default_ai_provider       TEXT NOT NULL DEFAULT 'OpenAI',
            language                  TEXT NOT NULL DEFAULT 'pt-BR',
            find_retries              INTEGER NOT NULL DEFAULT 2,
            default_webhook_url       TEXT NOT NULL DEFAULT '',
            email_smtp_host           TEXT NOT NULL DEFAULT '',
            email_smtp_port           INTEGER NOT NULL DEFAULT 587,
            email_smtp_user           TEXT NOT NULL DEFAULT '',
            email_smtp_password       TEXT NOT NULL DEFAULT '',
            email_use_tls             INTEGER NOT NULL DEFAULT 1,
            default_artifact_backend  TEXT NOT NULL DEFAULT 'Filesystem',
            filesystem_root           TEXT NOT NULL DEFAULT '',
            s3_endpoint               TEXT NOT NULL DEFAULT '',
            s3_bucket                 TEXT NOT NULL DEFAULT '',
            s3_access_key             TEXT NOT NULL DEFAULT '',
            s3_secret_key             TEXT NOT NULL DEFAULT ''
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS assets (
            id            TEXT PRIMARY KEY,
            workspace_id  TEXT NOT NULL DEFAULT '',
            bot_id        TEXT NOT NULL DEFAULT '',
            name          TEXT NOT NULL,
            group_name    TEXT NOT NULL DEFAULT 'GLOBAL',
            is_credential INTEGER NOT NULL DEFAULT 0,
            value_prod    TEXT NOT NULL DEFAULT '',
            value_staging TEXT NOT NULL DEFAULT '',
            value_dev     TEXT NOT NULL DEFAULT '',
            description   TEXT NOT NULL DEFAULT '',
            created_at    TEXT NOT NULL,
            updated_at    TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS triggers (
            id                   TEXT PRIMARY KEY,
            workspace_id         TEXT NOT NULL DEFAULT '',
            bot_id               TEXT NOT NULL DEFAULT '',
            bot_name             TEXT NOT NULL DEFAULT '',
            bot_file_path        TEXT NOT NULL DEFAULT '',
            trigger_type         TEXT NOT NULL,
            is_enabled           INTEGER NOT NULL DEFAULT 1,
            is_one_shot          INTEGER NOT NULL DEFAULT 0,
            cron_expr            TEXT,
            watch_folder         TEXT,
            file_filter          TEXT,
            watch_events         INTEGER NOT NULL DEFAULT 1,
            webhook_port         INTEGER NOT NULL DEFAULT 8765,
            email_host           TEXT,
            email_port           INTEGER NOT NULL DEFAULT 993,
            email_use_ssl        INTEGER NOT NULL DEFAULT 1,
            email_user           TEXT,
            email_password       TEXT,
            email_poll_minutes   INTEGER NOT NULL DEFAULT 5,
            email_filter_from    TEXT,
            email_filter_subject TEXT,
            email_filter_body    TEXT,
            email_mark_as_read   INTEGER NOT NULL DEFAULT 1,
            email_move_to_folder TEXT,
            hotkey_key1          TEXT,
            hotkey_key2          TEXT,
            hotkey_key3          TEXT,
            process_name         TEXT,
            window_title         TEXT,
            process_event        TEXT NOT NULL DEFAULT 'Started',
            idle_minutes         INTEGER NOT NULL DEFAULT 15,
            runner_id            TEXT NOT NULL DEFAULT '',
            removed              INTEGER NOT NULL DEFAULT 0,
            created_at           TEXT NOT NULL,
            updated_at           TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS executions (
            id                 TEXT PRIMARY KEY,
            workspace_id       TEXT NOT NULL DEFAULT '',
            trigger_id         TEXT NOT NULL,
            bot_id             TEXT NOT NULL DEFAULT '',
            bot_name           TEXT NOT NULL DEFAULT '',
            started_at         TEXT NOT NULL,
            finished_at        TEXT,
            exit_code          INTEGER,
            status             TEXT NOT NULL,
            log_tail           TEXT,
            error_message      TEXT,
            screenshot_path    TEXT,
            healing_suggestion TEXT,
            queue_execution_id TEXT
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS trigger_bots (
            id                TEXT PRIMARY KEY,
            trigger_id        TEXT NOT NULL,
            item_type         TEXT NOT NULL DEFAULT 'Bot',
            bot_id            TEXT NOT NULL,
            bot_name          TEXT NOT NULL,
            bot_file_path     TEXT NOT NULL,
            queue_id          TEXT NOT NULL DEFAULT '',
            queue_name        TEXT NOT NULL DEFAULT '',
            runner_id         TEXT NOT NULL DEFAULT '',
            runner_group_id   TEXT,
            runner_name       TEXT NOT NULL DEFAULT '',
            exec_order        INTEGER NOT NULL DEFAULT 0,
            run_in_background INTEGER NOT NULL DEFAULT 0,
            stop_on_error     INTEGER NOT NULL DEFAULT 1
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS queues (
            id           TEXT PRIMARY KEY,
            workspace_id TEXT NOT NULL DEFAULT '',
            name         TEXT NOT NULL,
            description  TEXT,
            is_enabled   INTEGER NOT NULL DEFAULT 1,
            removed      INTEGER NOT NULL DEFAULT 0,
            created_at   TEXT NOT NULL,
            updated_at   TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS queue_items (
            id                  TEXT PRIMARY KEY,
            queue_id            TEXT NOT NULL,
            item_type           TEXT NOT NULL DEFAULT 'Bot',
            bot_id              TEXT NOT NULL,
            bot_name            TEXT NOT NULL DEFAULT '',
            bot_file_path       TEXT NOT NULL DEFAULT '',
            workflow_id         TEXT NOT NULL DEFAULT '',
            workflow_name       TEXT NOT NULL DEFAULT '',
            runner_id           TEXT NOT NULL DEFAULT '',
            runner_group_id     TEXT,
            runner_name         TEXT NOT NULL DEFAULT '',
            item_order          INTEGER NOT NULL,
            retry_count         INTEGER NOT NULL DEFAULT 0,
            on_failure          TEXT NOT NULL DEFAULT 'StopQueue',
            delay_after_seconds INTEGER NOT NULL DEFAULT 0,
            created_at          TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS queue_executions (
            id              TEXT PRIMARY KEY,
            workspace_id    TEXT NOT NULL DEFAULT '',
            queue_id        TEXT NOT NULL,
            queue_name      TEXT NOT NULL DEFAULT '',
            status          TEXT NOT NULL DEFAULT 'Running',
            started_at      TEXT NOT NULL,
            finished_at     TEXT,
            total_items     INTEGER NOT NULL DEFAULT 0,
            completed_items INTEGER NOT NULL DEFAULT 0,
            failed_items    INTEGER NOT NULL DEFAULT 0,
            skipped_items   INTEGER NOT NULL DEFAULT 0,
            triggered_by    TEXT
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS pending_executions (
            id            TEXT PRIMARY KEY,
            workspace_id  TEXT NOT NULL DEFAULT '',
            target_type   TEXT NOT NULL,
            target_id     TEXT NOT NULL,
            target_name   TEXT NOT NULL,
            bot_file_path TEXT,
            priority      INTEGER NOT NULL DEFAULT 0,
            enqueued_at   TEXT NOT NULL,
            requested_by  TEXT
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS runners (
            id            TEXT PRIMARY KEY,
            workspace_id  TEXT NOT NULL DEFAULT '',
            name          TEXT NOT NULL,
            description   TEXT NOT NULL DEFAULT '',
            api_key_hash  TEXT NOT NULL,
            hostname      TEXT,
            platform      TEXT,
            last_seen_at  TEXT,
            status        TEXT NOT NULL DEFAULT 'Offline',
            port          INTEGER NOT NULL DEFAULT 8766,
            created_at    TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS runner_jobs (
            id          TEXT PRIMARY KEY,
            runner_id   TEXT,
            runner_name TEXT NOT NULL DEFAULT '',
            target_type TEXT NOT NULL,
            target_id   TEXT NOT NULL DEFAULT '',
            target_name TEXT NOT NULL DEFAULT '',
            payload     TEXT NOT NULL DEFAULT '',
            status      TEXT NOT NULL DEFAULT 'Pending',
            created_at  TEXT NOT NULL,
            started_at  TEXT,
            finished_at TEXT,
            exit_code   INTEGER,
            log_tail    TEXT
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS workflow_executions (
            id            TEXT PRIMARY KEY,
            workspace_id  TEXT NOT NULL DEFAULT '',
            workflow_id   TEXT NOT NULL,
            workflow_name TEXT NOT NULL,
            status        TEXT NOT NULL DEFAULT 'Running',
            started_at    TEXT NOT NULL,
            finished_at   TEXT,
            log_tail      TEXT,
            error_message TEXT
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS workflows (
            id           TEXT PRIMARY KEY,
            workspace_id TEXT NOT NULL DEFAULT '',
            name         TEXT NOT NULL,
            content_json TEXT NOT NULL DEFAULT '{}',
            removed      INTEGER NOT NULL DEFAULT 0,
            created_at   TEXT NOT NULL,
            updated_at   TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS workspace_llm_keys (
            id             TEXT PRIMARY KEY,
            workspace_id   TEXT NOT NULL,
            provider       TEXT NOT NULL,
            label          TEXT NOT NULL DEFAULT '',
            encrypted_key  TEXT NOT NULL,
            created_at     TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS bot_versions (
            id           TEXT PRIMARY KEY,
            bot_id       TEXT NOT NULL,
            workspace_id TEXT NOT NULL,
            version      INTEGER NOT NULL,
            content      TEXT NOT NULL DEFAULT '',
            saved_at     TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS audit_log (
            id          TEXT PRIMARY KEY,
            workspace_id TEXT NOT NULL,
            user_email  TEXT NOT NULL DEFAULT '',
            action      TEXT NOT NULL,
            entity_type TEXT NOT NULL,
            entity_id   TEXT NOT NULL,
            entity_name TEXT NOT NULL DEFAULT '',
            details     TEXT,
            created_at  TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS workspace_invites (
            id           TEXT PRIMARY KEY,
            workspace_id TEXT NOT NULL,
            email        TEXT NOT NULL,
            role         TEXT NOT NULL DEFAULT 'Dev',
            invited_by   TEXT NOT NULL,
            token        TEXT NOT NULL UNIQUE,
            expires_at   TEXT NOT NULL,
            used_at      TEXT,
            created_at   TEXT NOT NULL
        )
        """,
        // Bibliotecas Python aprovadas (scan de segurança antes do runner)
        """
        CREATE TABLE IF NOT EXISTS python_libraries (
            id            TEXT PRIMARY KEY,
            workspace_id  TEXT NOT NULL DEFAULT '',
            import_name   TEXT NOT NULL,
            pip_package   TEXT NOT NULL,
            version_range TEXT NOT NULL DEFAULT '',
            status        TEXT NOT NULL DEFAULT 'Approved',
            is_system     INTEGER NOT NULL DEFAULT 0,
            added_by      TEXT NOT NULL DEFAULT '',
            approved_by   TEXT NOT NULL DEFAULT '',
            created_at    TEXT NOT NULL
        )
        """,
        // Runner Groups: logical pool that resolves to runners at dispatch time
        """
        CREATE TABLE IF NOT EXISTS runner_groups (
            id           TEXT PRIMARY KEY,
            workspace_id TEXT NOT NULL DEFAULT '',
            name         TEXT NOT NULL,
            description  TEXT NOT NULL DEFAULT '',
            created_at   TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS runner_group_members (
            group_id  TEXT NOT NULL,
            runner_id TEXT NOT NULL,
            PRIMARY KEY (group_id, runner_id)
        )
        """,
        // Billing: usage counter + control-plane cache
        """
        CREATE TABLE IF NOT EXISTS workspace_usage (
            workspace_id    TEXT NOT NULL,
            year_month      TEXT NOT NULL,
            execution_count INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (workspace_id, year_month)
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS owner_usage_cache (
            owner_email     TEXT PRIMARY KEY,
            execution_limit INTEGER NOT NULL DEFAULT 300,
            execution_count INTEGER NOT NULL DEFAULT 0,
            block_run       INTEGER NOT NULL DEFAULT 0,
            synced_at       TEXT
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS usage_report_outbox (
            id          TEXT PRIMARY KEY,
            owner_email TEXT NOT NULL,
            occurred_at TEXT NOT NULL,
            count       INTEGER NOT NULL DEFAULT 1
        )
        """,
        // --- IA usage + error analysis telemetry (Sub-project 2) ---
        // Per-run error report: error context, paths of the captured artifacts and
        // the IA analysis status/result.
        """
        CREATE TABLE IF NOT EXISTS bot_error_reports (
            id                    TEXT PRIMARY KEY,
            workspace_id          TEXT NOT NULL DEFAULT '',
            job_id                TEXT NOT NULL,
            bot_id                TEXT NOT NULL DEFAULT '',
            bot_name              TEXT NOT NULL DEFAULT '',
            error_message         TEXT NOT NULL DEFAULT '',
            screenshot_path       TEXT,
            page_source_path      TEXT,
            analysis_status       TEXT NOT NULL DEFAULT 'none',
            analysis_description  TEXT,
            analysis_cause        TEXT,
            analysis_suggestion   TEXT,
            created_at            TEXT NOT NULL,
            analyzed_at           TEXT
        )
        """,
        // Error analysis send ledger. Each row is one error report (by ID).
        """
        CREATE TABLE IF NOT EXISTS error_analysis_outbox (
            id              TEXT PRIMARY KEY,
            error_report_id TEXT NOT NULL,
            created_at      TEXT NOT NULL
        )
        """,
        // Registro de versões de entidades: entity_versions guarda um snapshot JSON
        // completo da entidade (bot, queue, trigger, workflow).
        """
        CREATE TABLE IF NOT EXISTS entity_versions (
            id           TEXT PRIMARY KEY,
            workspace_id TEXT NOT NULL DEFAULT '',
            entity_type  TEXT NOT NULL,
            entity_id    TEXT NOT NULL,
            version      INTEGER NOT NULL,
            content_json TEXT NOT NULL,
            created_by   TEXT NOT NULL DEFAULT '',
            created_at   TEXT NOT NULL
        )
        """
    ];
}
