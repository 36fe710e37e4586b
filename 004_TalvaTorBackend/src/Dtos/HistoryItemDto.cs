namespace TalvaTor.Backend.Dtos;

/// <summary>
/// One run in the history list. Optional fields default to null or 0 so older callers can omit
/// them; Children holds nested sub-runs, and FinishedAt stays null while a run is still live.
/// </summary>
public record HistoryItemDto(
    string    Id,
    string    Name,
    string    SourceType,   // "flow" | "process" | "job"
    string    Status,
    string    StatusKey,    // "flux-ok" | "flux-err" | "flux-live"
    DateTime  StartedAt,
    DateTime? FinishedAt,
    string?   RunnerName          = null,
    string?   CountText           = null,
    string?   LogTail             = null,
    string?   ErrorMessage        = null,
    string?   ScreenshotPath      = null,   // book (file-based) or web (startUrl)
    int       BotVersion          = 0,
    string?   AssetEnvironment    = null,   // "prod" | "test" | null (web _asset.url fallback)
    List<HistoryItemDto>? Children    = null,
    bool?     HashMatched         = null,   // null = unknown (no baseline / API steps), false = mismatch warning
    double?   TimeSavedSeconds    = null,   // estimated human-equivalent time saved (process/job/flow header)
    string?   ErrorReportId       = null);  // links to an existing error report for quick navigation (null = no report)
