/*
 * Sends webhook and email notifications when a runner job that targets a bot starts or finishes.
 * Each public method resolves the bot's workspace, loads the bot and the workspace preferences,
 * and parses the bot's own notification settings to decide which channels fire. A per-bot webhook
 * URL overrides the workspace default. Email goes out only when the workspace has an SMTP host and
 * the bot has a recipient for that event. The sends run concurrently and are awaited together.
 * Each sender swallows its own exceptions, so a failing channel affects neither the other channel
 * nor the caller.
 */
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.Preferences;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Notifications;

public class JobNotificationService
{
    /// <summary>
    /// Shared by every instance and call. A webhook endpoint that takes longer than 10 seconds ends
    /// in a timeout, which SendWebhookAsync swallows.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly IPreferencesRepository _preferences;
    private readonly IBotRepository _bots;
    private readonly ILogger<JobNotificationService> _logger;

    public JobNotificationService(
        IPreferencesRepository preferences,
        IBotRepository bots,
        ILogger<JobNotificationService> logger)
    {
        _preferences = preferences;
        _bots = bots;
        _logger = logger;
    }

    /// <summary>
    /// Only jobs with TargetType "Bot" and a TargetId are handled. Failures while loading the bot
    /// or preferences are logged and end the call without any notification.
    /// </summary>
    public async Task NotifyJobCompletedAsync(RunnerJob job)
    {
        if (job.TargetType != "Bot" || string.IsNullOrEmpty(job.TargetId)) return;

        WorkspacePreferences? prefs = null;
        Bot? bot;
        try
        {
            var wsId = await _bots.GetWorkspaceIdForBotAsync(job.TargetId);
            if (wsId is null) return;
            bot = await _bots.GetByIdAsync(job.TargetId, wsId);
            prefs = await _preferences.GetOrCreateAsync(wsId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Notification: failed loading bot/prefs for job {Id}", job.Id[..8]);
            return;
        }

        // The bot is null when it is not found under the resolved workspace.
        if (bot is null || prefs is null) return;

        var notif = BotNotificationsHelper.Parse(bot.NotificationsJson);

        // Only an exit code of exactly 0 counts as success. A null exit code, for example from a
        // job that never reported one, goes down the error path and its settings.
        var isSuccess = job.ExitCode is 0;
        if (isSuccess && !notif.NotifyOnSuccess) return;
        if (!isSuccess && !notif.NotifyOnError) return;

        // The webhook gets "completed" or "failed" after lowercasing. Email wording uses "Error"
        // for the failure case instead.
        var statusLabel = isSuccess ? "Completed" : "Failed";
        var statusLabelEmail = isSuccess ? "Completed" : "Error";
        // Left null unless both timestamps are set, which drops the Duration line from the default
        // email body and sends a null durationSeconds.
        var duration = job.FinishedAt.HasValue && job.StartedAt.HasValue
            ? job.FinishedAt.Value - job.StartedAt.Value
            : (TimeSpan?)null;

        var tasks = new List<Task>();

        // Webhook
        var webhookUrl = !string.IsNullOrWhiteSpace(notif.WebhookUrl)
            ? notif.WebhookUrl : prefs.DefaultWebhookUrl;
        if (!string.IsNullOrWhiteSpace(webhookUrl))
            tasks.Add(SendWebhookAsync(webhookUrl, bot.Name, statusLabel, job.ExitCode, duration, job.LogTail));

        // Email
        if (!string.IsNullOrWhiteSpace(prefs.EmailSmtpHost))
        {
            // The recipient comes from the bot's settings for this outcome only. There is no
            // workspace-level fallback address.
            var to = isSuccess ? notif.SuccessEmailTo : notif.ErrorEmailTo;
            if (!string.IsNullOrWhiteSpace(to))
            {
                var subject = isSuccess
                    ? (!string.IsNullOrWhiteSpace(notif.SuccessEmailSubject) ? notif.SuccessEmailSubject : $"[TalvaTor] {bot.Name} — Completed")
                    : (!string.IsNullOrWhiteSpace(notif.ErrorEmailSubject) ? notif.ErrorEmailSubject : $"[TalvaTor] {bot.Name} — Error");
                // The default failure body includes the job's log tail and the default success
                // body does not. The webhook carries the log tail in both cases.
                var body = isSuccess
                    ? (!string.IsNullOrWhiteSpace(notif.SuccessEmailBody) ? notif.SuccessEmailBody : BuildDefaultBody(bot.Name, statusLabelEmail, duration, null))
                    : (!string.IsNullOrWhiteSpace(notif.ErrorEmailBody) ? notif.ErrorEmailBody : BuildDefaultBody(bot.Name, statusLabelEmail, duration, job.LogTail));
                tasks.Add(SendEmailAsync(prefs, to, subject, body));
            }
        }

        if (tasks.Count > 0)
            await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Unlike the completion path, the whole body sits in one try block, so lookup and parse errors
    /// are all logged here. The webhook gets "started" with null exit code, duration and log tail.
    /// </summary>
    public async Task NotifyJobStartedAsync(RunnerJob job)
    {
        if (job.TargetType != "Bot" || string.IsNullOrEmpty(job.TargetId)) return;

        try
        {
            var wsId = await _bots.GetWorkspaceIdForBotAsync(job.TargetId);
            if (wsId is null) return;

            var bot = await _bots.GetByIdAsync(job.TargetId, wsId);
            var prefs = await _preferences.GetOrCreateAsync(wsId);
            if (bot is null || prefs is null) return;

            var notif = BotNotificationsHelper.Parse(bot.NotificationsJson);
            if (!notif.NotifyOnStart) return;

            var tasks = new List<Task>();

            var webhookUrl = !string.IsNullOrWhiteSpace(notif.WebhookUrl)
                ? notif.WebhookUrl : prefs.DefaultWebhookUrl;
            if (!string.IsNullOrWhiteSpace(webhookUrl))
                tasks.Add(SendWebhookAsync(webhookUrl, bot.Name, "Started", null, null, null));

            if (!string.IsNullOrWhiteSpace(prefs.EmailSmtpHost) &&
                !string.IsNullOrWhiteSpace(notif.StartEmailTo))
            {
                var subject = !string.IsNullOrWhiteSpace(notif.StartEmailSubject)
                    ? notif.StartEmailSubject : $"[TalvaTor] {bot.Name} — Started";
                var body = !string.IsNullOrWhiteSpace(notif.StartEmailBody)
                    ? notif.StartEmailBody : BuildDefaultBody(bot.Name, "Started", null, null);
                tasks.Add(SendEmailAsync(prefs, notif.StartEmailTo, subject, body));
            }

            if (tasks.Count > 0)
                await Task.WhenAll(tasks);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Notification: failed sending start notification for job {Id}", job.Id[..8]);
        }
    }

    private static async Task SendWebhookAsync(
        string url, string botName, string status,
        int? exitCode, TimeSpan? duration, string? logTail)
    {
        try
        {
            // The response status is not inspected. Only exceptions, such as network errors and
            // timeouts, reach the catch. durationSeconds truncates toward zero (90.7 s becomes
            // 90), and the timestamp uses the round-trip "O" format in UTC.
            await _http.PostAsJsonAsync(url, new
            {
                bot = botName,
                status = status.ToLowerInvariant(),
                exitCode,
                durationSeconds = duration.HasValue ? (int?)duration.Value.TotalSeconds : null,
                logTail,
                timestamp = DateTime.UtcNow.ToString("O"),
            });
        }
        catch { /* best-effort */ }
    }

    private static async Task SendEmailAsync(
        WorkspacePreferences prefs, string to, string subject, string body)
    {
        try
        {
            // A new client is created for each message, using the workspace SMTP settings. The
            // SMTP user is both the login name and the From address, and the timeout is 15000 ms.
            using var smtp = new System.Net.Mail.SmtpClient(prefs.EmailSmtpHost, prefs.EmailSmtpPort);
            smtp.EnableSsl = prefs.EmailUseTls;
            smtp.Credentials = new System.Net.NetworkCredential(prefs.EmailSmtpUser, prefs.EmailSmtpPassword);
            smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
            smtp.Timeout = 15000;

            using var msg = new System.Net.Mail.MailMessage();
            msg.From = new System.Net.Mail.MailAddress(prefs.EmailSmtpUser, "TalvaTor");
            foreach (var addr in to.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                msg.To.Add(addr);
            msg.Subject = subject;
            msg.Body = body;
            msg.IsBodyHtml = false;

            await smtp.SendMailAsync(msg);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Under an hour the duration is written as mm:ss, so 45 seconds gives "00:45". From one hour
    /// up it uses whole total hours, so 1 h 5 m 3 s gives "1:05:03" and 26 h gives "26:00:00".
    /// </summary>
    private static string BuildDefaultBody(string botName, string status, TimeSpan? duration, string? logTail)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Bot: {botName}");
        sb.AppendLine($"Status: {status}");
        if (duration.HasValue) sb.AppendLine(duration.Value.TotalHours >= 1
            ? $"Duration: {(int)duration.Value.TotalHours}:{duration.Value:mm\\:ss}"
            : $"Duration: {duration.Value:mm\\:ss}");
        if (!string.IsNullOrWhiteSpace(logTail))
        {
            sb.AppendLine();
            sb.AppendLine($"Output:\n{logTail}");
        }
        sb.AppendLine();
        sb.AppendLine("— TalvaTor");
        return sb.ToString();
    }
}
