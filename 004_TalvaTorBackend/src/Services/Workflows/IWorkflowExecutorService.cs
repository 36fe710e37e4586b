using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Workflows
{
    /// <summary>
    /// Runs workflow definitions node by node.
    /// </summary>
    public interface IWorkflowExecutorService
    {
        /// <summary>
        /// Creates the run record and starts the workflow in the chosen asset environment.
        /// </summary>
        Task<WorkflowExecution> StartAsync(
            WorkflowDefinition wf,
            string workspaceId,
            AssetEnvironment assetEnvironment = AssetEnvironment.Prod);

        /// <summary>
        /// Called when a node finishes; success picks which way the workflow goes next.
        /// </summary>
        Task AdvanceAsync(string workflowExecutionId, string completedNodeId, bool success);

        /// <summary>
        /// Cancela una ejecución de workflow idempotente:
        /// - Si la ejecución ya terminó (Completed/Failed/Cancelled), no hace nada.
        /// - Marca la ejecución como Cancelled y registra el motivo.
        /// - Cancela todos los RunnerJob activos (Pending/Running) pertenecientes.
        /// - Si hay una ejecución de cola asociada (MASTER_CONDUCTOR), la cancela.
        /// Devuelve true si la ejecución fue cancelada, false si no existe o ya estaba terminada.
        /// </summary>
        Task<bool> CancelAsync(string executionId, string workspaceId);
    }
}
