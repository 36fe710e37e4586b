/*
 * Hosted background service that drives the runner. The constructor loads config itself and throws
 * if it is not configured. It then builds the JobPoller and the TriggerWatcherManager, starts the
 * triggers, and launches a non-blocking check for Linux desktop tools. ExecuteAsync wakes every
 * second and awaits a poller tick once more than 5 s have passed since the last one.
 */
using TalvaTor.Runner.Remote;
using TalvaTor.Runner.Services;
using TalvaTor.Runner.Triggers;

namespace TalvaTor.Runner;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly RemoteConfig    _config;
    private readonly JobPoller       _poller;
    private readonly TriggerWatcherManager _triggers;
    private readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Starting at MinValue makes the first loop pass poll at once.
    /// </summary>
    private DateTime _lastPoll = DateTime.MinValue;

    public Worker(ILogger<Worker> logger, PythonDepsInstaller depsInstaller)
    {
        _logger  = logger;
        _config  = RemoteConfig.Load();

        if (!_config.IsConfigured)
            throw new InvalidOperationException("Runner not configured. Run with --setup or provide --server and --api-key.");

        _poller   = new JobPoller(_config, _logger, depsInstaller);
        _triggers = new TriggerWatcherManager(_config, _logger);
        _triggers.Start();
        _logger.LogInformation("TalvaTor Runner connected to backend: {Server}", _config.ServerUrl);
        // Not awaited: the constructor returns while the PATH checks run in the background.
        WarnIfDesktopBinariesMissingAsync();
    }

    private async void WarnIfDesktopBinariesMissingAsync()
    {
        // Only non-Windows hosts need xdotool and wmctrl.
        if (OperatingSystem.IsWindows()) return;

        var missing = new List<string>();
        foreach (var bin in new[] { "xdotool", "wmctrl" })
        {
            bool present = await IsOnPathAsync(bin);
            if (!present) missing.Add(bin);
        }

        if (missing.Count > 0)
        {
            // Both placeholders share a name but bind by position: the first gets "xdotool,
            // wmctrl" and the second the space-separated form used by the apt command.
            _logger.LogWarning(
                "Missing system binaries for Desktop (Linux) bots: {Missing}. Install with: sudo apt install {Missing}",
                string.Join(", ", missing), string.Join(" ", missing));
        }
    }

    private static async Task<bool> IsOnPathAsync(string binary)
    {
        try
        {
            // `which` exits with 0 only when the binary is found on PATH.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "which",
                ArgumentList           = { binary },
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            // If the process cannot start, or `which` itself is missing (see the catch), the
            // binary counts as missing.
            if (p is null) return false;
            await p.WaitForExitAsync();
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // _lastPoll is set before the tick, so the interval counts from the start of the
            // previous poll. With the 1 s loop, polls land about 5–6 s apart, or later if a tick
            // runs long.
            if (DateTime.UtcNow - _lastPoll > _pollInterval)
            {
                _lastPoll = DateTime.UtcNow;
                await _poller.TickAsync(stoppingToken);
            }

            // The token makes the delay throw on shutdown, which ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
        }
    }
}
