/*
 * Serves read-only HTTP endpoints for bot error reports in the caller's workspace. Each action
 * first calls RequireWorkspace and returns its result at once when that result is non-null.
 * Otherwise it fetches the report by id, passing the workspace resolved there. GetById turns the
 * stored record into ErrorReportDto, exposing only whether a screenshot path exists, while
 * GetScreenshot reads that file and returns its bytes.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using TalvaTor.Backend.Services.ErrorReports;

namespace TalvaTor.Backend.Controllers;

[Route("api/error-reports")]
public class ErrorReportsController : WorkspaceApiController
{
    public ErrorReportsController(
        IBotErrorReportRepository reports,
        TalvaTor.Backend.Infrastructure.WorkspaceContext workspace)
        : base(workspace)
    {
        _reports = reports;
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<ErrorReportDto>> GetById(string id, System.Threading.CancellationToken ct)
    {
        var unauthorized = RequireWorkspace(out var ws);
        if (unauthorized != null) return unauthorized;

        var report = await _reports.GetByIdAsync(id, ws, ct);
        if (report == null) return NotFound();
        // HasScreenshot only checks that a path is recorded, not that the file exists, so
        // GetScreenshot can still answer 404 when this is true.
        return Ok(new ErrorReportDto(
            report.Id, report.JobId, report.BotId, report.BotName, report.ErrorMessage,
            HasScreenshot: report.ScreenshotPath != null,
            report.AnalysisStatus, report.AnalysisDescription, report.AnalysisCause, report.AnalysisSuggestion,
            report.CreatedAt, report.AnalyzedAt));
    }

    [HttpGet("{id}/screenshot")]
    public async Task<IActionResult> GetScreenshot(string id, System.Threading.CancellationToken ct)
    {
        var unauthorized = RequireWorkspace(out var ws);
        if (unauthorized != null) return unauthorized;

        var report = await _reports.GetByIdAsync(id, ws, ct);
        // A missing report, a null path and a path with no file on disk all give the same 404.
        if (report?.ScreenshotPath == null || !System.IO.File.Exists(report.ScreenshotPath))
            return NotFound();
        var screenshotBytes = await System.IO.File.ReadAllBytesAsync(report.ScreenshotPath, ct);
        // The content type is always image/png, whatever format the stored file actually has.
        return File(screenshotBytes, "image/png");
    }

    private IBotErrorReportRepository _reports;
}

public record ErrorReportDto(
    string Id, string JobId, string BotId, string BotName, string ErrorMessage,
    bool HasScreenshot, string? AnalysisStatus, string? AnalysisDescription,
    string? AnalysisCause, string? AnalysisSuggestion,
    DateTime CreatedAt, DateTime? AnalyzedAt);
