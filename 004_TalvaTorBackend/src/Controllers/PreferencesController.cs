/*
 * Serves a workspace's preferences, its stored LLM API keys, an SMTP test send and a one-off AI
 * completion through a chosen key. Each action resolves the workspace id first, and the write and
 * completion actions also demand the Dev role. Saving merges the request with the stored record so
 * that secrets left blank keep their old values, and reads never return secrets, only whether they
 * are set. LLM keys are listed without their key material; the decrypted key is fetched only to
 * call the completion service.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Ai;
using TalvaTor.Backend.Services.Preferences;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

[Route("api/preferences")]
public class PreferencesController(
    IPreferencesRepository prefs,
    ILlmKeyRepository llmKeys,
    SmtpTestService smtpTest,
    AiCompletionService aiCompletion,
    WorkspaceContext workspace) : WorkspaceApiController(workspace)
{
    // ---- Preferences ----

    [HttpGet]
    public async Task<ActionResult<PreferencesDto>> Get()
    {
        // The local workspace here is the workspace id string, hiding the injected
        // WorkspaceContext of the same name inside this method.
        if (RequireWorkspace(out var workspace) is { } err) return err;
        var p = await prefs.GetOrCreateAsync(workspace);
        return Ok(ToDto(p));
    }

    [HttpPut]
    public async Task<ActionResult<PreferencesDto>> Save([FromBody] SavePreferencesRequest req)
    {
        if (RequireWorkspace(out var workspaceId) is { } err) return err;
        if (RequireRole("Dev") is { } forbidden) return forbidden;
        // The stored record is read only to carry over the two secrets when the request leaves
        // them empty.
        var existing = await prefs.GetOrCreateAsync(workspaceId);
        var updated = new WorkspacePreferences
        {
            WorkspaceId = workspaceId,
            BotOutputFolder = req.BotOutputFolder,
            DefaultAiProvider = req.DefaultAiProvider,
            Language = req.Language,
            FindRetries = req.FindRetries,
            DefaultWebhookUrl = req.DefaultWebhookUrl,
            EmailSmtpHost = req.EmailSmtpHost,
            EmailSmtpPort = req.EmailSmtpPort,
            EmailSmtpUser = req.EmailSmtpUser,
            EmailSmtpPassword = string.IsNullOrEmpty(req.EmailSmtpPassword) ? existing.EmailSmtpPassword : req.EmailSmtpPassword,
            EmailUseTls = req.EmailUseTls,
            DefaultArtifactBackend = req.DefaultArtifactBackend,
            FilesystemRoot = req.FilesystemRoot,
            S3Endpoint = req.S3Endpoint,
            S3Bucket = req.S3Bucket,
            S3AccessKey = req.S3AccessKey,
            S3SecretKey = string.IsNullOrEmpty(req.S3SecretKey) ? existing.S3SecretKey : req.S3SecretKey,
        };
        // The whole record is rebuilt from the request, so every non-secret field takes the
        // request's value, including nulls.
        await prefs.SaveAsync(updated);
        return Ok(ToDto(updated));
    }

    [HttpPost("test-email")]
    public async Task<ActionResult> TestEmail([FromBody] TestEmailRequest req, CancellationToken ct)
    {
        if (RequireWorkspace(out _) is { } err) return err;
        try
        {
            await smtpTest.SendTestAsync(req, ct);
            // The success text names the SMTP user taken from the request as the recipient.
            return Ok(new { success = true, message = $"Test email sent to {req.SmtpUser}." });
        }
        catch (Exception ex)
        {
            // Return 200 so the client can show the message as a status.
            return Ok(new { success = false, message = ex.Message });
        }
    }

    // ---- LLM keys ----

    [HttpGet("llm-keys")]
    public async Task<ActionResult<List<LlmKeyDto>>> ListLlmKeys()
    {
        if (RequireWorkspace(out var workspace) is { } err) return err;
        var entries = await llmKeys.ListAsync(workspace);
        // Only id, provider, label and creation time go out; the key itself is never returned.
        return Ok(entries.Select(k => new LlmKeyDto(k.Id, k.Provider, k.Label, k.CreatedAt)).ToList());
    }

    [HttpPost("llm-keys")]
    public async Task<ActionResult<LlmKeyDto>> SaveLlmKey([FromBody] SaveLlmKeyRequest req)
    {
        if (RequireWorkspace(out var workspace) is { } err) return err;
        if (RequireRole("Dev") is { } forbidden) return forbidden;
        if (string.IsNullOrWhiteSpace(req.Provider) || string.IsNullOrWhiteSpace(req.ApiKey))
            return BadRequest(new { error = "Provider and key are required." });
        // Provider and key are trimmed and a null label becomes an empty string before saving.
        var entry = await llmKeys.SaveAsync(workspace, req.Provider.Trim(), req.Label?.Trim() ?? "", req.ApiKey.Trim());
        return Ok(new LlmKeyDto(entry.Id, entry.Provider, entry.Label, entry.CreatedAt));
    }

    [HttpPost("llm-keys/{id}/complete")]
    public async Task<ActionResult<CompleteLlmResponse>> CompleteLlm(
        string id, [FromBody] CompleteLlmRequest req)
    {
        if (RequireWorkspace(out var workspace) is { } err) return err;
        if (RequireRole("Dev") is { } forbidden) return forbidden;
        if (string.IsNullOrWhiteSpace(req.UserMessage))
            return BadRequest(new { error = "Prompt is required." });

        // Lookup is by both workspace and id, so a key from another workspace comes back null and
        // gets the 404.
        var entry = await llmKeys.GetForCompletionAsync(workspace, id);
        if (entry is null)
            return NotFound(new { error = "AI connection not found." });

        var result = await aiCompletion.CompleteAsync(
            entry.Provider, entry.DecryptedKey, req.SystemPrompt, req.UserMessage);

        // A failed completion becomes a 400 carrying the service's error, or a generic message
        // when it gives none.
        if (!result.Success)
            return BadRequest(new { error = result.Error ?? "AI request failed." });

        return Ok(new CompleteLlmResponse(result.Content));
    }

    /// <summary>
    /// Both secrets are reduced to booleans, so the client only learns whether a password or secret
    /// key is stored.
    /// </summary>
    private static PreferencesDto ToDto(WorkspacePreferences p) => new(
        p.BotOutputFolder, p.DefaultAiProvider, p.Language, p.FindRetries,
        p.DefaultWebhookUrl,
        p.EmailSmtpHost, p.EmailSmtpPort, p.EmailSmtpUser,
        !string.IsNullOrEmpty(p.EmailSmtpPassword), p.EmailUseTls,
        p.DefaultArtifactBackend, p.FilesystemRoot,
        p.S3Endpoint, p.S3Bucket, p.S3AccessKey, !string.IsNullOrEmpty(p.S3SecretKey));
}
