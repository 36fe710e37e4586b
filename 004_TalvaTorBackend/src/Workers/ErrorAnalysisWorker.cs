/*
 * Every 30 seconds, claims the pending error-analysis entries, and for each one reloads its
 * report, resolves the bot and an LLM key, sends the error message plus any captured page HTML to
 * the completion service, and writes the parsed answer back to the report. Each poll opens a fresh
 * DI scope, so the repositories and the completion service live for one pass only. Once a report
 * is found, every path ends in SetAnalysisResultAsync with status "failed" or "done". The system
 * prompt fixes three labelled lines that ParseResponse later looks for.
 */
using TalvaTor.Backend.Services.Ai;
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.ErrorReports;
using TalvaTor.Backend.Services.Preferences;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Workers;

/// <summary>
/// Background worker that analyzes bot errors queued for AI troubleshooting.
///
/// It polls pending error reports, asks an LLM to diagnose each failure,
/// and stores the result on the report row.
/// </summary>
public class ErrorAnalysisWorker : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly IServiceProvider _services;
    private readonly ILogger<ErrorAnalysisWorker> _logger;

    /// <summary>
    /// The three labels here must match the prefixes checked in ParseResponse; renaming one on only
    /// one side leaves that section null.
    /// </summary>
    private const string SystemPrompt =
        """
        You are diagnosing a failed RPA bot run that automates a web page with Playwright.
        You receive the exception message and, when available, the page's HTML at the moment
        of failure. Reply with exactly three short sections, each on its own line, prefixed
        with these exact labels:
        DESCRIPTION: <one sentence on what failed>
        CAUSE: <most likely root cause - e.g. an element selector no longer matches the page>
        SUGGESTION: <a concrete fix the bot author can apply>
        Be concise. If the page structure changed (e.g. a button's text or attributes changed),
        call that out specifically using the HTML provided.
        """;

    public ErrorAnalysisWorker(IServiceProvider services, ILogger<ErrorAnalysisWorker> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ErrorAnalysisWorker started.");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Scoped services are resolved from a per-pass scope because the worker outlives
                // any single scope.
                using var scope = _services.CreateScope();
                var reports = scope.ServiceProvider.GetRequiredService<IBotErrorReportRepository>();
                var bots = scope.ServiceProvider.GetRequiredService<IBotRepository>();
                var llmKeys = scope.ServiceProvider.GetRequiredService<ILlmKeyRepository>();
                var completion = scope.ServiceProvider.GetRequiredService<AiCompletionService>();

                // Items are analysed one after another; an exception from AnalyzeAsync ends the
                // pass and is logged by the outer handler.
                var pending = await reports.ClaimPendingAnalysesAsync(stoppingToken);
                foreach (var item in pending)
                    await AnalyzeAsync(item, reports, bots, llmKeys, completion, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ErrorAnalysisWorker error.");
            }
            // The delay is outside the try, so cancellation here throws out of ExecuteAsync and
            // stops the loop. A pass that failed still waits the full interval before the next
            // claim.
            await Task.Delay(PollInterval, stoppingToken);
        }
    }

    private async Task AnalyzeAsync(
        PendingErrorAnalysis item,
        IBotErrorReportRepository reports,
        IBotRepository bots,
        ILlmKeyRepository llmKeys,
        AiCompletionService completion,
        CancellationToken ct)
    {
        // Reload the report so we have the bot id, error message and page source path.
        var report = await reports.GetByIdInternalAsync(item.ErrorReportId, ct);
        // A report that can no longer be found gets no result written.
        if (report is null) return;

        var bot = await bots.GetByIdAsync(report.BotId, report.WorkspaceId);
        if (bot is null)
        {
            await reports.SetAnalysisResultAsync(report.Id, "failed",
                "Bot no longer exists.", null, null, ct);
            return;
        }

        // Pick the LLM key: the one configured for AI error analysis on the bot,
        // or, when none is configured, the first key registered for the workspace.
        LlmKeyForCompletion? keyEntry;
        // An explicit key id that GetForCompletionAsync cannot resolve yields null, with no
        // fallback to the workspace's first key, so the report is marked failed below.
        if (!string.IsNullOrEmpty(bot.AiErrorAnalysisKeyId))
            keyEntry = await llmKeys.GetForCompletionAsync(report.WorkspaceId, bot.AiErrorAnalysisKeyId);
        else
            keyEntry = await FirstKeyAsync(llmKeys, report.WorkspaceId);

        if (keyEntry is null)
        {
            await reports.SetAnalysisResultAsync(report.Id, "failed",
                "No LLM key configured for this workspace.", null, null, ct);
            return;
        }

        // Only the first MaxSourceChars characters reach the model.
        string? pageSource = report.PageSourcePath is not null && File.Exists(report.PageSourcePath)
            ? await File.ReadAllTextAsync(report.PageSourcePath, ct) : null;

        var prompt = BuildPrompt(report.BotName, report.ErrorMessage, pageSource);
        // The provider and the decrypted key both come from the chosen key entry.
        var result = await completion.CompleteAsync(keyEntry.Provider, keyEntry.DecryptedKey,
            SystemPrompt, prompt, ct);

        // On failure, the completion service's error text is stored in the description slot.
        if (!result.Success)
        {
            await reports.SetAnalysisResultAsync(report.Id, "failed",
                result.Error, null, null, ct);
            return;
        }

        // "done" is written even when no label was found; in that case the whole reply becomes the
        // description.
        var (description, cause, suggestion) = ParseResponse(result.Content);
        await reports.SetAnalysisResultAsync(report.Id, "done",
            description, cause, suggestion, ct);
    }

    /// <summary>
    /// Picks the key with the earliest CreatedAt: of keys created at 09:00 and 10:00, the 09:00 one
    /// is used. An empty list returns null, which AnalyzeAsync reports as no key configured.
    /// </summary>
    private static async Task<LlmKeyForCompletion?> FirstKeyAsync(
        ILlmKeyRepository llmKeys, string workspaceId)
    {
        var all = await llmKeys.ListAsync(workspaceId);
        var first = all.OrderBy(e => e.CreatedAt).FirstOrDefault();
        return first is null ? null : await llmKeys.GetForCompletionAsync(workspaceId, first.Id);
    }

    private const int MaxSourceChars = 20_000;

    private static string BuildPrompt(string botName, string errorMessage, string? pageSource)
    {
        // A 25,000-character page is cut to its first 20,000 characters; a null source stays null
        // and is printed as "(not captured)".
        var source = pageSource is { Length: > MaxSourceChars }
            ? pageSource[..MaxSourceChars] : pageSource;
        return $"Bot: {botName}\nError message: {errorMessage}\n" +
               $"Page HTML at failure time (may be truncated):\n{source ?? "(not captured)"}";
    }

    /// <summary>Pulls the three labelled sections out of the model's reply. Falls
    /// back to putting the whole reply in the description if the format drifts.</summary>
    private static (string? Description, string? Cause, string? Suggestion) ParseResponse(string content)
    {
        string? desc = null, cause = null, suggestion = null;
        // Trim also removes a trailing '\r' from CRLF replies. Labels match case-insensitively,
        // only at the start of a line, and a repeated label overwrites the earlier value. For
        // example, "cause: selector changed" sets cause to "selector changed". Text on the lines
        // after a label is ignored.
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("DESCRIPTION:", StringComparison.OrdinalIgnoreCase))
                desc = line["DESCRIPTION:".Length..].Trim();
            else if (line.StartsWith("CAUSE:", StringComparison.OrdinalIgnoreCase))
                cause = line["CAUSE:".Length..].Trim();
            else if (line.StartsWith("SUGGESTION:", StringComparison.OrdinalIgnoreCase))
                suggestion = line["SUGGESTION:".Length..].Trim();
        }

        // Only when none of the labels matched does the raw reply fill the description, leaving
        // cause and suggestion null.
        if (desc is null && cause is null && suggestion is null)
            desc = content.Trim();

        return (desc, cause, suggestion);
    }
}
