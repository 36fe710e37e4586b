using TalvaTor.Runner.Remote;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Runner.Triggers;

/// <summary>
/// Fires each enabled Idle trigger at most once per idle stretch; the stretch ends when input
/// resumes within a minute.
/// </summary>
public sealed class IdleTriggerWatcher
{
    private readonly GlobalInputHook _inputHook;
    private readonly TriggerSyncClient _sync;
    private readonly RemoteConfig _config;
    private readonly ILogger _logger;
    private bool _wasIdle;
    private readonly HashSet<string> _firedThisIdleSession = [];

    public IdleTriggerWatcher(GlobalInputHook inputHook, TriggerSyncClient sync, RemoteConfig config, ILogger logger)
    {
        _inputHook = inputHook;
        _sync = sync;
        _config = config;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        await _inputHook.StartAsync();

        while (!ct.IsCancellationRequested)
        {
            // Polls every 30 seconds, so a trigger fires up to 30 seconds after its IdleMinutes
            // threshold is crossed.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
            var elapsed = DateTime.UtcNow - _inputHook.LastInputAt;

            // Reset when user returns
            if (_wasIdle && elapsed.TotalMinutes < 1)
            {
                _firedThisIdleSession.Clear();
                _wasIdle = false;
            }

            var triggers = _sync.GetTriggers()
                .Where(t => t.IsEnabled && string.Equals(t.TriggerType, "Idle", StringComparison.OrdinalIgnoreCase));

            foreach (var trigger in triggers)
            {
                // IdleMinutes of 0 fires on the first poll even while the user is active.
                if (elapsed.TotalMinutes >= trigger.IdleMinutes && !_firedThisIdleSession.Contains(trigger.Id))
                {
                    _wasIdle = true;
                    _firedThisIdleSession.Add(trigger.Id);
                    _logger.LogInformation("Idle trigger {Id} fired ({Min} min idle).", trigger.Id[..8], trigger.IdleMinutes);
                    // Fire-and-forget: the poll loop never waits on the server.
                    _ = _sync.FireAsync(_config.ServerUrl, trigger.Id);
                }
            }
        }
    }
}
