/*
 * Declares per-workspace storage for Python libraries with a status. SetStatusAsync records a
 * status and an optional approver, and approved libraries have their own listing. By-id lookups,
 * status changes and deletes take no workspace id.
 */
using System.Threading;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Libraries
{
    public interface ILibraryRepository
    {
        Task<List<PythonLibrary>> GetAllForWorkspaceAsync(string workspaceId, CancellationToken ct = default);
        Task<PythonLibrary?>      GetByIdAsync(string id, CancellationToken ct = default);
        Task<PythonLibrary>       SaveAsync(PythonLibrary lib, CancellationToken ct = default);
        Task                      SetStatusAsync(string id, string status, string? approvedBy, CancellationToken ct = default);
        Task                      DeleteAsync(string id, CancellationToken ct = default);
        Task<List<PythonLibrary>> GetApprovedForWorkspaceAsync(string workspaceId, CancellationToken ct = default);
    }
}
