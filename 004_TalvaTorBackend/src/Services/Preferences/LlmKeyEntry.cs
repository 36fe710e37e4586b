using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Services.Preferences;

/// <summary>
/// Redacted view of a stored LLM key — safe to send back to the frontend.
/// </summary>
public record LlmKeyEntry(
    string   Id,
    string   Provider,
    string   Label,
    DateTime CreatedAt);

/// <summary>
/// A provider together with its decrypted plaintext key.
/// </summary>
public record LlmKeyForCompletion(
    string Provider,
    string DecryptedKey);
