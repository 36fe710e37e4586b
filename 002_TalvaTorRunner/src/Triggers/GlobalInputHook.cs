using SharpHook;
using SharpHook.Native;

namespace TalvaTor.Runner.Triggers;

// One process-wide system input hook shared by every watcher that needs to see
// keyboard/mouse activity (currently Hotkey and Idle). Wraps SharpHook's
// TaskPoolGlobalHook so subscribers get simple managed events and a single
// LastInputAt timestamp refreshed by any keyboard or mouse event.
public sealed class GlobalInputHook : IAsyncDisposable
{
    private TaskPoolGlobalHook? _hook;
    private readonly object     _lock = new();
    /// <summary>
    /// Starts at construction time, so an idle reading right after startup is not inflated.
    /// </summary>
    private DateTime            _lastInputAt = DateTime.UtcNow;
    private volatile bool       _started;

    public event Action<KeyCode>? KeyPressed;
    public event Action<KeyCode>? KeyReleased;

    public DateTime LastInputAt
    {
        get { lock (_lock) { return _lastInputAt; } }
    }

    public Task StartAsync()
    {
        // This check-then-set is not atomic, so two concurrent callers could both create a hook.
        if (_started) return Task.CompletedTask;
        _started = true;

        _hook = new TaskPoolGlobalHook();

        // The timestamp is updated before subscribers run, so they see this event as the latest
        // input.
        _hook.KeyPressed += (_, e) =>
        {
            lock (_lock) { _lastInputAt = DateTime.UtcNow; }
            KeyPressed?.Invoke(e.Data.KeyCode);
        };
        _hook.KeyReleased += (_, e) =>
        {
            lock (_lock) { _lastInputAt = DateTime.UtcNow; }
            KeyReleased?.Invoke(e.Data.KeyCode);
        };
        _hook.MouseMoved   += (_, _) => { lock (_lock) { _lastInputAt = DateTime.UtcNow; } };
        _hook.MouseClicked += (_, _) => { lock (_lock) { _lastInputAt = DateTime.UtcNow; } };

        // Host the hook loop off the background-service task.
        Task.Run(() => _hook.RunAsync());

        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _hook?.Dispose();
        _hook = null;
        return ValueTask.CompletedTask;
    }
}
