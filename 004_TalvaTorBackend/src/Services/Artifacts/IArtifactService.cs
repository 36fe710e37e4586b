using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Artifacts;

/// <summary>
/// Workspace-scoped access to deployed bot artifacts (Bot.ArtifactPath).
/// </summary>
public interface IArtifactService
{
    /// <summary>Returns artifact content.</summary>
    Task<byte[]> ReadAsync(string workspaceId, Bot bot, CancellationToken ct = default);

    /// <summary>Stores uploaded bot binary.</summary>
    Task WriteAsync(string workspaceId, Bot bot, Stream content, CancellationToken ct = default);

    /// <summary>Canonical relative path/key when no explicit artifact path is stored.</summary>
    string DefaultArtifactPath(string botId);
}
