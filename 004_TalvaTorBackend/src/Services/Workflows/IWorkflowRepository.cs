/*
 * Declares workflow definition storage. Reads and deletes take a workspace id, while SaveAsync
 * takes the definition alone and returns a definition.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Workflows
{
    public interface IWorkflowRepository
    {
        Task<List<WorkflowDefinition>> GetAllAsync(string workspaceId);
        Task<WorkflowDefinition?> GetByIdAsync(string id, string workspaceId);
        Task<WorkflowDefinition> SaveAsync(WorkflowDefinition workflow);
        Task DeleteAsync(string id, string workspaceId);
    }
}
