/*
 * Loads up to 150 job history entries and the runner list from the API in parallel, then filters
 * them in memory for display. OnInitializedAsync can turn a "source" query value into a name
 * search with the queue filter, then calls LoadAsync, which fills _all newest-first and rebuilds
 * the runner choices. Filtered recomputes the visible rows from _all and the five filter fields
 * each time it is called. Separate state tracks expanded child runs and the one error report open
 * at a time, fetched on demand. Static helpers map status, source and environment keys to labels
 * and badge CSS classes.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;

namespace TalvaTor.Web.Pages;

public partial class History : ComponentBase
{
    private List<HistoryItemView> _all = new();
    private string? _error;
    private bool _loading = true;
    private string _search = "";
    private string _period = "All";
    private string _source = "All";
    private string _status = "All";
    private string _runner = "All";
    /// <summary>
    /// Index 0 is always "All", the no-filter choice; LoadAsync replaces the list with "All"
    /// followed by runner names sorted by name.
    /// </summary>
    private List<string> _runnerOptions = new() { "All" };
    private record HistoryItem(
        string Id,
        string Name,
        string SourceType,
        string Status,
        string StatusKey,
        DateTime StartedAt,
        DateTime? FinishedAt,
        string? RunnerName,
        string? CountText,
        string? LogTail,
        string? ErrorMessage,
        int BotVersion = 0,
        string? AssetEnvironment = null,
        List<HistoryItem>? Children = null,
        bool? HashMatched = null,
        string? ErrorReportId = null);

    private record ErrorReportDto(
        string Id,
        string JobId,
        string? BotId,
        string? BotName,
        string ErrorMessage,
        bool HasScreenshot,
        string AnalysisStatus,
        string? AnalysisDescription,
        string? AnalysisCause,
        string? AnalysisSuggestion,
        DateTime CreatedAt,
        DateTime? AnalyzedAt);

    private record RunnerRef(string Id, string Name);
    /// <summary>
    /// Pairs an immutable HistoryItem with a mutable expansion flag, so expanding a row never
    /// requires replacing the record.
    /// </summary>
    private class HistoryItemView
    {
        public HistoryItemView(HistoryItem item) => Item = item;
        public HistoryItem Item { get; }
        public bool IsExpanded { get; set; }
    }

    // Set of child (bot-run) job ids currently expanded under a collapsed
    // trigger/queue/workflow parent — drives the ▶/▼ indicator and detail rows.
    private HashSet<string> _expandedChildren = new();
    private void ToggleChild(string id)
    {
        // Add returns false when the id is already present, so one call toggles: the first click
        // expands and the second collapses.
        if (!_expandedChildren.Add(id))
            _expandedChildren.Remove(id);
    }

    // Error report drill-in: fetched on demand when the ⚠ badge is clicked.
    private string? _errorReportId;
    private bool _errorReportLoading;
    private ErrorReportDto? _errorReport;

    /// <summary>
    /// Clearing the old report before the fetch keeps a previous report from showing while loading.
    /// Any failure leaves _errorReport null with loading false and _errorReportId still set, so the
    /// panel stays open with no data.
    /// </summary>
    private async Task OpenErrorReport(string id)
    {
        _errorReportId = id;
        _errorReportLoading = true;
        _errorReport = null;
        try
        {
            _errorReport = await Http.GetFromJsonAsync<ErrorReportDto>($"api/error-reports/{id}");
        }
        catch
        {
            _errorReport = null;
        }
        finally
        {
            _errorReportLoading = false;
        }
    }

    private void CloseErrorReport()
    {
        _errorReportId = null;
        _errorReport = null;
    }

    [SupplyParameterFromQuery(Name = "source")] private string? QueueName { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // "Fila" is the API's queue label, so a link such as ?source=X opens the page filtered to
        // queue runs whose name contains X.
        if (QueueName is not null) { _search = QueueName; _source = "Fila"; }
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            var historyTask = Http.GetFromJsonAsync<List<HistoryItem>>("api/history?limit=150");
            var runnersTask = Http.GetFromJsonAsync<List<RunnerRef>>("api/runners");
            // Both requests run concurrently. If either one throws, WhenAll rethrows into the
            // catch below, _error is set, and _all keeps whatever it held before.
            await Task.WhenAll(historyTask, runnersTask);

            // Every slice (triggers, queues, workflows, standalone runners)
            // comes from the API as a discrete unit — nothing is synthesized here.
            var items = historyTask.Result;
            // A null response is treated as an empty history. Sorting by StartedAt descending puts
            // the newest run first.
            _all = (items ?? new List<HistoryItem>())
                .OrderByDescending(h => h.StartedAt)
                .Select(h => new HistoryItemView(h))
                .ToList();

            var names = new List<string> { "All" };
            foreach (var r in (runnersTask.Result ?? new List<RunnerRef>()).Select(r => r.Name).OrderBy(n => n))
                names.Add(r);
            _runnerOptions = names;
            // A selected runner that no longer exists is reset to "All", so the runner filter
            // cannot silently hide every row.
            if (!_runnerOptions.Contains(_runner))
                _runner = "All";
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private List<HistoryItemView> Filtered()
    {
        IEnumerable<HistoryItemView> q = _all;

        if (!string.IsNullOrWhiteSpace(_search))
            q = q.Where(h => h.Item.Name.Contains(_search, StringComparison.OrdinalIgnoreCase));

        // "Today" compares calendar dates in local time, while the other periods use a rolling UTC
        // window. For example, "7days" checked at 10:00 UTC keeps runs from 10:00 UTC seven days
        // earlier onward.
        q = _period switch
        {
            "Today" => q.Where(h => h.Item.StartedAt.ToLocalTime().Date == DateTime.Today),
            "7days" => q.Where(h => h.Item.StartedAt >= DateTime.UtcNow.AddDays(-7)),
            "30days" => q.Where(h => h.Item.StartedAt >= DateTime.UtcNow.AddDays(-30)),
            _ => q
        };

        if (_source != "All") q = q.Where(h => h.Item.SourceType == _source);

        // "paused" and "cancelled" count as Failed. "done", "running" and "pending" match neither
        // option, so they appear only under "All".
        q = _status switch
        {
            "Success" => q.Where(h => h.Item.StatusKey is "success" or "completed"),
            "Failed" => q.Where(h => h.Item.StatusKey is "error" or "failed" or "paused" or "cancelled"),
            _ => q
        };

        if (_runner != "All") q = q.Where(h => h.Item.RunnerName == _runner);

        return q.ToList();
    }

    /// <summary>
    /// Matching is case-insensitive through ToLower. An unknown key is returned unchanged, and null
    /// becomes "Unknown".
    /// </summary>
    private static string TranslateStatus(string? key) => key?.ToLower() switch
    {
        "running" => "Running",
        "pending" => "Pending",
        "success" or "completed" or "done" => "Completed",
        "failed" or "error" => "Failed",
        "stopped" or "cancelled" => "Cancelled",
        "paused" => "Paused",
        _ => key ?? "Unknown"
    };

    /// <summary>Translates the API's Portuguese slice labels for output.</summary>
    private static string TranslateSource(string? src) => src switch
    {
        "Fila" => "Queue",
        "Workflow" => "Workflow",
        "Trigger" => "Trigger",
        "Manual" => "Manual",
        "Runner" => "Runner",
        _ => src ?? "—"
    };

    private static string StatusClass(string? key) => key?.ToLower() switch
    {
        "running" => "badge-blue",
        "pending" => "badge-yellow",
        "success" or "completed" or "done" => "badge-green",
        "failed" or "error" => "badge-red",
        "stopped" or "cancelled" => "badge-gray",
        "paused" => "badge-yellow",
        _ => "badge-gray"
    };

    private static string SourceClass(string src) => src switch
    {
        "Fila" => "src-queue", "Workflow" => "src-workflow",
        "Trigger" => "src-trigger", "Runner" => "src-runner",
        _ => "badge-gray"
    };

    private static string? EnvLabel(string? env) => env switch
    {
        "Prod" => "PRD", "Staging" => "STG", "Dev" => "DEV", _ => null
    };

    private static string EnvClass(string? env) => env switch
    {
        "Prod" => "badge-blue", "Staging" => "badge-yellow", "Dev" => "badge-green", _ => "badge-gray"
    };

    /// <summary>
    /// An unfinished job is measured up to the current time. Parts are truncated, not rounded: 59.9
    /// s gives "59s", 125 s gives "2m 5s", and 3725 s gives "1h 2m", which drops the seconds.
    /// </summary>
    private static string Duration(DateTime start, DateTime? end)
    {
        var span = (end ?? DateTime.UtcNow) - start;
        if (span.TotalSeconds < 60) return $"{(int)span.TotalSeconds}s";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m {span.Seconds}s";
        return $"{(int)span.TotalHours}h {span.Minutes}m";
    }
}
