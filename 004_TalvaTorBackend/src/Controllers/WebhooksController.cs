using System.Security.Cryptography;
using System.Text;
using TalvaTor.Backend.Services.Triggers;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace TalvaTor.Backend.Controllers;

// Inbound webhook endpoint for HTTP-webhook triggers. Deliberately NOT authenticated:
// the trigger's own WebhookToken (embedded in the URL) is the credential. The token is
// matched in constant time, and the whole controller is behind the 'webhook' rate limit.
[ApiController]
[Route("api/webhooks")]
[EnableRateLimiting("webhook")]
public class WebhooksController : ControllerBase
{
    private readonly ITriggerRepository _triggers;
    private readonly ITriggerDispatchService _dispatch;

    public WebhooksController(ITriggerRepository triggers, ITriggerDispatchService dispatch)
    {
        _triggers = triggers;
        _dispatch = dispatch;
    }

    [HttpPost("{triggerId}/{token}")]
    public async Task<IActionResult> Receive(string triggerId, string token)
    {
        // A missing, non-webhook, disabled or tokenless trigger all return the same 404 as a wrong
        // token, so callers cannot tell which case applied.
        var trigger = await _triggers.GetByIdAsync(triggerId);
        if (trigger is null || trigger.TriggerType != TriggerType.Webhook ||
            !trigger.IsEnabled || string.IsNullOrEmpty(trigger.WebhookToken))
            return NotFound();

        // Constant-time comparison so the token can't be guessed via response timing.
        var expected = Encoding.UTF8.GetBytes(trigger.WebhookToken);
        var actual = Encoding.UTF8.GetBytes(token);
        // FixedTimeEquals returns false at once when the lengths differ, so only the byte contents
        // are compared in constant time.
        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            return NotFound();

        // Dispatch runs before the last-fired stamp and the one-shot disable; if FireAsync throws,
        // neither update happens and a one-shot trigger stays enabled.
        await _dispatch.FireAsync(trigger, "Webhook");
        await _triggers.UpdateLastFiredAsync(trigger.Id, DateTime.UtcNow);
        // A one-shot trigger is disabled only after a successful fire, so the next call with the
        // same token gets 404.
        if (trigger.IsOneShot)
            await _triggers.SetEnabledAsync(trigger.Id, false);
        return Accepted();
    }
}
