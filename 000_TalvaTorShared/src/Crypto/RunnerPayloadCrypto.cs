using System.Security.Cryptography;
using System.Text;

namespace TalvaTor.Shared.Crypto;

/// <summary>
/// Encrypts a job payload for one runner. The key is SHA-256 of the runner's API-key hash, which
/// the backend stores and the runner computes from its key, so only that runner can open it.
/// Envelope: "rpc1:" + base64(nonce[12] | tag[16] | AES-256-GCM ciphertext).
/// </summary>
public static class RunnerPayloadCrypto
{
    private const string Prefix = "rpc1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>With a null or empty key hash the plain text is returned as is.</summary>
    public static string Encrypt(string plain, string? apiKeyHash)
    {
        if (string.IsNullOrEmpty(apiKeyHash)) return plain;

        var plainBytes = Encoding.UTF8.GetBytes(plain);
        var buffer = new byte[NonceSize + TagSize + plainBytes.Length];
        var nonce = buffer.AsSpan(0, NonceSize);
        var tag = buffer.AsSpan(NonceSize, TagSize);
        var cipher = buffer.AsSpan(NonceSize + TagSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(DeriveKey(apiKeyHash), TagSize);
        aes.Encrypt(nonce, plainBytes, cipher, tag);
        return Prefix + Convert.ToBase64String(buffer);
    }

    /// <summary>
    /// Opens an envelope made by <see cref="Encrypt"/>. Text that is not such an envelope (a plain
    /// payload), or one that cannot be opened with this key, is returned unchanged.
    /// </summary>
    public static string TryDecrypt(string payload, string apiKeyHash)
    {
        if (string.IsNullOrEmpty(payload) || !payload.StartsWith(Prefix, StringComparison.Ordinal))
            return payload;

        try
        {
            var buffer = Convert.FromBase64String(payload[Prefix.Length..]);
            if (buffer.Length < NonceSize + TagSize) return payload;

            var nonce = buffer.AsSpan(0, NonceSize);
            var tag = buffer.AsSpan(NonceSize, TagSize);
            var cipher = buffer.AsSpan(NonceSize + TagSize);
            var plain = new byte[cipher.Length];

            using var aes = new AesGcm(DeriveKey(apiKeyHash ?? ""), TagSize);
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return payload;
        }
    }

    private static byte[] DeriveKey(string apiKeyHash)
        => SHA256.HashData(Encoding.UTF8.GetBytes(apiKeyHash));
}
