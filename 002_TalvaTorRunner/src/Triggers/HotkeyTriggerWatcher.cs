using System.Collections.Concurrent;
using TalvaTor.Runner.Remote;
using SharpHook.Native;

namespace TalvaTor.Runner.Triggers;

// Detects a configured global key combo and asks the backend to fire. Key press/release
// events live in GlobalInputHook; this class just interprets them as
// chord matches against the Hotkey triggers the backend has assigned to this runner.
public sealed class HotkeyTriggerWatcher
{
    private readonly GlobalInputHook _inputHook;
    private readonly TriggerSyncClient _sync;
    private readonly RemoteConfig _config;
    private readonly ILogger _logger;
    // Concurrent — SharpHook's TaskPool may invoke KeyPressed on a background task.
    private readonly ConcurrentDictionary<KeyCode, byte> _pressed = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastFired = new();

    public HotkeyTriggerWatcher(GlobalInputHook inputHook, TriggerSyncClient sync, RemoteConfig config, ILogger logger)
    {
        _inputHook = inputHook;
        _sync    = sync;
        _config  = config;
        _logger  = logger;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        await _inputHook.StartAsync();
        // Subscribed after the hook starts, so keys held down at startup are not in _pressed.
        _inputHook.KeyPressed  += OnKeyPressed;
        _inputHook.KeyReleased += OnKeyReleased;
        try
        {
            await Task.Delay(Timeout.Infinite, ct);
        }
        finally
        {
            _inputHook.KeyPressed  -= OnKeyPressed;
            _inputHook.KeyReleased -= OnKeyReleased;
        }
    }

    private void OnKeyPressed(KeyCode key)
    {
        _pressed[key] = 0;
        // Triggers are re-read and re-parsed on every key press, so config changes apply at once.
        // Names that fail to parse are silently skipped.
        foreach (var trigger in _sync.GetTriggers().Where(t => t.IsEnabled && string.Equals(t.TriggerType, "Hotkey", StringComparison.OrdinalIgnoreCase)))
        {
            var keys = new HashSet<KeyCode>();
            if (!string.IsNullOrEmpty(trigger.HotkeyKey1) && Enum.TryParse<KeyCode>(trigger.HotkeyKey1, out var k1)) keys.Add(k1);
            if (!string.IsNullOrEmpty(trigger.HotkeyKey2) && Enum.TryParse<KeyCode>(trigger.HotkeyKey2, out var k2)) keys.Add(k2);
            if (!string.IsNullOrEmpty(trigger.HotkeyKey3) && Enum.TryParse<KeyCode>(trigger.HotkeyKey3, out var k3)) keys.Add(k3);
            // A chord matches when all its keys are held; extra held keys do not block the match.
            if (keys.Count == 0 || !keys.All(k => _pressed.ContainsKey(k))) continue;

            // Debounce: a hotkey can fire repeatedly while held / with auto-repeat.
            var now = DateTime.UtcNow;
            // Keeps firing at most once a second per trigger while the chord is held.
            if (_lastFired.TryGetValue(trigger.Id, out var last) && (now - last) < TimeSpan.FromSeconds(1)) continue;
            _lastFired[trigger.Id] = now;

            _logger.LogInformation("Hotkey trigger {Id} fired.", trigger.Id[..8]);
            // Fire-and-forget, so the hook callback never waits on the network.
            _ = _sync.FireAsync(_config.ServerUrl, trigger.Id);
        }
    }

    /// <summary>
    /// A release that the hook misses would leave the key counted as held.
    /// </summary>
    private void OnKeyReleased(KeyCode key) => _pressed.TryRemove(key, out _);
}
