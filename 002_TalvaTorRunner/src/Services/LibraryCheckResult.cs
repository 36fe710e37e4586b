namespace TalvaTor.Runner.Services;

/// <summary>
/// Error is expected to be set only when Success is false.
/// </summary>
public record LibraryCheckResult(bool Success, string? Error = null);
