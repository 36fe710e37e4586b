/*
 * Encrypts strings with AES under a per-workspace key: SHA-256 over the SHA-256 of the configured
 * Vault:EncryptionKey followed by the UTF-8 workspace id. Output is base64 of a random IV followed
 * by the ciphertext. The master key is re-read from configuration on every call, and a missing
 * setting throws.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalvaTor.Backend.Services.Preferences;

public class WorkspaceSecretCrypto
{
    private readonly IConfiguration _config;

    public WorkspaceSecretCrypto(IConfiguration config) => _config = config;

    private byte[] MasterKey =>
        SHA256.HashData(Encoding.UTF8.GetBytes(
            _config["Vault:EncryptionKey"]
                ?? throw new InvalidOperationException("Vault:EncryptionKey is not configured.")));

    public string Encrypt(string workspaceId, string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = DeriveKey(workspaceId);
        aes.GenerateIV();
        using var enc = aes.CreateEncryptor();
        var plain = Encoding.UTF8.GetBytes(plainText);
        var cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
        var result = new byte[aes.IV.Length + cipher.Length];
        aes.IV.CopyTo(result, 0);
        cipher.CopyTo(result, aes.IV.Length);
        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// Takes the first 16 bytes as the IV, matching the layout Encrypt writes. Decrypting with a
    /// different workspace id or master key will not return the original text.
    /// </summary>
    public string? Decrypt(string workspaceId, string cipherText)
    {
        var bytes = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = DeriveKey(workspaceId);
        aes.IV = bytes[..16];
        using var dec = aes.CreateDecryptor();
        var plain = dec.TransformFinalBlock(bytes, 16, bytes.Length - 16);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Appends the workspace id bytes to the 32-byte master hash and hashes again. The result is a
    /// 32-byte key, so AES runs with a 256-bit key.
    /// </summary>
    private byte[] DeriveKey(string workspaceId)
    {
        var master = MasterKey;
        var idBytes = Encoding.UTF8.GetBytes(workspaceId);
        var combined = new byte[master.Length + idBytes.Length];
        master.CopyTo(combined, 0);
        idBytes.CopyTo(combined, master.Length);
        return SHA256.HashData(combined);
    }
}
