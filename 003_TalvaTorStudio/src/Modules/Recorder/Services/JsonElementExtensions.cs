/*
 * Typed readers for properties of System.Text.Json elements that return null, 0 or false when a
 * property is missing or holds a different JSON kind.
 */
using System.Text.Json;

namespace TalvaTor.Studio.Modules.Recorder.Services;

/// <summary>
/// Shared System.Text.Json conveniences so callers don't re-implement
/// the same TryGetProperty / ValueKind check at every site.
/// </summary>
internal static class JsonElementExtensions
{
    public static string? GetStringOrDefault(this JsonElement el, string key)
    {
        // A property holding a number or another non-string kind also gives null, not its text.
        if (!el.TryGetProperty(key, out var prop) || prop.ValueKind != JsonValueKind.String) return null;
        return prop.GetString();
    }

    /// <summary>
    /// A null element gives null without looking up the key.
    /// </summary>
    public static string? GetStringOrDefault(this JsonElement? el, string key)
        => el?.GetStringOrDefault(key);

    public static long GetLongOrDefault(this JsonElement el, string key)
    {
        // GetInt64 still throws for a number with a fraction or one that does not fit in a long.
        if (!el.TryGetProperty(key, out var prop) || prop.ValueKind != JsonValueKind.Number) return 0;
        return prop.GetInt64();
    }

    /// <summary>
    /// Only a literal JSON true gives true; the string "true", false, null or a missing property
    /// all give false.
    /// </summary>
    public static bool GetBoolOrDefault(this JsonElement el, string key)
        => el.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.True;
}
