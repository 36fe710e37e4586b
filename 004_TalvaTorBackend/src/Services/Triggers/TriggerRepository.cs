/*
 * Stores triggers and their ordered child items in SQL tables through connections from
 * IDbConnectionFactory. Each public read opens its own connection and maps trigger rows with Map.
 * Once the reader is closed, it loads each trigger's items over that same connection. SaveAsync
 * upserts the trigger row, copies the first item onto the legacy single-bot columns and encrypts
 * the email password through VaultEncryptor, then replaces all item rows inside a transaction.
 * Deletion is soft (removed = 1), and every query on the triggers table that returns triggers
 * skips removed rows.
 */
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Shared.Models;
using System.Security.Cryptography;

namespace TalvaTor.Backend.Services.Triggers;

public class TriggerRepository : ITriggerRepository
{
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Encrypts the email password in EncPass on save, and decrypts it with TryDecrypt in Map on
    /// read.
    /// </summary>
    private readonly VaultEncryptor _vault;

    public TriggerRepository(IDbConnectionFactory db, VaultEncryptor vault) { _db = db; _vault = vault; }

    public async Task<List<Trigger>> GetEnabledLocalForRunnerAsync(string runnerId, string workspaceId)
    {
        // Returns local (non-Email) enabled triggers where a child bot row targets this runner.
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // DISTINCT is needed because the join yields one row per matching trigger_bots row. Two
        // items on the same runner would otherwise return the trigger twice.
        cmd.CommandText = """
            SELECT DISTINCT t.* FROM triggers t
            INNER JOIN trigger_bots tb ON tb.trigger_id = t.id
            WHERE t.workspace_id = @wid AND t.removed = 0 AND t.is_enabled = 1
              AND t.trigger_type IN ('Hotkey', 'Process', 'Idle', 'FileWatch')
              AND tb.runner_id = @rid
            ORDER BY t.created_at
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@rid", runnerId);
        var list = new List<Trigger>();
        using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync()) list.Add(Map(r, workspaceId));
        }
        // Items are loaded after the reader block has closed, so each item query runs on the same
        // connection without a reader still open. Each trigger gets all of its items, including
        // those that target other runners.
        foreach (var t in list) t.Items = await LoadItemsAsync(conn, t.Id);
        return list;
    }

    /// <summary>
    /// Not limited to one workspace, so each trigger takes its workspace id from its own row rather
    /// than from a parameter.
    /// </summary>
    public async Task<List<Trigger>> GetEnabledByTypeAsync(TriggerType type)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM triggers
            WHERE removed = 0 AND is_enabled = 1 AND trigger_type = @type
            ORDER BY created_at
            """;
        // Trigger types are stored as enum names, so the filter compares against type.ToString().
        cmd.AddParam("@type", type.ToString());
        var list = new List<Trigger>();
        using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync()) list.Add(Map(r, r.GetString(r.GetOrdinal("workspace_id"))));
        }
        foreach (var t in list) t.Items = await LoadItemsAsync(conn, t.Id);
        return list;
    }

    /// <summary>
    /// Returns disabled triggers as well as enabled ones, newest first, and issues one extra item
    /// query per trigger.
    /// </summary>
    public async Task<List<Trigger>> GetAllAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        var list = new List<Trigger>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM triggers WHERE workspace_id = @wid AND removed = 0 ORDER BY created_at DESC";
        cmd.AddParam("@wid", workspaceId);
        using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) list.Add(Map(r, workspaceId));
        foreach (var t in list) t.Items = await LoadItemsAsync(conn, t.Id);
        return list;
    }

    /// <summary>
    /// Returns null when the id does not exist, is soft-deleted, or belongs to a different
    /// workspace.
    /// </summary>
    public async Task<Trigger?> GetByIdAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM triggers WHERE id = @id AND workspace_id = @wid AND removed = 0";
        cmd.AddParam("@id", id); cmd.AddParam("@wid", workspaceId);
        Trigger? t;
        using (var r = await cmd.ExecuteReaderAsync())
        {
            // Returns before any item query, so a miss costs a single round trip.
            if (!await r.ReadAsync()) return null;
            t = Map(r, workspaceId);
        }
        t.Items = await LoadItemsAsync(conn, t.Id);
        return t;
    }

    public async Task<Trigger?> GetByIdAsync(string id)
    {
        // Looks up a trigger by ID across all workspaces.
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM triggers WHERE id = @id AND removed = 0";
        cmd.AddParam("@id", id);
        Trigger? t;
        using (var r = await cmd.ExecuteReaderAsync())
        {
            if (!await r.ReadAsync()) return null;
            // The workspace id is not known up front here, so Map receives it from the row.
            t = Map(r, r.GetString(r.GetOrdinal("workspace_id")));
        }
        t.Items = await LoadItemsAsync(conn, t.Id);
        return t;
    }

    /// <summary>
    /// Inserts a new trigger or updates the existing one, then rewrites its items. The caller's
    /// object is modified and returned.
    /// </summary>
    public async Task<Trigger> SaveAsync(Trigger t)
    {
        // UpdatedAt is set before binding, so the same value is written and returned. A webhook
        // token is created only while the token is empty: 24 random bytes become 48 uppercase hex
        // characters, and the token is kept on later saves. firstItem is null when Items is empty,
        // which makes the bot and runner columns empty strings.
        t.UpdatedAt = DateTime.UtcNow;
        // Generate webhook token on first save if not set
        if (t.TriggerType == TriggerType.Webhook && string.IsNullOrEmpty(t.WebhookToken))
            t.WebhookToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // Sync first attached item onto single-bot columns
        var firstItem = t.Items.FirstOrDefault();
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // The ON CONFLICT update omits created_at, watch_events, last_fired_at and removed, so
        // those columns keep their stored values. The WHERE clause skips the update when the
        // existing id belongs to another workspace.
        cmd.CommandText = """
            INSERT INTO triggers (
                id, workspace_id, bot_id, bot_name, bot_file_path, trigger_type, is_enabled, is_one_shot,
                cron_expr, cron_timezone, watch_folder, file_filter, watch_events, webhook_token,
                email_host, email_port, email_use_ssl, email_user, email_password, email_poll_minutes,
                email_filter_from, email_filter_subject, email_filter_body,
                email_filter_has_attachment, email_filter_attachment_ext, email_mark_as_read, email_move_to_folder,
                hotkey_key1, hotkey_key2, hotkey_key3, process_name, window_title, process_event, idle_minutes,
                runner_id, asset_environment, created_at, updated_at)
            VALUES (
                @id, @wid, @bot_id, @bot_name, @bot_path, @type, @enabled, @oneshot,
                @cron, @crontz, @folder, @filter, 1, @wtoken,
                @ehost, @eport, @essl, @euser, @epass, @epoll,
                @efrom, @esubj, @ebody,
                @ehasattach, @eattachext, @emark, @emove,
                @hk1, @hk2, @hk3, @pname, @wtitle, @pevent, @idle,
                @rid, @assetEnv, @cat, @uat)
            ON CONFLICT(id) DO UPDATE SET
                bot_id=@bot_id, bot_name=@bot_name, bot_file_path=@bot_path,
                trigger_type=@type, is_enabled=@enabled, is_one_shot=@oneshot,
                cron_expr=@cron, cron_timezone=@crontz, watch_folder=@folder, file_filter=@filter, webhook_token=@wtoken,
                email_host=@ehost, email_port=@eport, email_use_ssl=@essl,
                email_user=@euser, email_password=@epass, email_poll_minutes=@epoll,
                email_filter_from=@efrom, email_filter_subject=@esubj, email_filter_body=@ebody,
                email_filter_has_attachment=@ehasattach, email_filter_attachment_ext=@eattachext,
                email_mark_as_read=@emark, email_move_to_folder=@emove,
                hotkey_key1=@hk1, hotkey_key2=@hk2, hotkey_key3=@hk3,
                process_name=@pname, window_title=@wtitle, process_event=@pevent,
                idle_minutes=@idle, runner_id=@rid, asset_environment=@assetEnv, updated_at=@uat
            WHERE triggers.workspace_id = excluded.workspace_id
            """;
        cmd.AddParam("@id", t.Id);
        cmd.AddParam("@wid", t.WorkspaceId);
        // Bot columns mirror only the first item in list order, not the item with the lowest
        // Order.
        cmd.AddParam("@bot_id", firstItem?.BotId ?? "");
        cmd.AddParam("@bot_name", firstItem?.BotName ?? "");
        cmd.AddParam("@bot_path", firstItem?.BotFilePath ?? "");
        cmd.AddParam("@type", t.TriggerType.ToString());
        cmd.AddParam("@enabled", t.IsEnabled ? 1 : 0);
        cmd.AddParam("@oneshot", t.IsOneShot ? 1 : 0);
        // Nullable strings are bound as DBNull.Value so that the column is written as SQL NULL.
        cmd.AddParam("@cron",   (object?)t.CronExpression ?? DBNull.Value);
        cmd.AddParam("@crontz", (object?)t.CronTimeZone   ?? DBNull.Value);
        cmd.AddParam("@folder", (object?)t.WatchFolder  ?? DBNull.Value);
        cmd.AddParam("@filter", (object?)t.FileFilter   ?? DBNull.Value);
        cmd.AddParam("@wtoken", (object?)t.WebhookToken ?? DBNull.Value);
        cmd.AddParam("@ehost",  (object?)t.EmailHost    ?? DBNull.Value);
        cmd.AddParam("@eport",  t.EmailPort);
        cmd.AddParam("@essl",   t.EmailUseSsl ? 1 : 0);
        cmd.AddParam("@euser",  (object?)t.EmailUser      ?? DBNull.Value);
        // A null or empty password is written as NULL. Saving without a password therefore clears
        // any stored one.
        cmd.AddParam("@epass",  EncPass(t.EmailPassword));
        cmd.AddParam("@epoll",  t.EmailPollMinutes);
        cmd.AddParam("@efrom",  (object?)t.EmailFilterFrom    ?? DBNull.Value);
        cmd.AddParam("@esubj",  (object?)t.EmailFilterSubject ?? DBNull.Value);
        cmd.AddParam("@ebody",  (object?)t.EmailFilterBody    ?? DBNull.Value);
        cmd.AddParam("@ehasattach", t.EmailFilterHasAttachment ? 1 : 0);
        cmd.AddParam("@eattachext", (object?)t.EmailFilterAttachmentExt ?? DBNull.Value);
        cmd.AddParam("@emark",      t.EmailMarkAsRead ? 1 : 0);
        cmd.AddParam("@emove",      (object?)t.EmailMoveToFolder ?? DBNull.Value);
        cmd.AddParam("@hk1",    (object?)t.HotkeyKey1   ?? DBNull.Value);
        cmd.AddParam("@hk2",    (object?)t.HotkeyKey2   ?? DBNull.Value);
        cmd.AddParam("@hk3",    (object?)t.HotkeyKey3   ?? DBNull.Value);
        cmd.AddParam("@pname",  (object?)t.ProcessName  ?? DBNull.Value);
        cmd.AddParam("@wtitle", (object?)t.WindowTitle  ?? DBNull.Value);
        // Enums are written as names, and Map parses them back with fallbacks.
        cmd.AddParam("@pevent", t.ProcessEvent.ToString());
        cmd.AddParam("@idle",   t.IdleMinutes);
        cmd.AddParam("@rid",    firstItem?.RunnerId ?? "");
        cmd.AddParam("@assetEnv", t.AssetEnvironment.ToString());
        // The "O" round-trip format keeps the DateTimeKind. Map reads these values back with
        // RoundtripKind.
        cmd.AddParam("@cat", t.CreatedAt.ToString("O"));
        cmd.AddParam("@uat", t.UpdatedAt.ToString("O"));
        // Zero rows affected happens when the id exists under a different workspace. In that case
        // the items are left untouched and t is returned anyway.
        if (await cmd.ExecuteNonQueryAsync() == 0) return t;
        // Items are written only after the trigger row exists or has been updated. That row write
        // is not part of the item transaction.
        await SaveItemsAsync(conn, t);
        return t;
    }

    /// <summary>
    /// Filters by id only: there is no workspace or removed check, and the number of affected rows
    /// is ignored.
    /// </summary>
    public async Task UpdateLastFiredAsync(string id, DateTime firedAt)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE triggers SET last_fired_at = @at, updated_at = @uat WHERE id = @id";
        cmd.AddParam("@at",  firedAt.ToString("O"));
        cmd.AddParam("@uat", DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@id",  id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Also filters by id only, so it can change soft-deleted rows or rows in any workspace.
    /// </summary>
    public async Task SetEnabledAsync(string id, bool enabled)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE triggers SET is_enabled = @en, updated_at = @uat WHERE id = @id";
        cmd.AddParam("@en",  enabled ? 1 : 0);
        cmd.AddParam("@uat", DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Soft delete: the row stays and only removed is set, and its trigger_bots rows are kept. A
    /// mismatched workspace updates nothing, with no error.
    /// </summary>
    public async Task DeleteAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE triggers SET removed = 1, updated_at = @uat WHERE id = @id AND workspace_id = @wid";
        cmd.AddParam("@id", id); cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@uat", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    private object EncPass(string? pass) => string.IsNullOrEmpty(pass) ? DBNull.Value : _vault.Encrypt(pass);

    /// <summary>
    /// Runs on the caller's open connection, which must have no active reader. Items come back
    /// sorted by exec_order.
    /// </summary>
    private static async Task<List<TriggerItem>> LoadItemsAsync(System.Data.Common.DbConnection conn, string triggerId)
    {
        var list = new List<TriggerItem>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM trigger_bots WHERE trigger_id = @tid ORDER BY exec_order";
        cmd.AddParam("@tid", triggerId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(MapItem(r));
        return list;
    }

    /// <summary>
    /// Replaces the item set by deleting everything and then inserting. Both steps share one
    /// transaction, so if an insert throws, the transaction is disposed without a commit and the
    /// previous items remain.
    /// </summary>
    private static async Task SaveItemsAsync(System.Data.Common.DbConnection conn, Trigger t)
    {
        await using var tx = await conn.BeginTransactionAsync();
        await using var del = conn.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM trigger_bots WHERE trigger_id = @tid";
        del.AddParam("@tid", t.Id);
        await del.ExecuteNonQueryAsync();
        // exec_order comes from item.Order, not from the loop position. Items with equal Order
        // keep equal values, and their relative order is kept by the stable OrderBy.
        foreach (var item in t.Items.OrderBy(i => i.Order))
        {
            await using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            // run_in_background and stop_on_error are fixed at 0 and 1 for every item. These
            // values are not taken from TriggerItem.
            ins.CommandText = """
                INSERT INTO trigger_bots (id, trigger_id, item_type, bot_id, bot_name, bot_file_path,
                    queue_id, queue_name, runner_id, runner_group_id, runner_name, exec_order, run_in_background, stop_on_error)
                VALUES (@id, @tid, @itype, @bid, @bname, @bpath, @qid, @qname, @rid, @rgid, @rname, @ord, 0, 1)
                """;
            ins.AddParam("@id",     item.Id);
            ins.AddParam("@tid",    t.Id);
            ins.AddParam("@itype",  item.ItemType.ToString());
            ins.AddParam("@bid",    item.BotId);
            ins.AddParam("@bname",  item.BotName);
            ins.AddParam("@bpath",  item.BotFilePath);
            ins.AddParam("@qid",    item.QueueId);
            ins.AddParam("@qname",  item.QueueName);
            ins.AddParam("@rid",    item.RunnerId);
            // RunnerGroupId is the only item field that can be stored as NULL. The other fields
            // are bound as they are.
            ins.AddParam("@rgid",   (object?)item.RunnerGroupId ?? DBNull.Value);
            ins.AddParam("@rname",  item.RunnerName);
            ins.AddParam("@ord",    item.Order);
            await ins.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    /// <summary>
    /// workspaceId comes from the caller, so the workspace-scoped queries reuse their parameter
    /// instead of reading the column.
    /// </summary>
    private Trigger Map(System.Data.Common.DbDataReader r, string workspaceId)
    {
        // Returns null when the column holds DBNull, so optional text columns map to null
        // properties.
        string? S(string c) { var o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : r.GetString(o); }
        // Returns def when the column is NULL. For example, a NULL email_port becomes 993 and a
        // NULL idle_minutes becomes 15.
        int     I(string c, int def = 0) { var o = r.GetOrdinal(c); return r.IsDBNull(o) ? def : r.GetInt32(o); }

        // Missing or unknown values fall back to defaults: SSL and mark-as-read on, a 5-minute
        // poll, ProcessTriggerEvent.Started and AssetEnvironment.Prod. trigger_type uses
        // Enum.Parse and throws on an unknown name. created_at and updated_at must be non-null ISO
        // strings, or the parse fails.
        return new Trigger
        {
            Id               = r.GetString(r.GetOrdinal("id")),
            WorkspaceId      = workspaceId,
            TriggerType      = Enum.Parse<TriggerType>(r.GetString(r.GetOrdinal("trigger_type"))),
            IsEnabled        = I("is_enabled") == 1,
            IsOneShot        = I("is_one_shot") == 1,
            CronExpression   = S("cron_expr"),
            CronTimeZone     = S("cron_timezone"),
            WatchFolder      = S("watch_folder"),
            FileFilter       = S("file_filter"),
            WebhookToken     = S("webhook_token"),
            EmailHost        = S("email_host"),
            EmailPort        = I("email_port", 993),
            EmailUseSsl      = I("email_use_ssl", 1) == 1,
            EmailUser        = S("email_user"),
            EmailPassword    = S("email_password") is { } e ? _vault.TryDecrypt(e) : null,
            EmailPollMinutes = I("email_poll_minutes", 5),
            EmailFilterFrom           = S("email_filter_from"),
            EmailFilterSubject        = S("email_filter_subject"),
            EmailFilterBody           = S("email_filter_body"),
            EmailFilterHasAttachment  = I("email_filter_has_attachment", 0) == 1,
            EmailFilterAttachmentExt  = S("email_filter_attachment_ext"),
            EmailMarkAsRead           = I("email_mark_as_read", 1) == 1,
            EmailMoveToFolder         = S("email_move_to_folder"),
            LastFiredAt      = S("last_fired_at") is { } lf ? DateTime.Parse(lf, null, System.Globalization.DateTimeStyles.RoundtripKind) : null,
            HotkeyKey1       = S("hotkey_key1"),
            HotkeyKey2       = S("hotkey_key2"),
            HotkeyKey3       = S("hotkey_key3"),
            ProcessName      = S("process_name"),
            WindowTitle      = S("window_title"),
            ProcessEvent     = Enum.TryParse<ProcessTriggerEvent>(S("process_event"), out var pe) ? pe : ProcessTriggerEvent.Started,
            IdleMinutes      = I("idle_minutes", 15),
            AssetEnvironment = Enum.TryParse<AssetEnvironment>(S("asset_environment"), out var ae) ? ae : AssetEnvironment.Prod,
            CreatedAt        = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            UpdatedAt        = DateTime.Parse(r.GetString(r.GetOrdinal("updated_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        };
    }

    /// <summary>
    /// Unknown or NULL item_type values become Bot, and the queue and runner text columns default
    /// to "". bot_id, bot_name, bot_file_path and exec_order are read directly, so they must not be
    /// NULL.
    /// </summary>
    private static TriggerItem MapItem(System.Data.Common.DbDataReader r)
    {
        string? s(string c) { var o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : r.GetString(o); }
        return new TriggerItem
        {
            Id            = r.GetString(r.GetOrdinal("id")),
            ItemType      = Enum.TryParse<TriggerItemType>(s("item_type"), out var it) ? it : TriggerItemType.Bot,
            BotId         = r.GetString(r.GetOrdinal("bot_id")),
            BotName       = r.GetString(r.GetOrdinal("bot_name")),
            BotFilePath   = r.GetString(r.GetOrdinal("bot_file_path")),
            QueueId       = s("queue_id")   ?? "",
            QueueName     = s("queue_name") ?? "",
            RunnerId      = s("runner_id")  ?? "",
            RunnerGroupId = s("runner_group_id"),
            RunnerName    = s("runner_name") ?? "",
            Order         = r.GetInt32(r.GetOrdinal("exec_order")),
        };
    }
}
