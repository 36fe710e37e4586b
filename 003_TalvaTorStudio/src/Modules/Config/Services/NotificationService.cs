/*
 * Sends bot start and finish notifications over up to three channels at once: a desktop pop-up, a
 * JSON webhook post and an SMTP email. The public methods first check the bot's event flags and
 * pick the per-event email templates, then SendAllAsync resolves the webhook URL, loads asset
 * values once, and starts each channel as a task before awaiting them together. Every channel
 * catches its own exceptions, so a failed send never reaches the caller. Email recipients, subject
 * and body pass through asset token replacement, where {ASSET.GROUP.NAME} becomes that asset's
 * production value.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using TalvaTor.Studio.Modules.Assets.Services;
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public class NotificationService : INotificationService
{
    private readonly IPreferencesService       _preferences;
    private readonly IAssetRepository          _assets;
    /// <summary>
    /// Shared by all instances; the 10-second timeout bounds how long a slow webhook endpoint can
    /// hold up SendAllAsync.
    /// </summary>
    private static readonly HttpClient         _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public NotificationService(IPreferencesService preferences, IAssetRepository assets)
    {
        _preferences = preferences;
        _assets      = assets;
    }

    public async Task NotifyBotStartedAsync(BotConfig config)
    {
        if (!config.NotifyOnStart) return;

        var body = $"Bot \"{config.Name}\" started execution.";
        await SendAllAsync(config, "Started", body, null, 0, null,
            config.NotifyStartEmailTo, config.NotifyStartEmailSubject, config.NotifyStartEmailBody);
    }

    public async Task NotifyBotFinishedAsync(BotConfig config, bool success,
        string? errorMessage = null, int rowsProcessed = 0, TimeSpan? duration = null)
    {
        // Start and finish are gated separately: a success needs NotifyOnSuccess and a failure
        // needs NotifyOnError.
        if (success  && !config.NotifyOnSuccess) return;
        if (!success && !config.NotifyOnError)   return;

        var status      = success ? "Completed" : "Error";
        // With errorMessage "Timeout" and name X, the failure body reads: Bot "X" finished with an
        // error. Timeout
        var body        = success
            ? $"Bot \"{config.Name}\" completed successfully."
            : $"Bot \"{config.Name}\" finished with an error.{(errorMessage != null ? $" {errorMessage}" : "")}";

        // Success and failure each have their own recipient, subject and body templates; blank
        // ones fall back to defaults inside SendAllAsync.
        var emailTo      = success ? config.NotifySuccessEmailTo      : config.NotifyErrorEmailTo;
        var emailSubject = success ? config.NotifySuccessEmailSubject : config.NotifyErrorEmailSubject;
        var emailBody    = success ? config.NotifySuccessEmailBody    : config.NotifyErrorEmailBody;

        await SendAllAsync(config, status, body, errorMessage, rowsProcessed, duration,
            emailTo, emailSubject, emailBody);
    }

    // ── Dispatcher ───────────────────────────────────────────────────────────

    private async Task SendAllAsync(
        BotConfig config,
        string status,
        string defaultBody,
        string? errorMessage,
        int rowsProcessed,
        TimeSpan? duration,
        string emailToTemplate      = "",
        string emailSubjectTemplate = "",
        string emailBodyTemplate    = "")
    {
        var prefs   = _preferences.Current;
        // A per-bot webhook URL wins; the global preference is used only when the bot's own URL is
        // blank.
        var webhook = !string.IsNullOrWhiteSpace(config.NotifyWebhookUrl)
            ? config.NotifyWebhookUrl
            : prefs.DefaultWebhookUrl;

        var tasks = new List<Task>();

        // Load asset map once — shared across all notification channels
        var assetMap = await BuildAssetMapAsync();

        // Desktop notification (always sent when at least one event flag is set)
        tasks.Add(SendDesktopNotificationAsync($"TalvaTor — {config.Name}", defaultBody));

        // Webhook (send notification to n8n if URL is configured)
        if (!string.IsNullOrWhiteSpace(webhook))
            tasks.Add(SendWebhookAsync(webhook, config.Name, status, errorMessage, rowsProcessed, duration));

        // Email: per-event template takes priority over config's single email fields
        var rawTo = !string.IsNullOrWhiteSpace(emailToTemplate) ? emailToTemplate : config.NotifyEmailTo;
        // Recipients are resolved before the check below, so a To field holding only an asset
        // token qualifies when that token maps to a non-blank value.
        var to    = ResolveTokens(rawTo, assetMap);

        // Email is attempted only when both an SMTP host and a non-blank recipient string exist.
        if (!string.IsNullOrWhiteSpace(prefs.EmailSmtpHost) && !string.IsNullOrWhiteSpace(to))
        {
            var rawSubject = !string.IsNullOrWhiteSpace(emailSubjectTemplate)
                ? emailSubjectTemplate
                : $"[TalvaTor] {config.Name} — {status}";

            var rawBody = !string.IsNullOrWhiteSpace(emailBodyTemplate)
                ? emailBodyTemplate
                : BuildDefaultEmailBody(config.Name, status, rowsProcessed, duration, errorMessage);

            var subject = ResolveTokens(rawSubject, assetMap);
            var body    = ResolveTokens(rawBody,    assetMap);

            tasks.Add(SendEmailAsync(prefs, to, subject, body));
        }

        // Since each channel swallows its own errors, this simply waits for the slowest one, such
        // as the Windows pop-up that stays alive about 5.5 seconds.
        await Task.WhenAll(tasks);
    }

    // ── Channels ─────────────────────────────────────────────────────────────

    private static async Task SendWebhookAsync(
        string url, string botName, string status,
        string? errorMessage, int rowsProcessed, TimeSpan? duration)
    {
        try
        {
            // Status is lower-cased ("Completed" becomes "completed"), duration is truncated to
            // whole seconds (90.7 s becomes 90) or sent as null, and the timestamp uses the
            // round-trip ISO 8601 format.
            await _http.PostAsJsonAsync(url, new
            {
                botName,
                status       = status.ToLowerInvariant(),
                errorMessage,
                rowsProcessed,
                durationSecs = duration.HasValue ? (int?)(int)duration.Value.TotalSeconds : null,
                timestamp    = DateTime.UtcNow.ToString("O")
            });
        }
        catch
        {
            // Silently discard — webhook failures must never break bot execution
        }
    }

    private static async Task SendDesktopNotificationAsync(string title, string body)
    {
        try
        {
            // Picks a platform tool and waits for it to exit; on any other OS no pop-up is shown.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // notify-send is present on most Wayland/X11 desktops (GNOME, KDE, etc.)
                using var p = Process.Start(new ProcessStartInfo("notify-send")
                {
                    ArgumentList = { "-u", "normal", title, body },
                    UseShellExecute = false,
                    CreateNoWindow  = true
                });
                if (p is not null) await p.WaitForExitAsync();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // PowerShell balloon tip — works on all Windows 10/11
                var script = $"Add-Type -AssemblyName System.Windows.Forms; " +
                             $"$n = New-Object System.Windows.Forms.NotifyIcon; " +
                             $"$n.Icon = [System.Drawing.SystemIcons]::Information; " +
                             $"$n.BalloonTipIcon = 'Info'; " +
                             $"$n.BalloonTipTitle = $env:NOTIFY_TITLE; " +
                             $"$n.BalloonTipText = $env:NOTIFY_BODY; " +
                             $"$n.Visible = $true; " +
                             $"$n.ShowBalloonTip(5000); " +
                             $"Start-Sleep -Milliseconds 5500; " +
                             $"$n.Dispose()";
                // Title and body reach the script through the NOTIFY_TITLE and NOTIFY_BODY
                // environment variables, so their text is never spliced into the command; the
                // script sleeps 5.5 seconds, past the 5-second tip, before disposing the icon,
                // which keeps the tip on screen.
                using var p = Process.Start(new ProcessStartInfo("powershell")
                {
                    ArgumentList    = { "-NoProfile", "-WindowStyle", "Hidden", "-Command", script },
                    Environment     = { ["NOTIFY_TITLE"] = title, ["NOTIFY_BODY"] = body },
                    UseShellExecute = false,
                    CreateNoWindow  = true
                });
                if (p is not null) await p.WaitForExitAsync();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Backslashes are escaped before quotes so the backslashes added for quotes are
                // not doubled; e.g. a body of say "hi" becomes say \"hi\" inside the AppleScript
                // string.
                using var p = Process.Start(new ProcessStartInfo("osascript")
                {
                    ArgumentList    = { "-e", $"display notification \"{body.Replace("\\", "\\\\").Replace("\"", "\\\"")}\" with title \"{title.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"" },
                    UseShellExecute = false,
                    CreateNoWindow  = true
                });
                if (p is not null) await p.WaitForExitAsync();
            }
        }
        catch
        {
            // Silently ignore if notification subsystem is unavailable
        }
    }

    private static async Task SendEmailAsync(AppPreferences prefs, string to, string subject, string body)
    {
        try
        {
            // The port defaults to 587 and EnableSsl follows EmailUseTls; the SMTP user name
            // doubles as the sender address below, and a send gives up after 15 seconds.
            using var smtp = new SmtpClient(prefs.EmailSmtpHost, prefs.EmailSmtpPort)
            {
                EnableSsl         = prefs.EmailUseTls,
                Credentials       = new System.Net.NetworkCredential(prefs.EmailSmtpUser, prefs.EmailSmtpPassword),
                DeliveryMethod    = SmtpDeliveryMethod.Network,
                Timeout           = 15_000
            };

            using var msg = new MailMessage
            {
                From       = new MailAddress(prefs.EmailSmtpUser, "TalvaTor"),
                Subject    = subject,
                Body       = body,
                IsBodyHtml = false
            };
            foreach (var recipient in to.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                msg.To.Add(recipient);

            await smtp.SendMailAsync(msg);
        }
        catch
        {
            // Silently discard — email failures must never break bot execution
        }
    }

    // ── Template token resolution ─────────────────────────────────────────────

    /// <summary>
    /// Loads all assets and builds a token → value dictionary.
    /// Token format: {ASSET.GROUP.NAME}  e.g. {ASSET.EMAIL.SUPPORT}
    /// </summary>
    private async Task<Dictionary<string, string>> BuildAssetMapAsync()
    {
        try
        {
            // Keys are the upper-cased group and name wrapped as {ASSET.GROUP.NAME}, mapping to
            // ValueProd; two assets whose keys match ignoring case make ToDictionary throw, and
            // the catch then returns an empty map, leaving every token unresolved.
            var all = await _assets.GetAllAsync();
            return all.ToDictionary(
                a => $"{{ASSET.{a.Group.ToUpperInvariant()}.{a.Name.ToUpperInvariant()}}}",
                a => a.ValueProd,
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private static string ResolveTokens(string template, Dictionary<string, string> assetMap)
    {
        // Quick exit for text with no brace, which cannot hold a token.
        if (!template.Contains('{')) return template;

        // Matching ignores case and the captured part is upper-cased, so {asset.email.support}
        // finds the key built for group EMAIL and name SUPPORT; tokens with no matching asset are
        // left as written.
        return Regex.Replace(template, @"\{ASSET\.([^}]+)\}", m =>
        {
            var token = $"{{ASSET.{m.Groups[1].Value.ToUpperInvariant()}}}";
            return assetMap.TryGetValue(token, out var value) ? value : m.Value;
        }, RegexOptions.IgnoreCase);
    }

    private static string BuildDefaultEmailBody(string botName, string status, int rowsProcessed,
        TimeSpan? duration, string? errorMessage)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Bot: {botName}");
        sb.AppendLine($"Status: {status}");
        // Zero or negative row counts are left out.
        if (rowsProcessed > 0) sb.AppendLine($"Rows processed: {rowsProcessed}");
        // Under an hour the format is minutes and seconds (2 min 3 s gives 02:03); from an hour
        // up, whole total hours lead (1 h 5 min 7 s gives 1:05:07, 25 h gives 25:00:00).
        if (duration.HasValue) sb.AppendLine(duration.Value.TotalHours >= 1
            ? $"Duration: {(int)duration.Value.TotalHours}:{duration.Value:mm\\:ss}"
            : $"Duration: {duration.Value:mm\\:ss}");
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            sb.AppendLine();
            sb.AppendLine($"Error: {errorMessage}");
        }
        sb.AppendLine();
        sb.AppendLine("— TalvaTor Agent");
        return sb.ToString();
    }
}
