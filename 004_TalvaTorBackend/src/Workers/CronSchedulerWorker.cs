/*
 * Fires cron triggers on a fixed 30-second tick: each pass loads the enabled cron triggers, checks
 * each one against a single UTC timestamp, dispatches the due ones, records when they fired and
 * disables one-shot triggers after they fire. An error in one trigger is logged and skips only
 * that trigger, an error in loading or setup is logged and skips the tick, and the loop runs until
 * shutdown.
 */
using TalvaTor.Backend.Services.Triggers;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Workers;

public class CronSchedulerWorker : BackgroundService
{
    /// <summary>
    /// A due trigger can fire up to about 30 seconds after its scheduled time.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);
    private readonly IServiceProvider _services;
    private readonly ILogger<CronSchedulerWorker> _logger;

    public CronSchedulerWorker(IServiceProvider services, ILogger<CronSchedulerWorker> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("CronScheduler started.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _services.CreateScope();
                var triggers = scope.ServiceProvider.GetRequiredService<ITriggerRepository>();
                var dispatch = scope.ServiceProvider.GetRequiredService<ITriggerDispatchService>();
                var enabled = await triggers.GetEnabledByTypeAsync(TriggerType.Cron);

                // Taken once per tick, so every trigger is checked against the same instant and
                // that instant is stored as its last-fired time.
                var now = DateTime.UtcNow;
                foreach (var t in enabled)
                {
                    try
                    {
                        if (CronScheduleHelper.IsDue(t, now))
                        {
                            // t.Id[..8] throws if an id is shorter than 8 characters; the catch below
                            // then skips only this trigger for this tick.
                            _logger.LogInformation("Firing cron trigger {Id} ({Expr})", t.Id[..8], t.CronExpression);
                            await dispatch.FireAsync(t, "Cron");
                            // Runs after FireAsync, so when dispatch throws, neither the
                            // last-fired time nor the one-shot disable is written.
                            await triggers.UpdateLastFiredAsync(t.Id, now);
                            if (t.IsOneShot)
                            {
                                // Agendamento único: desativa depois de disparar.
                                await triggers.SetEnabledAsync(t.Id, false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Cron trigger {Id} failed.", t.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CronScheduler error.");
            }

            // On shutdown the cancelled delay throws, which ends ExecuteAsync, because this call
            // lies outside the try blocks.
            await Task.Delay(TickInterval, stoppingToken);
        }
    }
}
