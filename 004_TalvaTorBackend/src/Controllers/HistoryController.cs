/*
 * Builds one execution history for the current workspace by merging four sources: queue
 * executions, trigger executions, workflow executions, and runner jobs fetched with queue items
 * excluded. Each source is read with the same limit and mapped into HistoryItemDto, with its raw
 * status turned into a display status and a tone key. The results are then combined, sorted newest
 * first and cut to the limit. Jobs that belong to queue executions are loaded in one separate
 * query and nested as Children under their queue item. Error report ids are looked up once for
 * every job id, top-level and nested, and attached to both. Each raw SQL query opens and disposes
 * its own connection.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Backend.Services.ErrorReports;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

/// <summary>
/// Read-only endpoint; workspace resolution comes from the WorkspaceApiController base through
/// RequireWorkspace.
/// </summary>
[Route("api/history")]
public class HistoryController : WorkspaceApiController
{
    private readonly IRunnerJobRepository _jobs;
    private readonly IBotErrorReportRepository _errorReports;
    /// <summary>
    /// Used only for the raw SQL queries in this class; jobs and error reports go through their
    /// repositories.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public HistoryController(
        IRunnerJobRepository jobs,
        IBotErrorReportRepository errorReports,
        IDbConnectionFactory db,
        WorkspaceContext workspace) : base(workspace)
    {
        _jobs = jobs;
        _errorReports = errorReports;
        _db = db;
    }

    [HttpGet]
    public async Task<ActionResult<List<HistoryItemDto>>> List([FromQuery] int limit = 150)
    {
        // If RequireWorkspace hands back a result, it is returned unchanged; otherwise workspaceId
        // scopes every query below.
        if (RequireWorkspace(out var workspaceId) is { } err) return err;

        // Keeps the page between 1 and 500, so limit=0 becomes 1 and limit=1000 becomes 500.
        limit = Math.Clamp(limit, 1, 500);

        // Each source is asked for the full limit, because after the merge any single source may
        // supply every one of the kept items. The awaits run one after another.
        var queueList = await GetQueueExecutionsAsync(workspaceId, limit);
        var triggerList = await GetTriggerExecutionsAsync(workspaceId, limit);
        var workflowList = await GetWorkflowExecutionsAsync(workspaceId, limit);
        var jobList = await _jobs.GetRecentByWorkspaceAsync(workspaceId, limit, excludeQueueItems: true);
        // Child jobs of queue executions come from their own query, keyed by queue execution id,
        // so they can be nested rather than listed at top level.
        var queueJobsByExec = await GetQueueJobsByExecutionAsync(workspaceId, limit);

        // Collects ids from top-level jobs and from queue children so a single report lookup
        // covers both.
        var jobIds = jobList.Select(j => j.Id).Concat(
            queueJobsByExec.Values.SelectMany(v => v).Select(d => d.Id)).ToList();
        var reportIds = await _errorReports.GetReportIdsByJobIdsAsync(workspaceId, jobIds);

        // Queue items get their children with report ids applied; a queue with no jobs gets null
        // from GetValueOrDefault and keeps null Children. With limit=150, up to 600 items are
        // merged, sorted by StartedAt descending, and the newest 150 are kept.
        var items = queueList.Select(q => FromQueue(q, ApplyReportIds(queueJobsByExec.GetValueOrDefault(q.Id), reportIds)))
            .Concat(triggerList.Select(FromTriggerExec))
            .Concat(workflowList.Select(FromWorkflow))
            .Concat(jobList.Select(j => FromJob(j, reportIds.GetValueOrDefault(j.Id))))
            .OrderByDescending(i => i.StartedAt)
            .Take(limit)
            .ToList();

        return Ok(items);
    }

    /// <summary>
    /// Returns a new list in which each item whose Id has a report gets a copy with ErrorReportId
    /// set through the record's with expression. A null input stays null, so a childless queue item
    /// is not given an empty list.
    /// </summary>
    private static List<HistoryItemDto>? ApplyReportIds(List<HistoryItemDto>? items, Dictionary<string, string> reportIds)
    {
        if (items is null) return null;
        return items.Select(i => reportIds.TryGetValue(i.Id, out var rid) ? i with { ErrorReportId = rid } : i).ToList();
    }

    /// <summary>
    /// Reads jobs joined to this workspace's queue executions, newest execution first, then by
    /// queue execution id, item order and attempt number. The row cap is limit × 20 (150 gives
    /// 3000) because one execution can hold many item attempts.
    /// </summary>
    private async Task<Dictionary<string, List<HistoryItemDto>>> GetQueueJobsByExecutionAsync(string workspaceId, int limit)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT j.id, j.queue_execution_id, j.queue_item_order, j.attempt_number,
                   j.target_name, j.status, j.created_at, j.started_at, j.finished_at,
                   j.log_tail, j.exit_code, j.runner_name, j.bot_version, j.asset_environment,
                   j.time_saved_seconds
            FROM runner_jobs j
            INNER JOIN queue_executions qe ON j.queue_execution_id = qe.id
            WHERE qe.workspace_id = @wid
            ORDER BY qe.started_at DESC, j.queue_execution_id, j.queue_item_order, j.attempt_number
            LIMIT @limit
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@limit", limit * 20);

        var result = new Dictionary<string, List<HistoryItemDto>>();

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var qid = r.GetString(r.GetOrdinal("queue_execution_id"));
            // This value is the attempt number; an attempt above 1 becomes CountText such as
            // "Attempt 2", and a first attempt shows no count.
            var order = r.GetInt32(r.GetOrdinal("attempt_number"));
            var (status, tone) = MapJobStatus(r.GetString(r.GetOrdinal("status")));
            // The exit code stays null when the column is null. The lifted comparison null > 0 is
            // false, so neither null, zero nor a negative code produces an error message.
            var exitCode = r.IsDBNull(r.GetOrdinal("exit_code")) ? (int?)null : r.GetInt32(r.GetOrdinal("exit_code"));

            var item = new HistoryItemDto(
                Id: r.GetString(r.GetOrdinal("id")),
                Name: r.GetString(r.GetOrdinal("target_name")),
                SourceType: "Bot",
                Status: status,
                StatusKey: tone,
                StartedAt: r.IsDBNull(r.GetOrdinal("started_at"))
                    ? DateTime.Parse(r.GetString(r.GetOrdinal("created_at")))
                    : DateTime.Parse(r.GetString(r.GetOrdinal("started_at"))),
                FinishedAt: r.IsDBNull(r.GetOrdinal("finished_at"))
                    ? null
                    : DateTime.Parse(r.GetString(r.GetOrdinal("finished_at"))),
                RunnerName: r.IsDBNull(r.GetOrdinal("runner_name"))
                    ? null
                    : r.GetString(r.GetOrdinal("runner_name")),
                CountText: order > 1 ? $"Attempt {order}" : null,
                LogTail: r.IsDBNull(r.GetOrdinal("log_tail"))
                    ? null
                    : r.GetString(r.GetOrdinal("log_tail")),
                ErrorMessage: exitCode > 0 ? $"Exit code {exitCode}" : null,
                ScreenshotPath: null,
                BotVersion: r.IsDBNull(r.GetOrdinal("bot_version"))
                    ? 0
                    : r.GetInt32(r.GetOrdinal("bot_version")),
                AssetEnvironment: r.IsDBNull(r.GetOrdinal("asset_environment"))
                    ? null
                    : r.GetString(r.GetOrdinal("asset_environment")),
                Children: null,
                HashMatched: null,
                TimeSavedSeconds: r.IsDBNull(r.GetOrdinal("time_saved_seconds"))
                    ? null
                    : r.GetDouble(r.GetOrdinal("time_saved_seconds")));

            // Groups rows by queue execution and appends them in reader order, so each list keeps
            // the SQL ordering by item and attempt.
            if (!result.TryGetValue(qid, out var list))
                result[qid] = list = [];
            list.Add(item);
        }

        return result;
    }

    /// <summary>
    /// The correlated subquery takes a runner name from one job of the execution whose runner_name
    /// is not empty. It yields null when there is none, and the mapper keeps that null.
    /// </summary>
    private async Task<List<QueueExecRow>> GetQueueExecutionsAsync(string workspaceId, int limit)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT qe.id, qe.queue_name, qe.status, qe.started_at, qe.finished_at,
                   qe.total_items, qe.completed_items, qe.failed_items, qe.skipped_items,
                   (SELECT rj.runner_name FROM runner_jobs rj
                    WHERE rj.queue_execution_id = qe.id AND rj.runner_name != ''
                    LIMIT 1) AS runner_name
            FROM queue_executions qe
            WHERE qe.workspace_id = @wid
            ORDER BY qe.started_at DESC
            LIMIT @limit
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@limit", limit);

        var list = new List<QueueExecRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(MapQueueExec(r));
        return list;
    }

    /// <summary>
    /// Reads the executions table, which has no runner column, so trigger items carry a screenshot
    /// path but no runner name.
    /// </summary>
    private async Task<List<TriggerExecRow>> GetTriggerExecutionsAsync(string workspaceId, int limit)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, bot_name, status, started_at, finished_at, log_tail, error_message, screenshot_path
            FROM executions
            WHERE workspace_id = @wid
            ORDER BY started_at DESC
            LIMIT @limit
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@limit", limit);

        var list = new List<TriggerExecRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(MapTriggerExec(r));
        return list;
    }

    /// <summary>
    /// Same pattern as the queue query: the runner name is borrowed from a linked runner job with a
    /// non-empty name, or null if there is none.
    /// </summary>
    private async Task<List<WorkflowExecRow>> GetWorkflowExecutionsAsync(string workspaceId, int limit)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT we.id, we.workflow_name, we.status, we.started_at, we.finished_at,
                   we.log_tail, we.error_message,
                   (SELECT rj.runner_name FROM runner_jobs rj
                    WHERE rj.workflow_execution_id = we.id AND rj.runner_name != ''
                    LIMIT 1) AS runner_name
            FROM workflow_executions we
            WHERE we.workspace_id = @wid
            ORDER BY we.started_at DESC
            LIMIT @limit
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@limit", limit);

        var list = new List<WorkflowExecRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(MapWorkflowExec(r));
        return list;
    }

    /// <summary>
    /// Reads every column by name. started_at is parsed without a null check, while finished_at and
    /// runner_name become null when the column is null.
    /// </summary>
    private static QueueExecRow MapQueueExec(System.Data.Common.DbDataReader r)
        => new(
            r.GetString(r.GetOrdinal("id")),
            r.GetString(r.GetOrdinal("queue_name")),
            r.GetString(r.GetOrdinal("status")),
            DateTime.Parse(r.GetString(r.GetOrdinal("started_at"))),
            r.IsDBNull(r.GetOrdinal("finished_at")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("finished_at"))),
            r.GetInt32(r.GetOrdinal("total_items")),
            r.GetInt32(r.GetOrdinal("completed_items")),
            r.GetInt32(r.GetOrdinal("failed_items")),
            r.GetInt32(r.GetOrdinal("skipped_items")),
            r.IsDBNull(r.GetOrdinal("runner_name")) ? null : r.GetString(r.GetOrdinal("runner_name")));

    private static TriggerExecRow MapTriggerExec(System.Data.Common.DbDataReader r)
        => new(
            r.GetString(r.GetOrdinal("id")),
            r.GetString(r.GetOrdinal("bot_name")),
            r.GetString(r.GetOrdinal("status")),
            DateTime.Parse(r.GetString(r.GetOrdinal("started_at"))),
            r.IsDBNull(r.GetOrdinal("finished_at")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("finished_at"))),
            r.IsDBNull(r.GetOrdinal("log_tail")) ? null : r.GetString(r.GetOrdinal("log_tail")),
            r.IsDBNull(r.GetOrdinal("error_message")) ? null : r.GetString(r.GetOrdinal("error_message")),
            r.IsDBNull(r.GetOrdinal("screenshot_path")) ? null : r.GetString(r.GetOrdinal("screenshot_path")));

    private static WorkflowExecRow MapWorkflowExec(System.Data.Common.DbDataReader r)
        => new(
            r.GetString(r.GetOrdinal("id")),
            r.GetString(r.GetOrdinal("workflow_name")),
            r.GetString(r.GetOrdinal("status")),
            DateTime.Parse(r.GetString(r.GetOrdinal("started_at"))),
            r.IsDBNull(r.GetOrdinal("finished_at")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("finished_at"))),
            r.IsDBNull(r.GetOrdinal("log_tail")) ? null : r.GetString(r.GetOrdinal("log_tail")),
            r.IsDBNull(r.GetOrdinal("error_message")) ? null : r.GetString(r.GetOrdinal("error_message")),
            r.IsDBNull(r.GetOrdinal("runner_name")) ? null : r.GetString(r.GetOrdinal("runner_name")));

    /// <summary>
    /// Builds the progress text only from non-zero counts. Completed 8, Failed 2, Skipped 0 and
    /// Total 12 gives "8 ok · 2 failed of 12". When all three counts are 0, CountText is null.
    /// </summary>
    private static HistoryItemDto FromQueue(QueueExecRow e, List<HistoryItemDto>? children)
    {
        var progressParts = new List<string>();
        if (e.CompletedItems > 0) progressParts.Add($"{e.CompletedItems} ok");
        if (e.FailedItems > 0) progressParts.Add($"{e.FailedItems} failed");
        if (e.SkippedItems > 0) progressParts.Add($"{e.SkippedItems} skipped");
        var progress = progressParts.Count > 0
            ? $"{string.Join(" · ", progressParts)} of {e.TotalItems}"
            : null;

        var (status, tone) = MapQueueStatus(e.Status);

        return new HistoryItemDto(
            Id: e.Id,
            Name: e.QueueName,
            SourceType: "Fila",
            Status: status,
            StatusKey: tone,
            StartedAt: e.StartedAt,
            FinishedAt: e.FinishedAt,
            RunnerName: e.RunnerName,
            CountText: progress,
            Children: children);
    }

    /// <summary>
    /// Trigger items carry log tail, error message and screenshot path, but no runner name or
    /// children.
    /// </summary>
    private static HistoryItemDto FromTriggerExec(TriggerExecRow e)
    {
        var (status, tone) = MapExecStatus(e.Status);

        return new HistoryItemDto(
            Id: e.Id,
            Name: e.BotName,
            SourceType: "Trigger",
            Status: status,
            StatusKey: tone,
            StartedAt: e.StartedAt,
            FinishedAt: e.FinishedAt,
            LogTail: e.LogTail,
            ErrorMessage: e.ErrorMessage,
            ScreenshotPath: e.ScreenshotPath);
    }

    private static HistoryItemDto FromWorkflow(WorkflowExecRow e)
    {
        var (status, tone) = MapExecStatus(e.Status);

        return new HistoryItemDto(
            Id: e.Id,
            Name: e.WorkflowName,
            SourceType: "Workflow",
            Status: status,
            StatusKey: tone,
            StartedAt: e.StartedAt,
            FinishedAt: e.FinishedAt,
            RunnerName: e.RunnerName,
            LogTail: e.LogTail,
            ErrorMessage: e.ErrorMessage);
    }

    /// <summary>
    /// A target type of "Workflow" is labelled Workflow, and every other target type is labelled
    /// Runner. StartedAt falls back to CreatedAt for jobs not yet started. An empty runner name
    /// becomes null. "is &gt; 0" yields no message for a null, zero or negative exit code.
    /// </summary>
    private static HistoryItemDto FromJob(RunnerJob j, string? errorReportId = null)
    {
        var (status, tone) = MapJobStatus(j.Status);
        var kind = j.TargetType == "Workflow" ? "Workflow" : "Runner";

        return new HistoryItemDto(
            Id: j.Id,
            Name: j.TargetName,
            SourceType: kind,
            Status: status,
            StatusKey: tone,
            StartedAt: j.StartedAt ?? j.CreatedAt,
            FinishedAt: j.FinishedAt,
            RunnerName: string.IsNullOrEmpty(j.RunnerName) ? null : j.RunnerName,
            LogTail: j.LogTail,
            ErrorMessage: j.ExitCode is > 0 ? $"Exit code {j.ExitCode}" : null,
            ScreenshotPath: null,
            BotVersion: j.BotVersion,
            AssetEnvironment: j.AssetEnvironment,
            Children: null,
            HashMatched: j.HashMatched,
            TimeSavedSeconds: j.TimeSavedSeconds,
            ErrorReportId: errorReportId);
    }

    /// <summary>
    /// An unknown queue status is shown as its raw text with the running tone.
    /// </summary>
    private static (string Status, string Tone) MapQueueStatus(string raw) => raw switch
    {
        "Completed" => ("Completed", "completed"),
        "Failed" => ("Failed", "failed"),
        "Paused" => ("Paused", "paused"),
        "Running" => ("Running", "running"),
        "Cancelled" => ("Cancelled", "cancelled"),
        _ => (raw, "running")
    };

    /// <summary>
    /// Any status not listed, including unknown values, collapses to Pending with the pending tone.
    /// </summary>
    private static (string Status, string Tone) MapJobStatus(string raw) => raw switch
    {
        "Completed" => ("Completed", "completed"),
        "Failed" => ("Failed", "failed"),
        "Running" => ("Running", "running"),
        "Cancelled" => ("Cancelled", "cancelled"),
        _ => ("Pending", "pending")
    };

    /// <summary>
    /// Accepts Success and Error as aliases of Completed and Failed. An unknown status keeps its
    /// raw text with the running tone.
    /// </summary>
    private static (string Status, string Tone) MapExecStatus(string raw) => raw switch
    {
        "Completed" or "Success" => ("Completed", "completed"),
        "Failed" or "Error" => ("Failed", "failed"),
        "Running" => ("Running", "running"),
        "Cancelled" => ("Cancelled", "cancelled"),
        _ => (raw, "running")
    };

    /// <summary>
    /// Private row shapes that hold one database row each before it is mapped to HistoryItemDto.
    /// </summary>
    private sealed record QueueExecRow(
        string Id, string QueueName, string Status,
        DateTime StartedAt, DateTime? FinishedAt,
        int TotalItems, int CompletedItems, int FailedItems, int SkippedItems,
        string? RunnerName);

    private sealed record TriggerExecRow(
        string Id, string BotName, string Status,
        DateTime StartedAt, DateTime? FinishedAt,
        string? LogTail, string? ErrorMessage, string? ScreenshotPath);

    private sealed record WorkflowExecRow(
        string Id, string WorkflowName, string Status,
        DateTime StartedAt, DateTime? FinishedAt,
        string? LogTail, string? ErrorMessage, string? RunnerName);
}
