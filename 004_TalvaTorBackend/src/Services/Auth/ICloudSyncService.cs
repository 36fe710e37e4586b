namespace TalvaTor.Backend.Services.Auth
{
    /// <summary>
    /// Servicio background que sincroniza miembros de workspace/espacio personal con
    /// el cloud admin via API + outbox durable en DB (patrón Hangfire-like).
    /// </summary>
    public interface ICloudSyncService
    {
        /// <summary>
        /// Encola un evento de sync para la próxima ejecución del background worker.
        /// El outbox garantiza durabilidad: si el server se cae, se reintenta.
        /// </summary>
        Task<CloudSyncResult> SyncAsync(
            string ownerEmail,
            string workspaceId,
            string memberEmail,
            string memberName,
            string action);

        /// <summary>Encola un reporte incremental de uso (LegacyRpaExecution).</summary>
        Task<CloudUsageReportResult> ReportExecutionAsync(string ownerEmail, int count);
    }
}
