/*
 * Request records for job reporting: a result with an optional nested error capture, and a
 * separate plain-text log append.
 */
namespace TalvaTor.Backend.Dtos;
/// <summary>
/// Only ExitCode and LogTail must be passed positionally; the remaining parameters default to null,
/// so callers can omit them.
/// </summary>
public record JobResultRequest(int? ExitCode, string? LogTail, string? ReportedHash = null, bool? HashMatched = null, string? FileContent = null, Dictionary<string, int>? ActionTally = null, ErrorCaptureDto? ErrorCapture = null);
public record ErrorCaptureDto(string? Message, string? ScreenshotBase64, string? PageSourceText);
public record JobLogAppendRequest(string Text);
