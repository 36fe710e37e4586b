using Amazon.Runtime;
using Amazon.S3;
using TalvaTor.Backend.Services.Preferences;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Artifacts;

/// <summary>
/// Artifact store. Filesystem: files live under the workspace's FilesystemRoot preference, or
/// under the app's content root in data/artifacts, one subdirectory per workspace, at the bot's
/// ArtifactPath. S3 and Cloudflare: objects in the workspace's S3 bucket at its endpoint
/// (path-style), keyed the same way: workspace id, then the bot's ArtifactPath.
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
        if (InBucket(bot))
        {
            var prefs = await _prefs.GetOrCreateAsync(workspaceId);
            using var s3 = Client(prefs);
            try
            {
                using var obj = await s3.GetObjectAsync(prefs.S3Bucket, Key(workspaceId, bot), ct);
                using var bytes = new MemoryStream();
                await obj.ResponseStream.CopyToAsync(bytes, ct);
                return bytes.ToArray();
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new FileNotFoundException("Artifact not found.", Key(workspaceId, bot));
            }
        }
        var path = await ResolveAsync(workspaceId, bot);
        if (!File.Exists(path)) throw new FileNotFoundException("Artifact not found.", path);
        return await File.ReadAllBytesAsync(path, ct);
    }

    public async Task WriteAsync(string workspaceId, Bot bot, Stream content, CancellationToken ct = default)
    {
        if (InBucket(bot))
        {
            var prefs = await _prefs.GetOrCreateAsync(workspaceId);
            using var s3 = Client(prefs);
            // A plain body: not every S3-compatible store (s3rver among them) decodes aws-chunked uploads.
            await s3.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest
                { BucketName = prefs.S3Bucket, Key = Key(workspaceId, bot), InputStream = content, UseChunkEncoding = false }, ct);
            return;
        }
        var path = await ResolveAsync(workspaceId, bot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var file = File.Create(path);
        await content.CopyToAsync(file, ct);
    }

    public string DefaultArtifactPath(string botId) => $"bots/{botId}/bot.py";

    private static bool InBucket(Bot bot)
        => bot.ArtifactBackend is ArtifactBackend.S3 or ArtifactBackend.Cloudflare;

    private string Key(string workspaceId, Bot bot)
    {
        var relative = string.IsNullOrWhiteSpace(bot.ArtifactPath) ? DefaultArtifactPath(bot.Id) : bot.ArtifactPath;
        return $"{workspaceId}/{relative.TrimStart('/', '\\')}";
    }

    /// <summary>A client for the workspace's endpoint and keys (the repository decrypts the secret).</summary>
    private static AmazonS3Client Client(WorkspacePreferences prefs)
        => new(new BasicAWSCredentials(prefs.S3AccessKey, prefs.S3SecretKey),
            new AmazonS3Config { ServiceURL = prefs.S3Endpoint, ForcePathStyle = true });

    private async Task<string> ResolveAsync(string workspaceId, Bot bot)
    {
        var prefs = await _prefs.GetOrCreateAsync(workspaceId);
        var root = string.IsNullOrWhiteSpace(prefs.FilesystemRoot)
            ? Path.Combine(_env.ContentRootPath, "data", "artifacts")
            : prefs.FilesystemRoot;
        return Path.Combine(root, Key(workspaceId, bot));
    }
}
