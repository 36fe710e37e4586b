using TalvaTor.Backend.Services.Preferences;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Artifacts;

/// <summary>
/// Filesystem artifact store: files live under the workspace's FilesystemRoot preference, or
/// under the app's content root in data/artifacts, one subdirectory per workspace, at the bot's
/// ArtifactPath.
/// </summary>
public class ArtifactService : IArtifactService
{
    private readonly IPreferencesRepository _prefs;
    private readonly IWebHostEnvironment _env;

    public ArtifactService(IPreferencesRepository prefs, IWebHostEnvironment env)
    {
        _prefs = prefs;
        _env = env;
    }

    public async Task<byte[]> ReadAsync(string workspaceId, Bot bot, CancellationToken ct = default)
    {
        var path = await ResolveAsync(workspaceId, bot);
        if (!File.Exists(path)) throw new FileNotFoundException("Artifact not found.", path);
        return await File.ReadAllBytesAsync(path, ct);
    }

    public async Task WriteAsync(string workspaceId, Bot bot, Stream content, CancellationToken ct = default)
    {
        var path = await ResolveAsync(workspaceId, bot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var file = File.Create(path);
        await content.CopyToAsync(file, ct);
    }

    public string DefaultArtifactPath(string botId) => $"bots/{botId}/bot.py";

    private async Task<string> ResolveAsync(string workspaceId, Bot bot)
    {
        var prefs = await _prefs.GetOrCreateAsync(workspaceId);
        var root = string.IsNullOrWhiteSpace(prefs.FilesystemRoot)
            ? Path.Combine(_env.ContentRootPath, "data", "artifacts")
            : prefs.FilesystemRoot;
        var relative = string.IsNullOrWhiteSpace(bot.ArtifactPath) ? DefaultArtifactPath(bot.Id) : bot.ArtifactPath;
        return Path.Combine(root, workspaceId, relative.TrimStart('/', '\\'));
    }
}
