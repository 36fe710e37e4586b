namespace TalvaTor.Shared.Models;

/// <summary>
/// How a bot came to exist. Stored by name in bots.origin; Studio is the DB default.
/// </summary>
public enum BotOrigin
{
    Studio,
    Imported,
    WebAuthored,
}
