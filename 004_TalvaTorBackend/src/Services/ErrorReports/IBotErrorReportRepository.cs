/*
 * Declares storage for bot error reports and their analyses. A report is created from the error
 * message, optional screenshot bytes and page source text, and can ask for analysis. Pending
 * analyses are claimed as a list, and results are written back by report id. All reads except
 * GetByIdInternalAsync take a workspace id.
 */
using System.Threading;

namespace TalvaTor.Backend.Services.ErrorReports
{
    public interface IBotErrorReportRepository
    {
        Task<BotErrorReport> CreateAsync(string workspaceId, string jobId, string botId, string botName,
                                          string errorMessage, byte[]? screenshotBytes, string? pageSourceText,
                                          bool enqueueAnalysis, CancellationToken ct = default);
        Task<BotErrorReport?> GetByIdAsync(string id, string workspaceId, CancellationToken ct = default);
        Task<BotErrorReport?> GetByIdInternalAsync(string id, CancellationToken ct = default);
        Task<Dictionary<string, string>> GetReportIdsByJobIdsAsync(string workspaceId, IReadOnlyCollection<string> jobIds, CancellationToken ct = default);
        Task<List<PendingErrorAnalysis>> ClaimPendingAnalysesAsync(CancellationToken ct = default);
        Task SetAnalysisResultAsync(string errorReportId, string status, string? description, string? cause, string? suggestion,
                                     CancellationToken ct = default);
    }
}
