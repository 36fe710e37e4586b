/*
 * Stores and loads runner records in a runners table, opening a fresh connection from the factory
 * on every call. Reads can be narrowed to one workspace. SaveAsync upserts the whole row, while
 * UpdateStatusAsync patches only the heartbeat fields. Both write enums and timestamps as text,
 * which Map parses back into a Runner. Deleting a runner also removes its rows in runner_jobs and
 * runner_group_members.
 */
using System.Data.Common;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Runners;

public class RunnerRepository : IRunnerRepository
{
    private readonly IDbConnectionFactory _db;
    public RunnerRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// A null workspaceId lists the runners of every workspace, and results come newest first by
    /// created_at.
    /// </summary>
    public async Task<List<Runner>> GetAllAsync(string? workspaceId = null)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        if (workspaceId is not null)
        {
            cmd.CommandText = "SELECT * FROM runners WHERE workspace_id = @wid ORDER BY created_at DESC";
            cmd.AddParam("@wid", workspaceId);
        }
        else
        {
            cmd.CommandText = "SELECT * FROM runners ORDER BY created_at DESC";
        }
        var list = new List<Runner>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// With a workspaceId, an id that belongs to another workspace yields null, the same as an id
    /// that doesn't exist.
    /// </summary>
    public async Task<Runner?> GetByIdAsync(string id, string? workspaceId = null)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        if (workspaceId is not null)
        {
            cmd.CommandText = "SELECT * FROM runners WHERE id = @id AND workspace_id = @wid";
            cmd.AddParam("@wid", workspaceId);
        }
        else
        {
            cmd.CommandText = "SELECT * FROM runners WHERE id = @id";
        }
        cmd.AddParam("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Matches on the stored hash, so callers pass the hash of a presented key rather than the key
    /// itself. Only the first matching row is mapped, and null means no match.
    /// </summary>
    public async Task<Runner?> GetByApiKeyHashAsync(string hash)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM runners WHERE api_key_hash = @hash";
        cmd.AddParam("@hash", hash);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task SaveAsync(Runner runner)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        // When the id already exists, only name, description, api_key_hash and port change.
        // Workspace, hostname, platform, last_seen_at, status and created_at keep their stored
        // values. os_family is not written here; UpdateStatusAsync sets it.
        cmd.CommandText = @"INSERT INTO runners (id, workspace_id, name, description, api_key_hash, hostname, platform,
                     last_seen_at, status, port, created_at)
VALUES (@id, @wid, @name, @desc, @hash, @host, @plat, @seen, @status, @port, @cat)
ON CONFLICT(id) DO UPDATE SET
    name         = excluded.name,
    description  = excluded.description,
    api_key_hash = excluded.api_key_hash,
    port         = excluded.port";
        cmd.AddParam("@id",     runner.Id);
        cmd.AddParam("@wid",    runner.WorkspaceId);
        cmd.AddParam("@name",   runner.Name);
        cmd.AddParam("@desc",   runner.Description);
        cmd.AddParam("@hash",   runner.ApiKeyHash);
        cmd.AddParam("@host",   (object?)runner.Hostname    ?? DBNull.Value);
        cmd.AddParam("@plat",   (object?)runner.Platform    ?? DBNull.Value);
        // Timestamps use the round-trip "O" format so Map can parse last_seen_at back with
        // RoundtripKind and keep the DateTime kind.
        cmd.AddParam("@seen",   (object?)runner.LastSeenAt?.ToString("O") ?? DBNull.Value);
        cmd.AddParam("@status", runner.Status.ToString());
        cmd.AddParam("@port",   runner.Port);
        cmd.AddParam("@cat",    runner.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(string id)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM runners WHERE id = @id";
        cmd.AddParam("@id", id);
        await cmd.ExecuteNonQueryAsync();

        // The job and group-membership rows are removed on the same connection after the runner
        // row, each as its own statement.
        await using var jobs = conn.CreateCommand();
        jobs.CommandText = "DELETE FROM runner_jobs WHERE runner_id = @id";
        jobs.AddParam("@id", id);
        await jobs.ExecuteNonQueryAsync();

        await using var groupMembers = conn.CreateCommand();
        groupMembers.CommandText = "DELETE FROM runner_group_members WHERE runner_id = @id";
        groupMembers.AddParam("@id", id);
        await groupMembers.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Always overwrites status and last_seen_at. hostname, platform and os_family keep their
    /// stored values when the caller passes null, because COALESCE falls back to the column when
    /// the parameter is DBNull.
    /// </summary>
    public async Task UpdateStatusAsync(string id, RunnerStatus status,
                                        DateTime lastSeen, string? hostname, string? platform)
    {
        // os_family is derived only from a non-null platform, so it is updated exactly when
        // platform is.
        var osFamily = platform is not null ? DetectOsFamily(platform) : (RunnerOsFamily?)null;
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"UPDATE runners SET
    status       = @status,
    last_seen_at = @seen,
    hostname     = COALESCE(@host, hostname),
    platform     = COALESCE(@plat, platform),
    os_family    = COALESCE(@osf, os_family)
WHERE id = @id";
        cmd.AddParam("@status", status.ToString());
        cmd.AddParam("@seen",   lastSeen.ToString("O"));
        cmd.AddParam("@host",   (object?)hostname    ?? DBNull.Value);
        cmd.AddParam("@plat",   (object?)platform    ?? DBNull.Value);
        cmd.AddParam("@osf",    (object?)osFamily?.ToString() ?? DBNull.Value);
        cmd.AddParam("@id",     id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Matching ignores case and checks Windows first. "Microsoft Windows NT" gives Windows, "Unix
    /// 5.15" or "linux-x64" gives Linux, and anything else, such as "Darwin", gives Any.
    /// </summary>
    private static RunnerOsFamily DetectOsFamily(string platform)
    {
        if (platform.Contains("Windows", StringComparison.OrdinalIgnoreCase))
            return RunnerOsFamily.Windows;
        if (platform.Contains("Unix", StringComparison.OrdinalIgnoreCase) ||
            platform.Contains("Linux", StringComparison.OrdinalIgnoreCase))
            return RunnerOsFamily.Linux;
        return RunnerOsFamily.Any;
    }

    /// <summary>
    /// Status text that fails to parse falls back to Offline, and os_family falls back to Any. Null
    /// hostname, platform and last_seen_at stay null, while created_at is parsed with default
    /// styles rather than RoundtripKind.
    /// </summary>
    private static Runner Map(DbDataReader r) => new()
    {
        Id           = r.GetString(r.GetOrdinal("id")),
        WorkspaceId  = r.GetString(r.GetOrdinal("workspace_id")),
        Name         = r.GetString(r.GetOrdinal("name")),
        Description  = r.GetString(r.GetOrdinal("description")),
        ApiKeyHash   = r.GetString(r.GetOrdinal("api_key_hash")),
        Hostname     = r.IsDBNull(r.GetOrdinal("hostname")) ? null : r.GetString(r.GetOrdinal("hostname")),
        Platform     = r.IsDBNull(r.GetOrdinal("platform")) ? null : r.GetString(r.GetOrdinal("platform")),
        OsFamily     = Enum.TryParse<RunnerOsFamily>(r.GetString(r.GetOrdinal("os_family")), out var osf) ? osf : RunnerOsFamily.Any,
        LastSeenAt   = r.IsDBNull(r.GetOrdinal("last_seen_at"))
                          ? null
                          : DateTime.Parse(r.GetString(r.GetOrdinal("last_seen_at")),
                                           null, System.Globalization.DateTimeStyles.RoundtripKind),
        Status       = Enum.TryParse<RunnerStatus>(r.GetString(r.GetOrdinal("status")), out var s) ? s : RunnerStatus.Offline,
        Port         = r.GetInt32(r.GetOrdinal("port")),
        CreatedAt    = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
    };
}
