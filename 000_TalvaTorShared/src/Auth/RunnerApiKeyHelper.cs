using System.Security.Cryptography;
using System.Text;

namespace TalvaTor.Shared.Auth;

/// <summary>
/// Runner API keys. The backend shows a new key once and keeps only its hash; the runner computes
/// the same hash from its configured key, and both use it as the payload key
/// (see <c>RunnerPayloadCrypto</c>).
/// </summary>
public static class RunnerApiKeyHelper
{
    private const string Prefix = "klng_";

    /// <summary>"klng_" followed by 32 random bytes as URL-safe base64 (no padding).</summary>
    public static string GenerateApiKey()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        var text = Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        return Prefix + text;
    }

    /// <summary>
    /// SHA-256 of the UTF-8 key as lowercase hex. No salt: the same key always gives the same hash,
    /// which is how a runner is looked up by its key.
    /// </summary>
    public static string ComputeHash(string apiKey)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)));
}
