namespace TalvaTor.Studio.Modules.DesktopRecorder.Models;

/// <summary>
/// Jerarquía estricta de anclaje de escritorio.
/// La inferencia JAMÁS omite Tier1 → Tier2 → Tier3 hacia Tier4.
/// </summary>
public enum DesktopAnchorTier
{
    /// <summary>
    /// Numeric values follow the fallback order, so comparisons like tier &gt; Window depend on it.
    /// </summary>
    Control = 0,
    Window = 1,
    Coordinates = 2,
    ImageMatch = 3
}
