using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Dispatch
{
    /// <summary>
    /// Run records for queue executions, holding completed, failed and pending counters.
    /// </summary>
    public interface IQueueExecutionRepository
    {
        Task<QueueExecution> CreateAsync(QueueExecution exec);
        Task<QueueExecution?> GetByIdAsync(string id);
        Task UpdateAsync(QueueExecution exec);
        Task<List<QueueExecution>> GetRecentAsync(string workspaceId, int limit = 100);
        /// <summary>
        /// Deltas are added to the stored counters, so callers pass changes, not totals; negative
        /// values lower them.
        /// </summary>
        Task IncrementStatsAsync(string execId, int completedDelta, int failedDelta, int pendingAsyncDelta);

        /// <summary>
        /// Ejecución activa (Running) asociada a un WorkflowExecutionId. Usado para
        /// cancelar la cola cuando el nodo MASTER_CONDUCTOR de su workflow se cancela.
        /// </summary>
        Task<QueueExecution?> GetActiveByWorkflowExecutionAsync(string workflowExecutionId);
    }
}
