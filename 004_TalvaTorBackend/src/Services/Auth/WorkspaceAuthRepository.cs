/*
 * Stores workspaces, their memberships and their invites in a SQL database through parameterized
 * commands. Each method opens its own connection from the injected factory and disposes it before
 * returning, so no state is shared between calls. Emails are lowercased before every write and
 * lookup. A membership shows up in the workspace lookups only after accepted_at is set: rows added
 * as pending stay hidden from GetForUserAsync and GetMembershipAsync until AcceptMembershipAsync
 * stamps them. Timestamps are stored as round-trip "O" strings and read back with DateTime.Parse.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Auth;

public class WorkspaceAuthRepository : IWorkspaceAuthRepository
{
    /// <summary>
    /// Connection source; each method takes a fresh connection from it and disposes it.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public WorkspaceAuthRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// Lists every workspace where the user has an accepted membership, with that membership's
    /// role, sorted by workspace name. It returns an empty list when there are none.
    /// </summary>
    public async Task<List<(Workspace Workspace, string Role)>> GetForUserAsync(string email)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT w.id, w.name, w.owner_email, w.created_at, m.role
            FROM workspaces w
            JOIN workspace_members m ON m.workspace_id = w.id
            WHERE m.user_email = @email AND m.accepted_at IS NOT NULL
            ORDER BY w.name
            """;
        // Stored emails are lowercased on every write, so the lookup key is lowercased to match.
        cmd.AddParam("@email", email.ToLowerInvariant());

        var list = new List<(Workspace, string)>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Columns are read by position, so this mapping must follow the SELECT order: id,
            // name, owner, created_at, then role.
            list.Add((new Workspace
            {
                Id = r.GetString(0),
                Name = r.GetString(1),
                OwnerEmail = r.GetString(2),
                CreatedAt = DateTime.Parse(r.GetString(3))
            }, r.GetString(4)));
        }
        return list;
    }

    /// <summary>
    /// Returns null when the workspace does not exist, the user is not a member, or the membership
    /// is still pending. Otherwise it returns the single joined row.
    /// </summary>
    public async Task<(Workspace Workspace, string Role)?> GetMembershipAsync(string workspaceId, string email)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT w.id, w.name, w.owner_email, w.created_at, m.role
            FROM workspaces w
            JOIN workspace_members m ON m.workspace_id = w.id
            WHERE w.id = @wid AND m.user_email = @email AND m.accepted_at IS NOT NULL
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@email", email.ToLowerInvariant());

        await using var r = await cmd.ExecuteReaderAsync();
        // An absent row and an unaccepted row look the same to the caller; both give null.
        if (!await r.ReadAsync()) return null;
        return (new Workspace
        {
            Id = r.GetString(0),
            Name = r.GetString(1),
            OwnerEmail = r.GetString(2),
            CreatedAt = DateTime.Parse(r.GetString(3))
        }, r.GetString(4));
    }

    /// <summary>
    /// Can be run many times. The user row is upserted, so each call overwrites the display name
    /// and resets the password hash to this password. The workspace and owner membership are
    /// inserted only if missing, so an existing workspace keeps its name.
    /// </summary>
    public async Task EnsureDevSeedAsync(string email, string password, string workspaceId, string workspaceName)
    {
        await using var conn = await _db.OpenAsync();

        await using var userCmd = conn.CreateCommand();
        userCmd.CommandText = """
            INSERT INTO users (email, display_name, password_hash, created_at)
            VALUES (@email, @name, @hash, @cat)
            ON CONFLICT(email) DO UPDATE SET
                display_name = excluded.display_name,
                password_hash = excluded.password_hash
            """;
        userCmd.AddParam("@email", email.ToLowerInvariant());
        userCmd.AddParam("@name", "Dev User");
        // Only the hash is stored, never the plain password.
        userCmd.AddParam("@hash", PasswordHasher.Hash(password));
        userCmd.AddParam("@cat", DateTime.UtcNow.ToString("O"));
        await userCmd.ExecuteNonQueryAsync();

        // Runs after the user upsert and before the membership insert, whose row refers to both
        // this workspace id and that email.
        await using var ws = conn.CreateCommand();
        ws.CommandText = """
            INSERT INTO workspaces (id, name, owner_email, created_at)
            VALUES (@id, @name, @email, @cat)
            ON CONFLICT(id) DO NOTHING
            """;
        ws.AddParam("@id", workspaceId);
        ws.AddParam("@name", workspaceName);
        ws.AddParam("@email", email.ToLowerInvariant());
        ws.AddParam("@cat", DateTime.UtcNow.ToString("O"));
        await ws.ExecuteNonQueryAsync();

        await using var mem = conn.CreateCommand();
        // invited_at and accepted_at get the same value, so the seeded owner is accepted at once.
        mem.CommandText = """
            INSERT INTO workspace_members (workspace_id, user_email, role, invited_at, accepted_at)
            VALUES (@wid, @email, 'Owner', @inv, @inv)
            ON CONFLICT(workspace_id, user_email) DO NOTHING
            """;
        mem.AddParam("@wid", workspaceId);
        mem.AddParam("@email", email.ToLowerInvariant());
        mem.AddParam("@inv", DateTime.UtcNow.ToString("O"));
        await mem.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates a workspace owned by the caller, then adds the caller as an accepted Owner. It
    /// returns the in-memory Workspace it built, not a row read back from the database.
    /// </summary>
    public async Task<Workspace> CreateForUserAsync(string email, string name)
    {
        var normalized = email.ToLowerInvariant();
        // The id is "ws-" plus the first 11 hex digits of a new Guid. "ws-" plus 32 hex digits is
        // 35 characters, cut to 14.
        var ws = new Workspace
        {
            Id = $"ws-{Guid.NewGuid():N}".Substring(0, 14),
            Name = name.Trim(),
            OwnerEmail = normalized,
            CreatedAt = DateTime.UtcNow
        };

        await using var conn = await _db.OpenAsync();

        await using var wsCmd = conn.CreateCommand();
        // No ON CONFLICT clause here, so an id that already exists makes this insert fail, unlike
        // the seed path.
        wsCmd.CommandText = """
            INSERT INTO workspaces (id, name, owner_email, created_at)
            VALUES (@id, @name, @email, @cat)
            """;
        wsCmd.AddParam("@id", ws.Id);
        wsCmd.AddParam("@name", ws.Name);
        wsCmd.AddParam("@email", normalized);
        wsCmd.AddParam("@cat", ws.CreatedAt.ToString("O"));
        await wsCmd.ExecuteNonQueryAsync();

        await using var memCmd = conn.CreateCommand();
        memCmd.CommandText = """
            INSERT INTO workspace_members (workspace_id, user_email, role, invited_at, accepted_at)
            VALUES (@wid, @email, 'Owner', @inv, @inv)
            """;
        memCmd.AddParam("@wid", ws.Id);
        memCmd.AddParam("@email", normalized);
        // This timestamp comes from a second UtcNow call, so it can differ slightly from the
        // workspace's CreatedAt.
        memCmd.AddParam("@inv", DateTime.UtcNow.ToString("O"));
        await memCmd.ExecuteNonQueryAsync();

        return ws;
    }

    /// <summary>
    /// Trims the new name. An unknown id matches no rows and passes silently.
    /// </summary>
    public async Task RenameAsync(string workspaceId, string newName)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE workspaces SET name = @name WHERE id = @id";
        cmd.AddParam("@name", newName.Trim());
        cmd.AddParam("@id", workspaceId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Counts only bots and workflows not flagged as removed. The two tables name the flag
    /// differently: is_removed and removed.
    /// </summary>
    public async Task<(int Bots, int Workflows)> CountDataAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();

        await using var botCmd = conn.CreateCommand();
        botCmd.CommandText = "SELECT COUNT(*) FROM bots WHERE workspace_id = @wid AND is_removed = 0";
        botCmd.AddParam("@wid", workspaceId);
        // COUNT(*) may come back as a 64-bit or other numeric type, and Convert.ToInt32 turns it
        // into an int.
        var bots = Convert.ToInt32(await botCmd.ExecuteScalarAsync());

        await using var wfCmd = conn.CreateCommand();
        wfCmd.CommandText = "SELECT COUNT(*) FROM workflows WHERE workspace_id = @wid AND removed = 0";
        wfCmd.AddParam("@wid", workspaceId);
        var workflows = Convert.ToInt32(await wfCmd.ExecuteScalarAsync());

        return (bots, workflows);
    }

    /// <summary>
    /// Deletes dependent rows first (members, then preferences), then the workspace row. Bots,
    /// workflows and invites are not touched here.
    /// </summary>
    public async Task DeleteAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();

        await using var memCmd = conn.CreateCommand();
        memCmd.CommandText = "DELETE FROM workspace_members WHERE workspace_id = @wid";
        memCmd.AddParam("@wid", workspaceId);
        await memCmd.ExecuteNonQueryAsync();

        await using var prefsCmd = conn.CreateCommand();
        prefsCmd.CommandText = "DELETE FROM workspace_preferences WHERE workspace_id = @wid";
        prefsCmd.AddParam("@wid", workspaceId);
        await prefsCmd.ExecuteNonQueryAsync();

        await using var wsCmd = conn.CreateCommand();
        wsCmd.CommandText = "DELETE FROM workspaces WHERE id = @wid";
        wsCmd.AddParam("@wid", workspaceId);
        await wsCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Lists all members, pending ones included, oldest invitation first.
    /// </summary>
    public async Task<List<MemberDto>> GetMembersAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps members with no users row; COALESCE gives them an empty display name
        // instead of NULL.
        cmd.CommandText = """
            SELECT m.user_email, COALESCE(u.display_name,''), m.role, m.invited_at, m.accepted_at
            FROM workspace_members m
            LEFT JOIN users u ON u.email = m.user_email
            WHERE m.workspace_id = @wid
            ORDER BY m.invited_at
            """;
        cmd.AddParam("@wid", workspaceId);

        var list = new List<MemberDto>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // A NULL accepted_at marks a pending member and becomes a null AcceptedAt.
            var acceptedAt = r.IsDBNull(4) ? (DateTime?)null : DateTime.Parse(r.GetString(4));
            list.Add(new MemberDto(r.GetString(0), r.GetString(1), r.GetString(2), DateTime.Parse(r.GetString(3)), acceptedAt));
        }
        return list;
    }

    /// <summary>
    /// Inserts a membership or, if one exists, changes only its role. On conflict, invited_at and
    /// accepted_at are kept, so passing accepted=true does not accept a member who is already
    /// pending.
    /// </summary>
    public async Task<bool> AddOrUpdateMemberAsync(string workspaceId, string email, string role, bool accepted)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        var now = DateTime.UtcNow.ToString("O");
        cmd.CommandText = """
            INSERT INTO workspace_members (workspace_id, user_email, role, invited_at, accepted_at)
            VALUES (@wid, @email, @role, @inv, @acc)
            ON CONFLICT(workspace_id, user_email) DO UPDATE SET role = excluded.role
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@email", email.ToLowerInvariant());
        cmd.AddParam("@role", role);
        cmd.AddParam("@inv", now);
        // DBNull.Value is needed to store SQL NULL; a plain C# null would not bind as a parameter
        // value.
        cmd.AddParam("@acc", accepted ? now : DBNull.Value);
        var rows = await cmd.ExecuteNonQueryAsync();
        // True when a row was inserted or its role was updated.
        return rows > 0;
    }

    /// <summary>
    /// Returns false when no such membership existed.
    /// </summary>
    public async Task<bool> RemoveMemberAsync(string workspaceId, string email)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM workspace_members WHERE workspace_id = @wid AND user_email = @email";
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@email", email.ToLowerInvariant());
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    /// <summary>
    /// Unlike AddOrUpdateMemberAsync, this never creates a row; it returns false for a non-member.
    /// </summary>
    public async Task<bool> UpdateMemberRoleAsync(string workspaceId, string email, string role)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE workspace_members SET role = @role WHERE workspace_id = @wid AND user_email = @email";
        cmd.AddParam("@role", role);
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@email", email.ToLowerInvariant());
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    /// <summary>
    /// Accepts only a pending membership. A second call matches nothing and returns false, so the
    /// first accepted_at is kept.
    /// </summary>
    public async Task<bool> AcceptMembershipAsync(string workspaceId, string email)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE workspace_members
            SET accepted_at = @now
            WHERE workspace_id = @wid AND user_email = @email AND accepted_at IS NULL
            """;
        cmd.AddParam("@now", DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@email", email.ToLowerInvariant());
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    public async Task<string> CreateInviteAsync(string workspaceId, string email, string role, string invitedBy)
    {
        // A Guid is 16 bytes, which Base64 turns into 24 characters ending in "==". Swapping '+'
        // and '/' for '-' and '_' and dropping '=' leaves a 22-character token that is safe in
        // URLs.
        var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("+", "-").Replace("/", "_").Replace("=", "");
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO workspace_invites (id, workspace_id, email, role, invited_by, token, expires_at, created_at)
            VALUES (@id, @wid, @email, @role, @by, @token, @exp, @cat)
            """;
        // The row id is a second, separate Guid; the token, not the id, is what gets returned.
        cmd.AddParam("@id", Guid.NewGuid().ToString("N"));
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@email", email.ToLowerInvariant());
        cmd.AddParam("@role", role);
        cmd.AddParam("@by", invitedBy.ToLowerInvariant());
        cmd.AddParam("@token", token);
        // Expiry is written as seven days from now. Nothing in this method enforces it.
        cmd.AddParam("@exp", DateTime.UtcNow.AddDays(7).ToString("O"));
        cmd.AddParam("@cat", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
        return token;
    }

    /// <summary>
    /// Looks up an invite by its token. It returns expired and already-used invites as well;
    /// ExpiresAt and UsedAt are handed back unfiltered.
    /// </summary>
    public async Task<WorkspaceInvite?> GetInviteByTokenAsync(string token)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT i.id, i.workspace_id, w.name, i.email, i.role, i.invited_by,
                   i.token, i.expires_at, i.used_at, i.created_at
            FROM workspace_invites i
            JOIN workspaces w ON w.id = i.workspace_id
            WHERE i.token = @token
            """;
        cmd.AddParam("@token", token);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        var usedAt = r.IsDBNull(8) ? (DateTime?)null : DateTime.Parse(r.GetString(8));
        return new WorkspaceInvite
        {
            Id = r.GetString(0),
            WorkspaceId = r.GetString(1),
            WorkspaceName = r.GetString(2),
            Email = r.GetString(3),
            Role = r.GetString(4),
            InvitedBy = r.GetString(5),
            Token = r.GetString(6),
            ExpiresAt = DateTime.Parse(r.GetString(7)),
            UsedAt = usedAt,
            CreatedAt = DateTime.Parse(r.GetString(9))
        };
    }

    /// <summary>
    /// Sets used_at only while it is still NULL, so only the first call for a token returns true. A
    /// token can be consumed once even if requests race.
    /// </summary>
    public async Task<bool> MarkInviteUsedAsync(string token)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE workspace_invites SET used_at = @now WHERE token = @token AND used_at IS NULL";
        cmd.AddParam("@now", DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@token", token);
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }
}
