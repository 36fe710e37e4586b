/*
 * Declares numbered version history for entities keyed by workspace, entity type and entity id.
 * SaveVersionAsync stores JSON content with its author and returns an int, ListAsync lists the
 * entries, and GetAsync fetches one entry by its int version.
 */
using System.Threading;

namespace TalvaTor.Backend.Services.Versioning
{
    public interface IEntityVersionRepository
    {
        Task<int> SaveVersionAsync(string workspaceId, string entityType, string entityId,
                                   string contentJson, string createdBy, CancellationToken ct = default);

        Task<List<EntityVersionEntry>> ListAsync(string workspaceId, string entityType, string entityId,
                                                  CancellationToken ct = default);

        Task<EntityVersionEntry?> GetAsync(string workspaceId, string entityType, string entityId, int version,
                                            CancellationToken ct = default);
    }
}
