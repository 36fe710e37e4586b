/*
 * Stores AI provider API keys in keyvault.json under the roaming application-data folder, holding
 * them in memory as a list loaded once at construction. Each key is AES-encrypted on save with a
 * key built by hashing the machine name plus the user name, so stored values decrypt only under
 * that same machine and account. Lookups read the in-memory list; saves and deletes update it and
 * then rewrite the whole file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public class KeyVaultService : IKeyVaultService
{
    private readonly string _filePath;
    private List<AiApiKey> _keys = new();

    // AES-256 key derived from machine name + user name (no hardcoded secret)
    private static readonly byte[] EncryptionKey = DeriveKey();

    public KeyVaultService()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TalvaTor");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "keyvault.json");
        Load();
    }

    public Task<IReadOnlyList<AiApiKey>> GetAllAsync()
        => Task.FromResult<IReadOnlyList<AiApiKey>>(_keys.AsReadOnly());

    public Task<string?> GetDecryptedKeyAsync(string keyId)
    {
        var entry = _keys.FirstOrDefault(k => k.Id == keyId);
        return entry == null ? Task.FromResult<string?>(null) : Task.FromResult<string?>(Decrypt(entry.EncryptedKey));
    }

    public async Task<AiApiKey> SaveAsync(string provider, string label, string plainKey)
    {
        var entry = new AiApiKey
        {
            Provider     = provider,
            Label        = label,
            EncryptedKey = Encrypt(plainKey)
        };
        // Always appends, so several keys may share a provider; GetFirstKeyForProviderAsync then
        // returns the earliest one in list order.
        _keys.Add(entry);
        await PersistAsync();
        return entry;
    }

    public async Task DeleteAsync(string keyId)
    {
        _keys.RemoveAll(k => k.Id == keyId);
        await PersistAsync();
    }

    public async Task<string?> GetFirstKeyForProviderAsync(string provider)
    {
        // Provider names match case-insensitively, so "openai" finds a key saved as "OpenAI".
        var entry = _keys.FirstOrDefault(k => k.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase));
        return entry == null ? null : await GetDecryptedKeyAsync(entry.Id);
    }

    public bool HasKeyForProvider(string provider)
        => _keys.Any(k => k.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase));

    private void Load()
    {
        if (!File.Exists(_filePath)) return;
        try
        {
            var json = File.ReadAllText(_filePath);
            _keys = JsonSerializer.Deserialize<List<AiApiKey>>(json) ?? [];
        }
        catch
        {
            // An unreadable file leaves the vault empty rather than failing construction.
            _keys = [];
        }
    }

    private async Task PersistAsync()
    {
        var json = JsonSerializer.Serialize(_keys, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_filePath, json);
    }

    // --- AES-256 helpers ---

    private static string Encrypt(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = EncryptionKey;
        // A fresh random IV on each call means saving the same key twice yields different
        // ciphertexts.
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var bytes = Encoding.UTF8.GetBytes(plainText);
        var cipher = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
        // Prepend IV to cipher bytes, then Base64 encode
        var result = new byte[aes.IV.Length + cipher.Length];
        aes.IV.CopyTo(result, 0);
        cipher.CopyTo(result, aes.IV.Length);
        // Layout is the 16-byte IV followed by the ciphertext; e.g. a 40-byte key pads to 48
        // cipher bytes, 64 bytes in total, which Base64 turns into 88 characters.
        return Convert.ToBase64String(result);
    }

    private static string Decrypt(string cipherText)
    {
        var bytes = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = EncryptionKey;
        // Relies on the layout from Encrypt: the first 16 bytes, one AES block, are the IV and the
        // rest is ciphertext.
        var iv = bytes[..16];
        var cipher = bytes[16..];
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        var decrypted = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        return Encoding.UTF8.GetString(decrypted);
    }

    private static byte[] DeriveKey()
    {
        var seed = Environment.MachineName + Environment.UserName;
        using var sha = SHA256.Create();
        // SHA-256 yields exactly 32 bytes, the length AES needs for a 256-bit key; the static
        // field holding it is computed once per process.
        return sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
    }
}
