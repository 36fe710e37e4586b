using TalvaTor.Shared.Models;

namespace TalvaTor.Runner.Services;

public class ArtifactCache
{
    /// <summary>
    /// Per-user cache under ApplicationData, laid out as botId/v{version}/fileName.
    /// </summary>
    private static string CacheRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvaTor", "artifacts");

    /// <summary>
    /// Download only when there is no inline script, the backend is not RunnerLocal and a BotId is
    /// given.
    /// </summary>
    public static bool RequiresDownload(RunnerJobPayload payload) =>
        payload.InlineScript == null &&
        !string.Equals(payload.ArtifactBackend, "RunnerLocal", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(payload.BotId);

    public async Task<string> ResolveBotPathAsync(RunnerJobPayload payload, HttpClient http, string serverUrl, CancellationToken ct)
    {
        // Inline script wins — write to a stable temp path per bot_id and return it
        if (payload.InlineScript is not null)
        {
            // The same bot always writes to the same file, so each inline run overwrites the
            // previous script.
            var inlineDir = Path.Combine(Path.GetTempPath(), "norderen-inline", payload.BotId);
            Directory.CreateDirectory(inlineDir);
            var inlinePath = Path.Combine(inlineDir, "bot_override.py");
            await File.WriteAllTextAsync(inlinePath, payload.InlineScript, ct);
            return inlinePath;
        }

        if (!RequiresDownload(payload))
            return payload.BotFilePath;

        var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(payload.ArtifactPath) ? "bot.py" : payload.ArtifactPath);
        // A new ArtifactVersion gives a new folder, so an existing file is reused without checking
        // its content.
        var cacheDir = Path.Combine(CacheRoot, payload.BotId, $"v{payload.ArtifactVersion}");
        var localPath = Path.Combine(cacheDir, fileName);

        if (File.Exists(localPath))
            return localPath;

        Directory.CreateDirectory(cacheDir);
        var url = $"{serverUrl.TrimEnd('/')}/api/runners/bots/{payload.BotId}/artifact";
        using var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();

        // The download goes to a temporary file that is moved into place only after the copy
        // completes, so the exists check never sees a partial file.
        var tmpPath = localPath + ".tmp";
        await using (var fs = File.Create(tmpPath))
        {
            await resp.Content.CopyToAsync(fs, ct);
        }
        File.Move(tmpPath, localPath, true);
        return localPath;
    }
}
