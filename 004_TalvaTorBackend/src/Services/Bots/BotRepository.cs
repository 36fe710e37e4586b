/*
 * Stores and loads bot records in a bots table, scoped by workspace and filtered on a soft-delete
 * flag. Each public method opens its own connection from the injected factory, runs one
 * parameterized statement, and disposes everything before returning, so calls share no state
 * beyond the database. Writes go through Bind, which turns a Bot into parameters: timestamps
 * become round-trip "O" strings, booleans become 1/0 and enums become their names. Reads go
 * through Map, which reverses that and substitutes defaults for null, missing or unparseable
 * columns.
 */
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Bots;

public class BotRepository : IBotRepository
{
    private readonly IDbConnectionFactory _db;
    public BotRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// Returns every non-removed bot in the workspace, most recently updated first; an unknown
    /// workspace yields an empty list rather than null.
    /// </summary>
    public async Task<List<Bot>> GetAllAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM bots
            WHERE workspace_id = @wid AND is_removed = 0
            ORDER BY updated_at DESC
            """;
        cmd.AddParam("@wid", workspaceId);
        var list = new List<Bot>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Both id and workspace must match, so a bot from another workspace, or one marked removed,
    /// comes back as null just like an id that does not exist.
    /// </summary>
    public async Task<Bot?> GetByIdAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM bots WHERE id = @id AND workspace_id = @wid AND is_removed = 0";
        cmd.AddParam("@id", id);
        cmd.AddParam("@wid", workspaceId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<Bot> SaveAsync(Bot bot)
    {
        // UpdatedAt is stamped before Bind runs, so the stored row and the returned object carry
        // the same time. CreatedAt is written exactly as the caller set it.
        bot.UpdatedAt = DateTime.UtcNow;
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        // Upserts on id, and on conflict only the columns listed below change. The stored
        // workspace_id, source_type, origin, artifact_backend, is_removed and created_at keep the
        // values from the first insert, so a soft-deleted bot that is saved again stays removed
        // and keeps its creation time.
        cmd.CommandText = """
            INSERT INTO bots (
                id, workspace_id, name, url, source_type, bot_file_path,
                origin, artifact_backend, artifact_path, artifact_version, runner_id, runner_group_id,
                session_id, notifications_json,
                last_known_hash, strict_mode_enabled, last_verified_at, time_saved_override_seconds,
                automation_kind,
                ai_error_analysis_enabled, ai_error_analysis_key_id,
                is_removed, created_at, updated_at)
            VALUES (
                @id, @wid, @name, @url, @stype, @bpath,
                @origin, @abackend, @apath, @aver, @rid, @rgid,
                @sid, @notif,
                @lhash, @strict, @lverified, @tsaved,
                @akind,
                @aiena, @aienkid,
                0, @cat, @uat)
            ON CONFLICT(id) DO UPDATE SET
                name               = excluded.name,
                url                = excluded.url,
                bot_file_path      = excluded.bot_file_path,
                runner_id          = excluded.runner_id,
                runner_group_id    = excluded.runner_group_id,
                artifact_path      = excluded.artifact_path,
                artifact_version   = excluded.artifact_version,
                session_id         = excluded.session_id,
                notifications_json = excluded.notifications_json,
                last_known_hash    = excluded.last_known_hash,
                strict_mode_enabled = excluded.strict_mode_enabled,
                last_verified_at   = excluded.last_verified_at,
                time_saved_override_seconds = excluded.time_saved_override_seconds,
                automation_kind    = excluded.automation_kind,
                ai_error_analysis_enabled = excluded.ai_error_analysis_enabled,
                ai_error_analysis_key_id  = excluded.ai_error_analysis_key_id,
                updated_at         = excluded.updated_at
            """;
        Bind(cmd, bot);
        await cmd.ExecuteNonQueryAsync();
        return bot;
    }

    /// <summary>
    /// Looks a bot up by id alone, across all workspaces. ExecuteScalarAsync gives null when no row
    /// matches and DBNull when the column holds NULL, and both become null here.
    /// </summary>
    public async Task<string?> GetWorkspaceIdForBotAsync(string id)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT workspace_id FROM bots WHERE id = @id AND is_removed = 0 LIMIT 1";
        cmd.AddParam("@id", id);
        var val = await cmd.ExecuteScalarAsync();
        return val is null or DBNull ? null : val.ToString();
    }

    /// <summary>
    /// Soft delete: the row stays in the table with is_removed = 1, which every read in this class
    /// excludes. An id or workspace that matches nothing updates no row and raises no error.
    /// </summary>
    public async Task DeleteAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE bots SET is_removed = 1, updated_at = @uat
            WHERE id = @id AND workspace_id = @wid
            """;
        cmd.AddParam("@id", id);
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@uat", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Parameter names must match the placeholders in SaveAsync. Nullable values are sent as DBNull
    /// so the column gets NULL, and timestamps are written as round-trip strings so Map can read
    /// them back with DateTime.Parse.
    /// </summary>
    private static void Bind(System.Data.Common.DbCommand cmd, Bot bot)
    {
        cmd.AddParam("@id",     bot.Id);
        cmd.AddParam("@wid",    bot.WorkspaceId);
        cmd.AddParam("@name",   bot.Name);
        cmd.AddParam("@url",    bot.Url);
        cmd.AddParam("@stype",  bot.SourceType);
        cmd.AddParam("@bpath",  bot.BotFilePath);
        cmd.AddParam("@origin", bot.Origin.ToString());
        cmd.AddParam("@abackend", bot.ArtifactBackend.ToString());
        cmd.AddParam("@apath", bot.ArtifactPath);
        cmd.AddParam("@aver", bot.ArtifactVersion);
        cmd.AddParam("@rid",    bot.RunnerId);
        cmd.AddParam("@rgid",   bot.RunnerGroupId ?? (object)DBNull.Value);
        cmd.AddParam("@sid",    bot.SessionId);
        cmd.AddParam("@notif",  bot.NotificationsJson);
        cmd.AddParam("@lhash",  bot.LastKnownHash);
        // Booleans are stored as 1 or 0, the form Map tests with I(...) == 1.
        cmd.AddParam("@strict", bot.StrictModeEnabled ? 1 : 0);
        cmd.AddParam("@lverified", bot.LastVerifiedAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.AddParam("@tsaved", bot.TimeSavedOverrideSeconds ?? (object)DBNull.Value);
        cmd.AddParam("@akind", bot.AutomationKind.ToString());
        cmd.AddParam("@aiena", bot.AiErrorAnalysisEnabled ? 1 : 0);
        cmd.AddParam("@aienkid", bot.AiErrorAnalysisKeyId ?? (object)DBNull.Value);
        cmd.AddParam("@cat",    bot.CreatedAt.ToString("O"));
        cmd.AddParam("@uat",    bot.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Id, workspace_id, name, created_at and updated_at are read directly and throw if NULL; every
    /// other column goes through the helpers below, which fall back to defaults. Enum text that is
    /// empty or unrecognised falls back to Studio for origin, Web for automation kind, and the
    /// enum's default value for the artifact backend.
    /// </summary>
    private static Bot Map(System.Data.Common.DbDataReader r) => new()
    {
        Id               = r.GetString(r.GetOrdinal("id")),
        WorkspaceId      = r.GetString(r.GetOrdinal("workspace_id")),
        Name             = r.GetString(r.GetOrdinal("name")),
        Url              = S(r, "url"),
        BotFilePath      = S(r, "bot_file_path"),
        SourceType       = S(r, "source_type"),
        Origin = Enum.TryParse<BotOrigin>(S(r, "origin"), out var origin) ? origin : BotOrigin.Studio,
        ArtifactBackend = Enum.TryParse<ArtifactBackend>(S(r, "artifact_backend"), out var backend)
            ? backend
            : default,
        ArtifactPath = S(r, "artifact_path"),
        ArtifactVersion = I(r, "artifact_version", 1),
        RunnerId         = S(r, "runner_id"),
        RunnerGroupId    = N(r, "runner_group_id"),
        SessionId        = S(r, "session_id"),
        NotificationsJson = S(r, "notifications_json"),
        LastKnownHash    = S(r, "last_known_hash"),
        StrictModeEnabled = I(r, "strict_mode_enabled", 0) == 1,
        LastVerifiedAt   = D(r, "last_verified_at"),
        TimeSavedOverrideSeconds = Dbl(r, "time_saved_override_seconds"),
        AutomationKind   = Enum.TryParse<BotAutomationKind>(S(r, "automation_kind"), out var ak)
            ? ak : BotAutomationKind.Web,
        AiErrorAnalysisEnabled = I(r, "ai_error_analysis_enabled", 0) == 1,
        AiErrorAnalysisKeyId   = N(r, "ai_error_analysis_key_id"),
        IsRemoved        = I(r, "is_removed", 0) == 1,
        CreatedAt        = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
        UpdatedAt        = DateTime.Parse(r.GetString(r.GetOrdinal("updated_at"))),
    };

    /// <summary>
    /// S and N do not catch exceptions, so a missing column still throws; S turns NULL into an
    /// empty string and N turns it into null.
    /// </summary>
    private static string  S(System.Data.Common.DbDataReader r, string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? "" : r.GetString(i); }
    private static string? N(System.Data.Common.DbDataReader r, string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetString(i); }
    /// <summary>
    /// I, D and Dbl catch any exception, including a missing column or a value of the wrong type,
    /// and return the fallback instead. For flags only exactly 1 means true, so a stored 2 reads as
    /// false, and a NULL artifact_version reads as 1.
    /// </summary>
    private static int     I(System.Data.Common.DbDataReader r, string col, int def) { try { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? def : r.GetInt32(i); } catch { return def; } }
    private static DateTime?  D(System.Data.Common.DbDataReader r, string col) { try { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : DateTime.Parse(r.GetString(i)); } catch { return null; } }
    private static double?    Dbl(System.Data.Common.DbDataReader r, string col) { try { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetDouble(i); } catch { return null; } }
}
