/*
 * Every two seconds, opens a DI scope, takes at most one pending execution from the repository and
 * hands it to the dispatch service for processing.
 */
using TalvaTor.Backend.Services.Dispatch;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Workers;

/// <summary>
/// Background worker that polls PendingExecutions and hands the next
/// queued execution to the job dispatch service.
/// </summary>
public class JobDispatcherWorker : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private readonly IServiceProvider _services;
    private readonly ILogger<JobDispatcherWorker> _logger;

    public JobDispatcherWorker(IServiceProvider services, ILogger<JobDispatcherWorker> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("JobDispatcher started.");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _services.CreateScope();
                var pending = scope.ServiceProvider.GetRequiredService<IPendingExecutionRepository>();
                var dispatch = scope.ServiceProvider.GetRequiredService<IJobDispatchService>();

                // One item per pass caps dispatching at one execution per poll interval, plus
                // processing time; null means nothing is queued.
                var next = await pending.DequeueNextAsync();
                if (next is not null)
                {
                    await dispatch.ProcessPendingAsync(next);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "JobDispatcher error.");
            }
            // The delay follows every pass, including ones that dispatched an item or threw.
            await Task.Delay(PollInterval, stoppingToken);
        }
    }
}
