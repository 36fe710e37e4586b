/*
 * Runs a workflow graph as a chain of runner jobs and queue runs. StartAsync stores the workflow
 * content as JSON on a new execution record, finds the first bot or queue node and dispatches it.
 * Dispatching creates a job or a queue execution and returns, so the run waits until AdvanceAsync
 * is called with the finished node and its outcome. AdvanceAsync then follows the matching Success
 * or Failure edge and dispatches the target. Misconfigured, unsupported, trigger and start nodes
 * advance at once through recursive AdvanceAsync calls, which the AsyncLocal set keeps from
 * cycling. CancelAsync stops a running execution together with its active jobs and any nested
 * queue run.
 */
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.Dispatch;
using TalvaTor.Backend.Services.Queues;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Shared.Models;
using System.Text.Json;

namespace TalvaTor.Backend.Services.Workflows;

public class WorkflowExecutorService : IWorkflowExecutorService
{
    /// <summary>
    /// Used both to write ContentJson and to read it back, so the stored content round-trips;
    /// case-insensitive reading accepts either camel or Pascal property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    // The nodes advanced from within one outermost AdvanceAsync call and the calls it awaits. Coming
    // back to a node with the same outcome in that call means no job ran in between, so the run
    // would go round the same nodes for ever.
    private static readonly AsyncLocal<HashSet<string>?> AdvancedInCall = new();

    private IWorkflowExecutionRepository _executions;
    private IRunnerJobRepository _jobs;
    private IBotRepository _bots;
    private IRunnerRepository _runners;
    private IRunnerGroupRepository _runnerGroups;
    private IQueueRepository _queues;
    private IQueueExecutionRepository _queueExecs;
    private JobPayloadBuilder _payloadBuilder;
    private ILogger<WorkflowExecutorService> _logger;
    private IServiceProvider _services;

    public WorkflowExecutorService(
        IWorkflowExecutionRepository executions,
        IRunnerJobRepository jobs,
        IBotRepository bots,
        IRunnerRepository runners,
        IRunnerGroupRepository runnerGroups,
        IQueueRepository queues,
        IQueueExecutionRepository queueExecs,
        JobPayloadBuilder payloadBuilder,
        ILogger<WorkflowExecutorService> logger,
        IServiceProvider services)
    {
        _executions = executions; _jobs = jobs; _bots = bots;
        _runners = runners; _runnerGroups = runnerGroups; _queues = queues; _queueExecs = queueExecs;
        _payloadBuilder = payloadBuilder; _logger = logger; _services = services;
    }

    // ── Public API ────────────────────────────────────────────────────────────

    public async Task<WorkflowExecution> StartAsync(WorkflowDefinition wf, string workspaceId,
        AssetEnvironment assetEnvironment = AssetEnvironment.Dev)
    {
        // AdvanceAsync and ExtractWorkflowVars read this stored copy rather than the definition,
        // so edits to the workflow after this point do not change a run in progress.
        string contentJson = JsonSerializer.Serialize(wf.Content, Json);

        var exec = new WorkflowExecution
        {
            WorkspaceId = workspaceId,
            WorkflowId = wf.Id,
            WorkflowName = wf.Name,
            ContentJson = contentJson,
            AssetEnvironment = assetEnvironment.ToString(),
        };
        // The record is saved before the first log line because Log appends against exec.Id.
        await _executions.CreateAsync(exec);
        await Log(exec.Id, $"[INFO] Workflow '{wf.Name}' started.");

        // Returns null for a graph with no bot or queue node reachable from a node without
        // incoming edges; the run then fails straight away.
        var first = FindFirstExecutableNode(wf.Content);
        if (first is null)
        {
            await Log(exec.Id, "[ERROR] No executable node found in the workflow.");
            await FinishAsync(exec, "Failed", "No executable nodes found in workflow.");
            return exec;
        }

        // Any failure of this first dispatch is followed through AdvanceAsync within this same
        // call, before the execution is returned.
        await DispatchNodeAsync(exec, first, wf.Content);
        return exec;
    }

    public async Task AdvanceAsync(string workflowExecutionId, string completedNodeId, bool success)
    {
        // The execution is reloaded on every call, and calls for a run that is no longer Running
        // are ignored, so a job finishing after cancellation or completion does nothing.
        var exec = await _executions.GetByIdAsync(workflowExecutionId);
        if (exec is null || exec.Status != "Running") return;
        // The key is execution, node and outcome. Example: bot node X has no runner and its
        // failure edge leads back to X; the first call adds "e/X/False", dispatching X fails
        // again, and the second AdvanceAsync for "e/X/False" finds the key and fails the run.
        if (!(AdvancedInCall.Value ??= new()).Add($"{workflowExecutionId}/{completedNodeId}/{success}"))
        {
            const string msg = "The workflow loops without running a bot or queue.";
            await Log(exec.Id, $"[STOP] {msg}");
            await FinishAsync(exec, "Failed", msg);
            return;
        }

        WorkflowContent content;
        try
        {
            // JSON that deserializes to null becomes empty content, which has no edges, so a
            // success then completes the run and a failure fails it.
            content = JsonSerializer.Deserialize<WorkflowContent>(exec.ContentJson, Json)
                      ?? new WorkflowContent();
        }
        catch
        {
            await Log(exec.Id, "[ERROR] Corrupt workflow content.");
            await FinishAsync(exec, "Failed", "Corrupt workflow content.");
            return;
        }

        // The completed node is looked up only to name it in the failure message.
        var completedNode = content.Nodes.FirstOrDefault(n => n.Id == completedNodeId);
        var edgeType = success ? "Success" : "Failure";
        // The edge type is matched without regard to case, and when several edges match only the
        // first is followed.
        var nextEdge = content.Edges.FirstOrDefault(e =>
            e.SourceNodeId == completedNodeId &&
            e.ConnectionType.Equals(edgeType, StringComparison.OrdinalIgnoreCase));

        // No outgoing edge of the right type ends the run: the end of a success path completes it,
        // and a failure with no failure path fails it.
        if (nextEdge is null)
        {
            if (!success)
            {
                var msg = completedNode is not null
                    ? $"'{NodeLabel(completedNode)}' failed and no failure path is defined."
                    : $"Node '{completedNodeId}' failed with no failure path.";
                await Log(exec.Id, $"[STOP] {msg}");
                await FinishAsync(exec, "Failed", msg);
            }
            else
            {
                await Log(exec.Id, "[INFO] Workflow completed successfully.");
                await FinishAsync(exec, "Completed", null);
            }
            return;
        }

        // An edge that points at a node id missing from the content fails the run rather than
        // being skipped.
        var nextNode = content.Nodes.FirstOrDefault(n => n.Id == nextEdge.TargetNodeId);
        if (nextNode is null)
        {
            await Log(exec.Id, $"[ERROR] Target node '{nextEdge.TargetNodeId}' not found.");
            await FinishAsync(exec, "Failed", $"Target node '{nextEdge.TargetNodeId}' not found.");
            return;
        }

        // Trigger and start nodes do no work. Recursing as a success from them moves the run on to
        // whatever they connect to; a cycle made only of such nodes ends at the check above.
        if (nextNode.NodeType is "trigger" or "start")
        {
            await AdvanceAsync(workflowExecutionId, nextNode.Id, success: true);
            return;
        }

        // Bot and queue nodes, and any other type, go through DispatchNodeAsync, which passes
        // unsupported types on as successes.
        await DispatchNodeAsync(exec, nextNode, content);
    }

    public async Task<bool> CancelAsync(string executionId, string workspaceId)
    {
        var exec = await _executions.GetByIdAsync(executionId);
        // Returns false when the run is missing, belongs to another workspace or is not Running,
        // so cancelling twice is harmless.
        if (exec is null || exec.WorkspaceId != workspaceId || exec.Status != "Running") return false;

        // The status is saved before the jobs are cancelled, so AdvanceAsync calls from jobs
        // ending meanwhile are stopped by its Running check.
        exec.Status = "Cancelled";
        exec.FinishedAt = DateTime.UtcNow;
        await _executions.UpdateAsync(exec);
        await Log(exec.Id, "[STOP] Workflow cancelled by user.");

        // A queue node's queue execution is linked by WorkflowExecutionId; its jobs are cancelled
        // through the queue execution, and jobs tied directly to the workflow below.
        var nestedQueue = await _queueExecs.GetActiveByWorkflowExecutionAsync(executionId);
        if (nestedQueue is not null)
        {
            nestedQueue.Status = "Cancelled";
            nestedQueue.FinishedAt = DateTime.UtcNow;
            await _queueExecs.UpdateAsync(nestedQueue);
            foreach (var j in await _jobs.GetActiveByQueueExecutionAsync(nestedQueue.Id))
                await _jobs.CancelByIdAsync(j.Id);
        }

        foreach (var j in await _jobs.GetActiveByWorkflowExecutionAsync(executionId))
            await _jobs.CancelByIdAsync(j.Id);

        _logger.LogInformation("Workflow execution {Exec} cancelled.", executionId[..8]);
        return true;
    }

    // ── Node dispatch ─────────────────────────────────────────────────────────

    private async Task DispatchNodeAsync(WorkflowExecution exec, WorkflowNodeDto node, WorkflowContent content)
    {
        // Saved before dispatch so the record names the node whose job is pending, or the node
        // last tried when dispatch fails at once.
        exec.CurrentNodeId = node.Id;
        await _executions.UpdateAsync(exec);

        switch (node.NodeType)
        {
            case "bot":
                await DispatchBotNodeAsync(exec, node);
                break;
            case "queue":
                await DispatchQueueNodeAsync(exec, node);
                break;
            // Unsupported node types do no work and pass the run on as if they succeeded.
            default:
                _logger.LogWarning("Workflow {Exec}: skipping unsupported node type '{Type}'",
                    exec.Id[..8], node.NodeType);
                await Log(exec.Id, $"[SKIP] Node type '{node.NodeType}' not supported — skipping.");
                await AdvanceAsync(exec.Id, node.Id, success: true);
                break;
        }
    }

    // ── Bot node ──────────────────────────────────────────────────────────────

    private async Task DispatchBotNodeAsync(WorkflowExecution exec, WorkflowNodeDto node)
    {
        // Label for log lines, falling back from bot name to bot id to node id.
        var label = node.BotName ?? node.BotId ?? node.Id;
        var useRunner = !string.IsNullOrEmpty(node.RunnerId);
        var hasGroup = !string.IsNullOrEmpty(node.RunnerGroupId);
        // A bot node needs a bot and a runner or group; when both a runner and a group are set,
        // the group branch below is taken.
        if (string.IsNullOrEmpty(node.BotId) || (!useRunner && !hasGroup))
        {
            await Log(exec.Id, $"[ERROR] Bot node '{label}' has no bot or runner/group configured.");
            await AdvanceAsync(exec.Id, node.Id, success: false);
            return;
        }

        var bot = await _bots.GetByIdAsync(node.BotId, exec.WorkspaceId);
        if (bot is null)
        {
            await Log(exec.Id, $"[ERROR] Bot '{label}' not found.");
            await AdvanceAsync(exec.Id, node.Id, success: false);
            return;
        }

        // An execution environment string that does not parse falls back to Dev.
        var assetEnv = Enum.TryParse<AssetEnvironment>(exec.AssetEnvironment, out var parsedEnv) ? parsedEnv : AssetEnvironment.Dev;

        var wfVars = ExtractWorkflowVars(exec.ContentJson);
        string payload;

        if (hasGroup)
        {
            var group = await _runnerGroups.GetByIdAsync(node.RunnerGroupId!, exec.WorkspaceId, default);
            if (group is null)
            {
                await Log(exec.Id, $"[ERROR] Runner group '{node.RunnerName ?? node.RunnerGroupId}' not found.");
                await AdvanceAsync(exec.Id, node.Id, success: false);
                return;
            }
            // The group payload is built plain; the encrypted variant below is keyed to one
            // runner's ApiKeyHash, which a group job does not have.
            payload = await _payloadBuilder.BuildPlainPayloadAsync(
                exec.WorkspaceId, bot, wfVars, assetEnvironment: assetEnv);

            // RunnerId stays null; the job is addressed through RunnerGroupId.
            var groupJob = new RunnerJob
            {
                RunnerId = null,
                RunnerGroupId = group.Id,
                RunnerName = $"Group: {group.Name}",
                TargetType = "Bot",
                TargetId = bot.Id,
                TargetName = bot.Name,
                Payload = payload,
                PayloadEncrypted = false,
                WorkflowExecutionId = exec.Id,
                WorkflowNodeId = node.Id,
                AssetEnvironment = exec.AssetEnvironment,
            };
            await _jobs.CreateAsync(groupJob);
            await Log(exec.Id, $"[RUN] Bot '{label}' → group '{group.Name}' (job {groupJob.Id[..8]})");
            _logger.LogInformation("Workflow {Exec}: dispatched bot job {JobId} for '{Bot}' to group '{Group}'",
                exec.Id[..8], groupJob.Id[..8], label, group.Name);
            // Nothing advances here: the run waits until AdvanceAsync is called for this node with
            // the job's outcome.
            return;
        }

        var runner = await _runners.GetByIdAsync(node.RunnerId!, exec.WorkspaceId);
        if (runner is null)
        {
            await Log(exec.Id, $"[ERROR] Runner '{node.RunnerName ?? node.RunnerId}' not found.");
            await AdvanceAsync(exec.Id, node.Id, success: false);
            return;
        }

        // The payload is encrypted with the chosen runner's ApiKeyHash.
        payload = await _payloadBuilder.BuildEncryptedPayloadAsync(
            exec.WorkspaceId, bot, runner.ApiKeyHash, wfVars, assetEnvironment: assetEnv);

        var job = new RunnerJob
        {
            RunnerId = runner.Id,
            RunnerName = runner.Name,
            TargetType = "Bot",
            TargetId = bot.Id,
            TargetName = bot.Name,
            Payload = payload,
            WorkflowExecutionId = exec.Id,
            WorkflowNodeId = node.Id,
            AssetEnvironment = exec.AssetEnvironment,
        };
        await _jobs.CreateAsync(job);
        await Log(exec.Id, $"[RUN] Bot '{label}' → runner '{runner.Name}' (job {job.Id[..8]})");
        _logger.LogInformation("Workflow {Exec}: dispatched bot job {JobId} for '{Bot}'",
            exec.Id[..8], job.Id[..8], label);
    }

    /// <summary>
    /// Turns workflow variables into job variables keyed as WORKFLOW_VAR_ plus the upper-cased
    /// name. Example: a variable "count" with no initial value becomes WORKFLOW_VAR_COUNT = "".
    /// Returns null for empty content, no variables or unreadable JSON; names differing only in
    /// case share one key, and the later one wins.
    /// </summary>
    private static Dictionary<string, string>? ExtractWorkflowVars(string contentJson)
    {
        if (string.IsNullOrEmpty(contentJson)) return null;
        try
        {
            var content = JsonSerializer.Deserialize<WorkflowContent>(contentJson, Json);
            if (content?.Variables is not { Count: > 0 }) return null;
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in content.Variables)
                if (!string.IsNullOrEmpty(v.Name))
                    dict[$"WORKFLOW_VAR_{v.Name.ToUpperInvariant()}"] = v.InitialValue ?? "";
            return dict;
        }
        catch { return null; }
    }

    // ── Queue node ────────────────────────────────────────────────────────────

    private async Task DispatchQueueNodeAsync(WorkflowExecution exec, WorkflowNodeDto node)
    {
        var label = node.QueueName ?? node.QueueId ?? node.Id;
        if (string.IsNullOrEmpty(node.QueueId))
        {
            await Log(exec.Id, $"[ERROR] Queue node '{label}' has no queue configured.");
            await AdvanceAsync(exec.Id, node.Id, success: false);
            return;
        }

        var queue = await _queues.GetByIdAsync(node.QueueId, exec.WorkspaceId);
        // A missing, disabled or itemless queue takes the failure path instead of starting an
        // empty run.
        if (queue is null || !queue.IsEnabled || queue.Items.Count == 0)
        {
            await Log(exec.Id, $"[ERROR] Queue '{label}' unavailable or empty.");
            await AdvanceAsync(exec.Id, node.Id, success: false);
            return;
        }

        // WorkflowExecutionId and WorkflowNodeId link the queue run back to this node, which is
        // how CancelAsync finds it.
        var qExec = new QueueExecution
        {
            WorkspaceId = exec.WorkspaceId,
            QueueId = queue.Id,
            QueueName = queue.Name,
            TotalItems = queue.Items.Count,
            TriggeredBy = $"Workflow:{exec.WorkflowName}",
            NextItemOrder = 1,
            CurrentAttempt = 1,
            WorkflowExecutionId = exec.Id,
            WorkflowNodeId = node.Id,
        };
        await _queueExecs.CreateAsync(qExec);

        // The cascade starts from the lowest Order value, e.g. 3 for items ordered 3 and 5.
        var firstItem = queue.Items.OrderBy(i => i.Order).First();
        // The run starts as a queue run does (JobDispatchService.StartQueueAsync), with the queue's
        // environment; the dispatch service is resolved here because it depends on this service.
        await _services.GetRequiredService<IJobDispatchService>().DispatchCascadeAsync(qExec, queue, firstItem.Order);
        await Log(exec.Id, $"[RUN] Queue '{label}' started ({queue.Items.Count} items, exec {qExec.Id[..8]})");
        _logger.LogInformation("Workflow {Exec}: started queue execution {QExec} for '{Queue}'",
            exec.Id[..8], qExec.Id[..8], label);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private async Task FinishAsync(WorkflowExecution exec, string status, string? error)
    {
        // Updates the instance passed in and saves it; a null error clears any earlier message.
        exec.Status = status;
        exec.FinishedAt = DateTime.UtcNow;
        exec.ErrorMessage = error;
        await _executions.UpdateAsync(exec);
        _logger.LogInformation("Workflow {Exec} ({Name}) finished: {Status}",
            exec.Id[..8], exec.WorkflowName, status);
    }

    /// <summary>
    /// Each log line gets a UTC HH:mm:ss prefix and a trailing newline, so appended lines stay
    /// separate.
    /// </summary>
    private Task Log(string execId, string message) =>
        _executions.AppendLogAsync(execId, $"[{DateTime.UtcNow:HH:mm:ss}] {message}\n");

    /// <summary>
    /// Picks the first set name among bot, queue, trigger and sub-workflow, then falls back to the
    /// node type.
    /// </summary>
    private static string NodeLabel(WorkflowNodeDto n) =>
        n.BotName ?? n.QueueName ?? n.TriggerName ?? n.SubWorkflowName ?? n.NodeType;

    /// <summary>
    /// Breadth-first search from every node with no incoming edge, following edges other than
    /// Failure, returning the first bot or queue reached. Example: trigger T → start S → bot B;
    /// only T has in-degree 0, T enqueues S, S enqueues B, and B is returned. A graph where every
    /// node has an incoming edge starts with an empty queue and returns null.
    /// </summary>
    private static WorkflowNodeDto? FindFirstExecutableNode(WorkflowContent content)
    {
        var inDegree = content.Nodes.ToDictionary(n => n.Id, _ => 0);
        foreach (var e in content.Edges)
            if (inDegree.ContainsKey(e.TargetNodeId)) inDegree[e.TargetNodeId]++;

        var queue = new Queue<string>(inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var nodeMap = content.Nodes.ToDictionary(n => n.Id);
        var visited = new HashSet<string>();
        var adjacency = content.Nodes.ToDictionary(n => n.Id, _ => new List<string>());
        foreach (var e in content.Edges)
            if (adjacency.ContainsKey(e.SourceNodeId) && e.ConnectionType != "Failure")
                adjacency[e.SourceNodeId].Add(e.TargetNodeId);

        while (queue.Count > 0)
        {
            var nodeId = queue.Dequeue();
            // Skipping visited ids keeps cycles in the graph from looping the search.
            if (!visited.Add(nodeId)) continue;
            // Edge targets that are not nodes are enqueued but skipped here.
            if (!nodeMap.TryGetValue(nodeId, out var node)) continue;
            if (node.NodeType is "bot" or "queue") return node;
            foreach (var next in adjacency[nodeId]) queue.Enqueue(next);
        }
        return null;
    }
}
