/*
 * Serves the api/bots endpoints for a workspace's bots: create, import, update and delete, running
 * and cancelling jobs, script and session artifacts, version history, notification settings and
 * asset references. Every action first calls RequireWorkspace and then RequireRole, and returns at
 * once if either result is not null. Runner is required for most reads and for run, stop and
 * cancel; Dev is required for changes and for private assets. Imported bots use the RunnerLocal
 * backend, whose script stays on the runner's disk, so the artifact endpoints branch on it. Before
 * a script is overwritten, the current script and session are stored as a version under the
 * current ArtifactVersion, which is then raised by one.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Artifacts;
using TalvaTor.Backend.Services.Assets;
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.Dispatch;
using TalvaTor.Backend.Services.Preferences;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Backend.Services.Audit;
using TalvaTor.Shared.Core;
using TalvaTor.Shared.Models;
using System.Text.RegularExpressions;

namespace TalvaTor.Backend.Controllers;

/// <summary>
/// Every route below is relative to api/bots. RequireWorkspace yields the workspace id used to
/// scope each repository lookup, so a bot id from another workspace reads as not found.
/// </summary>
[Route("api/bots")]
public class BotsController : WorkspaceApiController
{
    private readonly IBotRepository _botRepo;
    private readonly IArtifactService _artifactService;
    private readonly IPreferencesRepository _prefsRepo;
    private readonly IJobDispatchService _dispatch;
    /// <summary>
    /// Runner jobs for bots; used to find a bot's active job, to cancel jobs and to read job
    /// status.
    /// </summary>
    private readonly IRunnerJobRepository _jobs;
    /// <summary>
    /// Stored script snapshots, keyed by bot id, workspace id and version number, with an optional
    /// session JSON beside the script.
    /// </summary>
    private readonly BotVersionRepository _botVersionRepo;
    private readonly AuditLogService _auditLog;
    private readonly IAssetRepository _assetRepo;
    /// <summary>
    /// Kept as a field as well as passed to the base, because the audit entries read UserEmail from
    /// it.
    /// </summary>
    private readonly WorkspaceContext _ctx;
    private readonly ILogger<BotsController> _logger;

    /// <summary>
    /// All dependencies come from dependency injection; the same WorkspaceContext is handed to the
    /// base controller.
    /// </summary>
    public BotsController(
        IBotRepository botRepo,
        IArtifactService artifactService,
        IPreferencesRepository prefsRepo,
        IJobDispatchService dispatch,
        IRunnerJobRepository jobs,
        BotVersionRepository botVersionRepo,
        AuditLogService auditLog,
        IAssetRepository assetRepo,
        WorkspaceContext ctx,
        ILogger<BotsController> logger) : base(ctx)
    {
        _botRepo = botRepo;
        _artifactService = artifactService;
        _prefsRepo = prefsRepo;
        _dispatch = dispatch;
        _jobs = jobs;
        _botVersionRepo = botVersionRepo;
        _auditLog = auditLog;
        _assetRepo = assetRepo;
        _ctx = ctx;
        _logger = logger;
    }

    /// <summary>
    /// Builds one list item per bot; each item awaits its own active-job lookup in turn, so the
    /// number of job queries equals the number of bots.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<BotListItem>>> List()
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bots = await _botRepo.GetAllAsync(workspaceId);
        var items = new List<BotListItem>();
        // Sequential awaits keep the items in the order GetAllAsync returned the bots.
        foreach (var bot in bots)
            items.Add(await ToListItemAsync(bot));
        return Ok(items);
    }

    /// <summary>
    /// Returns the same shape as List, including the active job id and status, for a single bot in
    /// the caller's workspace.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<BotListItem>> GetById(string id)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();
        return Ok(await ToListItemAsync(bot));
    }

    /// <summary>
    /// Creates a web-authored bot whose script will later be written to the workspace's default
    /// artifact backend.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<BotListItem>> Create([FromBody] CreateBotRequest req)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        // Name is the only required field; RunnerId and AutomationKind are optional.
        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Name is required." });

        // The workspace preference names the backend; a missing or unparseable value falls back to
        // Cloudflare. The generic Enum.TryParse used here matches case-sensitively and also
        // accepts numeric strings.
        var prefs = await _prefsRepo.GetOrCreateAsync(workspaceId);
        var backend = Enum.TryParse<ArtifactBackend>(prefs.DefaultArtifactBackend, out var parsedBackend)
            ? parsedBackend
            : ArtifactBackend.Cloudflare;

        // An absent RunnerId is stored as an empty string, and an unrecognised AutomationKind
        // becomes Web.
        var bot = new Bot
        {
            WorkspaceId = workspaceId,
            Name = req.Name.Trim(),
            Origin = BotOrigin.WebAuthored,
            ArtifactBackend = backend,
            RunnerId = req.RunnerId?.Trim() ?? "",
            AutomationKind = Enum.TryParse<BotAutomationKind>(req.AutomationKind, out var ak) ? ak : BotAutomationKind.Web
        };
        // The bot is saved before the audit entry and the 201 response, so both use the persisted
        // id.
        await _botRepo.SaveAsync(bot);
        // The audit task is discarded rather than awaited, so the response does not wait for it
        // and an exception from it does not reach this request.
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "CREATE", "Bot", bot.Id, bot.Name);
        // The 201 Created response carries a Location pointing at GetById for the new id.
        return CreatedAtAction(nameof(GetById), new { id = bot.Id }, await ToListItemAsync(bot));
    }

    /// <summary>
    /// Registers a bot whose script is a file on a runner; the given path is kept both as
    /// BotFilePath and as ArtifactPath.
    /// </summary>
    [HttpPost("import")]
    public async Task<ActionResult<BotListItem>> Import([FromBody] ImportBotRequest req)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.BotFilePath))
            return BadRequest(new { error = "Name and BotFilePath are required." });

        // The backend is always RunnerLocal here, whatever the workspace preference says.
        var bot = new Bot
        {
            WorkspaceId = workspaceId,
            Name = req.Name.Trim(),
            BotFilePath = req.BotFilePath.Trim(),
            ArtifactPath = req.BotFilePath.Trim(),
            Origin = BotOrigin.Imported,
            ArtifactBackend = ArtifactBackend.RunnerLocal,
            RunnerId = req.RunnerId?.Trim() ?? ""
        };
        await _botRepo.SaveAsync(bot);

        // A hash check is queued only when a runner was given. It is not awaited, so the import
        // returns 201 even if that dispatch fails or finds no runner.
        if (!string.IsNullOrEmpty(bot.RunnerId))
            _ = _dispatch.DispatchHashCheckAsync(workspaceId, bot.Id, bot.RunnerId);

        return CreatedAtAction(nameof(GetById), new { id = bot.Id }, await ToListItemAsync(bot));
    }

    /// <summary>
    /// Queues a fresh hash check of an imported bot's file on its assigned runner and answers 202
    /// Accepted with the job id, which can be polled through GetJob.
    /// </summary>
    [HttpPost("{id}/resync")]
    public async Task<ActionResult<ResyncResponse>> Resync(string id)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
        {
            _logger.LogWarning("[RESYNC] ► bot={Bot} not found in workspace={Workspace}", id, workspaceId);
            return NotFound();
        }

        _logger.LogInformation("[RESYNC] ► bot={Bot} origin={Origin} backend={Backend} runnerId='{RunnerId}' filePath='{FilePath}'",
            bot.Id, bot.Origin, bot.ArtifactBackend, bot.RunnerId, bot.BotFilePath);

        // Web-authored bots have no runner-side file to hash, so they are rejected before anything
        // is dispatched.
        if (bot.Origin != BotOrigin.Imported)
        {
            _logger.LogWarning("[RESYNC] ► bot={Bot} rejected: origin is {Origin}, not Imported", bot.Id, bot.Origin);
            return BadRequest(new { error = "Re-sync is only applicable to imported bots." });
        }
        if (string.IsNullOrEmpty(bot.RunnerId))
        {
            _logger.LogWarning("[RESYNC] ► bot={Bot} rejected: RunnerId is empty — Save was not persisted with a runner selected", bot.Id);
            return BadRequest(new { error = "Assign a runner first." });
        }

        // Unlike Import, this dispatch is awaited so that a null result can be turned into a 404.
        var job = await _dispatch.DispatchHashCheckAsync(workspaceId, bot.Id, bot.RunnerId);
        if (job == null)
        {
            _logger.LogWarning("[RESYNC] ► bot={Bot} rejected: DispatchHashCheckAsync returned null (bot.ArtifactBackend={Backend}, runnerId={RunnerId} — check runner exists in workspace={Workspace})",
                bot.Id, bot.ArtifactBackend, bot.RunnerId, workspaceId);
            return NotFound(new { error = "Bot or runner not found." });
        }

        _logger.LogInformation("[RESYNC] ► bot={Bot} job={Job} dispatched to runner={Runner}", bot.Id, job.Id, job.RunnerId);
        return Accepted(new ResyncResponse(job.Id));
    }

    /// <summary>
    /// Applies a partial update. Name is always overwritten, while most other fields change only
    /// when the request carries them.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<ActionResult<BotListItem>> Update(string id, [FromBody] UpdateBotRequest req)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        bot.Name = req.Name.Trim();
        // A null RunnerId leaves the runner as it was; an empty or blank one clears it to an empty
        // string.
        if (req.RunnerId != null)
            bot.RunnerId = req.RunnerId.Trim();

        // File path changes apply only to imported bots and are silently ignored for web-authored
        // ones. A blank path returns 400 before SaveAsync, so the name and runner already set in
        // memory are not persisted.
        if (req.BotFilePath != null && bot.Origin == BotOrigin.Imported)
        {
            if (string.IsNullOrWhiteSpace(req.BotFilePath))
                return BadRequest(new { error = "BotFilePath is required." });
            bot.BotFilePath = req.BotFilePath.Trim();
            bot.ArtifactPath = bot.BotFilePath;
        }

        // Strict mode follows the same rule: it is honoured only for imported bots.
        if (req.StrictModeEnabled.HasValue && bot.Origin == BotOrigin.Imported)
            bot.StrictModeEnabled = req.StrictModeEnabled.Value;

        // This field is always assigned, so omitting it clears the override. For example 0, a
        // negative value or null store null, while 90 stores 90.
        bot.TimeSavedOverrideSeconds = req.TimeSavedOverrideSeconds is > 0 ? req.TimeSavedOverrideSeconds : null;

        if (req.AiErrorAnalysisEnabled.HasValue)
            bot.AiErrorAnalysisEnabled = req.AiErrorAnalysisEnabled.Value;
        // A null key id keeps the stored one; a blank key id clears it to null; any other value is
        // trimmed and stored.
        if (req.AiErrorAnalysisKeyId != null)
            bot.AiErrorAnalysisKeyId = string.IsNullOrWhiteSpace(req.AiErrorAnalysisKeyId) ? null : req.AiErrorAnalysisKeyId.Trim();

        // The log records both the requested and the saved runner id, so an update that ignored or
        // cleared the runner can be traced.
        await _botRepo.SaveAsync(bot);
        _logger.LogInformation("[UPDATE] ► bot={Bot} reqRunnerId='{ReqRunnerId}' savedRunnerId='{SavedRunnerId}' origin={Origin}",
            bot.Id, req.RunnerId, bot.RunnerId, bot.Origin);
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "UPDATE", "Bot", bot.Id, bot.Name);
        return Ok(await ToListItemAsync(bot));
    }

    /// <summary>
    /// Dispatches a bot run to a named runner and returns the job id together with the runner that
    /// took the job.
    /// </summary>
    [HttpPost("{id}/run")]
    public async Task<ActionResult<RunBotResponse>> Run(string id, [FromBody] RunBotRequest req)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        if (string.IsNullOrWhiteSpace(req.RunnerId))
            return BadRequest(new { error = "RunnerId is required." });

        // A missing or unrecognised environment runs with AssetEnvironment.Dev instead of
        // rejecting the request.
        AssetEnvironment assetEnv = req.AssetEnvironment is not null && Enum.TryParse<AssetEnvironment>(req.AssetEnvironment, out var parsed)
            ? parsed
            : AssetEnvironment.Dev;

        // The log parses the raw environment a second time only to report whether parsing
        // succeeded, which tells an unknown value apart from a real Dev request.
        _logger.LogInformation(
            "[RUN] ► bot={Bot} runner={Runner} isDryRun={Dry} rawEnv='{Raw}' parsedOk={Parsed} resolvedEnv={Env}",
            id, req.RunnerId, req.IsDryRun, req.AssetEnvironment,
            Enum.TryParse<AssetEnvironment>(req.AssetEnvironment, out _), assetEnv);

        // Write raw to file for end-to-end tracing regardless of log level
        try
        {
            // Any failure while creating the directory or appending the line is swallowed, so the
            // trace file can never make a run fail.
            Directory.CreateDirectory("/tmp/norderen-debug");
            var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var line = $"[{ts}] [WEB→BACKEND] botId={id} runner={req.RunnerId} rawEnv='{req.AssetEnvironment}' parsedOk={Enum.TryParse<AssetEnvironment>(req.AssetEnvironment, out _)} resolvedEnv={assetEnv} isDryRun={req.IsDryRun}{Environment.NewLine}";
            await System.IO.File.AppendAllTextAsync("/tmp/norderen-debug/web-run.log", line);
        }
        catch { }

        string? overrideScript = null;
        // When a version number is given, that stored version's content is sent as the script, and
        // its number is passed along with it; a missing version returns 404 before anything is
        // dispatched.
        if (req.OverrideVersion.HasValue)
        {
            var ver = await _botVersionRepo.GetAsync(id, workspaceId, req.OverrideVersion.Value);
            if (ver == null)
                return NotFound(new { error = $"Version {req.OverrideVersion} not found." });
            overrideScript = ver.Content;
        }

        // The runner id is trimmed here only; the earlier blank check already rejected
        // whitespace-only values.
        var job = await _dispatch.DispatchBotAsync(workspaceId, id, req.RunnerId.Trim(),
            req.IsDryRun, assetEnv, overrideScript, req.OverrideVersion);
        // The dispatch service returns null when the bot or runner cannot be resolved, and that
        // case is reported as 404.
        if (job == null)
            return NotFound(new { error = "Bot or runner not found." });

        // The audit entry takes the target id and name from the job, and the detail is "Dry run"
        // only for dry runs.
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "RUN", "Bot", job.TargetId, job.TargetName,
            req.IsDryRun ? "Dry run" : null);

        // A job with no runner id is reported with an empty string, not null.
        return Ok(new RunBotResponse(job.Id, job.RunnerId ?? "", job.RunnerName));
    }

    /// <summary>
    /// Cancels every active job the job repository holds for this bot and returns whatever
    /// CancelActiveForBotAsync reports, unchanged.
    /// </summary>
    [HttpPost("{id}/stop")]
    public async Task<ActionResult> Stop(string id)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        // The bot lookup is what scopes this call to the workspace, because the cancel call itself
        // takes only the bot id.
        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        var cancelled = await _jobs.CancelActiveForBotAsync(id);
        return Ok(new { cancelled });
    }

    /// <summary>
    /// Cancels one bot job by its id. The job lookup is not workspace-scoped, so ownership is
    /// proven through the job's target bot instead.
    /// </summary>
    [HttpPost("jobs/{jobId}/cancel")]
    public async Task<ActionResult> CancelJob(string jobId)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var job = await _jobs.GetByIdAsync(jobId);
        // Hash-check jobs and other non-Bot targets are refused here, even though GetJob can read
        // hash-check jobs.
        if (job == null || job.TargetType != "Bot")
            return NotFound(new { error = "Job not found." });

        // A job whose bot belongs to another workspace gets the same 404 body as a missing job, so
        // the two cases look the same to the caller.
        var bot = await _botRepo.GetByIdAsync(job.TargetId, workspaceId);
        if (bot == null)
            return NotFound(new { error = "Job not found." });

        var cancelled = await _jobs.CancelByIdAsync(job.Id);
        return Ok(new { cancelled });
    }

    /// <summary>
    /// Returns 404 both when the bot is absent and when it simply has no active job at the moment.
    /// </summary>
    [HttpGet("{id}/active-job")]
    public async Task<ActionResult<BotJobStatusResponse>> GetActiveJob(string id)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        var job = await _jobs.GetActiveForBotAsync(id);
        if (job == null)
            return NotFound();

        return Ok(ToJobStatus(job));
    }

    [HttpGet("{id}/jobs/{jobId}")]
    public async Task<ActionResult<BotJobStatusResponse>> GetJob(string id, string jobId)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        // Both Bot runs and HashCheck jobs from Import and Resync can be read, but only when the
        // job targets this very bot id.
        var job = await _jobs.GetByIdAsync(jobId);
        if (job == null || (job.TargetType != "Bot" && job.TargetType != "HashCheck") || job.TargetId != id)
            return NotFound();

        return Ok(ToJobStatus(job));
    }

    /// <summary>
    /// Returns the bot's current script text; the flag in the response is true only for RunnerLocal
    /// bots.
    /// </summary>
    [HttpGet("{id}/script")]
    public async Task<ActionResult<BotScriptResponse>> GetScript(string id, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        // For runner-local bots the script cannot be read here, so the content of the first entry
        // ListAsync returns is used, or an empty string when no version exists.
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
        {
            var versions = await _botVersionRepo.ListAsync(id, workspaceId);
            var ver = versions.FirstOrDefault();
            return Ok(new BotScriptResponse(ver?.Content ?? "", true));
        }

        try
        {
            // The artifact is decoded as UTF-8. A missing artifact gives empty content instead of
            // 404; any other exception from the read propagates.
            var bytes = await _artifactService.ReadAsync(workspaceId, bot, ct);
            var content = System.Text.Encoding.UTF8.GetString(bytes);
            return Ok(new BotScriptResponse(content, false));
        }
        catch (FileNotFoundException)
        {
            return Ok(new BotScriptResponse("", false));
        }
    }

    /// <summary>
    /// Writes new script content for a web-authored bot as the next artifact version.
    /// </summary>
    [HttpPut("{id}/script")]
    public async Task<ActionResult<BotScriptResponse>> SaveScript(string id, [FromBody] SaveBotScriptRequest req, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        // Imported bots live on the runner's disk — no backend artifact to write/version.
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return BadRequest(new { error = "Imported scripts live on the runner; edit them at the local path." });

        // Snapshot current artifact before overwriting (version history).
        if (bot.ArtifactVersion > 0 && bot.ArtifactBackend != ArtifactBackend.RunnerLocal)
        {
            try
            {
                var currentBytes = await _artifactService.ReadAsync(workspaceId, bot, ct);
                var currentContent = System.Text.Encoding.UTF8.GetString(currentBytes);
                if (!string.IsNullOrEmpty(currentContent))
                    await _botVersionRepo.SaveVersionAsync(bot.Id, workspaceId, bot.ArtifactVersion,
                        currentContent, null, null);
            }
            catch { /* Don't block save if snapshot fails */ }
        }

        // An existing ArtifactPath is kept, and only a blank one is replaced by the service
        // default. BotFilePath always mirrors it.
        bot.ArtifactPath = string.IsNullOrWhiteSpace(bot.ArtifactPath)
            ? _artifactService.DefaultArtifactPath(bot.Id)
            : bot.ArtifactPath;
        bot.BotFilePath = bot.ArtifactPath;
        // Version 0 or below becomes 1; otherwise the version goes up by one, so 3 becomes 4 and
        // the snapshot above was stored as 3.
        bot.ArtifactVersion = bot.ArtifactVersion <= 0 ? 1 : bot.ArtifactVersion + 1;
        bot.UpdatedAt = DateTime.UtcNow;

        // A null body is written as an empty script.
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(req.Content ?? ""));
        // The artifact is written before the bot record is saved. If the write throws, the stored
        // record keeps its previous version number.
        await _artifactService.WriteAsync(workspaceId, bot, stream, ct);
        await _botRepo.SaveAsync(bot);
        // The audit detail carries the new version number, for example "v4".
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "SCRIPT_SAVE", "Bot", bot.Id, bot.Name, $"v{bot.ArtifactVersion}");
        return Ok(new BotScriptResponse(req.Content ?? "", false));
    }

    /// <summary>
    /// Publishes both the script and the session JSON, re-pointing the bot at the workspace's
    /// current default backend first.
    /// </summary>
    [HttpPost("{id}/publish")]
    public async Task<ActionResult<BotListItem>> Publish(string id, [FromBody] PublishBotRequest req, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        // Only the stored backend is checked against RunnerLocal here; the preference read after
        // it is not checked again.
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return BadRequest(new { error = "Not applicable to imported bots." });

        var prefs = await _prefsRepo.GetOrCreateAsync(workspaceId);
        // The backend is replaced before the snapshot, so the snapshot reads the current script
        // and session from the new backend, not the old one.
        bot.ArtifactBackend = Enum.TryParse<ArtifactBackend>(prefs.DefaultArtifactBackend, out var publishBackend)
            ? publishBackend
            : ArtifactBackend.Cloudflare;

        // Snapshot current artifact before overwriting (version history).
        if (bot.ArtifactVersion > 0)
        {
            try
            {
                string? currentScript = null;
                // Script and session reads fail independently. A missing session still lets the
                // script be snapshotted with a null session, but a missing script skips the
                // snapshot entirely.
                try { currentScript = System.Text.Encoding.UTF8.GetString(await _artifactService.ReadAsync(workspaceId, bot, ct)); } catch { }
                string? currentSession = null;
                try
                {
                    // This marker Bot carries only the id, the backend and the session path, which
                    // steers the artifact service to session.json rather than to the script.
                    var marker = new Bot { Id = bot.Id, ArtifactBackend = bot.ArtifactBackend, ArtifactPath = $"bots/{bot.Id}/session.json" };
                    currentSession = System.Text.Encoding.UTF8.GetString(await _artifactService.ReadAsync(workspaceId, marker, ct));
                }
                catch { }
                if (!string.IsNullOrEmpty(currentScript))
                    await _botVersionRepo.SaveVersionAsync(bot.Id, workspaceId, bot.ArtifactVersion,
                        currentScript, currentSession, null);
            }
            catch { /* Don't block publish if snapshot fails */ }
        }

        bot.ArtifactPath = string.IsNullOrWhiteSpace(bot.ArtifactPath)
            ? _artifactService.DefaultArtifactPath(bot.Id)
            : bot.ArtifactPath;
        bot.BotFilePath = bot.ArtifactPath;
        bot.ArtifactVersion = bot.ArtifactVersion <= 0 ? 1 : bot.ArtifactVersion + 1;
        bot.UpdatedAt = DateTime.UtcNow;

        // The script is written first, then the session, and the bot record is saved last, after
        // both writes have finished.
        using (var scriptStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(req.ScriptContent ?? "")))
            await _artifactService.WriteAsync(workspaceId, bot, scriptStream, ct);

        var sessionMarker = new Bot
        {
            Id = bot.Id,
            ArtifactBackend = bot.ArtifactBackend,
            ArtifactPath = $"bots/{bot.Id}/session.json"
        };
        // A null session is stored as an empty JSON object, "{}".
        using (var sessionStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(req.SessionJson ?? "{}")))
            await _artifactService.WriteAsync(workspaceId, sessionMarker, sessionStream, ct);

        await _botRepo.SaveAsync(bot);
        // Publishing is audited under the same SCRIPT_SAVE action as SaveScript, with the new
        // version in the detail.
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "SCRIPT_SAVE", "Bot", bot.Id, bot.Name, $"v{bot.ArtifactVersion}");
        return Ok(await ToListItemAsync(bot));
    }

    // [GET] {id}/versions  — list all stored versions
    [HttpGet("{id}/versions")]
    public async Task<ActionResult<List<BotVersionDto>>> ListVersions(string id)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        // The bot check makes an unknown or foreign bot id return 404 instead of an empty list.
        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        var versions = await _botVersionRepo.ListAsync(id, workspaceId);
        // HasSession is true whenever a session was stored with that version, even an empty one.
        return Ok(versions.Select(v => new BotVersionDto(
            v.Version, v.SavedAt, v.SessionContent != null)).ToList());
    }

    // [GET] {id}/versions/{version}  — get version script content
    [HttpGet("{id}/versions/{version}")]
    public async Task<ActionResult<BotScriptResponse>> GetVersion(string id, int version)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        // The version is looked up directly by bot id, workspace id and number, without loading
        // the bot record first.
        var ver = await _botVersionRepo.GetAsync(id, workspaceId, version);
        if (ver == null)
            return NotFound();

        return Ok(new BotScriptResponse(ver.Content, false));
    }

    // [GET] {id}/versions/{version}/session  — get session JSON for a specific version
    [HttpGet("{id}/versions/{version}/session")]
    public async Task<ActionResult<BotSessionResponse>> GetVersionSession(string id, int version)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var ver = await _botVersionRepo.GetAsync(id, workspaceId, version);
        if (ver == null)
            return NotFound();

        // A version stored without a session returns null JSON and a false flag.
        return Ok(new BotSessionResponse(ver.SessionContent, ver.SessionContent != null));
    }

    // [POST] {id}/versions/{version}/restore  — restore a version as the current artifact
    [HttpPost("{id}/versions/{version}/restore")]
    public async Task<ActionResult<BotScriptResponse>> RestoreVersion(string id, int version, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return BadRequest(new { error = "Imported bots run from the runner's local file — there is no backend-writable artifact to restore. Use Re-sync to refresh the verified snapshot." });

        var ver = await _botVersionRepo.GetAsync(id, workspaceId, version);
        if (ver == null)
            return NotFound(new { error = "Version not found." });

        // Snapshot current artifact before restoring (so the restore itself is reversible)
        try
        {
            string? currentScript = null;
            try { currentScript = System.Text.Encoding.UTF8.GetString(await _artifactService.ReadAsync(workspaceId, bot, ct)); } catch { }
            string? currentSession = null;
            try
            {
                var marker = new Bot { Id = bot.Id, ArtifactBackend = bot.ArtifactBackend, ArtifactPath = $"bots/{bot.Id}/session.json" };
                currentSession = System.Text.Encoding.UTF8.GetString(await _artifactService.ReadAsync(workspaceId, marker, ct));
            }
            catch { }
            if (!string.IsNullOrEmpty(currentScript))
                await _botVersionRepo.SaveVersionAsync(bot.Id, workspaceId, bot.ArtifactVersion,
                    currentScript, currentSession, null);
        }
        catch { }

        // Write restored version as new artifact version (always increment — new "version to view")
        bot.ArtifactVersion++;
        bot.UpdatedAt = DateTime.UtcNow;

        using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ver.Content)))
            await _artifactService.WriteAsync(workspaceId, bot, stream, ct);

        // Restore session if the version had one
        if (!string.IsNullOrEmpty(ver.SessionContent))
        {
            try
            {
                var sessionMarker = new Bot { Id = bot.Id, ArtifactBackend = bot.ArtifactBackend, ArtifactPath = $"bots/{bot.Id}/session.json" };
                using var sessionStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ver.SessionContent));
                await _artifactService.WriteAsync(workspaceId, sessionMarker, sessionStream, ct);
            }
            catch { }
        }

        // The bot record is saved only after the script has been written; ArtifactPath and
        // BotFilePath are left unchanged.
        await _botRepo.SaveAsync(bot);
        return Ok(new BotScriptResponse(ver.Content, false));
    }

    /// <summary>
    /// Lists the Python packages the script requires, as extracted by PythonDeps from the script
    /// text.
    /// </summary>
    [HttpGet("{id}/dependencies")]
    public async Task<ActionResult<BotDependenciesResponse>> GetDependencies(string id, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();
        // Runner-local scripts cannot be read here, so an empty list is returned. A missing
        // artifact also yields an empty list, not 404.
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return Ok(new BotDependenciesResponse(new List<string>()));

        try
        {
            var bytes = await _artifactService.ReadAsync(workspaceId, bot, ct);
            var content = System.Text.Encoding.UTF8.GetString(bytes);
            var packages = PythonDeps.GetRequiredPackagesFromContent(content);
            return Ok(new BotDependenciesResponse(packages));
        }
        catch (FileNotFoundException)
        {
            return Ok(new BotDependenciesResponse(new List<string>()));
        }
    }

    [HttpGet("{id}/notifications")]
    public async Task<ActionResult<BotNotificationsDto>> GetNotifications(string id)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        // Notification settings are kept as a JSON string on the bot record and are parsed into
        // the DTO shape on each read.
        return Ok(BotNotificationsDto.From(
            BotNotificationsHelper.Parse(bot.NotificationsJson)));
    }

    [HttpPut("{id}/notifications")]
    public async Task<ActionResult<BotNotificationsDto>> SaveNotifications(string id, [FromBody] BotNotificationsDto req)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        // The request is converted and serialised into the bot's JSON field. The response echoes
        // the request as it was sent, not the value read back from storage.
        bot.NotificationsJson = BotNotificationsHelper.Serialize(req.ToModel());
        await _botRepo.SaveAsync(bot);

        return Ok(req);
    }

    [HttpGet("{id}/session")]
    public async Task<ActionResult<BotSessionResponse>> GetSession(string id, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        // Runner-local bots have no backend session, and neither do bots whose session artifact is
        // missing; both return null and a false flag.
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return Ok(new BotSessionResponse(null, false));

        // Marker Bot that points the artifact service at bots/{id}/session.json, with the bot's
        // backend.
        var marker = new Bot
        {
            Id = bot.Id,
            ArtifactBackend = bot.ArtifactBackend,
            ArtifactPath = $"bots/{bot.Id}/session.json"
        };
        try
        {
            var bytes = await _artifactService.ReadAsync(workspaceId, marker, ct);
            return Ok(new BotSessionResponse(System.Text.Encoding.UTF8.GetString(bytes), true));
        }
        catch (FileNotFoundException)
        {
            return Ok(new BotSessionResponse(null, false));
        }
    }

    [HttpPut("{id}/session")]
    public async Task<ActionResult<BotSessionResponse>> SaveSession(string id, [FromBody] BotSessionResponse req, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return BadRequest(new { error = "Session not available for imported bots." });

        var marker = new Bot
        {
            Id = bot.Id,
            ArtifactBackend = bot.ArtifactBackend,
            ArtifactPath = $"bots/{bot.Id}/session.json"
        };
        // A null Json is stored as "{}", but the response still echoes the null it received.
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(req.Json ?? "{}"));
        await _artifactService.WriteAsync(workspaceId, marker, stream, ct);
        return Ok(new BotSessionResponse(req.Json, true));
    }

    /// <summary>
    /// Lists the asset keys the bot's script references and says, for each key, whether a matching
    /// asset exists and which environments have values.
    /// </summary>
    [HttpGet("{id}/assets")]
    public async Task<ActionResult<BotAssetsResponse>> GetBotAssets(string id, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Runner");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        var workspaceAssets = await _assetRepo.GetAllAsync(workspaceId);
        var privateAssets = await _assetRepo.GetForBotAsync(workspaceId, id);
        // Private assets are appended after the workspace assets, so under the overwrite rule
        // below a private asset wins a key that both share.
        var assets = workspaceAssets.Concat(privateAssets).ToList();

        var assetByKey = new Dictionary<string, Asset>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in assets)
        {
            // Each asset is reachable as NORDEREN_ASSET_{GROUP}_{NAME}, upper-cased; group "db"
            // and name "host" give NORDEREN_ASSET_DB_HOST. Assets in the GLOBAL group also get the
            // shorter NORDEREN_ASSET_{NAME} key. Later entries overwrite earlier ones under the
            // same key.
            assetByKey[$"NORDEREN_ASSET_{a.Group.ToUpperInvariant()}_{a.Name.ToUpperInvariant()}"] = a;
            if (a.Group.Equals("GLOBAL", StringComparison.OrdinalIgnoreCase))
                assetByKey[$"NORDEREN_ASSET_{a.Name.ToUpperInvariant()}"] = a;
        }

        // For runner-local bots, we can't read the script — return every workspace asset so user can add references
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
        {
            // Only the group-qualified key is listed here, and every entry is marked as present.
            // The false flag signals that the list did not come from reading the script.
            var allItems = assets.Select(a => new BotAssetItem(
                EnvVarName: $"NORDEREN_ASSET_{a.Group.ToUpperInvariant()}_{a.Name.ToUpperInvariant()}",
                Group: a.Group,
                Name: a.Name,
                IsCredential: a.IsCredential,
                HasDevValue: !string.IsNullOrEmpty(a.ValueDev),
                HasStagingValue: !string.IsNullOrEmpty(a.ValueStaging),
                HasProdValue: !string.IsNullOrEmpty(a.ValueProd),
                IsMissing: false)).ToList();
            return Ok(new BotAssetsResponse(allItems, false, "Script is stored on the runner — showing all workspace assets."));
        }

        try
        {
            var bytes = await _artifactService.ReadAsync(workspaceId, bot, ct);
            var content = System.Text.Encoding.UTF8.GetString(bytes);
            // The match ignores case and each hit is upper-cased into a case-insensitive set. So
            // "norderen_asset_db_host" and "NORDEREN_ASSET_DB_HOST" count as one reference, and
            // the key-map lookup below still finds it.
            var refs = System.Text.RegularExpressions.Regex.Matches(content, "NORDEREN_ASSET_[A-Z0-9_]+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Text.RegularExpressions.Match m in refs)
                keys.Add(m.Value.ToUpperInvariant());

            // A readable script with no references gives an empty list with the flag true, which
            // sets it apart from the case where the artifact is missing.
            if (keys.Count == 0)
                return Ok(new BotAssetsResponse(new List<BotAssetItem>(), true, "No NORDEREN_ASSET_* references found in script."));

            // Keys are sorted so the order of the response does not depend on the order of their
            // first appearance in the script.
            var items = keys.OrderBy(k => k).Select(key =>
            {
                if (assetByKey.TryGetValue(key, out var a))
                    return new BotAssetItem(key, a.Group, a.Name, a.IsCredential,
                        !string.IsNullOrEmpty(a.ValueDev), !string.IsNullOrEmpty(a.ValueStaging), !string.IsNullOrEmpty(a.ValueProd), false);
                // A referenced key with no matching asset is reported with Missing set, group "?"
                // and the key minus its prefix as the name. NORDEREN_ASSET_DB_HOST gives
                // "DB_HOST", because group and name cannot be split apart without the asset.
                var parts = key.Replace("NORDEREN_ASSET_", "");
                return new BotAssetItem(key, "?", parts, false, false, false, false, true);
            }).ToList();

            return Ok(new BotAssetsResponse(items, true, null));
        }
        catch (FileNotFoundException)
        {
            // Missing artifact: an empty list with the flag false and an explanatory message.
            return Ok(new BotAssetsResponse(new List<BotAssetItem>(), false, "Script artifact not found."));
        }
    }

    /// <summary>
    /// Lists only the assets tied to this bot, with credential values masked.
    /// </summary>
    [HttpGet("{id}/private-assets")]
    public async Task<ActionResult<List<AssetDto>>> ListPrivateAssets(string id)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        var assets = await _assetRepo.GetForBotAsync(workspaceId, id);
        return Ok(assets.Select(ToAssetDto).ToList());
    }

    [HttpPost("{id}/private-assets")]
    public async Task<ActionResult<AssetDto>> CreatePrivateAsset(string id, [FromBody] SaveAssetRequest req)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Name is required." });

        // Name and group are trimmed and upper-cased, so " db " becomes "DB"; a blank group
        // becomes "GROUP". BotId ties the asset to this bot.
        var asset = new Asset
        {
            WorkspaceId = workspaceId,
            BotId = id,
            Name = req.Name.Trim().ToUpperInvariant(),
            Group = string.IsNullOrWhiteSpace(req.Group) ? "GROUP" : req.Group.Trim().ToUpperInvariant(),
            IsCredential = req.IsCredential,
            ValueProd = req.ValueProd,
            ValueStaging = req.ValueStaging,
            ValueDev = req.ValueDev,
            Description = req.Description ?? ""
        };

        await _assetRepo.SaveAsync(asset);
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "CREATE", "Asset", asset.Id, $"{asset.Group}.{asset.Name}");
        // The Location header points at the list route for this bot, since no route reads a single
        // private asset.
        return CreatedAtAction(nameof(ListPrivateAssets), new { id }, ToAssetDto(asset));
    }

    [HttpPut("{id}/private-assets/{assetId}")]
    public async Task<ActionResult<AssetDto>> UpdatePrivateAsset(string id, string assetId, [FromBody] SaveAssetRequest req)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var existing = await _assetRepo.GetByIdAsync(assetId, workspaceId);
        // The asset must be in this workspace and belong to this bot; otherwise the result is 404.
        if (existing == null || existing.BotId != id)
            return NotFound();

        existing.Name = req.Name.Trim().ToUpperInvariant();
        existing.Group = string.IsNullOrWhiteSpace(req.Group) ? "GROUP" : req.Group.Trim().ToUpperInvariant();
        existing.IsCredential = req.IsCredential;
        existing.Description = req.Description ?? "";
        // Values change only when a non-empty value is sent, so a client echoing the masked-empty
        // form keeps the stored secrets, and a value cannot be cleared through this route.
        if (!string.IsNullOrEmpty(req.ValueProd))
            existing.ValueProd = req.ValueProd;
        if (!string.IsNullOrEmpty(req.ValueStaging))
            existing.ValueStaging = req.ValueStaging;
        if (!string.IsNullOrEmpty(req.ValueDev))
            existing.ValueDev = req.ValueDev;

        await _assetRepo.SaveAsync(existing);
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "UPDATE", "Asset", existing.Id, $"{existing.Group}.{existing.Name}");
        return Ok(ToAssetDto(existing));
    }

    [HttpDelete("{id}/private-assets/{assetId}")]
    public async Task<IActionResult> DeletePrivateAsset(string id, string assetId)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var existing = await _assetRepo.GetByIdAsync(assetId, workspaceId);
        if (existing == null || existing.BotId != id)
            return NotFound();

        // The asset is read first so that the audit entry can name its group and name after the
        // delete.
        await _assetRepo.DeleteAsync(assetId, workspaceId);
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "DELETE", "Asset", existing.Id, $"{existing.Group}.{existing.Name}");
        return NoContent();
    }

    /// <summary>
    /// Credential values are masked, while the Has flags are computed from the real values, so a
    /// client can tell which environments are set without seeing them.
    /// </summary>
    private static AssetDto ToAssetDto(Asset a) => new(
        a.Id, a.Name, a.Group, a.IsCredential,
        a.IsCredential ? MaskAssetValue(a.ValueProd) : a.ValueProd,
        a.IsCredential ? MaskAssetValue(a.ValueStaging) : a.ValueStaging,
        a.IsCredential ? MaskAssetValue(a.ValueDev) : a.ValueDev,
        a.Description,
        !string.IsNullOrEmpty(a.ValueProd),
        !string.IsNullOrEmpty(a.ValueStaging),
        !string.IsNullOrEmpty(a.ValueDev),
        a.CreatedAt,
        a.UpdatedAt);

    /// <summary>
    /// Any non-empty value becomes eight bullets whatever its length; null or empty becomes an
    /// empty string.
    /// </summary>
    private static string MaskAssetValue(string? v) => string.IsNullOrEmpty(v) ? "" : "••••••••";

    /// <summary>
    /// Accepts a multipart file of up to 52428800 bytes, which is 50 MiB, as the bot's new script
    /// artifact.
    /// </summary>
    [HttpPost("{id}/artifact")]
    [RequestSizeLimit(52428800)]
    public async Task<ActionResult<BotListItem>> UploadArtifact(string id, IFormFile file, CancellationToken ct)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        // A missing or zero-length file is rejected before the bot is even loaded.
        if (file == null || file.Length == 0)
            return BadRequest(new { error = "File is required." });

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        var prefs = await _prefsRepo.GetOrCreateAsync(workspaceId);
        // The bot's stored backend is checked first, then the backend is replaced from workspace
        // preferences and checked again, so an upload is refused for an imported bot or when the
        // workspace default is RunnerLocal.
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return BadRequest(new { error = "Imported bots use RunnerLocal; upload not applicable." });
        bot.ArtifactBackend = Enum.TryParse<ArtifactBackend>(prefs.DefaultArtifactBackend, out var uploadBackend)
            ? uploadBackend
            : ArtifactBackend.Cloudflare;
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return BadRequest(new { error = "Imported bots use RunnerLocal; upload not applicable." });

        // Snapshot current artifact before overwriting (version history).
        if (bot.ArtifactVersion > 0)
        {
            try
            {
                string? currentScript = null;
                try { currentScript = System.Text.Encoding.UTF8.GetString(await _artifactService.ReadAsync(workspaceId, bot, ct)); } catch { }
                string? currentSession = null;
                try
                {
                    var marker = new Bot { Id = bot.Id, ArtifactBackend = bot.ArtifactBackend, ArtifactPath = $"bots/{bot.Id}/session.json" };
                    currentSession = System.Text.Encoding.UTF8.GetString(await _artifactService.ReadAsync(workspaceId, marker, ct));
                }
                catch { }
                if (!string.IsNullOrEmpty(currentScript))
                    await _botVersionRepo.SaveVersionAsync(bot.Id, workspaceId, bot.ArtifactVersion,
                        currentScript, currentSession, null);
            }
            catch { /* Don't block upload if snapshot fails */ }
        }

        // Unlike SaveScript, the path is always reset to the service default, even when the bot
        // already had another path.
        bot.ArtifactPath = _artifactService.DefaultArtifactPath(bot.Id);
        // The version rule is the same as in SaveScript: 0 becomes 1, and n becomes n + 1.
        bot.ArtifactVersion = bot.ArtifactVersion <= 0 ? 1 : bot.ArtifactVersion + 1;
        bot.BotFilePath = bot.ArtifactPath;
        bot.UpdatedAt = DateTime.UtcNow;

        // The upload stream is passed straight to the artifact service without being buffered in
        // memory first.
        await using var stream = file.OpenReadStream();
        await _artifactService.WriteAsync(workspaceId, bot, stream, ct);
        await _botRepo.SaveAsync(bot);

        return Ok(await ToListItemAsync(bot));
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string id)
    {
        var guard = RequireWorkspace(out var workspaceId);
        if (guard != null) return guard;
        var roleGuard = RequireRole("Dev");
        if (roleGuard != null) return roleGuard;

        var bot = await _botRepo.GetByIdAsync(id, workspaceId);
        if (bot == null)
            return NotFound();

        // The name was read before deletion so the audit entry can still record it.
        await _botRepo.DeleteAsync(id, workspaceId);
        _ = _auditLog.LogAsync(workspaceId, _ctx.UserEmail ?? "", "DELETE", "Bot", id, bot.Name);
        return NoContent();
    }

    /// <summary>
    /// Maps a bot to its API shape, adding the id and status of its current active job; both stay
    /// null when the bot has no active job.
    /// </summary>
    private async Task<BotListItem> ToListItemAsync(Bot b)
    {
        var activeJob = await _jobs.GetActiveForBotAsync(b.Id);
        return new BotListItem(
            b.Id, b.Name, b.BotFilePath, b.Url, b.Origin.ToString(), b.ArtifactBackend.ToString(),
            b.ArtifactVersion, b.RunnerId,
            activeJob?.Id, activeJob?.Status,
            b.CreatedAt, b.UpdatedAt, b.LastKnownHash, b.LastVerifiedAt,
            b.StrictModeEnabled, b.TimeSavedOverrideSeconds,
            b.AutomationKind.ToString(),
            b.AiErrorAnalysisEnabled, b.AiErrorAnalysisKeyId);
    }

    /// <summary>
    /// Maps a runner job to the status shape, turning a null runner id into an empty string.
    /// </summary>
    private static BotJobStatusResponse ToJobStatus(RunnerJob job)
    {
        return new BotJobStatusResponse(
            job.Id, job.Status, job.RunnerId ?? "", job.RunnerName,
            job.LogTail, job.ExitCode, job.StartedAt, job.FinishedAt);
    }
}
