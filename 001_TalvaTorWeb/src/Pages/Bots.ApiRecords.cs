using System.Text.Json;
using Microsoft.AspNetCore.Components;

namespace TalvaTor.Web.Pages;

/// <summary>
/// Data records used by Bots.razor for runners, jobs, scripts, versions,
/// dependencies, sessions and assets. Declared as a partial class of Bots
/// so the .razor file stays focused on markup.
/// </summary>
public partial class Bots
{
    private record RunnerGroupRef(string Id, string Name);

    /// <summary>
    /// ExitCode stays null until the job finishes, so null does not mean success.
    /// </summary>
    private record JobStatusItem(
        string Id,
        string Status,
        string? RunnerId,
        string? RunnerName,
        string? LogTail,
        int? ExitCode,
        DateTime? StartedAt,
        DateTime? FinishedAt);

    private record BotScriptResponse(string Content, bool ReadOnly);

    private record ResyncResponse(string JobId);

    /// <summary>
    /// HasSession defaults to false so versions saved without a recorded session still deserialize.
    /// </summary>
    private record BotVersionItem(int Version, DateTime SavedAt, bool HasSession = false);

    private record BotDepsResponse(List<string> Packages);

    private record BotSessionResponse(string Json, bool Available);

    /// <summary>
    /// IsMissing is its own flag and is not worked out from the three per-environment values here.
    /// </summary>
    private record BotAssetItem(
        string EnvVarName,
        string Group,
        string Name,
        bool IsCredential,
        bool HasDevValue,
        bool HasStagingValue,
        bool HasProdValue,
        bool IsMissing);
}
