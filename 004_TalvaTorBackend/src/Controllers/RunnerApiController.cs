/*
 * Serves the HTTP API that runner machines call with an X-Api-Key header: heartbeat, polling for
 * work, reporting job start, log lines and results, downloading bot artifacts, listing and firing
 * runner-local triggers, and reading the workspace's approved libraries. Every action first
 * resolves the key to a Runner and answers 401 when none comes back; job actions also answer 404
 * unless the job's RunnerId equals the caller's Id. A job's expected path is pending fetch
 * (payload encrypted and claimed), start (status Running, payload cleared, runner Busy), log
 * appends, then result, which fixes Completed or Failed, records tallies, error reports and usage,
 * hands the job to the dispatch service and sets the runner Online again. Jobs linked to a
 * workflow execution mirror their progress into that execution's log.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Services.Artifacts;
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.Dispatch;
using TalvaTor.Backend.Services.ErrorReports;
using TalvaTor.Backend.Services.Libraries;
using TalvaTor.Backend.Services.Notifications;
using TalvaTor.Backend.Services.Auth;
using TalvaTor.Backend.Services.Roi;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Backend.Services.Triggers;
using TalvaTor.Backend.Services.Workflows;
using TalvaTor.Shared.Crypto;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

/// <summary>
/// All routes sit under the api prefix; the services and repositories below are
/// constructor-injected and read by the actions.
/// </summary>
[ApiController]
[Route("api")]
public class RunnerApiController : ControllerBase
{
    private readonly RunnerAuthService _auth;
    private readonly IRunnerRepository _runners;
    private readonly IRunnerJobRepository _jobs;
    private readonly IBotRepository _bots;
    private readonly ITriggerRepository _triggers;
    private readonly IArtifactService _artifacts;
    private readonly ITriggerDispatchService _triggerDispatch;
    private readonly IJobDispatchService _dispatch;
    private readonly IWorkflowExecutionRepository _workflowExecs;
    private readonly JobNotificationService _notifications;
    private readonly ILibraryRepository _libraries;
    /// <summary>
    /// Used only by the hash-check path, to store a snapshot of the bot's reported file content.
    /// </summary>
    private readonly BotVersionRepository _versions;
    private readonly IWorkspaceAuthRepository _workspaces;
    /// <summary>
    /// Used only by SubmitResult, to count one execution against the workspace owner.
    /// </summary>
    private readonly IOwnerUsageRepository _usage;
    private readonly IBotErrorReportRepository _errorReports;
    private readonly ILogger<RunnerApiController> _logger;

    public RunnerApiController(
        RunnerAuthService auth,
        IRunnerRepository runners,
        IRunnerJobRepository jobs,
        IBotRepository bots,
        ITriggerRepository triggers,
        IArtifactService artifacts,
        ITriggerDispatchService triggerDispatch,
        IJobDispatchService dispatch,
        IWorkflowExecutionRepository workflowExecs,
        JobNotificationService notifications,
        ILibraryRepository libraries,
        BotVersionRepository versions,
        IWorkspaceAuthRepository workspaces,
        IOwnerUsageRepository usage,
        IBotErrorReportRepository errorReports,
        ILogger<RunnerApiController> logger)
    {
        _auth = auth; _runners = runners; _jobs = jobs; _bots = bots;
        _triggers = triggers; _artifacts = artifacts; _triggerDispatch = triggerDispatch;
        _dispatch = dispatch; _workflowExecs = workflowExecs; _notifications = notifications;
        _libraries = libraries; _versions = versions; _workspaces = workspaces; _usage = usage;
        _errorReports = errorReports;
        _logger = logger;
    }

    // ---- Auth helpers ------------------------------------------------------

    private async Task<Runner?> RequireRunnerAsync()
    {
        // A missing header yields null, and only the first value is used if several are sent;
        // every action treats a null Runner from AuthenticateAsync as unauthorized.
        var key = Request.Headers["X-Api-Key"].FirstOrDefault();
        return await _auth.AuthenticateAsync(key);
    }

    // ---- Ping / heartbeat --------------------------------------------------

    [HttpGet("ping")]
    public async Task<ActionResult<PingResponse>> Ping(CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        // Hostname and platform are optional headers and may be null; they are passed only by the
        // ping, while the other status updates pass null for both.
        var hostname = Request.Headers["X-Hostname"].FirstOrDefault();
        var platform = Request.Headers["X-Platform"].FirstOrDefault();
        // Each ping sets the runner Online with the current UTC time.
        await _runners.UpdateStatusAsync(runner.Id, RunnerStatus.Online, DateTime.UtcNow, hostname, platform);
        return Ok(new PingResponse(runner.Id, runner.Name));
    }

    // ---- Jobs --------------------------------------------------------------

    [HttpGet("jobs/pending")]
    public async Task<IActionResult> GetPendingJob(CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        // When nothing is pending for this runner the reply is 204 with no body.
        var job = await _jobs.GetNextPendingAsync(runner.Id);
        if (job is null)
            return NoContent();

        // Encrypt a plaintext payload on delivery with this runner's key hash
        // and claim the job for this runner.
        if (!job.PayloadEncrypted)
        {
            // The runner's own ApiKeyHash is the encryption input. A job already marked encrypted
            // skips this block and its stored payload is returned unchanged.
            var encrypted = RunnerPayloadCrypto.Encrypt(job.Payload, runner.ApiKeyHash);
            // The ciphertext and this runner's name are persisted before the response is built.
            await _jobs.ClaimGroupPayloadAsync(job.Id, encrypted, runner.Name);
            job.Payload = encrypted;  // the response must carry the ciphertext
        }

        return Ok(new PendingJobResponse(
            job.Id, job.TargetType, job.TargetId, job.TargetName, job.Payload));
    }

    /// <summary>
    /// Status is set to Running without checking the previous status, so a repeated start call
    /// resets StartedAt.
    /// </summary>
    [HttpPost("jobs/{jobId}/start")]
    public async Task<ActionResult<OkResponse>> StartJob(string jobId, CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        var job = await _jobs.GetByIdAsync(jobId);
        if (job is null || job.RunnerId != runner.Id)
            return NotFound(new ErrorResponse("Job not found"));

        job.Status = "Running";
        job.StartedAt = DateTime.UtcNow;
        await _jobs.UpdateAsync(job);
        // Payload delivery is confirmed: drop the ciphertext.
        await _jobs.ClearPayloadAsync(job.Id);

        // The notification runs on the thread pool without being awaited; its completion and any
        // exception are not observed by this request.
        _ = Task.Run(() => _notifications.NotifyJobStartedAsync(job));

        if (!string.IsNullOrEmpty(job.WorkflowExecutionId))
            await WfLog(job.WorkflowExecutionId, $"[INFO] Running on runner '{runner.Name}'...");

        // Marks the runner Busy until a result post sets it Online again.
        await _runners.UpdateStatusAsync(runner.Id, RunnerStatus.Busy, DateTime.UtcNow, null, null);
        return Ok(new OkResponse(true));
    }

    [HttpGet("jobs/{jobId}/status")]
    public async Task<ActionResult> GetJobStatus(string jobId, CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        var job = await _jobs.GetByIdAsync(jobId);
        if (job is null || job.RunnerId != runner.Id)
            return NotFound(new ErrorResponse("Job not found"));
        // Returns the stored status string, for example Running or Cancelled, as a JSON object
        // with a single status field.
        return Ok(new { status = job.Status });
    }

    [HttpPost("jobs/{jobId}/log")]
    public async Task<ActionResult<OkResponse>> AppendLog(
        string jobId,
        [FromBody] JobLogAppendRequest req,
        CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        var job = await _jobs.GetByIdAsync(jobId);
        if (job is null || job.RunnerId != runner.Id)
            return NotFound(new ErrorResponse("Job not found"));
        // Cancelled jobs still accept log posts so the last lines of
        // output can be drained after a cancel.
        if (job.Status != "Running" && job.Status != "Cancelled")
            return BadRequest(new ErrorResponse("Job is not running"));

        // A null Text is stored as an empty append on the job log but is not mirrored to the
        // workflow log.
        var text = req.Text ?? "";
        await _jobs.AppendLogAsync(jobId, text);
        // Mirror non-empty text into the parent workflow execution's log, if any.
        if (!string.IsNullOrEmpty(job.WorkflowExecutionId) && !string.IsNullOrEmpty(text))
            await _workflowExecs.AppendLogAsync(job.WorkflowExecutionId, text);

        return Ok(new OkResponse(true));
    }

    /// <summary>
    /// Branches are checked in order: already finished, hash pre-check, cancelled, then normal
    /// completion; each branch ends by setting the runner Online.
    /// </summary>
    [HttpPost("jobs/{jobId}/result")]
    public async Task<ActionResult<OkResponse>> SubmitResult(string jobId, [FromBody] JobResultRequest result, CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        var job = await _jobs.GetByIdAsync(jobId);
        if (job is null || job.RunnerId != runner.Id)
            return NotFound(new ErrorResponse("Job not found"));

        // A repeated result post for a job that is already finished is acknowledged
        // without running the completion path again.
        if (job.Status == "Completed" || job.Status == "Failed")
        {
            // Even a duplicate post releases the runner back to Online.
            await _runners.UpdateStatusAsync(runner.Id, RunnerStatus.Online, DateTime.UtcNow, null, null);
            return Ok(new OkResponse(true));
        }

        // Hash pre-check results carry the bot's file content and reported hash.
        if (job.TargetType == "HashCheck")
        {
            // Hash-check jobs skip tallies, error reports, usage counting, notifications and
            // dispatch entirely.
            await HandleHashCheckResultAsync(job, result, runner.WorkspaceId);
            await _runners.UpdateStatusAsync(runner.Id, RunnerStatus.Online, DateTime.UtcNow, null, null);
            return Ok(new OkResponse(true));
        }

        // Job was cancelled while the runner was executing: keep the
        // Cancelled status and record the runtime results only.
        if (job.Status == "Cancelled")
        {
            job.FinishedAt = DateTime.UtcNow;
            job.ExitCode = result.ExitCode;
            job.ReportedHash = result.ReportedHash;
            job.HashMatched = result.HashMatched;
            if (result.LogTail is not null) job.LogTail = result.LogTail;
            // No notification and no OnJobCompletedAsync here, so the
            // cancelled workflow is not advanced afterwards.
            await _jobs.UpdateAsync(job);
            await _runners.UpdateStatusAsync(runner.Id, RunnerStatus.Online, DateTime.UtcNow, null, null);
            return Ok(new OkResponse(true));
        }

        // Exit code 0 gives Completed; any other value, negative included, gives Failed.
        job.Status = result.ExitCode == 0 ? "Completed" : "Failed";
        job.FinishedAt = DateTime.UtcNow;
        job.ExitCode = result.ExitCode;
        job.ReportedHash = result.ReportedHash;
        job.HashMatched = result.HashMatched;

        // Look up the target bot once — used for the time-saved override
        // and for the error report.
        Bot? targetBot = job.TargetType == "Bot"
            ? await _bots.GetByIdAsync(job.TargetId, runner.WorkspaceId)
            : null;

        // A null or empty tally leaves ActionTallyJson and TimeSavedSeconds untouched.
        if (result.ActionTally is { Count: > 0 })
        {
            job.ActionTallyJson = System.Text.Json.JsonSerializer.Serialize(result.ActionTally);
            // A missing __iterations__ entry reads as 0. With an override of 30 seconds, 4
            // iterations give 120 seconds, and 0 iterations still give 30 because of Math.Max;
            // without a positive override the whole tally is passed to the weight estimate, that
            // key included.
            var iterations = result.ActionTally.GetValueOrDefault("__iterations__", 0);
            job.TimeSavedSeconds = targetBot?.TimeSavedOverrideSeconds is > 0
                ? targetBot.TimeSavedOverrideSeconds.Value * Math.Max(iterations, 1)
                : ActionWeightTable.EstimateSecondsSaved(result.ActionTally);
        }

        // A null LogTail keeps whatever tail the job already had.
        if (result.LogTail is not null)
            job.LogTail = result.LogTail;
        await _jobs.UpdateAsync(job);

        // Persist a structured error report if the runner attached one
        // on a failure.
        if (result.ExitCode != 0 && result.ErrorCapture is not null && targetBot is not null)
        {
            // The screenshot is optional; an empty or invalid Base64 string leaves it null.
            byte[]? screenshot = null;
            if (!string.IsNullOrEmpty(result.ErrorCapture.ScreenshotBase64))
            {
                try { screenshot = Convert.FromBase64String(result.ErrorCapture.ScreenshotBase64); }
                catch (FormatException) { /* malformed b64 — store the report sans screenshot */ }
            }

            // A null message is stored as an empty string, and AI analysis is queued only when the
            // bot's own flag is set.
            await _errorReports.CreateAsync(
                workspaceId: runner.WorkspaceId,
                jobId: job.Id,
                botId: targetBot.Id,
                botName: targetBot.Name,
                errorMessage: result.ErrorCapture.Message ?? "",
                screenshotBytes: screenshot,
                pageSourceText: result.ErrorCapture.PageSourceText,
                enqueueAnalysis: targetBot.AiErrorAnalysisEnabled,
                ct: ct);
        }

        // Only an explicit false is logged; a null HashMatched means no comparison was reported.
        if (result.HashMatched == false)
        {
            _logger.LogWarning("[RUN] ► job={Job} bot={Bot} hash mismatch detected (reportedHash='{Hash}')",
                job.Id, job.TargetId, result.ReportedHash);
        }

        // Count one execution against the workspace owner's monthly allowance,
        // except for dry runs.
        if (!job.IsDryRun)
        {
            // The first member with the Owner role is charged by email; a workspace without one
            // records no usage.
            var members = await _workspaces.GetMembersAsync(runner.WorkspaceId);
            var owner = members.FirstOrDefault(m => m.Role == "Owner");
            if (owner is not null)
                await _usage.EnqueueExecutionReportAsync(owner.Email, count: 1);
        }

        // Fired after the job row is saved, so the notification sees the final status; it is not
        // awaited.
        _ = Task.Run(() => _notifications.NotifyJobCompletedAsync(job));

        // Post to WorkflowExecution directly from Backend, bypassing the runner.
        if (!string.IsNullOrEmpty(job.WorkflowExecutionId))
        {
            // The raw log tail is trimmed and given one trailing newline, without a timestamp,
            // before the timestamped status line.
            if (!string.IsNullOrEmpty(result.LogTail))
                await _workflowExecs.AppendLogAsync(job.WorkflowExecutionId, result.LogTail.TrimEnd() + "\n");
            var msg = result.ExitCode == 0
                ? $"[OK] Bot '{job.TargetName}' completed successfully."
                : $"[FAIL] Bot '{job.TargetName}' failed (exit code {result.ExitCode}).";
            await WfLog(job.WorkflowExecutionId, msg);
        }

        // Dispatch runs after the final status is persisted; the runner is set Online only after
        // it returns.
        await _dispatch.OnJobCompletedAsync(job);
        await _runners.UpdateStatusAsync(runner.Id, RunnerStatus.Online, DateTime.UtcNow, null, null);
        return Ok(new OkResponse(true));
    }

    // ---- Bot artifact ------------------------------------------------------

    [HttpGet("runners/bots/{botId}/artifact")]
    public async Task<IActionResult> GetBotArtifact(string botId, CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        // The bot is looked up only in the runner's workspace, so bots from other workspaces
        // answer 404.
        var bot = await _bots.GetByIdAsync(botId, runner.WorkspaceId);
        if (bot is null)
            return NotFound(new ErrorResponse("Bot not found"));

        // Bots stored on the runner itself have nothing to serve here, so the request is refused
        // with 400.
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return BadRequest(new ErrorResponse("Bot uses the runner's local storage."));

        try
        {
            var bytes = await _artifacts.ReadAsync(runner.WorkspaceId, bot, ct);
            // A blank ArtifactPath falls back to bot.py; otherwise only the last path segment is
            // sent, so a/b/main.py downloads as main.py.
            var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(bot.ArtifactPath) ? "bot.py" : bot.ArtifactPath);
            return File(bytes, "application/octet-stream", fileName);
        }
        catch (FileNotFoundException ex)
        {
            // Only a missing file maps to 404 with the exception message; other exceptions from
            // ReadAsync propagate.
            return NotFound(new ErrorResponse(ex.Message));
        }
    }

    // ---- Runner-local triggers --------------------------------------------

    [HttpGet("runners/triggers")]
    public async Task<ActionResult<List<RunnerLocalTriggerResponse>>> GetLocalTriggers(CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        // Enum fields are sent as their names, and each trigger is flattened into one response
        // row.
        var triggers = await _triggers.GetEnabledLocalForRunnerAsync(runner.Id, runner.WorkspaceId);
        return Ok(triggers.Select(t => new RunnerLocalTriggerResponse(
            t.Id, t.TriggerType.ToString(), t.IsEnabled,
            t.HotkeyKey1, t.HotkeyKey2, t.HotkeyKey3,
            t.ProcessName, t.WindowTitle, t.ProcessEvent.ToString(),
            t.IdleMinutes, t.WatchFolder, t.FileFilter)).ToList());
    }

    [HttpPost("runners/triggers/{triggerId}/fire")]
    public async Task<ActionResult<OkResponse>> FireLocalTrigger(string triggerId, CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        // Lookup is scoped to the runner's workspace, and a disabled trigger answers 404 just like
        // a missing one.
        var trigger = await _triggers.GetByIdAsync(triggerId, runner.WorkspaceId);
        if (trigger is null || !trigger.IsEnabled)
            return NotFound(new ErrorResponse("Trigger not found"));

        // Only these four trigger types can be fired from a runner; any other type answers 400.
        if (trigger.TriggerType is not (TriggerType.Hotkey or TriggerType.Idle
            or TriggerType.Process or TriggerType.FileWatch))
            return BadRequest(new ErrorResponse("Trigger type not supported on runner."));

        // Answers 403 unless at least one of the trigger's items is assigned to this runner.
        if (!trigger.Items.Any(i => i.RunnerId == runner.Id))
            return Forbid();

        // The source string names the runner, as runner: followed by its Id. LastFired is written
        // only after FireAsync returns, so an exception there leaves it unchanged.
        await _triggerDispatch.FireAsync(trigger, $"runner:{runner.Id}");
        await _triggers.UpdateLastFiredAsync(trigger.Id, DateTime.UtcNow);
        return Ok(new OkResponse(true));
    }

    // ---- Workspace library allowlist --------------------------------------

    [HttpGet("libraries/approved")]
    public async Task<ActionResult<List<ApprovedLibraryDto>>> GetApprovedLibraries(CancellationToken ct)
    {
        var runner = await RequireRunnerAsync();
        if (runner is null)
            return Unauthorized(new ErrorResponse("Unauthorized"));

        // Each approved library is reduced to its import name, pip package and version range.
        var libs = await _libraries.GetApprovedForWorkspaceAsync(runner.WorkspaceId, ct);
        return Ok(libs.Select(l => new ApprovedLibraryDto(l.ImportName, l.PipPackage, l.VersionRange)).ToList());
    }

    // ---- Helpers -----------------------------------------------------------

    private async Task HandleHashCheckResultAsync(RunnerJob job, JobResultRequest result, string expectedWorkspaceId)
    {
        _logger.LogInformation(
            "[HASHCHECK] ► job={Job} bot={Bot} exitCode={ExitCode} hasFileContent={HasContent} reportedHash='{Hash}' logTail='{Log}'",
            job.Id, job.TargetId, result.ExitCode, !string.IsNullOrEmpty(result.FileContent),
            result.ReportedHash, result.LogTail);

        // The job row is saved with its final status before any snapshot condition is checked, so
        // a failed or incomplete check is still recorded.
        job.Status = result.ExitCode == 0 ? "Completed" : "Failed";
        job.FinishedAt = DateTime.UtcNow;
        job.ExitCode = result.ExitCode;
        job.LogTail = result.LogTail;
        job.ReportedHash = result.ReportedHash;
        await _jobs.UpdateAsync(job);

        // A snapshot needs exit code 0 and both a non-empty file content and a non-empty hash;
        // otherwise only a warning is logged.
        if (result.ExitCode != 0 || string.IsNullOrEmpty(result.FileContent) || string.IsNullOrEmpty(result.ReportedHash))
        {
            _logger.LogWarning(
                "[HASHCHECK] ► job={Job} bot={Bot} not snapshotted: exitCode={ExitCode}, hasContent={HasContent}, hasHash={HasHash}",
                job.Id, job.TargetId, result.ExitCode, !string.IsNullOrEmpty(result.FileContent), !string.IsNullOrEmpty(result.ReportedHash));
            return;
        }

        // The bot is looked up in the runner's workspace.
        var bot = await _bots.GetByIdAsync(job.TargetId, expectedWorkspaceId);
        if (bot is null)
        {
            _logger.LogWarning("[HASHCHECK] ► job={Job} bot={Bot} not found in workspace={Workspace}",
                job.Id, job.TargetId, expectedWorkspaceId);
            return;
        }

        // The version is incremented in memory and that number is used for the snapshot, so a bot
        // at version 3 gets a snapshot saved as version 4; the bot itself is saved afterwards with
        // the new version, hash and verification time.
        bot.ArtifactVersion++;
        await _versions.SaveVersionAsync(
            botId: bot.Id,
            workspaceId: expectedWorkspaceId,
            version: bot.ArtifactVersion,
            content: result.FileContent,
            sessionContent: null,
            hash: result.ReportedHash);

        bot.LastKnownHash = result.ReportedHash;
        bot.LastVerifiedAt = DateTime.UtcNow;
        await _bots.SaveAsync(bot);

        _logger.LogInformation(
            "[HASHCHECK] ► job={Job} bot={Bot} snapshot saved as v{Version}, hash={Hash}",
            job.Id, bot.Id, bot.ArtifactVersion, bot.LastKnownHash);
    }

    /// <summary>
    /// Prefixes a 24-hour UTC time and appends a newline, so a message is written as [14:05:09]
    /// message on its own line.
    /// </summary>
    private Task WfLog(string execId, string message)
        => _workflowExecs.AppendLogAsync(execId, $"[{DateTime.UtcNow:HH:mm:ss}] {message}\n");
}
