using System.Diagnostics;
using TalvaTor.Runner.Remote;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Runner.Triggers;

/// <summary>
/// Fires Process triggers on processes appearing or disappearing between 5-second snapshots of
/// running process names.
/// </summary>
public sealed class ProcessTriggerWatcher
{
    private readonly TriggerSyncClient _sync;
    private readonly RemoteConfig _config;
    private readonly ILogger _logger;
    private readonly HashSet<string> _fired = [];
    // Stopped triggers whose window title was seen matching while their process ran.
    private readonly HashSet<string> _titleSeen = [];

    public ProcessTriggerWatcher(TriggerSyncClient sync, RemoteConfig config, ILogger logger)
    {
        _sync = sync;
        _config = config;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        var previous = GetRunningProcessNames();

        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(5), ct);

            var current = GetRunningProcessNames();
            var triggers = _sync.GetTriggers()
                .Where(t => t.IsEnabled && string.Equals(t.TriggerType, "Process", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // An exited process has no window left, so a Stopped trigger's title is matched while it runs.
            foreach (var t in triggers)
                if (string.Equals(t.ProcessEvent, "Stopped", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(t.ProcessName) && !string.IsNullOrWhiteSpace(t.WindowTitle)
                    && !_titleSeen.Contains(t.Id) && current.Contains(t.ProcessName.ToLowerInvariant())
                    && WindowTitleMatches(t.ProcessName, t.WindowTitle))
                    _titleSeen.Add(t.Id);
            // Names are lowercased, so started/stopped hold lowercase names; a process already
            // running at startup never counts as started.
            var started = current.Except(previous).ToHashSet();
            var stopped = previous.Except(current).ToHashSet();

            // Nothing changed, so no trigger fires this tick.
            if (started.Count == 0 && stopped.Count == 0)
            {
                previous = current;
                continue;
            }

            foreach (var trigger in triggers)
            {
                if (string.IsNullOrWhiteSpace(trigger.ProcessName)) continue;

                // Any ProcessEvent other than "Stopped" is treated as a start event.
                var targetSet = string.Equals(trigger.ProcessEvent, "Stopped", StringComparison.OrdinalIgnoreCase) ? stopped : started;
                var matched = targetSet.Any(p => p.Equals(trigger.ProcessName, StringComparison.OrdinalIgnoreCase));
                if (!matched) continue;

                // Optional window title check
                if (!string.IsNullOrWhiteSpace(trigger.WindowTitle)
                    && (targetSet == started ? !WindowTitleMatches(trigger.ProcessName, trigger.WindowTitle) : !_titleSeen.Remove(trigger.Id)))
                    continue;

                // The key embeds the process name so the cleanup below can find it by ":name:".
                var key = $"{trigger.Id}:{trigger.ProcessName}:{trigger.ProcessEvent}";
                if (_fired.Contains(key)) continue;
                _fired.Add(key);

                _logger.LogInformation("Process trigger {Id} fired ({Proc}).", trigger.Id[..8], trigger.ProcessName);
                _ = _sync.FireAsync(_config.ServerUrl, trigger.Id);
            }

            // Clear fired set for stopped processes so they can fire again on restart
            foreach (var proc in stopped)
                _fired.RemoveWhere(k => k.Contains(":" + proc + ":", StringComparison.OrdinalIgnoreCase));

            previous = current;
        }
    }

    private static HashSet<string> GetRunningProcessNames()
    {
        try
        {
            return Process.GetProcesses()
                .Select(p => { try { return p.ProcessName; } catch { return null; } })
                .Where(n => n != null)
                .Select(n => n!.ToLowerInvariant())
                .ToHashSet();
        }
        catch { return new(); }
    }

    /// <summary>
    /// True if any running process with this name has a main window title matching the pattern;
    /// errors count as no match.
    /// </summary>
    private static bool WindowTitleMatches(string processName, string titlePattern)
    {
        try
        {
            var processes = Process.GetProcessesByName(processName);
            return processes.Any(p =>
            {
                try { return MatchesWildcard(p.MainWindowTitle, titlePattern); }
                catch { return false; }
            });
        }
        catch { return false; }
    }

    // Simple wildcard: '*' matches any substring
    private static bool MatchesWildcard(string text, string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return true;
        // Parts must appear in order, case-insensitively, anywhere in the text; e.g. "Inv*2024"
        // matches "My Invoice 2024.pdf". Leading and trailing '*' add nothing.
        var parts = pattern.Split('*', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        int pos = 0;
        foreach (var part in parts)
        {
            var idx = text.IndexOf(part, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            pos = idx + part.Length;
        }
        return true;
    }
}
