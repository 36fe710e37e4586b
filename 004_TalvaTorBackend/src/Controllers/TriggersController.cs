/*
 * Exposes HTTP endpoints under api/triggers to list, create, edit, version, enable, fire and
 * delete triggers in the caller's workspace. Each action first resolves the workspace. Actions
 * that change data also check a minimum role, and any error result from these checks is returned
 * unchanged. Writes build a Trigger entity with FromRequest and save it through the repository.
 * Most writes then log an audit entry and store a version snapshot built by ToSaveRequest. Reads
 * go through ToDto, which hides the webhook token from callers below the Dev role.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Services.Audit;
using TalvaTor.Backend.Services.Triggers;
using TalvaTor.Backend.Services.Versioning;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalvaTor.Backend.Controllers;

[Route("api/triggers")]
public class TriggersController : WorkspaceApiController
{
    private readonly ITriggerRepository _repo;
    private readonly ITriggerDispatchService _dispatch;
    private readonly AuditLogService _audit;
    private readonly IEntityVersionRepository _versions;
    /// <summary>
    /// Held so audit entries can take the user email and ToDto can read the caller's role; a
    /// missing email is logged as an empty string.
    /// </summary>
    private readonly TalvaTor.Backend.Infrastructure.WorkspaceContext _ctx;
    /// <summary>
    /// Key shared by audit entries and version snapshots, so the version endpoints look up exactly
    /// the snapshots this controller writes.
    /// </summary>
    private const string EntityType = "Trigger";

    public TriggersController(
        ITriggerRepository repo,
        ITriggerDispatchService dispatch,
        AuditLogService audit,
        IEntityVersionRepository versions,
        TalvaTor.Backend.Infrastructure.WorkspaceContext ctx) : base(ctx)
    {
        _repo = repo;
        _dispatch = dispatch;
        _audit = audit;
        _versions = versions;
        _ctx = ctx;
    }

    [HttpGet]
    public async Task<ActionResult<List<TriggerDto>>> List()
    { var err = RequireWorkspace(out var ws); if (err != null) return err; var items = await _repo.GetAllAsync(ws); return Ok(items.Select(ToDto).ToList()); }

    [HttpGet("{id}")]
    public async Task<ActionResult<TriggerDto>> GetById(string id)
    { var err = RequireWorkspace(out var ws); if (err != null) return err; var t = await _repo.GetByIdAsync(id, ws); return t == null ? NotFound() : Ok(ToDto(t)); }

    [HttpPost]
    public async Task<ActionResult<TriggerDto>> Create([FromBody] SaveTriggerRequest req)
    {
        var err = RequireWorkspace(out var workspaceId); if (err != null) return err;
        // Creating needs at least the Dev role, while the read endpoints only need a workspace.
        err = RequireRole("Dev"); if (err != null) return err;
        // FromRequest throws if TriggerType or an item type is not a valid enum name, so such
        // input fails here before anything is stored.
        var t = FromRequest(req, workspaceId);
        await _repo.SaveAsync(t);
        _audit.LogAsync(workspaceId, _ctx.UserEmail ?? "", "CREATE", EntityType, t.Id, TriggerDtoMapper.Summary(t));
        // The snapshot goes through ToSaveRequest, which leaves out the email password, so version
        // history does not hold it.
        _versions.SaveVersionAsync(workspaceId, EntityType, t.Id, JsonSerializer.Serialize(ToSaveRequest(t)), _ctx.UserEmail ?? "");
        // Answers 201 with a location that points at GetById for the new Id.
        return CreatedAtAction(nameof(GetById), new { id = t.Id }, ToDto(t));
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<TriggerDto>> Update(string id, [FromBody] SaveTriggerRequest req)
    {
        var err = RequireWorkspace(out var workspaceId); if (err != null) return err;
        err = RequireRole("Dev"); if (err != null) return err;
        // The lookup is scoped to the workspace, so an Id from another workspace yields 404
        // instead of being overwritten.
        var existing = await _repo.GetByIdAsync(id, workspaceId); if (existing == null) return NotFound();
        // The request becomes a fresh entity; fields the request does not carry are copied from
        // the stored record below, or they would be lost on save.
        var t = FromRequest(req, workspaceId);
        t.Id = id;
        t.CreatedAt = existing.CreatedAt;
        // The token is not part of the request, so it survives edits and changes only through
        // RegenerateWebhookToken.
        t.WebhookToken = existing.WebhookToken;
        // Password-Feld im UI bleibt leer → bestehende Credential nicht ueberschreiben
        if (string.IsNullOrEmpty(req.EmailPassword)) t.EmailPassword = existing.EmailPassword;
        await _repo.SaveAsync(t);
        _audit.LogAsync(workspaceId, _ctx.UserEmail ?? "", "UPDATE", EntityType, t.Id, TriggerDtoMapper.Summary(t));
        _versions.SaveVersionAsync(workspaceId, EntityType, t.Id, JsonSerializer.Serialize(ToSaveRequest(t)), _ctx.UserEmail ?? "");
        return Ok(ToDto(t));
    }

    [HttpGet("{id}/versions")]
    public async Task<ActionResult<List<EntityVersionDto>>> ListVersions(string id)
    {
        var err = RequireWorkspace(out var ws); if (err != null) return err;
        var existing = await _repo.GetByIdAsync(id, ws); if (existing == null) return NotFound();
        // Checking the trigger first limits version listing to triggers found in the caller's
        // workspace.
        var versions = await _versions.ListAsync(ws, EntityType, id);
        return Ok(versions.Select(v => new EntityVersionDto(v.Version, v.CreatedBy, v.CreatedAt)).ToList());
    }

    [HttpGet("{id}/versions/{version}")]
    public async Task<ActionResult<EntityVersionContentDto>> GetVersion(string id, int version)
    {
        var err = RequireWorkspace(out var ws); if (err != null) return err;
        var existing = await _repo.GetByIdAsync(id, ws); if (existing == null) return NotFound();
        var v = await _versions.GetAsync(ws, EntityType, id, version);
        // A version number that was never saved gives 404.
        if (v == null) return NotFound();
        return Ok(new EntityVersionContentDto(v.Version, v.ContentJson, v.CreatedBy, v.CreatedAt));
    }

    [HttpPost("{id}/versions/{version}/restore")]
    public async Task<ActionResult<TriggerDto>> RestoreVersion(string id, int version)
    {
        var err = RequireWorkspace(out var ws); if (err != null) return err;
        err = RequireRole("Dev"); if (err != null) return err;
        var existing = await _repo.GetByIdAsync(id, ws);
        if (existing == null) return NotFound();
        var v = await _versions.GetAsync(ws, EntityType, id, version);
        // Unlike the other not-found paths this one has an error body, so callers can tell a
        // missing version from a missing trigger.
        if (v == null) return NotFound(new { error = "Version not found." });
        // The content is a SaveTriggerRequest serialized by ToSaveRequest; a stored JSON null
        // deserializes to null and ends in this exception.
        var req = JsonSerializer.Deserialize<SaveTriggerRequest>(v.ContentJson)
                  ?? throw new InvalidOperationException("Stored version content could not be parsed.");
        // The snapshot goes through FromRequest again, so enum names that no longer parse throw
        // here.
        var restored = FromRequest(req, ws);
        restored.Id = id;
        restored.CreatedAt = existing.CreatedAt;
        restored.WebhookToken = existing.WebhookToken;
        // Snapshots hold the password as null, so it is taken from the live record; without this
        // line the restore would clear the stored credential.
        restored.EmailPassword = existing.EmailPassword;
        await _repo.SaveAsync(restored);
        _audit.LogAsync(ws, _ctx.UserEmail ?? "", "RESTORE", EntityType, restored.Id, TriggerDtoMapper.Summary(restored), $"Restored from v{version}");
        // The restored state is stored as another snapshot, with the restoring user as author.
        _versions.SaveVersionAsync(ws, EntityType, restored.Id, JsonSerializer.Serialize(ToSaveRequest(restored)), _ctx.UserEmail ?? "");
        return Ok(ToDto(restored));
    }

    [HttpPost("{id}/webhook-token/regenerate")]
    public async Task<ActionResult<TriggerDto>> RegenerateWebhookToken(string id)
    {
        var err = RequireWorkspace(out var workspaceId); if (err != null) return err;
        err = RequireRole("Dev"); if (err != null) return err;
        var t = await _repo.GetByIdAsync(id, workspaceId); if (t == null) return NotFound();
        // Only webhook triggers get a token; other trigger types are refused with 400.
        if (t.TriggerType != TriggerType.Webhook) return BadRequest(new { error = "Trigger is not of type Webhook." });
        // The 24 random bytes from the cryptographic generator become a 48-character uppercase hex
        // string, which replaces the old token.
        t.WebhookToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        await _repo.SaveAsync(t);
        return Ok(ToDto(t));
    }

    [HttpPut("{id}/enabled")]
    public async Task<IActionResult> SetEnabled(string id, [FromBody] SetTriggerEnabledRequest req)
    { var err = RequireWorkspace(out var ws); if (err != null) return err; err = RequireRole("Dev"); if (err != null) return err; var t = await _repo.GetByIdAsync(id, ws); if (t == null) return NotFound(); await _repo.SetEnabledAsync(id, req.Enabled); return NoContent(); }

    [HttpPost("{id}/fire")]
    public async Task<IActionResult> Fire(string id)
    {
        var err = RequireWorkspace(out var workspaceId); if (err != null) return err;
        // Firing needs only the Runner level, which is lower than the Dev level that editing
        // needs.
        err = RequireRole("Runner"); if (err != null) return err; // Operator: manuelles Ausloesen von Jobs → Runner
        var t = await _repo.GetByIdAsync(id, workspaceId); if (t == null) return NotFound();
        // Disabled triggers and triggers with an empty item list are refused with 400 before
        // anything is dispatched.
        if (!t.IsEnabled) return BadRequest(new { error = "Trigger is disabled." });
        if (t.Items.Count == 0) return BadRequest(new { error = "Trigger has no items." });
        await _dispatch.FireAsync(t, "Manual");
        // The last-fired time is stored in UTC only after FireAsync has returned without throwing.
        await _repo.UpdateLastFiredAsync(t.Id, DateTime.UtcNow);
        _audit.LogAsync(workspaceId, _ctx.UserEmail ?? "", "RUN", EntityType, t.Id, TriggerDtoMapper.Summary(t));
        // Answers 202 with a message only; the response does not include a run result.
        return Accepted(new { message = "Trigger fired." });
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string id)
    { var err = RequireWorkspace(out var ws); if (err != null) return err; err = RequireRole("Dev"); if (err != null) return err; var existing = await _repo.GetByIdAsync(id, ws); if (existing == null) return NotFound(); await _repo.DeleteAsync(id, ws); _audit.LogAsync(ws, _ctx.UserEmail ?? "", "DELETE", EntityType, existing.Id, TriggerDtoMapper.Summary(existing)); return NoContent(); }

    /// <summary>
    /// Maps a request to a new, unsaved Trigger for the given workspace; Id, CreatedAt and
    /// WebhookToken are not set here, and Update and RestoreVersion copy them from the stored
    /// record.
    /// </summary>
    private static Trigger FromRequest(SaveTriggerRequest req, string workspaceId)
    {
        // Null email options get defaults: port 993, SSL on, polling every 5 minutes, mark as read
        // on, no attachment filter. Idle time defaults to 15 minutes. An unknown ProcessEvent or
        // AssetEnvironment name falls back to Started or Prod, while an unknown TriggerType or
        // item type throws. Items keep a positive Order and otherwise take their list position, so
        // Orders 0, 0, 3 become 0, 1, 3.
        var t = new Trigger
        {
            WorkspaceId = workspaceId,
            TriggerType = Enum.Parse<TriggerType>(req.TriggerType),
            IsEnabled = req.IsEnabled,
            IsOneShot = req.IsOneShot,
            CronExpression = req.CronExpression,
            CronTimeZone = req.CronTimeZone,
            WatchFolder = req.WatchFolder, FileFilter = req.FileFilter,
            EmailHost = req.EmailHost, EmailPort = req.EmailPort ?? 993,
            EmailUseSsl = req.EmailUseSsl ?? true, EmailUser = req.EmailUser,
            EmailPassword = req.EmailPassword,
            EmailPollMinutes = req.EmailPollMinutes ?? 5,
            EmailFilterFrom = req.EmailFilterFrom,
            EmailFilterSubject = req.EmailFilterSubject,
            EmailFilterBody = req.EmailFilterBody,
            EmailFilterHasAttachment = req.EmailFilterHasAttachment ?? false,
            EmailFilterAttachmentExt = req.EmailFilterAttachmentExt,
            EmailMarkAsRead = req.EmailMarkAsRead ?? true,
            EmailMoveToFolder = req.EmailMoveToFolder,
            HotkeyKey1 = req.HotkeyKey1, HotkeyKey2 = req.HotkeyKey2, HotkeyKey3 = req.HotkeyKey3,
            ProcessName = req.ProcessName, WindowTitle = req.WindowTitle,
            ProcessEvent = Enum.TryParse<ProcessTriggerEvent>(req.ProcessEvent, out var _pev) ? _pev : ProcessTriggerEvent.Started,
            IdleMinutes = req.IdleMinutes ?? 15,
            AssetEnvironment = Enum.TryParse<AssetEnvironment>(req.AssetEnvironment, out var _env) ? _env : AssetEnvironment.Prod,
            Items = req.Items.Select((i, idx) => new TriggerItem
            {
                ItemType = Enum.Parse<TriggerItemType>(i.ItemType),
                BotId = i.BotId, BotName = i.BotName, BotFilePath = i.BotFilePath,
                QueueId = i.QueueId, QueueName = i.QueueName,
                RunnerId = i.RunnerId, RunnerGroupId = i.RunnerGroupId, RunnerName = i.RunnerName,
                Order = i.Order > 0 ? i.Order : idx
            }).ToList()
        };
        return t;
    }

    /// <summary>
    /// Builds the snapshot stored as version content in the same shape as the request, so
    /// RestoreVersion can pass it back to FromRequest. The password slot is always null, and item
    /// Ids are not included.
    /// </summary>
    private static SaveTriggerRequest ToSaveRequest(Trigger t)
        => new(
            t.TriggerType.ToString(), t.IsEnabled, t.IsOneShot,
            t.CronExpression, t.CronTimeZone,
            t.WatchFolder, t.FileFilter,
            t.EmailHost, t.EmailPort, t.EmailUseSsl, t.EmailUser, null, t.EmailPollMinutes,
            t.EmailFilterFrom, t.EmailFilterSubject, t.EmailFilterBody,
            t.EmailFilterHasAttachment, t.EmailFilterAttachmentExt,
            t.EmailMarkAsRead, t.EmailMoveToFolder,
            t.HotkeyKey1, t.HotkeyKey2, t.HotkeyKey3,
            t.ProcessName, t.WindowTitle, t.ProcessEvent.ToString(), t.IdleMinutes,
            t.Items.Select(i => new SaveTriggerItemRequest(
                i.ItemType.ToString(), i.BotId, i.BotName, i.BotFilePath,
                i.QueueId, i.QueueName, i.RunnerId, i.RunnerGroupId, i.RunnerName, i.Order)).ToList(),
            t.AssetEnvironment.ToString());

    private TriggerDto ToDto(Trigger t)
    {
        // Webhook-Token ist Betriebs-Geheimnis — nur Editoren sehen den Klartext
        var isEditor = WorkspaceApiController.RoleLevel(_ctx.Role) >= WorkspaceApiController.RoleLevel("Dev");
        var masked = !string.IsNullOrEmpty(t.WebhookToken) && !isEditor;
        return new TriggerDto(
            t.Id, t.TriggerType.ToString(), t.IsEnabled, t.IsOneShot,
            t.CronExpression, t.CronTimeZone,
            t.WatchFolder, t.FileFilter,
            isEditor ? t.WebhookToken : null,
            masked,
            t.EmailHost, t.EmailPort, t.EmailUseSsl, t.EmailUser, t.EmailPollMinutes,
            t.EmailFilterFrom, t.EmailFilterSubject, t.EmailFilterBody,
            t.EmailFilterHasAttachment, t.EmailFilterAttachmentExt,
            t.EmailMarkAsRead, t.EmailMoveToFolder,
            t.HotkeyKey1, t.HotkeyKey2, t.HotkeyKey3,
            t.ProcessName, t.WindowTitle, t.ProcessEvent.ToString(), t.IdleMinutes,
            TriggerDtoMapper.Summary(t),
            t.Items.Select(i => new TriggerItemDto(
                i.Id, i.ItemType.ToString(), i.BotId, i.BotName, i.BotFilePath,
                i.QueueId, i.QueueName, i.RunnerId, i.RunnerGroupId, i.RunnerName, i.Order)).ToList(),
            t.CreatedAt,
            t.AssetEnvironment.ToString());
    }
}
