using System.Text.Json;

namespace TalvaTor.Shared.Models;

/// <summary>
/// Reads and writes <see cref="BotNotifications"/> as the JSON text stored in
/// bots.notifications_json. Written camel-case, read case-insensitively.
/// </summary>
public static class BotNotificationsHelper
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Blank text (the column default ""), JSON null or text that is not valid JSON give default
    /// settings (everything off) instead of an exception.
    /// </summary>
    public static BotNotifications Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new BotNotifications();
        try
        {
            return JsonSerializer.Deserialize<BotNotifications>(json, Json) ?? new BotNotifications();
        }
        catch (JsonException)
        {
            return new BotNotifications();
        }
    }

    public static string Serialize(BotNotifications notifications)
        => JsonSerializer.Serialize(notifications, Json);
}
