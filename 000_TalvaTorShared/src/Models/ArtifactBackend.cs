namespace TalvaTor.Shared.Models;

/// <summary>
/// Where a bot's script is kept. Stored by name in bots.artifact_backend and sent to the runner as
/// text; Filesystem comes first so it is the default, the same as the DB column default.
/// RunnerLocal is a bot imported from a folder on the runner: the runner uses the file path as is.
/// </summary>
public enum ArtifactBackend
{
    Filesystem,
    S3,
    RunnerLocal,
    Cloudflare,
}
