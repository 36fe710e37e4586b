namespace TalvaTor.Shared.Models;

/// <summary>
/// What the runner needs to run a job. Built by the backend, sent as camel-case JSON (usually
/// encrypted, see <c>RunnerPayloadCrypto</c>) and read by the runner.
/// </summary>
public class RunnerJobPayload
{
    public string BotId { get; set; } = "";
    /// <summary>Script path on the runner; set only for runner-local bots.</summary>
    public string BotFilePath { get; set; } = "";
    /// <summary>Name of the bot's <see cref="Models.ArtifactBackend"/>, e.g. "RunnerLocal".</summary>
    public string ArtifactBackend { get; set; } = "";
    public string ArtifactPath { get; set; } = "";
    public int ArtifactVersion { get; set; }
    public bool IsDryRun { get; set; }
    /// <summary>When set, the runner runs this script text instead of the artifact.</summary>
    public string? InlineScript { get; set; }
    public string? ExpectedHash { get; set; }
    public bool StrictModeEnabled { get; set; }
    public bool AiErrorAnalysisEnabled { get; set; }
    public Dictionary<string, string> EnvVars { get; set; } = new();
    public List<RunnerDataSourceEntry> DataSources { get; set; } = new();
    /// <summary>Extra environment variables applied after <see cref="EnvVars"/>; null when none.</summary>
    public Dictionary<string, string>? Params { get; set; }
}
