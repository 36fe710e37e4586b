using System.Data.Common;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Runners;

public class RunnerGroupRepository : IRunnerGroupRepository
{
    private readonly IDbConnectionFactory _db;
    private readonly IRunnerRepository _runners;

    public RunnerGroupRepository(IDbConnectionFactory db, IRunnerRepository runners)
    {
        _db = db;
        _runners = runners;
    }

    public async Task<List<RunnerGroup>> GetAllAsync(string workspaceId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM runner_groups WHERE workspace_id = @wid ORDER BY name";
        cmd.AddParam("@wid", workspaceId);
        var list = new List<RunnerGroup>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(Map(r));
        return list;
    }

    public async Task<RunnerGroup?> GetByIdAsync(string id, string? workspaceId = null, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = workspaceId is null
            ? "SELECT * FROM runner_groups WHERE id = @id"
            : "SELECT * FROM runner_groups WHERE id = @id AND workspace_id = @wid";
        cmd.AddParam("@id", id);
        if (workspaceId is not null) cmd.AddParam("@wid", workspaceId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? Map(r) : null;
    }

    public async Task SaveAsync(RunnerGroup group, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO runner_groups (id, workspace_id, name, description, created_at)
VALUES (@id, @wid, @name, @desc, @cat)
ON CONFLICT(id) DO UPDATE SET
    name        = excluded.name,
    description = excluded.description";
        cmd.AddParam("@id",   group.Id);
        cmd.AddParam("@wid",  group.WorkspaceId);
        cmd.AddParam("@name", group.Name);
        cmd.AddParam("@desc", group.Description);
        cmd.AddParam("@cat",  group.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync();
        await using var members = conn.CreateCommand();
        members.CommandText = "DELETE FROM runner_group_members WHERE group_id = @id";
        members.AddParam("@id", id);
        await members.ExecuteNonQueryAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM runner_groups WHERE id = @id";
        cmd.AddParam("@id", id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<Runner>> GetMembersAsync(string groupId, CancellationToken ct = default)
    {
        var ids = new List<string>();
        await using (var conn = await _db.OpenAsync())
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT runner_id FROM runner_group_members WHERE group_id = @gid";
            cmd.AddParam("@gid", groupId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) ids.Add(r.GetString(0));
        }
        var members = new List<Runner>();
        foreach (var id in ids)
            if (await _runners.GetByIdAsync(id) is { } runner) members.Add(runner);
        return members;
    }

    public async Task AddMemberAsync(string groupId, string runnerId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO runner_group_members (group_id, runner_id) VALUES (@gid, @rid)
ON CONFLICT(group_id, runner_id) DO NOTHING";
        cmd.AddParam("@gid", groupId);
        cmd.AddParam("@rid", runnerId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task RemoveMemberAsync(string groupId, string runnerId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM runner_group_members WHERE group_id = @gid AND runner_id = @rid";
        cmd.AddParam("@gid", groupId);
        cmd.AddParam("@rid", runnerId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static RunnerGroup Map(DbDataReader r) => new()
    {
        Id          = r.GetString(r.GetOrdinal("id")),
        WorkspaceId = r.GetString(r.GetOrdinal("workspace_id")),
        Name        = r.GetString(r.GetOrdinal("name")),
        Description = r.GetString(r.GetOrdinal("description")),
        CreatedAt   = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null,
                                     System.Globalization.DateTimeStyles.RoundtripKind),
    };
}
