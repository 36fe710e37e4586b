using System.Security.Cryptography;
using System.Text;

namespace TalvaTor.Backend.Infrastructure;

/// <summary>
/// Encrypts secrets at rest (credential assets, trigger mail passwords, SMTP and S3 secrets)
/// with AES, keyed by the SHA-256 of <c>Vault:EncryptionKey</c>. The IV is stored before the
/// cipher text, base64 encoded.
/// </summary>
public class VaultEncryptor
{
    private readonly IConfiguration _config;

    public VaultEncryptor(IConfiguration config) => _config = config;

    private byte[] Key =>
        SHA256.HashData(Encoding.UTF8.GetBytes(
            _config["Vault:EncryptionKey"]
                ?? throw new InvalidOperationException("Vault:EncryptionKey is not configured.")));

    public string Encrypt(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.GenerateIV();
        using var enc = aes.CreateEncryptor();
        var plain = Encoding.UTF8.GetBytes(plainText);
        var cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    /// <summary>
    /// Returns the plain text; a value that is not a cipher text of this key (e.g. stored before
    /// encryption was turned on) is returned as it is, so listings never throw.
    /// </summary>
    public string TryDecrypt(string cipherText)
    {
        try
        {
            var bytes = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = bytes[..16];
            using var dec = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(dec.TransformFinalBlock(bytes, 16, bytes.Length - 16));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return cipherText;
        }
    }
}
