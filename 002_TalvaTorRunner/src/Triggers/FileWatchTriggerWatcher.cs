/*
 * Keeps one FileSystemWatcher per enabled FileWatch trigger that has a folder, in line with what
 * TriggerSyncClient reports. StartAsync calls Reconcile in a loop to add, replace or drop
 * watchers. Each Created event goes through OnFileCreated, which holds a per-trigger, per-path key
 * in a shared set during the delay and then calls FireAsync once. The pending set is locked
 * because watcher events and the delayed tasks run on other threads.
 */
using TalvaTor.Runner.Remote;

namespace TalvaTor.Runner.Triggers;

// Watches the folder a FileWatch trigger is configured for and asks the backend to fire
// as soon as a new file shows up. Debounces 500 ms per (trigger, file) so a multi-write
// atomic save doesn't fire twice. A 5 s reconcile loop picks up new triggers and tears
// down removed ones.
public sealed class FileWatchTriggerWatcher : IAsyncDisposable
{
    /// <summary>
    /// Keeps the folder and the effective filter, with "*.*" filled in, so Reconcile can tell when
    /// a trigger's settings changed.
    /// </summary>
    private sealed record ActiveWatch(FileSystemWatcher Watcher, string Folder, string Filter);

    private readonly TriggerSyncClient _sync;
    private readonly RemoteConfig      _config;
    private readonly ILogger           _logger;
    private readonly Dictionary<string, ActiveWatch> _active = new();
    /// <summary>
    /// Holds "triggerId:fullPath" keys that are inside their debounce window.
    /// </summary>
    private readonly HashSet<string> _pendingPaths = new();
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(500);

    public FileWatchTriggerWatcher(TriggerSyncClient sync, RemoteConfig config, ILogger logger)
    {
        _sync    = sync;
        _config  = config;
        _logger  = logger;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Reconcile();
            // Cancelling ct makes Task.Delay throw OperationCanceledException, so StartAsync ends
            // by throwing rather than returning.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
    }

    private void Reconcile()
    {
        // ToDictionary throws if two triggers share an Id, and that exception escapes the
        // reconcile loop.
        var desired = _sync.GetTriggers()
            .Where(t => t.IsEnabled
                     && string.Equals(t.TriggerType, "FileWatch", StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(t.WatchFolder))
            .ToDictionary(t => t.Id);

        // The ToList snapshot is needed because RemoveWatch removes entries from _active while
        // they are being enumerated.
        foreach (var id in _active.Keys.Where(id => !desired.ContainsKey(id)).ToList())
            RemoveWatch(id);

        foreach (var trigger in desired.Values)
        {
            // The filter is normalised the same way as in AddWatch, so a blank FileFilter (stored
            // as "*.*") counts as unchanged and the existing watcher is kept.
            if (_active.TryGetValue(trigger.Id, out var existing)
                && existing.Folder == trigger.WatchFolder
                && existing.Filter == (string.IsNullOrWhiteSpace(trigger.FileFilter) ? "*.*" : trigger.FileFilter))
                continue;

            // A changed folder or filter disposes the old watcher before a new one is created for
            // the same Id.
            if (_active.ContainsKey(trigger.Id)) RemoveWatch(trigger.Id);
            AddWatch(trigger);
        }
    }

    private void AddWatch(RemoteTrigger trigger)
    {
        var folder = trigger.WatchFolder!;
        var filter = string.IsNullOrWhiteSpace(trigger.FileFilter) ? "*.*" : trigger.FileFilter!;

        // A missing folder leaves the trigger out of _active, so every 5 s reconcile retries it
        // and logs the warning again until the folder appears.
        if (!Directory.Exists(folder))
        {
            // The [..8] slice needs an Id of at least 8 characters; a shorter one throws.
            _logger.LogWarning("FileWatch trigger {Id}: folder not found ({Folder}).", trigger.Id[..8], folder);
            return;
        }

        try
        {
            var watcher = new FileSystemWatcher(folder, filter)
            {
                NotifyFilter        = NotifyFilters.FileName | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            watcher.Created += (_, e) => OnFileCreated(trigger.Id, e.FullPath);
            // Stored only after construction succeeds, so a failed watch is retried on the next
            // reconcile.
            _active[trigger.Id] = new ActiveWatch(watcher, folder, filter);
            _logger.LogInformation("FileWatch trigger {Id} watching {Folder} ({Filter}).", trigger.Id[..8], folder, filter);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("FileWatch trigger {Id}: failed to watch {Folder}: {Msg}", trigger.Id[..8], folder, ex.Message);
        }
    }

    private void RemoveWatch(string triggerId)
    {
        if (!_active.Remove(triggerId, out var active)) return;
        active.Watcher.EnableRaisingEvents = false;
        active.Watcher.Dispose();
    }

    private void OnFileCreated(string triggerId, string fullPath)
    {
        // The key includes the trigger Id, so one file matched by two triggers is debounced
        // separately for each.
        var key = triggerId + ":" + fullPath;
        lock (_pendingPaths)
        {
            // A key that is already pending drops the event. For example, Created at 0 ms and at
            // 200 ms for the same path gives one fire at about 500 ms.
            if (!_pendingPaths.Add(key)) return;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(DebounceDelay);
            // The key is cleared before firing, so a file created again after the window schedules
            // a fresh fire.
            lock (_pendingPaths) { _pendingPaths.Remove(key); }
            _logger.LogInformation("FileWatch trigger {Id} fired ({File}).", triggerId[..8], Path.GetFileName(fullPath));
            await _sync.FireAsync(_config.ServerUrl, triggerId);
        });
    }

    public ValueTask DisposeAsync()
    {
        // A snapshot is taken because RemoveWatch changes _active while the loop runs.
        foreach (var id in _active.Keys.ToList()) RemoveWatch(id);
        return ValueTask.CompletedTask;
    }
}
