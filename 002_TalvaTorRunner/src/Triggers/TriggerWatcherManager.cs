using TalvaTor.Runner.Remote;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Runner.Triggers;

/// <summary>
/// Owns one shared input hook and sync client and runs all four watchers on one cancellation token.
/// </summary>
public sealed class TriggerWatcherManager : IAsyncDisposable
{
    private readonly GlobalInputHook _inputHook;
    private readonly TriggerSyncClient _sync;
    private readonly RemoteConfig _config;
    private readonly ILogger _logger;
    private readonly HotkeyTriggerWatcher _hotkey;
    private readonly ProcessTriggerWatcher _process;
    private readonly IdleTriggerWatcher _idle;
    private readonly FileWatchTriggerWatcher _fileWatch;
    private CancellationTokenSource? _cts;

    public TriggerWatcherManager(RemoteConfig config, ILogger logger)
    {
        _config = config;
        _logger = logger;
        _sync = new TriggerSyncClient(config, logger);
        _inputHook = new GlobalInputHook();
        _hotkey = new HotkeyTriggerWatcher(_inputHook, _sync, config, logger);
        _process = new ProcessTriggerWatcher(_sync, config, logger);
        _idle = new IdleTriggerWatcher(_inputHook, _sync, config, logger);
        _fileWatch = new FileWatchTriggerWatcher(_sync, config, logger);
    }

    public void Start()
    {
        // Start is idempotent while running; after DisposeAsync sets _cts to null it can start
        // again.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Background sync loop — re-syncs trigger definitions every 30s
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Sync runs before the first delay so definitions are loaded right away; the
                // watchers read whatever the sync client holds at each poll.
                await _sync.SyncAsync(_config.ServerUrl, ct);
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
        }, ct);

        _ = Task.Run(() => _hotkey.StartAsync(ct), ct);
        _ = Task.Run(() => _process.StartAsync(ct), ct);
        _ = Task.Run(() => _idle.StartAsync(ct), ct);
        _ = Task.Run(() => _fileWatch.StartAsync(ct), ct);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops every loop; each watcher's Task.Delay then throws, ending its
        // unobserved task.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        await _inputHook.DisposeAsync();
        await _fileWatch.DisposeAsync();
    }
}
