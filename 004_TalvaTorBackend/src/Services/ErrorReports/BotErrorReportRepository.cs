/*
 * Stores bot error reports. CreateAsync writes the optional screenshot and page source as files
 * under data/error-reports/<workspaceId> in the content root. It then inserts a bot_error_reports
 * row that holds their paths, and adds an error_analysis_outbox row when analysis is requested. A
 * processor later calls ClaimPendingAnalysesAsync to take and remove outbox rows, then
 * SetAnalysisResultAsync to write the outcome back onto the report. Every read goes through Map,
 * and timestamps are stored as round-trip ("O") text that Map parses back.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Services.ErrorReports;

/// <summary>
/// A persisted remote-debugging report: the structured error + screenshot and
/// page source, plus the analysis result.
/// </summary>
public class BotErrorReport
{
    /// <summary>
    /// Defaults to a new hyphenated GUID string; CreateAsync uses it both as the row key and as the
    /// file name stem, e.g. "&lt;Id&gt;.png" and "&lt;Id&gt;.html".
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string JobId { get; set; } = "";
    public string BotId { get; set; } = "";
    public string BotName { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
    /// <summary>Absolute path of the stored screenshot (PNG) — null if none was uploaded.</summary>
    public string? ScreenshotPath { get; set; }
    /// <summary>Absolute path of the stored page source — null if none was uploaded.</summary>
    public string? PageSourcePath { get; set; }
    /// <summary>none | pending | analyzed | failed</summary>
    public string AnalysisStatus { get; set; } = "none";
    /// <summary>
    /// These analysis fields and AnalyzedAt stay null until SetAnalysisResultAsync writes them; Map
    /// turns SQL NULL back into null.
    /// </summary>
    public string? AnalysisDescription { get; set; }
    public string? AnalysisCause { get; set; }
    public string? AnalysisSuggestion { get; set; }
    public DateTime? AnalyzedAt { get; set; }
    /// <summary>
    /// Taken in UTC when the object is built; CreateAsync stores it with ToString("O") so Map can
    /// parse it back.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>One pending analysis, claimed by the processor.</summary>
public record PendingErrorAnalysis(string OutboxId, string ErrorReportId);

/// <summary>
/// Each method opens its own connection from the factory and disposes it before returning, so no
/// two calls share a connection or a transaction.
/// </summary>
public class BotErrorReportRepository : IBotErrorReportRepository
{
    private readonly IDbConnectionFactory _db;
    private readonly IWebHostEnvironment _env;

    public BotErrorReportRepository(IDbConnectionFactory db, IWebHostEnvironment env)
    {
        _db = db;
        _env = env;
    }

    /// <summary>
    /// Every stored file lands below &lt;content root&gt;/data/error-reports, and CreateAsync adds
    /// one subfolder per workspace id.
    /// </summary>
    private string RootDir => Path.Combine(_env.ContentRootPath, "data", "error-reports");

    public async Task<BotErrorReport> CreateAsync(
        string workspaceId, string jobId, string botId, string botName,
        string errorMessage, byte[]? screenshotBytes, string? pageSourceText,
        bool enqueueAnalysis, CancellationToken ct = default)
    {
        // Status starts as "pending" only when an outbox row will be written below, otherwise
        // "none"; SetAnalysisResultAsync replaces it later.
        var report = new BotErrorReport
        {
            WorkspaceId = workspaceId,
            JobId = jobId,
            BotId = botId,
            BotName = botName,
            ErrorMessage = errorMessage,
            AnalysisStatus = enqueueAnalysis ? "pending" : "none",
        };

        // Files go on disk; only paths live in the DB. Written before the
        // rows are inserted — an outbox row always sees its files present.
        if ((screenshotBytes is { Length: > 0 }) || !string.IsNullOrEmpty(pageSourceText))
        {
            var dir = Path.Combine(RootDir, workspaceId);
            // CreateDirectory does nothing when the folder already exists, so all reports of a
            // workspace share one folder.
            Directory.CreateDirectory(dir);

            // A null or empty array writes no file and leaves ScreenshotPath null; the page source
            // follows the same rule for null or empty text.
            if (screenshotBytes is { Length: > 0 })
            {
                var path = Path.Combine(dir, report.Id + ".png");
                await File.WriteAllBytesAsync(path, screenshotBytes, ct);
                report.ScreenshotPath = path;
            }
            if (!string.IsNullOrEmpty(pageSourceText))
            {
                var path = Path.Combine(dir, report.Id + ".html");
                // The text is written with the .html extension whatever its content, using the
                // default UTF-8 encoding of File.WriteAllTextAsync.
                await File.WriteAllTextAsync(path, pageSourceText, ct);
                report.PageSourcePath = path;
            }
        }

        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO bot_error_reports
                (id, workspace_id, job_id, bot_id, bot_name, error_message,
                 screenshot_path, page_source_path, analysis_status, created_at)
            VALUES
                (@id, @wid, @jobId, @botId, @botName, @msg,
                 @ssPath, @psPath, @status, @cat)
            """;
        cmd.AddParam("@id", report.Id);
        cmd.AddParam("@wid", report.WorkspaceId);
        cmd.AddParam("@jobId", report.JobId);
        cmd.AddParam("@botId", report.BotId);
        cmd.AddParam("@botName", report.BotName);
        cmd.AddParam("@msg", report.ErrorMessage);
        // Missing paths are sent as DBNull so the column holds SQL NULL, which Col reads back as
        // null.
        cmd.AddParam("@ssPath", report.ScreenshotPath ?? (object)DBNull.Value);
        cmd.AddParam("@psPath", report.PageSourcePath ?? (object)DBNull.Value);
        cmd.AddParam("@status", report.AnalysisStatus);
        cmd.AddParam("@cat", report.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct);

        // Outbox row written right after the report so the processor picks
        // the analysis up later.
        if (enqueueAnalysis)
        {
            // Uses the same open connection as the report insert but runs as a separate statement
            // after it.
            await using var outboxCmd = conn.CreateCommand();
            outboxCmd.CommandText = """
                INSERT INTO error_analysis_outbox (id, error_report_id, created_at)
                VALUES (@id, @reportId, @now)
                """;
            // Outbox ids use the "N" format (32 hex digits, no hyphens), unlike report ids, which
            // keep their hyphens.
            outboxCmd.AddParam("@id", Guid.NewGuid().ToString("N"));
            outboxCmd.AddParam("@reportId", report.Id);
            outboxCmd.AddParam("@now", DateTime.UtcNow.ToString("O"));
            await outboxCmd.ExecuteNonQueryAsync(ct);
        }

        return report;
    }

    /// <summary>
    /// Returns null both when the id is unknown and when the report belongs to a different
    /// workspace.
    /// </summary>
    public async Task<BotErrorReport?> GetByIdAsync(string id, string workspaceId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM bot_error_reports WHERE id = @id AND workspace_id = @wid";
        cmd.AddParam("@id", id);
        cmd.AddParam("@wid", workspaceId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? Map(r) : null;
    }

    /// <summary>
    /// Same lookup as GetByIdAsync but without the workspace condition, so any report id resolves;
    /// this matches PendingErrorAnalysis, which carries only the report id.
    /// </summary>
    public async Task<BotErrorReport?> GetByIdInternalAsync(string id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM bot_error_reports WHERE id = @id";
        cmd.AddParam("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? Map(r) : null;
    }

    public async Task<Dictionary<string, string>> GetReportIdsByJobIdsAsync(
        string workspaceId, IReadOnlyCollection<string> jobIds, CancellationToken ct = default)
    {
        var result = new Dictionary<string, string>();
        // An empty job id list returns an empty dictionary without opening a connection.
        if (jobIds.Count == 0) return result;

        // SQLite has no native array param — fetch the workspace's reports in one
        // query and filter in memory. Error reports are sparse, so this stays small.
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT job_id, id FROM bot_error_reports WHERE workspace_id = @wid";
        cmd.AddParam("@wid", workspaceId);

        // Keys of the result are job ids. If several reports share one job id, the row read last
        // overwrites the earlier ones: for rows (j1, a) and (j1, b), j1 maps to b.
        var wanted = jobIds.ToHashSet();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var jobId = r.GetString(0);
            if (wanted.Contains(jobId))
                result[jobId] = r.GetString(1);
        }
        return result;
    }

    // ── Analysis outbox ──

    public async Task<List<PendingErrorAnalysis>> ClaimPendingAnalysesAsync(CancellationToken ct = default)
    {
        // Claims every outbox row, with no limit on the count.
        await using var conn = await _db.OpenAsync(ct);

        // SELECT-then-DELETE: read all pending rows, then remove each claimed one.
        var claimed = new List<PendingErrorAnalysis>();
        await using (var selectCmd = conn.CreateCommand())
        {
            selectCmd.CommandText = "SELECT id, error_report_id FROM error_analysis_outbox";
            await using var r = await selectCmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                claimed.Add(new PendingErrorAnalysis(r.GetString(0), r.GetString(1)));
        }

        // Deletes by outbox id rather than clearing the table, so a row inserted after the SELECT
        // stays for the next call.
        foreach (var job in claimed)
        {
            await using var deleteCmd = conn.CreateCommand();
            deleteCmd.CommandText = "DELETE FROM error_analysis_outbox WHERE id = @id";
            deleteCmd.AddParam("@id", job.OutboxId);
            await deleteCmd.ExecuteNonQueryAsync(ct);
        }

        // The returned entries are already gone from the outbox, so the caller holds their only
        // record.
        return claimed;
    }

    public async Task SetAnalysisResultAsync(
        string errorReportId, string status,
        string? description, string? cause, string? suggestion,
        CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Overwrites all analysis columns on each call: null arguments become SQL NULL and
        // analyzed_at is always set to now. An unknown id updates zero rows and raises no error.
        cmd.CommandText = """
            UPDATE bot_error_reports SET
                analysis_status      = @status,
                analysis_description = @desc,
                analysis_cause        = @cause,
                analysis_suggestion   = @sugg,
                analyzed_at           = @now
            WHERE id = @id
            """;
        cmd.AddParam("@status", status);
        cmd.AddParam("@desc", description ?? (object)DBNull.Value);
        cmd.AddParam("@cause", cause ?? (object)DBNull.Value);
        cmd.AddParam("@sugg", suggestion ?? (object)DBNull.Value);
        cmd.AddParam("@now", DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@id", errorReportId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Looks up columns by name, so it works with SELECT * in any column order. Nullable columns go
    /// through Col, and analyzed_at is parsed only when it is present.
    /// </summary>
    private static BotErrorReport Map(DbDataReader r) => new()
    {
        Id = r.GetString(r.GetOrdinal("id")),
        WorkspaceId = r.GetString(r.GetOrdinal("workspace_id")),
        JobId = r.GetString(r.GetOrdinal("job_id")),
        BotId = r.GetString(r.GetOrdinal("bot_id")),
        BotName = r.GetString(r.GetOrdinal("bot_name")),
        ErrorMessage = r.GetString(r.GetOrdinal("error_message")),
        ScreenshotPath = Col(r, "screenshot_path"),
        PageSourcePath = Col(r, "page_source_path"),
        AnalysisStatus = r.GetString(r.GetOrdinal("analysis_status")),
        AnalysisDescription = Col(r, "analysis_description"),
        AnalysisCause = Col(r, "analysis_cause"),
        AnalysisSuggestion = Col(r, "analysis_suggestion"),
        AnalyzedAt = Col(r, "analyzed_at") is { } a ? DateTime.Parse(a) : null,
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
    };

    /// <summary>
    /// Returns null for SQL NULL, otherwise the column's string value.
    /// </summary>
    private static string? Col(DbDataReader r, string col)
    {
        var idx = r.GetOrdinal(col);
        return r.IsDBNull(idx) ? null : r.GetString(idx);
    }
}
