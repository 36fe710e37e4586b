/*
 * Immutable records that carry the fields for creating, importing and updating a bot, plus a flat
 * row describing a bot with its artifact, runner, active job and settings.
 */
using System;

namespace TalvaTor.Backend.Dtos
{
    public record CreateBotRequest(string Name, string? RunnerId, string? AutomationKind = null);

    public record ImportBotRequest(string Name, string BotFilePath, string? RunnerId);

    /// <summary>
    /// Name and RunnerId are required here; every later parameter defaults to null when omitted.
    /// </summary>
    public record UpdateBotRequest(string Name, string RunnerId, string? BotFilePath = null, bool? StrictModeEnabled = null, double? TimeSavedOverrideSeconds = null, bool? AiErrorAnalysisEnabled = null, string? AiErrorAnalysisKeyId = null);

    /// <summary>
    /// Parameters from LastKnownHash onward have defaults, so callers may omit them. AutomationKind
    /// then becomes "Web".
    /// </summary>
    public record BotListItem(
        string Id, 
        string Name, 
        string BotFilePath, 
        string Url, 
        string Origin,
        string ArtifactBackend, 
        int ArtifactVersion, 
        string RunnerId, 
        string? ActiveJobId, 
        string? ActiveJobStatus, 
        DateTime CreatedAt, 
        DateTime UpdatedAt,
        string LastKnownHash = "",
        DateTime? LastVerifiedAt = null,
        bool StrictModeEnabled = false,
        double? TimeSavedOverrideSeconds = null,
        string AutomationKind = "Web",
        bool AiErrorAnalysisEnabled = false,
        string? AiErrorAnalysisKeyId = null
    );
}
