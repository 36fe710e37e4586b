/*
 * Stores and reads workspace assets in the `assets` table, along with the audit trail for them.
 * Values of credential assets pass through the vault: they are encrypted on save and decrypted on
 * read. Every query is scoped by workspace id. Assets with an empty bot id belong to the whole
 * workspace, and assets with a bot id belong to that bot. `SaveAsync` inserts or updates in one
 * statement, and every read goes through `Map`.
 */
using System.Data;
using System.Data.Common;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Assets;

public class AssetRepository : IAssetRepository
{
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Encrypts credential values before they are written and decrypts them when rows are mapped
    /// back.
    /// </summary>
    private readonly VaultEncryptor _vault;

    public AssetRepository(IDbConnectionFactory db, VaultEncryptor vault)
    {
        _db = db;
        _vault = vault;
    }

    /// <summary>
    /// Returns only workspace-level assets, meaning rows whose bot_id is the empty string, so
    /// bot-scoped rows never appear here. Results are ordered by group, then by name.
    /// </summary>
    public async Task<List<Asset>> GetAllAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT id, name, group_name, is_credential, value_prod, value_staging, value_dev,
       description, created_at, updated_at, bot_id
FROM assets WHERE workspace_id = @wid AND bot_id = '' ORDER BY group_name, name";
        cmd.AddParam("@wid", workspaceId);

        var list = new List<Asset>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(Map(r, workspaceId, decrypt: true));
        }
        return list;
    }

    /// <summary>
    /// Returns only the assets tied to one bot, using the same ordering and decryption as the
    /// workspace listing.
    /// </summary>
    public async Task<List<Asset>> GetForBotAsync(string workspaceId, string botId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT id, name, group_name, is_credential, value_prod, value_staging, value_dev,
       description, created_at, updated_at, bot_id
FROM assets WHERE workspace_id = @wid AND bot_id = @bid ORDER BY group_name, name";
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@bid", botId);

        var list = new List<Asset>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(Map(r, workspaceId, decrypt: true));
        }
        return list;
    }

    /// <summary>
    /// Has no bot_id filter, so groups used by both workspace and bot assets are listed, each once
    /// thanks to DISTINCT.
    /// </summary>
    public async Task<List<string>> GetGroupsAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT group_name FROM assets WHERE workspace_id = @wid ORDER BY group_name";
        cmd.AddParam("@wid", workspaceId);

        var groups = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            groups.Add(r.GetString(0));
        }
        return groups;
    }

    public async Task<Asset?> GetByIdAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // `SELECT *` works with `Map` because `Map` finds every column by name through
        // `GetOrdinal`, not by position.
        cmd.CommandText = "SELECT * FROM assets WHERE id = @id AND workspace_id = @wid";
        cmd.AddParam("@id", id);
        cmd.AddParam("@wid", workspaceId);

        await using var r = await cmd.ExecuteReaderAsync();
        // Yields null when no row matches both the id and the workspace.
        return await r.ReadAsync() ? Map(r, workspaceId, decrypt: true) : null;
    }

    public async Task<Asset> SaveAsync(Asset asset)
    {
        // The timestamp is set before the write so that the returned object carries the same time
        // that was stored.
        asset.UpdatedAt = DateTime.UtcNow;

        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Upserts on id. When a row already exists, workspace_id, bot_id and created_at keep their
        // stored values, and only the listed columns change.
        cmd.CommandText = @"
INSERT INTO assets (id, workspace_id, bot_id, name, group_name, is_credential,
    value_prod, value_staging, value_dev, description, created_at, updated_at)
VALUES (@id, @wid, @bid, @name, @group, @cred, @vp, @vh, @vd, @desc, @cat, @uat)
ON CONFLICT(id) DO UPDATE SET
    name = excluded.name, group_name = excluded.group_name,
    is_credential = excluded.is_credential,
    value_prod = excluded.value_prod, value_staging = excluded.value_staging,
    value_dev = excluded.value_dev, description = excluded.description,
    updated_at = excluded.updated_at";

        cmd.AddParam("@id", asset.Id);
        cmd.AddParam("@wid", asset.WorkspaceId);
        cmd.AddParam("@bid", asset.BotId);
        cmd.AddParam("@name", asset.Name);
        // Groups are stored upper-cased, so "billing" is saved and later read back as "BILLING".
        cmd.AddParam("@group", asset.Group.ToUpperInvariant());
        cmd.AddParam("@cred", asset.IsCredential ? 1 : 0);
        cmd.AddParam("@vp", StoreValue(asset.ValueProd));
        cmd.AddParam("@vh", StoreValue(asset.ValueStaging));
        cmd.AddParam("@vd", StoreValue(asset.ValueDev));
        cmd.AddParam("@desc", asset.Description);
        // Timestamps are stored as round-trip "O" text, which `Map` parses back with
        // `DateTime.Parse`.
        cmd.AddParam("@cat", asset.CreatedAt.ToString("O"));
        cmd.AddParam("@uat", asset.UpdatedAt.ToString("O"));

        await cmd.ExecuteNonQueryAsync();
        return asset;

        // Encrypts only credential values that are non-empty. Null or empty values, and every
        // value of a non-credential asset, are stored unchanged.
        string StoreValue(string v) =>
            asset.IsCredential && !string.IsNullOrEmpty(v) ? _vault.Encrypt(v) : v;
    }

    public async Task DeleteAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM assets WHERE id = @id AND workspace_id = @wid";
        cmd.AddParam("@id", id);
        cmd.AddParam("@wid", workspaceId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds an `Asset` from the current reader row. It takes the workspace id from the caller
    /// rather than from the row.
    /// </summary>
    private Asset Map(DbDataReader r, string workspaceId, bool decrypt)
    {
        var cred = r.GetInt32(r.GetOrdinal("is_credential")) == 1;
        string Val(string col)
        {
            var idx = r.GetOrdinal(col);
            // A NULL value column becomes an empty string, so callers never see null in the value
            // fields.
            if (r.IsDBNull(idx)) return "";
            var raw = r.GetString(idx);
            // Decryption applies only when the row is a credential and `decrypt` is true. Every
            // caller here passes true.
            return cred && decrypt ? _vault.TryDecrypt(raw) : raw;
        }
        // A NULL bot_id is mapped to the empty string, which matches the empty-string convention
        // for workspace-level assets.
        var botIdOrd = r.GetOrdinal("bot_id");
        return new Asset
        {
            Id          = r.GetString(r.GetOrdinal("id")),
            WorkspaceId = workspaceId,
            BotId       = r.IsDBNull(botIdOrd) ? "" : r.GetString(botIdOrd),
            Name        = r.GetString(r.GetOrdinal("name")),
            Group       = r.GetString(r.GetOrdinal("group_name")),
            IsCredential= cred,
            ValueProd   = Val("value_prod"),
            ValueStaging= Val("value_staging"),
            ValueDev    = Val("value_dev"),
            Description = r.GetString(r.GetOrdinal("description")),
            CreatedAt   = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
            UpdatedAt   = DateTime.Parse(r.GetString(r.GetOrdinal("updated_at"))),
        };
    }
}
