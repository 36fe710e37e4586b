using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Runners
{
    /// <summary>
    /// Jobs handed to runners, each with an encrypted payload and a log.
    /// </summary>
    public interface IRunnerJobRepository
    {
        Task<RunnerJob> CreateAsync(RunnerJob job);
        Task<RunnerJob?> GetByIdAsync(string id);
        /// <summary>
        /// The next Pending job that runners poll for; null when none is waiting.
        /// </summary>
        Task<RunnerJob?> GetNextPendingAsync(string runnerId);
        Task UpdateAsync(RunnerJob job);
        Task<List<RunnerJob>> GetByRunnerAsync(string runnerId, int limit = 50);
        Task<List<RunnerJob>> GetRecentAsync(int limit = 100);
        /// <summary>
        /// excludeQueueItems=true leaves out jobs created by queue executions.
        /// </summary>
        Task<List<RunnerJob>> GetRecentByWorkspaceAsync(string workspaceId, int limit = 100, bool excludeQueueItems = true);
        /// <summary>
        /// Removes the stored payload after delivery, so the encrypted script does not stay in the
        /// database.
        /// </summary>
        Task ClearPayloadAsync(string id);

        /// <summary>
        /// Queue-of-one para jobs de grupo: marca el job como reclamado por el runner
        /// indicado y reemplaza el payload por el entregado al runner que lo reclama.
        /// </summary>
        Task ClaimGroupPayloadAsync(string id, string encryptedPayload, string runnerName);

        /// <summary>
        /// The active job for a bot, used to keep it from running twice at once.
        /// </summary>
        Task<RunnerJob?> GetActiveForBotAsync(string botId);

        /// <summary>
        /// Returns how many jobs were cancelled.
        /// </summary>
        Task<int> CancelActiveForBotAsync(string botId);

        /// <summary>
        /// Cancela un job por su ID si está en estado Pending o Running. Usado cuando
        /// se cancela una ejecución de workflow que tiene jobs de máquina ya despachados.
        /// </summary>
        Task<bool> CancelByIdAsync(string jobId);

        /// <summary>
        /// Active jobs of a queue execution, to be cancelled along with it.
        /// </summary>
        Task<List<RunnerJob>> GetActiveByQueueExecutionAsync(string queueExecutionId);

        /// <summary>
        /// Jobs activos (Pending/Running) cuyo WorkflowExecutionId coincide. Usado para
        /// propagar la cancelación de un workflow a sus jobs de máquina en vuelo.
        /// </summary>
        Task<List<RunnerJob>> GetActiveByWorkflowExecutionAsync(string workflowExecutionId);

        /// <summary>
        /// Appends to the log instead of replacing it.
        /// </summary>
        Task AppendLogAsync(string id, string text);
    }
}
