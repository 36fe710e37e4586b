namespace TalvaTor.Shared.Models;

/// <summary>
/// Per-bot notification settings, kept as JSON in bots.notifications_json
/// (see <see cref="BotNotificationsHelper"/>). Empty or null texts mean "not set".
/// </summary>
public class BotNotifications
{
    public bool NotifyOnStart { get; set; }
    public bool NotifyOnSuccess { get; set; }
    public bool NotifyOnError { get; set; }
    public string? WebhookUrl { get; set; }
    public string? StartEmailTo { get; set; }
    public string? StartEmailSubject { get; set; }
    public string? StartEmailBody { get; set; }
    public string? ErrorEmailTo { get; set; }
    public string? ErrorEmailSubject { get; set; }
    public string? ErrorEmailBody { get; set; }
    public string? SuccessEmailTo { get; set; }
    public string? SuccessEmailSubject { get; set; }
    public string? SuccessEmailBody { get; set; }
}
