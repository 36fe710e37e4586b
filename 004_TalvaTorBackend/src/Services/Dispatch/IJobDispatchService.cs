using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Dispatch
{
    /// <summary>
    /// Turns bot runs into RunnerJobs and moves queues and workflows forward when jobs finish.
    /// </summary>
    public interface IJobDispatchService
    {
        /// <summary>
        /// Handles one pending execution taken from the pending queue.
        /// </summary>
        Task ProcessPendingAsync(PendingExecution pending);
        /// <summary>
        /// Called when a runner reports that a job has finished.
        /// </summary>
        Task OnJobCompletedAsync(RunnerJob job);
        /// <summary>
        /// Dispatches a queue run from the first item at or after fromOrder; a started queue run
        /// and a workflow's queue node both begin here.
        /// </summary>
        Task DispatchCascadeAsync(QueueExecution exec, BotQueue queue, int fromOrder);

        /// <summary>
        /// Returns null when no job was created. inlineScript and overrideVersion replace the
        /// stored script or version for this run only.
        /// </summary>
        Task<RunnerJob?> DispatchBotAsync(
            string workspaceId,
            string botId,
            string runnerId,
            bool isDryRun = false,
            AssetEnvironment assetEnvironment = AssetEnvironment.Prod,
            string? inlineScript = null,
            int? overrideVersion = null);

        /// <summary>
        /// Despacha un bot al runner indicado (runnerId).
        /// </summary>
        Task<RunnerJob?> DispatchBotToRunnerAsync(
            string workspaceId,
            string botId,
            string? runnerId,
            AssetEnvironment assetEnvironment = AssetEnvironment.Prod);

        /// <summary>
        /// Despacha un dry-run con --hash-check al runner indicado.
        /// Los bots con catálogo usan el comando hash-check (compara hash del catálogo Unified Object
        /// sin ABRIR la app). Los bots antiguos (schema2) o sin hash usan dry-run normal.
        /// Disponible para cualquier usuario autenticado del workspace (URL pública para runners).
        /// </summary>
        Task<RunnerJob?> DispatchHashCheckAsync(string workspaceId, string botId, string runnerId);

        /// <summary>
        /// Both calls are scoped by workspaceId; false means the execution could not be resumed or
        /// cancelled.
        /// </summary>
        Task<bool> ResumeQueueExecutionAsync(string execId, string workspaceId);

        Task<bool> CancelQueueExecutionAsync(string execId, string workspaceId);
    }
}
