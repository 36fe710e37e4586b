/*
 * Declares workflow execution storage: create, fetch by id, update, list recent executions per
 * workspace with a default limit of 50, and append log text.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Workflows
{
    public interface IWorkflowExecutionRepository
    {
        Task<WorkflowExecution> CreateAsync(WorkflowExecution exec);
        Task<WorkflowExecution?> GetByIdAsync(string id);
        Task UpdateAsync(WorkflowExecution exec);
        Task<List<WorkflowExecution>> GetRecentAsync(string workspaceId, int limit = 50);
        Task AppendLogAsync(string id, string text);
    }
}
