/*
 * Reads and writes rows of python_libraries. Rows with an empty workspace_id come back for every
 * workspace, and both list queries return them together with the given workspace's rows, system
 * libraries first and then by import name. GetApprovedForWorkspaceAsync keeps only rows whose
 * status is 'Approved'. SaveAsync inserts or updates by id, while SetStatusAsync and DeleteAsync
 * act only on rows with is_system = 0. Every read goes through Map, so each SELECT must return the
 * ten columns it reads.
 */
using System.Data.Common;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Libraries;

/// <summary>
/// Each method opens and disposes its own connection; no state is kept between calls besides the
/// factory.
/// </summary>
public class LibraryRepository : ILibraryRepository
{
    private readonly IDbConnectionFactory _db;

    public LibraryRepository(IDbConnectionFactory db) => _db = db;

    // Returns both system and workspace-specific libraries
    public async Task<List<PythonLibrary>> GetAllForWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, workspace_id, import_name, pip_package, version_range,
                   status, is_system, added_by, approved_by, created_at
            FROM python_libraries
            WHERE workspace_id = '' OR workspace_id = @wid
            ORDER BY is_system DESC, import_name
            """;
        // Rows with an empty workspace_id match regardless of this value, so an empty workspaceId
        // returns only those rows.
        cmd.AddParam("@wid", workspaceId);
        return await ReadListAsync(cmd, ct);
    }

    /// <summary>
    /// Matches on id alone, with no workspace condition, and returns null when no row has that id.
    /// </summary>
    public async Task<PythonLibrary?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, workspace_id, import_name, pip_package, version_range,
                   status, is_system, added_by, approved_by, created_at
            FROM python_libraries WHERE id = @id
            """;
        cmd.AddParam("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? Map(r) : null;
    }

    public async Task<PythonLibrary> SaveAsync(PythonLibrary lib, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // On an id conflict only pip_package, version_range, status and approved_by change.
        // workspace_id, import_name, is_system, added_by and created_at keep their first-insert
        // values, yet lib is returned unchanged, so its fields may differ from the stored row.
        cmd.CommandText = """
            INSERT INTO python_libraries
                (id, workspace_id, import_name, pip_package, version_range, status, is_system, added_by, approved_by, created_at)
            VALUES
                (@id, @wid, @imp, @pip, @ver, @status, @sys, @addedBy, @approvedBy, @now)
            ON CONFLICT(id) DO UPDATE SET
                pip_package   = excluded.pip_package,
                version_range = excluded.version_range,
                status        = excluded.status,
                approved_by   = excluded.approved_by
            """;
        cmd.AddParam("@id",         lib.Id);
        cmd.AddParam("@wid",        lib.WorkspaceId);
        cmd.AddParam("@imp",        lib.ImportName);
        cmd.AddParam("@pip",        lib.PipPackage);
        cmd.AddParam("@ver",        lib.VersionRange);
        cmd.AddParam("@status",     lib.Status);
        // Stored as 1 or 0; Map treats only 1 as true.
        cmd.AddParam("@sys",        lib.IsSystem ? 1 : 0);
        cmd.AddParam("@addedBy",    lib.AddedBy);
        cmd.AddParam("@approvedBy", lib.ApprovedBy);
        // Written as round-trip "O" text so Map can DateTime.Parse it; on conflict the existing
        // created_at is kept.
        cmd.AddParam("@now",        lib.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct);
        return lib;
    }

    public async Task SetStatusAsync(string id, string status, string? approvedBy, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // The is_system = 0 condition means a call on a system library or an unknown id changes
        // nothing and raises no error.
        cmd.CommandText = "UPDATE python_libraries SET status = @status, approved_by = @by WHERE id = @id AND is_system = 0";
        cmd.AddParam("@status", status);
        // A null approver is stored as an empty string, which Map can read with GetString.
        cmd.AddParam("@by",     approvedBy ?? "");
        cmd.AddParam("@id",     id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // System libraries never match this DELETE, so calling it with their id silently does
        // nothing.
        cmd.CommandText = "DELETE FROM python_libraries WHERE id = @id AND is_system = 0";
        cmd.AddParam("@id", id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // Approved libraries for a specific workspace (+ all system libs)
    public async Task<List<PythonLibrary>> GetApprovedForWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Status is compared as exact text, so only rows whose status is exactly 'Approved' are
        // returned.
        cmd.CommandText = """
            SELECT id, workspace_id, import_name, pip_package, version_range,
                   status, is_system, added_by, approved_by, created_at
            FROM python_libraries
            WHERE (workspace_id = '' OR workspace_id = @wid) AND status = 'Approved'
            ORDER BY is_system DESC, import_name
            """;
        cmd.AddParam("@wid", workspaceId);
        return await ReadListAsync(cmd, ct);
    }

    /// <summary>
    /// Disposes the reader it opens but not the command, which the caller owns along with its
    /// connection.
    /// </summary>
    private static async Task<List<PythonLibrary>> ReadListAsync(DbCommand cmd, CancellationToken ct)
    {
        var list = new List<PythonLibrary>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Every column is read with GetString or GetInt32, so a NULL in any of them would fail here
    /// rather than map to a default.
    /// </summary>
    private static PythonLibrary Map(DbDataReader r) => new()
    {
        Id           = r.GetString(r.GetOrdinal("id")),
        WorkspaceId  = r.GetString(r.GetOrdinal("workspace_id")),
        ImportName   = r.GetString(r.GetOrdinal("import_name")),
        PipPackage   = r.GetString(r.GetOrdinal("pip_package")),
        VersionRange = r.GetString(r.GetOrdinal("version_range")),
        Status       = r.GetString(r.GetOrdinal("status")),
        IsSystem     = r.GetInt32(r.GetOrdinal("is_system")) == 1,
        AddedBy      = r.GetString(r.GetOrdinal("added_by")),
        ApprovedBy   = r.GetString(r.GetOrdinal("approved_by")),
        CreatedAt    = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
    };
}
