using TalvaTor.Backend.Services.Auth;

namespace TalvaTor.Backend.Workers;

/// <summary>
/// Background worker that reports buffered execution counts to the cloud.
/// On a successful report the owner's cached limit/block state is refreshed;
/// on failure the entry is buffered again and the next attempt happens in ~30s.
/// </summary>
public class UsageReportWorker : BackgroundService
{
    /// <summary>
    /// A failed report is re-buffered and retried on the next 30s poll, with no retry limit and no
    /// backoff.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    private readonly IServiceProvider _services;
    private readonly ILogger<UsageReportWorker> _logger;

    public UsageReportWorker(IServiceProvider services, ILogger<UsageReportWorker> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("UsageReportWorker started.");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _services.CreateScope();
                var usage = scope.ServiceProvider.GetRequiredService<IOwnerUsageRepository>();
                var cloudSync = scope.ServiceProvider.GetRequiredService<ICloudSyncService>();

                // Claiming takes the entries out of the buffer, so an exception partway through
                // leaves the unsent claimed counts neither reported nor re-buffered.
                var pending = await usage.ClaimPendingReportsAsync();
                foreach (var report in pending)
                {
                    var result = await cloudSync.ReportExecutionAsync(report.OwnerEmail, report.Count);
                    // A null result is treated as the cloud being unreachable; the same count is
                    // put back for the next poll.
                    if (result is null)
                    {
                        await usage.EnqueueExecutionReportAsync(report.OwnerEmail, report.Count);
                        continue;
                    }
                    // The limit and block state are replaced with the cloud's values, not
                    // recomputed locally.
                    await usage.SetCachedAsync(report.OwnerEmail, result.ExecutionLimit, result.ExecutionCount, result.BlockRun);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UsageReportWorker error.");
            }
            await Task.Delay(PollInterval, stoppingToken);
        }
    }
}
