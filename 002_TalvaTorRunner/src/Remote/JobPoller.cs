using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalvaTor.Runner.Services;
using TalvaTor.Runner.Triggers;
using TalvaTor.Shared.Auth;
using TalvaTor.Shared.Crypto;
using TalvaTor.Shared.Models;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Runner.Remote;

public class JobPoller
{
    private readonly RemoteConfig _config;
    private readonly ILogger _logger;
    /// <summary>
    /// This 10-second timeout applies to every request this poller makes, including the /start,
    /// /log, /status and /result calls.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(30);
    private DateTime _lastHeartbeat = DateTime.MinValue;
    // Hash of the runner API key; used as the key to decrypt job payloads.
    private readonly string _apiKeyHash;
    private readonly ArtifactCache _artifacts = new();

    private readonly PythonDepsInstaller _depsInstaller;
    private readonly DataSourcePreflight _preflight;

    public JobPoller(RemoteConfig config, ILogger logger, PythonDepsInstaller depsInstaller)
    {
        _config = config;
        _logger = logger;
        _depsInstaller = depsInstaller;
        _preflight = new DataSourcePreflight(logger);
        _apiKeyHash = RunnerApiKeyHelper.ComputeHash(config.ApiKey ?? "");
        _http.DefaultRequestHeaders.Add("X-Api-Key", config.ApiKey);
        _http.DefaultRequestHeaders.Add("X-Hostname", Environment.MachineName);
        _http.DefaultRequestHeaders.Add("X-Platform", Environment.OSVersion.ToString());
    }

    public async Task TickAsync(CancellationToken ct)
    {
        if (!_config.IsConfigured) return;

        // Heartbeat
        if (DateTime.UtcNow - _lastHeartbeat > _heartbeatInterval)
        {
            await PingAsync(ct);
            _lastHeartbeat = DateTime.UtcNow;
        }

        // Poll for jobs
        if (!StationLock.IsAvailable) return;

        var job = await GetNextJobAsync(ct);
        if (job == null) return;

        await ExecuteJobAsync(job, ct);
    }

    private async Task PingAsync(CancellationToken ct)
    {
        try
        {
            var resp = await _http.GetAsync($"{_config.ServerUrl}/api/ping", ct);
            _logger.LogDebug("Heartbeat: {Status}", resp.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Heartbeat failed: {Msg}", ex.Message);
        }
    }

    private async Task<RemoteJob?> GetNextJobAsync(CancellationToken ct)
    {
        try
        {
            var resp = await _http.GetAsync($"{_config.ServerUrl}/api/jobs/pending", ct);
            // 204 means nothing is queued. Any other non-success status, or a transport or JSON
            // error, is also treated as "no job" for this tick.
            if (resp.StatusCode == HttpStatusCode.NoContent) return null;
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<RemoteJob>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to fetch pending jobs: {Msg}", ex.Message);
            return null;
        }
    }

    private async Task ExecuteJobAsync(RemoteJob job, CancellationToken ct)
    {
        _logger.LogInformation("Executing job: {Name} ({Id})", job.TargetName, job.Id[..8]);

        // HashCheck jobs are file-content drift checks, not full bot executions —
        // they run without acquiring the station lock and upload file content directly.
        if (job.TargetType == "HashCheck")
        {
            await ExecuteHashCheckJobAsync(job, ct);
            return;
        }

        string? jobReportedHash = null;
        bool? jobHashMatched = null;

        // Transition the row from Pending → Running immediately so the UI
        // picks the new status up on the next status query, even in the
        // (common) pre-Python-launch phase where Python hasn't had a chance
        // to start yet. Without this, a bot that spends a minute detecting a
        // stale python venv would appear stuck on "Pending" the whole time.
        try
        {
            var startResp = await _http.PostAsync(
                $"{_config.ServerUrl}/api/jobs/{job.Id}/start",
                new StringContent("{}", Encoding.UTF8, "application/json"),
                ct);
            if (!startResp.IsSuccessStatusCode)
                _logger.LogWarning("Job {Id} /start returned {Code} — status may stay Pending in UI.",
                    job.Id[..8], (int)startResp.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Job {Id} /start failed: {Msg}", job.Id[..8], ex.Message);
        }

        int exitCode = -1;
        string? logTail = "";
        string? actionTallyJson = null;
        bool aiErrorAnalysisEnabled = false;
        string? capturedErrorMessage = null;
        string? capturedScreenshotPath = null;   // temp file path — NOT the base64
        string? capturedPageSourcePath = null;   // temp file path — NOT the text
        bool lockAcquired = false;

        try
        {
            _logger.LogInformation("[{Id}] Acquiring station lock...", job.Id[..8]);

            if (!StationLock.TryAcquire($"job:{job.TargetName}"))
            {
                _logger.LogWarning("[{Id}] Station busy — skipping job.", job.Id[..8]);
                logTail = "Station busy.";
                exitCode = 1;
                goto reportResult;
            }
            lockAcquired = true;

            _logger.LogInformation("[{Id}] Lock acquired. Decrypting payload...", job.Id[..8]);

            var json = RunnerPayloadCrypto.TryDecrypt(job.Payload, _apiKeyHash);

            var payload = JsonSerializer.Deserialize<RunnerJobPayload>(json, JsonOptions);
            if (payload == null)
            {
                _logger.LogError("[{Id}] Payload is null after decryption.", job.Id[..8]);
                logTail = "Invalid payload.";
                exitCode = 1;
                goto reportResult;
            }
            aiErrorAnalysisEnabled = payload.AiErrorAnalysisEnabled;

            _logger.LogInformation("[{Id}] Resolving artifact for bot {BotId}...", job.Id[..8], job.TargetId);
            string botPath = await _artifacts.ResolveBotPathAsync(payload, _http, _config.ServerUrl, ct);
            _logger.LogInformation("[{Id}] Bot path resolved: {Path}", job.Id[..8], botPath);

            string pythonExe = ResolvePython();
            _logger.LogInformation("[{Id}] Python: {Exe}. Checking libraries...", job.Id[..8], pythonExe);

            var depsResult = await _depsInstaller.EnsureInstalledAsync(botPath, pythonExe, ct);
            if (!depsResult.Success)
            {
                _logger.LogError("[{Id}] Library check failed: {Err}", job.Id[..8], depsResult.Error);
                logTail = depsResult.Error ?? "Library check failed.";
                exitCode = 2;
                goto reportResult;
            }

            _logger.LogInformation("[{Id}] Libraries OK. Validating datasources...", job.Id[..8]);

            _preflight.Validate(payload.DataSources, payload.EnvVars);

            if (!System.IO.File.Exists(botPath))
            {
                _logger.LogError("[{Id}] Bot file not found: {Path}", job.Id[..8], botPath);
                logTail = $"Bot file not found: {botPath}";
                exitCode = 1;
                goto reportResult;
            }

            // Strict-mode preflight — abort BEFORE launch when the on-disk
            // script doesn't match the expected hash. Skipped in non-strict
            // mode (we still compute and report the hash for UI indicator).
            if (!string.IsNullOrEmpty(payload?.ExpectedHash))
            {
                jobReportedHash = ComputeSha256(botPath);
                jobHashMatched = string.Equals(jobReportedHash, payload.ExpectedHash, StringComparison.OrdinalIgnoreCase);
                _logger.LogInformation("[{Id}] Hash check: expected={Expected} actual={Actual} matched={Matched}",
                    job.Id[..8], payload.ExpectedHash, jobReportedHash, jobHashMatched);
            }
            // jobHashMatched stays null when the payload has no ExpectedHash, so strict mode only
            // aborts when a hash was both expected and different.
            if (jobHashMatched == false && payload!.StrictModeEnabled)
            {
                _logger.LogError("[{Id}] Strict mode: file hash mismatch — aborting before launch.", job.Id[..8]);
                logTail = "Strict mode: file hash mismatch — run Re-sync to accept the new file.";
                exitCode = 3;
                goto reportResult;
            }

            // Scan the script source for referenced NORDEREN_ASSET_<PURPOSE> names.
            // When cycle-by-purpose sends every asset the bot holds (not just the wanted ones),
            // we can restrict which NORDEREN_ASSET_* vars actually land in the Python env.
            // Only NORDEREN_ASSET_* vars are filtered — regular credentials and NORDEREN_ARG_* are
            // always passed through unchanged.
            System.Collections.Generic.HashSet<string>? referencedAssets = null;
            try
            {
                var botSource = await System.IO.File.ReadAllTextAsync(botPath, ct);
                var matches = Regex.Matches(botSource, @"NORDEREN_ASSET_[A-Z0-9_]+", RegexOptions.IgnoreCase);
                // With no matches referencedAssets stays null, and the env loop below then passes
                // every NORDEREN_ASSET_* var through.
                if (matches.Count > 0)
                {
                    // Names are upper-cased and compared with OrdinalIgnoreCase, so a reference
                    // written in any case matches an EnvVars key in any case.
                    referencedAssets = new System.Collections.Generic.HashSet<string>(
                        matches.Select(m => m.Value.ToUpperInvariant()),
                        StringComparer.OrdinalIgnoreCase);
                    _logger.LogInformation("[{Id}] Script references {Count} NORDEREN_ASSET_* var(s): {Keys}",
                        job.Id[..8], referencedAssets.Count, string.Join(", ", referencedAssets));
                }
                else
                {
                    _logger.LogInformation("[{Id}] No NORDEREN_ASSET_* references found in script — sending all assets.", job.Id[..8]);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[{Id}] Could not parse script for asset refs: {Msg} — sending all assets.", job.Id[..8], ex.Message);
            }

            _logger.LogInformation("[{Id}] Launching Python process...", job.Id[..8]);

            var psi = new ProcessStartInfo
            {
                FileName               = pythonExe,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
            };
            // "-u" and PYTHONUNBUFFERED both keep Python from buffering its output. Without them,
            // lines would reach OutputDataReceived only in large blocks or at exit, and live
            // streaming and cancel feedback would lag.
            psi.ArgumentList.Add("-u");
            psi.ArgumentList.Add(botPath);
            psi.Environment["PYTHONUNBUFFERED"] = "1";

            if (payload?.EnvVars != null)
                foreach (var (k, v) in payload.EnvVars)
                {
                    // Skip NORDEREN_ASSET_* vars that the script doesn't reference.
                    // The EnvVars Dictionary already deduplicated by key, so this is the
                    // last pass before they land in the subprocess environment.
                    if (k.StartsWith("NORDEREN_ASSET_", StringComparison.OrdinalIgnoreCase)
                        && referencedAssets != null
                        && !referencedAssets.Contains(k))
                        continue;
                    psi.Environment[k] = v;
                }
            // Params are applied after EnvVars, so a Params entry with the same key replaces the
            // EnvVars value. Params also bypass the asset filter.
            if (payload?.Params != null)
                foreach (var (k, v) in payload.Params)
                    psi.Environment[k] = v;

            // Debug: log all NORDEREN_ASSET_* env vars being set
            var assetVars = psi.Environment
                .Where(kv => kv.Key.StartsWith("NORDEREN_ASSET_", StringComparison.OrdinalIgnoreCase))
                .OrderBy(kv => kv.Key)
                .ToList();
            _logger.LogInformation("[{Id}] Env vars sent to Python ({Count} NORDEREN_ASSET_* vars):", job.Id[..8], assetVars.Count);
            foreach (var kv in assetVars)
                _logger.LogInformation("[{Id}]   {Key} = '{Value}'", job.Id[..8], kv.Key, "(redacted)");

            // Also trace last executed bot to debug log
            try
            {
                System.IO.Directory.CreateDirectory("/tmp/norderen-debug");
                var runTs = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var logLine = new StringBuilder();
                logLine.AppendLine($"[{runTs}] [RUNNER] job={job.Id[..8]} bot='{job.TargetName}' ({job.TargetId})");
                logLine.AppendLine($"  NORDEREN_ASSET_* vars ({assetVars.Count}):");
                foreach (var kv in assetVars)
                    logLine.AppendLine($"    {kv.Key} = '(redacted)'");
                if (assetVars.Count == 0) logLine.AppendLine("    (none)");
                await System.IO.File.AppendAllTextAsync("/tmp/norderen-debug/runner-execution.log", logLine.ToString());
            }
            catch { }

            using (var proc = Process.Start(psi)!)
            {

            // ----- Live-streaming setup ------------------------------------
            // Output is accumulated as it arrives and flushed every ~2s, while
            // a parallel task polls the server's /status endpoint to detect a
            // cancellation request and kills the process tree the moment the
            // user clicks "Cancel".
            var logLock = new object();
            var pending = new StringBuilder();
            bool stderrSeen = false;
            proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                // Every stdout line goes into the live log, including NORDEREN marker lines. The
                // marker checks below only capture their contents and do not hide them from the
                // log.
                lock (logLock) { pending.AppendLine(e.Data); }
                if (e.Data.StartsWith("[NORDEREN:TALLY:") && e.Data.EndsWith(']'))
                {
                    // The marker body is the text between the prefix and the closing bracket. For
                    // example, "[NORDEREN:TALLY:{"click":3}]" yields {"click":3}. A later tally
                    // line overwrites an earlier one, so only the last one is reported.
                    actionTallyJson = e.Data["[NORDEREN:TALLY:".Length..^1];
                    return;
                }
                if (e.Data.StartsWith("[NORDEREN:ERROR:") && e.Data.EndsWith(']'))
                {
                    capturedErrorMessage = e.Data["[NORDEREN:ERROR:".Length..^1];
                    return;
                }
                if (e.Data.StartsWith("[NORDEREN:SCREENSHOT:") && e.Data.EndsWith(']'))
                {
                    capturedScreenshotPath = e.Data["[NORDEREN:SCREENSHOT:".Length..^1];
                    return;
                }
                if (e.Data.StartsWith("[NORDEREN:PAGESOURCE:") && e.Data.EndsWith(']'))
                {
                    capturedPageSourcePath = e.Data["[NORDEREN:PAGESOURCE:".Length..^1];
                }
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (logLock)
                {
                    // "[STDERR]" is written once, before the first stderr line, and never again.
                    // Later stderr lines can still interleave with stdout in pending.
                    if (!stderrSeen) { pending.AppendLine("[STDERR]"); stderrSeen = true; }
                    pending.AppendLine(e.Data);
                }
            };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            using (var flushCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
            bool cancelledByUser = false;

            // Flush + cancel-poll loop. Runs every 2 seconds while Python is
            // alive. Exits when the process exits or cancellation is observed.
            var flushTask = Task.Run(async () =>
            {
                while (!flushCts.IsCancellationRequested)
                {
                    // The delay comes before the first flush, so the first live chunk is sent
                    // about 2 seconds after launch. A cancelled delay ends the loop without one
                    // more flush.
                    try { await Task.Delay(TimeSpan.FromSeconds(2), flushCts.Token); }
                    catch (OperationCanceledException) { break; }

                    await FlushLiveLogAsync(job.Id, logLock, pending, ct);
                    var cancelledNow = await IsCancelledAsync(job.Id, ct);
                    if (cancelledNow)
                    {
                        cancelledByUser = true;
                        _logger.LogWarning("[{Id}] Cancellation requested — killing process tree.", job.Id[..8]);
                        lock (logLock) { pending.AppendLine("[CANCELLED BY USER]"); }
                        // The entire tree is killed so that child processes started by the script
                        // end too. WaitForExitAsync below then returns and the normal exit path
                        // reports the exit code.
                        try { proc.Kill(entireProcessTree: true); }
                        catch (Exception ex)
                        {
                            _logger.LogWarning("[{Id}] Kill failed (process may have already exited): {Msg}", job.Id[..8], ex.Message);
                        }
                        break;
                    }
                }
            }, flushCts.Token);

            await proc.WaitForExitAsync(ct);
            // Runs only after the process has exited. It stops the flush/cancel loop, and the
            // awaited flushTask guarantees no second FlushLiveLogAsync is still draining pending
            // when the final flush below runs.
            flushCts.Cancel();
            try { await flushTask; } catch (OperationCanceledException) { }

            // Final drain after the loop has stopped. It picks up output that arrived after the
            // last 2-second tick, which the loop would otherwise never send.
            await FlushLiveLogAsync(job.Id, logLock, pending, ct);

            exitCode = proc.ExitCode;
            // A null LogTail on the normal path means the output has already been delivered
            // through the live log endpoint and is not repeated in the result.
            logTail = null;

            if (cancelledByUser)
                _logger.LogInformation("[{Id}] Process killed after cancellation request.", job.Id[..8]);
            else
                _logger.LogInformation("[{Id}] Python exited with code {Code}.", job.Id[..8], exitCode);
            }
            }
        }
        catch (Exception ex)
        {
            exitCode = 1;
            logTail = ex.Message;
            _logger.LogError(ex, "[{Id}] Unhandled error during job execution.", job.Id[..8]);
        }
        finally
        {
            if (lockAcquired)
            {
                StationLock.Release();
                _logger.LogInformation("[{Id}] Station lock released.", job.Id[..8]);
            }
        }

        // Every goto in the try lands here only after the finally block has run, so the station
        // lock is already released before the result upload and its retries start.
        reportResult:
        _logger.LogInformation("[{Id}] Reporting result (exitCode={Code})...", job.Id[..8], exitCode);

        Dictionary<string, int>? actionTally = null;
        if (actionTallyJson != null)
        {
            try { actionTally = JsonSerializer.Deserialize<Dictionary<string, int>>(actionTallyJson); }
            catch (Exception ex) { _logger.LogWarning("[{Id}] Could not parse ROI tally marker: {Msg}", job.Id[..8], ex.Message); }
        }

        // The screenshot and page source are read from the temp files the script reported.
        object? aiCapture = null;
        // The AI capture is only attached to failed runs where analysis is enabled and the script
        // emitted at least one capture marker. A missing or unreadable file leaves that field null
        // without dropping the rest.
        if (aiErrorAnalysisEnabled && exitCode != 0 && (capturedErrorMessage != null || capturedScreenshotPath != null || capturedPageSourcePath != null))
        {
            string? screenshotB64 = null;
            if (capturedScreenshotPath != null && File.Exists(capturedScreenshotPath))
            {
                try { screenshotB64 = Convert.ToBase64String(await File.ReadAllBytesAsync(capturedScreenshotPath, ct)); }
                catch (Exception ex) { _logger.LogWarning("[{Id}] Could not read captured screenshot: {Msg}", job.Id[..8], ex.Message); }
            }
            string? pageSource = null;
            if (capturedPageSourcePath != null && File.Exists(capturedPageSourcePath))
            {
                try { pageSource = await File.ReadAllTextAsync(capturedPageSourcePath, ct); }
                catch (Exception ex) { _logger.LogWarning("[{Id}] Could not read captured page source: {Msg}", job.Id[..8], ex.Message); }
            }
            aiCapture = new { Message = capturedErrorMessage, ScreenshotBase64 = screenshotB64, PageSourceText = pageSource };
        }

        var resultJson = JsonSerializer.Serialize(
            new
            {
                ExitCode     = exitCode,
                LogTail      = logTail,
                ReportedHash = jobReportedHash,
                HashMatched  = jobHashMatched,
                ActionTally  = actionTally,
                ErrorCapture = aiCapture,
            }, JsonOptions);

        const int MaxAttempts = 5;
        // Only thrown exceptions are retried. Any HTTP response, including an error status, ends
        // the loop. Delays are 2, 4, 6 and 8 seconds, about 20 seconds over five attempts, each
        // also bounded by the 10-second client timeout.
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                await _http.PostAsync(
                    $"{_config.ServerUrl}/api/jobs/{job.Id}/result",
                    new StringContent(resultJson, Encoding.UTF8, "application/json"),
                    ct);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to report job result {Id} (attempt {A}/5): {Msg}",
                    job.Id, attempt, ex.Message);
                if (attempt < MaxAttempts)
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
        }
    }

    /// <summary>
    /// Executes a HashCheck job: reads the bot file from disk and uploads its content
    /// for server-side computation. Does NOT run Python or acquire the station lock.
    /// </summary>
    private async Task ExecuteHashCheckJobAsync(RemoteJob job, CancellationToken ct)
    {
        string? logTail = null;
        string? reportedHash = null;
        string? fileContent = null;
        int exitCode;

        try
        {
            var json = RunnerPayloadCrypto.TryDecrypt(job.Payload, _apiKeyHash);

            var payload = JsonSerializer.Deserialize<RunnerJobPayload>(json, JsonOptions);
            var botPath = payload?.BotFilePath ?? "";

            // An empty or missing path reports exit code 1 without reading anything. On success
            // both the raw text and its SHA-256 are uploaded.
            if (string.IsNullOrEmpty(botPath) || !File.Exists(botPath))
            {
                exitCode = 1;
                logTail = $"Bot file not found: {botPath}";
                goto reportResult;
            }

            fileContent = await File.ReadAllTextAsync(botPath, ct);
            reportedHash = ComputeSha256(botPath);
            exitCode = 0;
        }
        catch (Exception ex)
        {
            exitCode = 1;
            logTail = ex.Message;
            _logger.LogError(ex, "[{Id}] HashCheck failed.", job.Id[..8]);
        }

        reportResult:
        var resultJson = JsonSerializer.Serialize(
            new
            {
                ExitCode     = exitCode,
                LogTail      = logTail,
                ReportedHash = reportedHash,
                FileContent  = fileContent,
            }, JsonOptions);

        const int MaxAttempts = 5;
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                await _http.PostAsync(
                    $"{_config.ServerUrl}/api/jobs/{job.Id}/result",
                    new StringContent(resultJson, Encoding.UTF8, "application/json"),
                    ct);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to report HashCheck result {Id} (attempt {A}/5): {Msg}",
                    job.Id, attempt, ex.Message);
                if (attempt < MaxAttempts)
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
        }
    }

    /// <summary>
    /// Computes the lowercase-hex SHA-256 of a file.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        // The output is lowercase hex. The comparison with ExpectedHash is case-insensitive
        // anyway, so a server hash in either case matches.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>Polls the server's status endpoint to detect a User-issued cancellation.</summary>
    private async Task<bool> IsCancelledAsync(string jobId, CancellationToken ct)
    {
        try
        {
            var resp = await _http.GetAsync($"{_config.ServerUrl}/api/jobs/{jobId}/status", ct);
            // Any failure, including a non-success status, unparsable JSON or a missing "status"
            // field, counts as not cancelled, so the process keeps running.
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("status", out var statusEl)
                && statusEl.GetString() == "Cancelled";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Drains <paramref name="pending"/> and POSTs it to the server's log endpoint
    /// so the UI updates in real time. No-op when nothing to send.
    /// </summary>
    private async Task FlushLiveLogAsync(string jobId, object logLock, StringBuilder pending, CancellationToken ct)
    {
        string chunk;
        lock (logLock)
        {
            // The buffer is copied and cleared under the same lock the output handlers append
            // under. Lines arriving during the POST go into the next chunk and are neither lost
            // nor sent twice. A failed POST drops that chunk.
            if (pending.Length == 0) return;
            chunk = pending.ToString();
            pending.Clear();
        }
        try
        {
            var body = JsonSerializer.Serialize(new { Text = chunk }, JsonOptions);
            await _http.PostAsync(
                $"{_config.ServerUrl}/api/jobs/{jobId}/log",
                new StringContent(body, Encoding.UTF8, "application/json"),
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to flush live log for job {Id}: {Msg}", jobId[..8], ex.Message);
        }
    }

    /// <summary>
    /// Returns the Python executable to use, preferring the TalvaTor venv.
    /// If the venv doesn't exist yet, falls back to the system 'python3'.
    /// </summary>
    private static string ResolvePython()
    {
        var venvPython = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TalvaTor", "venv", "bin", "python3");

        // The "python3" fallback is a bare name, so it resolves through the process PATH at launch
        // time.
        return File.Exists(venvPython) ? venvPython : "python3";
    }

    /// <summary>
    /// Serialization writes camelCase names, and deserialization accepts any case, so server fields
    /// such as "targetType" bind to the Pascal-case properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private sealed class RemoteJob
    {
        public string Id         { get; set; } = "";
        public string TargetType { get; set; } = "";
        public string TargetId   { get; set; } = "";
        public string TargetName { get; set; } = "";
        public string Payload    { get; set; } = "";
    }
}
