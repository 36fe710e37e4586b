/*
 * Defines the version-history store for entity JSON snapshots and the row shape it returns;
 * EntityVersionRepository implements it over the entity_versions table.
 */
namespace TalvaTor.Backend.Services.Versioning;

public interface IEntityVersionRepository
{
    Task<int> SaveVersionAsync(string workspaceId, string entityType, string entityId,
        string contentJson, string createdBy, CancellationToken ct = default);

    Task<List<EntityVersionEntry>> ListAsync(string workspaceId, string entityType,
        string entityId, CancellationToken ct = default);

    Task<EntityVersionEntry?> GetAsync(string workspaceId, string entityType,
        string entityId, int version, CancellationToken ct = default);
}

/// <summary>
/// The defaults give a fresh id and the current UTC time, but rows read back through Map overwrite
/// every property from the database.
/// </summary>
public class EntityVersionEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public int Version { get; set; }
    public string ContentJson { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
