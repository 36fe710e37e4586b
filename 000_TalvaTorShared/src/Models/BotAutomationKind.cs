namespace TalvaTor.Shared.Models;

/// <summary>
/// What a bot automates, named as the Studio and the web send it ("Web", "DesktopWindows",
/// "DesktopLinux"). Web needs no particular runner OS; the desktop kinds need a runner of that OS.
/// Web comes first so it is the default, the same as the DB column default.
/// </summary>
public enum BotAutomationKind
{
    Web,
    DesktopWindows,
    DesktopLinux,
}
