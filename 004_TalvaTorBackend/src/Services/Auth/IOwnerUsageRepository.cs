using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Auth
{
    /// <summary>
    /// Reportes de ejecución pendientes (cola local) y caché del estado de cupo del
    /// dueño del team. El cupo vivo se consulta al cloud-admin (repositorio separado);
    /// aquí vive la cola que contabiliza durable aunque el cloud caiga.
    /// </summary>
    public interface IOwnerUsageRepository
    {
        /// <summary>
        /// Adds count to the local queue of execution reports; it is kept even while the cloud
        /// admin cannot be reached.
        /// </summary>
        Task EnqueueExecutionReportAsync(string ownerEmail, int count = 1);
        Task<List<PendingUsageReport>> ClaimPendingReportsAsync();
        Task<OwnerUsageCache> GetCachedAsync(string ownerEmail);
        /// <summary>
        /// Overwrites the cached quota state of the owner; blockRun stores whether runs are blocked
        /// by quota.
        /// </summary>
        Task SetCachedAsync(string ownerEmail, int executionLimit, int executionCount, bool blockRun);
    }
}
