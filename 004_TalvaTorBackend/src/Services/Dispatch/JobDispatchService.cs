/*
 * Turns pending executions, queue runs and workflow bot nodes into persisted runner jobs, and
 * moves queue executions forward as those jobs complete. ProcessPendingAsync starts either a queue
 * run or a single bot run. Every job-creating path first checks the workspace owner's block flag
 * and the bot's required OS, then stores a RunnerJob with either a plain group payload or a
 * payload encrypted for one runner. OnJobCompletedAsync reads the job's exit code to retry,
 * continue, pause or finish the owning QueueExecution, and it advances any linked workflow node.
 * Queue state is always re-read from the execution repository before it advances, because pause,
 * cancel and other completions change it meanwhile.
 */
using System.Text.Json;
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Services.Auth;
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.Queues;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Backend.Services.Workflows;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Dispatch;

public class JobDispatchService : IJobDispatchService
{
    private readonly IQueueRepository _queues;
    private readonly IQueueExecutionRepository _queueExecs;
    private readonly IRunnerRepository _runners;
    private readonly IRunnerGroupRepository _runnerGroups;
    private readonly IRunnerJobRepository _jobs;
    private readonly IBotRepository _bots;
    private readonly JobPayloadBuilder _payloadBuilder;
    private readonly IWorkflowExecutorService _workflowExecutor;
    private readonly IWorkspaceAuthRepository _workspaceAuth;
    private readonly IOwnerUsageRepository _ownerUsage;
    private readonly ILogger<JobDispatchService> _logger;

    public JobDispatchService(IQueueRepository queues, IQueueExecutionRepository queueExecs,
        IRunnerRepository runners, IRunnerGroupRepository runnerGroups,
        IRunnerJobRepository jobs, IBotRepository bots, JobPayloadBuilder payloadBuilder,
        IWorkflowExecutorService workflowExecutor, IWorkspaceAuthRepository workspaceAuth,
        IOwnerUsageRepository ownerUsage, ILogger<JobDispatchService> logger)
    {
        _queues = queues; _queueExecs = queueExecs; _runners = runners; _runnerGroups = runnerGroups;
        _jobs = jobs; _bots = bots; _payloadBuilder = payloadBuilder; _workflowExecutor = workflowExecutor;
        _workspaceAuth = workspaceAuth; _ownerUsage = ownerUsage; _logger = logger;
    }

    // The blocking flag lives on the workspace owner's cached usage, keyed by email.
    private async Task<bool> IsBlockedAsync(string workspaceId)
    {
        var members = await _workspaceAuth.GetMembersAsync(workspaceId);
        // Takes the first member whose Role is exactly "Owner". A workspace with no such member is
        // treated as unblocked, and so is an owner with no cached usage.
        var owner = members.FirstOrDefault(m => m.Role == "Owner");
        if (owner is null) return false;
        var cache = await _ownerUsage.GetCachedAsync(owner.Email);
        return cache?.BlockRun ?? false;
    }

    /// <summary>
    /// The runner OS family a bot requires, or null when the bot can be
    /// dispatched to either platform.
    /// </summary>
    private static RunnerOsFamily? RequiredOsFamily(BotAutomationKind kind) => kind switch
    {
        BotAutomationKind.DesktopWindows => RunnerOsFamily.Windows,
        BotAutomationKind.DesktopLinux   => RunnerOsFamily.Linux,
        _                                 => null
    };

    /// <summary>
    /// A runner may only take a bot built for its platform — Windows UI
    /// automation on a Windows runner, Linux automation on a Linux
    /// runner — unless the bot requires no particular OS
    /// (see <see cref="RequiredOsFamily"/>).
    /// </summary>
    private static bool IsOsCompatible(Bot bot, Runner runner)
    {
        // A null requirement (any kind other than DesktopWindows or DesktopLinux) accepts any
        // runner. For example, a DesktopLinux bot on a Windows runner compares Linux with Windows
        // and is rejected.
        var required = RequiredOsFamily(bot.AutomationKind);
        return required is null || runner.OsFamily == required;
    }

    /// <summary>
    /// True when at least one member of the group OS-matches the bot's automation
    /// kind. Lets queue items and bot-to-group dispatch reject a bot the group
    /// can't run (e.g. a Windows UI bot routed to a Linux-only group) before any
    /// bot payload is shipped.
    /// </summary>
    private async Task<bool> IsGroupOsCompatibleAsync(Bot bot, string runnerGroupId)
    {
        var required = RequiredOsFamily(bot.AutomationKind);
        if (required is null) return true;
        var members = await _runnerGroups.GetMembersAsync(runnerGroupId);
        // One matching member is enough for the whole group. A group with no members fails
        // whenever an OS is required, but passes when none is required, because the early return
        // at the previous line skips the lookup.
        return members.Any(m => m.OsFamily == required);
    }

    public async Task ProcessPendingAsync(PendingExecution pending)
    {
        // The match is on exact, case-sensitive strings. Any other TargetType is only logged and
        // produces no job.
        switch (pending.TargetType)
        {
            case "Queue":
                await StartQueueAsync(pending);
                break;
            case "Bot":
                await DispatchStandaloneBotAsync(pending);
                break;
            default:
                _logger.LogWarning("Unknown pending type: {Type}", pending.TargetType);
                break;
        }
    }

    public async Task OnJobCompletedAsync(RunnerJob job)
    {
        // Workflow advancement
        if (!string.IsNullOrEmpty(job.WorkflowExecutionId) && !string.IsNullOrEmpty(job.WorkflowNodeId))
        {
            // Workflow advancement and queue advancement are independent. A job carrying both sets
            // of ids advances its workflow node and then still goes through the queue logic below.
            // Success means exactly exit code 0.
            await _workflowExecutor.AdvanceAsync(job.WorkflowExecutionId, job.WorkflowNodeId, job.ExitCode == 0);
        }

        // Queue advancement
        if (string.IsNullOrEmpty(job.QueueExecutionId)) return;

        var exec = await _queueExecs.GetByIdAsync(job.QueueExecutionId);
        // Completions that arrive after the execution was paused, cancelled or finished are
        // dropped here, so a late job cannot restart a run.
        if (exec is null || exec.Status != "Running") return;

        var queue = await _queues.GetByIdAsync(exec.QueueId, exec.WorkspaceId);
        if (queue is null) { await FinishQueueAsync(exec, "Failed"); return; }

        // The item is found by its Order value rather than its list position. If two items share
        // an Order, the first one in list order is used.
        var item = queue.Items.FirstOrDefault(i => i.Order == job.QueueItemOrder);
        if (item is null) { await FinishQueueAsync(exec, "Failed"); return; }

        var success = job.ExitCode == 0;

        // Continue items were launched without waiting (see DispatchCascadeAsync), so their
        // completion only updates the counters. It never dispatches the next item, because the
        // cascade already moved past it.
        if (item.OnFailure == QueueOnFailure.Continue)
        {
            //  Continua: termina il ramo da solo
            await _queueExecs.IncrementStatsAsync(exec.Id, success ? 1 : 0, success ? 0 : 1, -1);
            var updated = await _queueExecs.GetByIdAsync(exec.Id);
            // The run completes only when the cascade has moved past the last item and no async
            // job is still outstanding. For example, with TotalItems 3, NextItemOrder 4 and
            // PendingAsyncJobs 0, the run finishes as Completed. Whichever of these two conditions
            // becomes true last triggers the finish.
            if (updated?.Status == "Running" && updated.NextItemOrder > updated.TotalItems && updated.PendingAsyncJobs <= 0)
                await FinishQueueAsync(updated, "Completed");
            return;
        }

        //  Stop/Pause: il ciclo sequenziale naturale
        if (success)
        {
            exec.CompletedItems++;
            // NextItemOrder is set from the finished item's Order rather than incremented, and the
            // attempt counter resets for the next item.
            exec.NextItemOrder = item.Order + 1;
            exec.CurrentAttempt  = 1;
            await _queueExecs.UpdateAsync(exec);
            await ContinueQueueAsync(exec, queue, item.DelayAfterSeconds);
        }
        else
        {
            // RetryCount counts extra tries, so RetryCount 2 gives a limit of 3. With that limit,
            // failed attempts 1 and 2 are retried as 2 and 3, and a failed attempt 3 falls
            // through. A negative or zero RetryCount still allows one attempt.
            var attemptsLimit = Math.Max(1, item.RetryCount + 1);
            if (job.AttemptNumber < attemptsLimit)
            {
                // retry this item
                exec.CurrentAttempt = job.AttemptNumber + 1;
                await _queueExecs.UpdateAsync(exec);
                // The retry re-dispatches the same item directly with the incremented attempt
                // number. That number is stored on the new job and read back from
                // job.AttemptNumber on its completion.
                await DispatchQueueItemAsync(exec, queue, item, exec.CurrentAttempt, queue.AssetEnvironment);
            }
            else
            {
                exec.FailedItems++;
                // Only a final failure reaches here. Pause leaves the run resumable, and any other
                // non-Continue setting ends it as Failed.
                if (item.OnFailure == QueueOnFailure.Pause)
                {
                    // onPause: l'esecuzione resta in pausa e si ferma qui.
                    // Resume riprende da ContinueQueueAsync.
                    exec.Status     = "Paused";
                    // FinishedAt marks when the pause began. ResumeQueueExecutionAsync clears it
                    // again. A pause does not go through FinishQueueAsync, so a linked workflow
                    // node is not advanced.
                    exec.FinishedAt = DateTime.UtcNow;
                    await _queueExecs.UpdateAsync(exec);
                }
                else
                {
                    await FinishQueueAsync(exec, "Failed");
                }
            }
        }
    }

    private async Task StartQueueAsync(PendingExecution pending)
    {
        var queue = await _queues.GetByIdAsync(pending.TargetId, pending.WorkspaceId);
        // A missing, disabled or empty queue is only logged, and no QueueExecution row is created.
        if (queue is null || !queue.IsEnabled || queue.Items.Count == 0)
        {
            _logger.LogWarning("Queue {Id} unavailable for execution.", pending.TargetId);
            return;
        }

        var exec = new QueueExecution
        {
            WorkspaceId    = pending.WorkspaceId, QueueId = queue.Id, QueueName = queue.Name,
            TotalItems     = queue.Items.Count, TriggeredBy = pending.RequestedBy ?? "Manual",
            NextItemOrder  = 1, CurrentAttempt = 1
        };
        await _queueExecs.CreateAsync(exec);

        // First() cannot throw, because empty queues were rejected above. The lowest Order is used
        // even when it is not 1.
        var firstItem = queue.Items.OrderBy(i => i.Order).First();
        await DispatchCascadeAsync(exec, queue, firstItem.Order);
    }

    private async Task ContinueQueueAsync(QueueExecution exec, BotQueue queue, int delaySeconds)
    {
        // Leggi stato aggiornato: potrebbe essere cambiato a Paused/Cancelled durante il lavoro
        var current = await _queueExecs.GetByIdAsync(exec.Id);
        // Resume, cancel or pause may have changed the stored status since the caller read it.
        // Only a Running execution continues.
        if (current is null || current.Status != "Running") return;
        exec = current; // usa l'oggetto aggiornato da DB

        if (delaySeconds > 0)
        {
            var execId  = exec.Id;
            var queueId = queue.Id;
            var wsId    = exec.WorkspaceId;
            // The target order is captured now. After the delay, the execution and queue are
            // reloaded by id, and the cascade resumes only if the run is still Running.
            var fromOrder = exec.NextItemOrder;
            // The delayed continuation runs in the background and the caller returns at once. A
            // job completion therefore finishes handling before the next item is dispatched.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                var e = await _queueExecs.GetByIdAsync(execId);
                var q = await _queues.GetByIdAsync(queueId, wsId);
                if (e is not null && q is not null && e.Status == "Running")
                    await DispatchCascadeAsync(e, q, fromOrder);
            });
        }
        else
        {
            await DispatchCascadeAsync(exec, queue, exec.NextItemOrder);
        }
    }

    public async Task DispatchCascadeAsync(QueueExecution exec, BotQueue queue, int fromOrder)
    {
        // Picks the lowest Order at or above fromOrder, so gaps are skipped. For example, orders
        // 1, 3 and 7 with fromOrder 4 select item 7.
        var item = queue.Items.OrderBy(i => i.Order).FirstOrDefault(i => i.Order >= fromOrder);
        if (item is null)
        {
            // With items still running asynchronously, completion is left to OnJobCompletedAsync,
            // where the last Continue job finishes the run.
            if (exec.PendingAsyncJobs <= 0) await FinishQueueAsync(exec, "Completed");
            return;
        }

        // Non-workflow Continue items are fire-and-forget, and the cascade moves straight on to
        // the next item. Every other item waits for its job to complete.
        if (item.OnFailure == QueueOnFailure.Continue && item.ItemType != QueueItemType.Workflow)
        {
            // Dispatch asincrono: lancia e continua subito
            await DispatchQueueItemAsync(exec, queue, item, 1, queue.AssetEnvironment);
            // DispatchQueueItemAsync can finish the run as Failed, for example when the bot is
            // missing, sometimes through a reloaded copy. The stored state is re-read so the
            // cascade does not advance a finished run and keeps counters changed meanwhile.
            var current = await _queueExecs.GetByIdAsync(exec.Id);
            if (current is null || current.Status != "Running") return;
            exec = current;
            // Marks one more outstanding async job and points NextItemOrder past this item before
            // continuing. The launched job's completion later decrements the counter.
            exec.PendingAsyncJobs++;
            exec.NextItemOrder  = item.Order + 1;
            exec.CurrentAttempt = 1;
            await _queueExecs.UpdateAsync(exec);
            await ContinueQueueAsync(exec, queue, item.DelayAfterSeconds);
        }
        else
        {
            // Dispatch sincrono: aspetta il job corrente prima di procedere
            await DispatchQueueItemAsync(exec, queue, item, 1, queue.AssetEnvironment);
            // OnJobCompletedAsync gestisce il resto
        }
    }

    private async Task DispatchQueueItemAsync(QueueExecution exec, BotQueue queue, QueueItem item, int attempt,
        AssetEnvironment assetEnv = AssetEnvironment.Dev)
    {
        if (item.ItemType == QueueItemType.Workflow)
        {
            _logger.LogWarning("Workflow in queue not yet supported: {Name}", item.WorkflowName);
            exec.SkippedItems++;
            exec.NextItemOrder  = item.Order + 1;
            exec.CurrentAttempt = 1;
            await _queueExecs.UpdateAsync(exec);
            await ContinueQueueAsync(exec, queue, 0);
            return;
        }

        bool hasRunner = !string.IsNullOrEmpty(item.RunnerId);
        bool hasGroup  = !string.IsNullOrEmpty(item.RunnerGroupId);
        // Besides BotFilePath, the item needs a runner or a group. An item that fails this check
        // ends the whole run as Failed, whatever its OnFailure setting.
        if ((!hasRunner && !hasGroup) || string.IsNullOrEmpty(item.BotFilePath))
        {
            _logger.LogWarning("Queue item without runner/group or bot: order={Order}", item.Order);
            await FinishQueueAsync(exec, "Failed");
            return;
        }

        var bot = await _bots.GetByIdAsync(item.BotId!, exec.WorkspaceId);
        if (bot is null)
        {
            _logger.LogWarning("Bot {Id} not found for queue item.", item.BotId);
            await FinishQueueAsync(exec, "Failed");
            return;
        }

        // Both a runner id and a group id may be passed. CreateRunnerJobAsync takes the group path
        // whenever a group id is present, so the group wins for queue items.
        await CreateRunnerJobAsync(
            exec.WorkspaceId,
            hasRunner ? item.RunnerId! : null,
            hasGroup ? item.RunnerGroupId! : null,
            item.RunnerName,
            bot,
            exec.Id,
            item.Order,
            attempt,
            assetEnv);
    }

    private async Task DispatchStandaloneBotAsync(PendingExecution pending)
    {
        var bot = await _bots.GetByIdAsync(pending.TargetId, pending.WorkspaceId);
        if (bot is null) { _logger.LogWarning("Bot {Id} not found.", pending.TargetId); return; }
        // A standalone bot needs a runner or a group. Unlike queue items, a bot that has both is
        // sent to its explicit runner, because the group branch below requires RunnerId to be
        // empty.
        if (string.IsNullOrEmpty(bot.RunnerId) && string.IsNullOrEmpty(bot.RunnerGroupId)) { _logger.LogWarning("Bot {Id} has no associated runner or group.", pending.TargetId); return; }
        // If the bot is locked to a group only (no explicit runner), dispatch to the group.
        if (!string.IsNullOrEmpty(bot.RunnerGroupId) && string.IsNullOrEmpty(bot.RunnerId))
        {
            // Standalone runs have no queue execution, so they use order 0 and attempt 1. The
            // runner name is empty here because the group job builds its own name.
            await CreateRunnerJobAsync(pending.WorkspaceId, null, bot.RunnerGroupId, "", bot, null, 0, 1);
            return;
        }
        var runner = await _runners.GetByIdAsync(bot.RunnerId!, pending.WorkspaceId);
        // A missing runner ends the standalone dispatch silently, without a log entry.
        if (runner is null) return;
        await CreateRunnerJobAsync(pending.WorkspaceId, runner.Id, null, runner.Name,
            bot, null, 0, 1);
    }

    /// <param name="runnerId">Target runner. Null when targeting a group.</param>
    /// <param name="runnerGroupId">Target group. Null when targeting a specific runner.</param>
    private async Task CreateRunnerJobAsync(string workspaceId, string? runnerId, string? runnerGroupId,
        string runnerName, Bot bot, string? queueExecutionId, int queueItemOrder,
        int attempt, AssetEnvironment assetEnv = AssetEnvironment.Dev,
        string? inlineScript = null)
    {
        // The block check comes before any lookup. For queue items, a blocked workspace fails the
        // whole execution. Standalone calls just return with no job.
        if (await IsBlockedAsync(workspaceId))
        {
            _logger.LogWarning("Dispatch blocked (BLOCK_RUN) — workspace={Workspace} bot={Bot}", workspaceId, bot.Id);
            if (queueExecutionId is not null)
            {
                var exec = await _queueExecs.GetByIdAsync(queueExecutionId);
                if (exec is not null) await FinishQueueAsync(exec, "Failed");
            }
            return;
        }
        // The group path builds a plain payload and marks it PayloadEncrypted = false. The runner
        // path below encrypts with one runner's ApiKeyHash, and no single runner is chosen here.
        if (!string.IsNullOrEmpty(runnerGroupId))
        {
            var group = await _runnerGroups.GetByIdAsync(runnerGroupId, workspaceId);
            if (group is null)
            {
                _logger.LogWarning("Runner group {Id} not found.", runnerGroupId);
                if (queueExecutionId is not null)
                {
                    var exec = await _queueExecs.GetByIdAsync(queueExecutionId);
                    if (exec is not null) await FinishQueueAsync(exec, "Failed");
                }
                return;
            }

            // Reject OS-incompatible groups before building the payload.
            if (!await IsGroupOsCompatibleAsync(bot, group.Id))
            {
                _logger.LogWarning(
                    "Dispatch rejected: no member of group {Group} matches bot {Bot}'s required OS ({Kind}).",
                    group.Id, bot.Id, bot.AutomationKind);
                if (queueExecutionId is not null)
                {
                    var exec = await _queueExecs.GetByIdAsync(queueExecutionId);
                    if (exec is not null) await FinishQueueAsync(exec, "Failed");
                }
                return;
            }

            var plainPayload = await _payloadBuilder.BuildPlainPayloadAsync(workspaceId, bot, assetEnvironment: assetEnv, inlineScript: inlineScript);
            var groupJob = new RunnerJob
            {
                RunnerId            = null,
                RunnerGroupId       = group.Id,
                RunnerName          = $"Group: {group.Name}",
                TargetType          = "Bot",
                TargetId            = bot.Id,
                TargetName          = bot.Name,
                Payload             = plainPayload,
                PayloadEncrypted    = false,
                QueueExecutionId    = queueExecutionId,
                QueueItemOrder      = queueItemOrder,
                AttemptNumber       = attempt,
                AssetEnvironment    = assetEnv.ToString(),
                BotVersion          = bot.ArtifactVersion,
            };
            await _jobs.CreateAsync(groupJob);
            _logger.LogInformation("Job {JobId} created for group {Group} ({Bot})",
                groupJob.Id[..8], group.Name, bot.Name);
            return;
        }

        // This line is reached only when no group id was given, so callers must supply a runner id
        // in that case.
        var runner = await _runners.GetByIdAsync(runnerId!, workspaceId);
        if (runner is null)
        {
            _logger.LogWarning("Runner {Id} not found.", runnerId);
            if (queueExecutionId is not null)
            {
                var exec = await _queueExecs.GetByIdAsync(queueExecutionId);
                if (exec is not null) await FinishQueueAsync(exec, "Failed");
            }
            return;
        }

        // Defense-in-depth: a runner must never receive a bot built for the other platform.
        if (!IsOsCompatible(bot, runner))
        {
            _logger.LogWarning(
                "Dispatch rejected: runner {Runner} ({OsFamily}) does not match bot {Bot}'s required OS ({Kind}).",
                runner.Id, runner.OsFamily, bot.Id, bot.AutomationKind);
            if (queueExecutionId is not null)
            {
                var exec = await _queueExecs.GetByIdAsync(queueExecutionId);
                if (exec is not null) await FinishQueueAsync(exec, "Failed");
            }
            return;
        }

        // The payload is encrypted with this runner's ApiKeyHash, which ties it to that one
        // runner.
        var encPayload = await _payloadBuilder.BuildEncryptedPayloadAsync(workspaceId, bot, runner.ApiKeyHash, assetEnvironment: assetEnv, inlineScript: inlineScript);
        var job = new RunnerJob
        {
            RunnerId         = runner.Id,
            RunnerName       = runnerName,
            TargetType       = "Bot",
            TargetId         = bot.Id,
            TargetName       = bot.Name,
            Payload          = encPayload,
            QueueExecutionId = queueExecutionId,
            QueueItemOrder   = queueItemOrder,
            AttemptNumber    = attempt,
            AssetEnvironment = assetEnv.ToString(),
            BotVersion       = bot.ArtifactVersion,
        };
        await _jobs.CreateAsync(job);
        _logger.LogInformation("Job {JobId} created for runner {Runner} ({Bot})", job.Id[..8], runner.Name, bot.Name);
    }

    /// <summary>
    /// Workflow variant of <see cref="DispatchBotAsync"/> that builds a job, persists it,
    /// and returns it without changing the bot's runner. Used by the workflow executor
    /// for bot nodes, with the same blocked check, OS check, encrypted payload and logging.
    /// </summary>
    public async Task<RunnerJob?> DispatchBotToRunnerAsync(string workspaceId, string botId,
        string runnerId, AssetEnvironment assetEnvironment = AssetEnvironment.Dev)
    {
        if (await IsBlockedAsync(workspaceId))
        {
            _logger.LogWarning("Dispatch blocked (BLOCK_RUN) — workspace={Workspace} bot={Bot}", workspaceId, botId);
            return null;
        }
        var bot = await _bots.GetByIdAsync(botId, workspaceId);
        if (bot is null) return null;
        var runner = await _runners.GetByIdAsync(runnerId, workspaceId);
        if (runner is null) return null;

        // Reject OS-incompatible dispatch (workflow node targeting the wrong runner).
        if (!IsOsCompatible(bot, runner))
        {
            _logger.LogWarning(
                "Dispatch rejected: runner {Runner} ({OsFamily}) does not match bot {Bot}'s required OS ({Kind}).",
                runner.Id, runner.OsFamily, bot.Id, bot.AutomationKind);
            return null;
        }

        var payload = await _payloadBuilder.BuildEncryptedPayloadAsync(
            workspaceId, bot, runner.ApiKeyHash, assetEnvironment: assetEnvironment);
        var job = new RunnerJob
        {
            RunnerId         = runner.Id,
            RunnerName       = runner.Name,
            TargetType       = "Bot",
            TargetId         = bot.Id,
            TargetName       = bot.Name,
            Payload          = payload,
            AssetEnvironment = assetEnvironment.ToString(),
            BotVersion       = bot.ArtifactVersion,
        };
        await _jobs.CreateAsync(job);
        _logger.LogInformation("Job {JobId} created for runner {Runner} ({Bot}) via workflow",
            job.Id[..8], runner.Name, bot.Name);
        return job;
    }

    /// <summary>
    /// Dispatch a hash-check job for a bot whose artifacts use the hash backend.
    /// </summary>
    public async Task<RunnerJob?> DispatchHashCheckAsync(string workspaceId, string botId, string runnerId)
    {
        var bot = await _bots.GetByIdAsync(botId, workspaceId);
        // Only bots whose ArtifactBackend is RunnerLocal get a hash-check job. The payload uses
        // the builder's default asset environment.
        if (bot is null || bot.ArtifactBackend != ArtifactBackend.RunnerLocal) return null;
        var runner = await _runners.GetByIdAsync(runnerId, workspaceId);
        if (runner is null) return null;

        var payload = await _payloadBuilder.BuildEncryptedPayloadAsync(
            workspaceId, bot, runner.ApiKeyHash);
        var job = new RunnerJob
        {
            RunnerId   = runner.Id,
            RunnerName = runner.Name,
            TargetType = "HashCheck",
            TargetId   = bot.Id,
            TargetName = bot.Name,
            Payload    = payload,
            BotVersion = bot.ArtifactVersion,
        };
        await _jobs.CreateAsync(job);
        _logger.LogInformation("HashCheck job {JobId} created for runner {Runner} ({Bot})",
            job.Id[..8], runner.Name, bot.Name);
        return job;
    }

    public async Task<bool> ResumeQueueExecutionAsync(string execId, string workspaceId)
    {
        var exec = await _queueExecs.GetByIdAsync(execId);
        // The workspace check keeps one workspace from resuming another's execution. Only Paused
        // runs qualify.
        if (exec is null || exec.WorkspaceId != workspaceId || exec.Status != "Paused") return false;

        var queue = await _queues.GetByIdAsync(exec.QueueId, workspaceId);
        if (queue is null) return false;

        exec.Status     = "Running";
        exec.FinishedAt = null;
        await _queueExecs.UpdateAsync(exec);
        // The cascade restarts at NextItemOrder, and a failed item never advanced it. Resuming
        // therefore re-runs the failed item, starting again from attempt 1, with no delay.
        await ContinueQueueAsync(exec, queue, 0);
        _logger.LogInformation("Queue execution {ExecId} resumed.", execId[..8]);
        return true;
    }

    public async Task<bool> CancelQueueExecutionAsync(string execId, string workspaceId)
    {
        var exec = await _queueExecs.GetByIdAsync(execId);
        // Only Running or Paused executions can be cancelled. Finished ones return false.
        if (exec is null || exec.WorkspaceId != workspaceId || (exec.Status != "Running" && exec.Status != "Paused"))
            return false;

        exec.Status     = "Cancelled";
        exec.FinishedAt = DateTime.UtcNow;
        await _queueExecs.UpdateAsync(exec);

        // Abort every live job of this execution: queued/pulled ones must not be
        // picked up, and a parallel "Continue" branch can leave more than one
        // row active at once.
        var activeJobs = await _jobs.GetActiveByQueueExecutionAsync(exec.Id);
        foreach (var job in activeJobs)
            await _jobs.CancelByIdAsync(job.Id);

        // A linked workflow execution is cancelled as well, keyed by the same workspace.
        if (!string.IsNullOrEmpty(exec.WorkflowExecutionId))
            await _workflowExecutor.CancelAsync(exec.WorkflowExecutionId, workspaceId);

        _logger.LogInformation("Queue execution {ExecId} cancelled ({Count} active job(s) cancelled).",
            execId[..8], activeJobs.Count);
        return true;
    }

    public async Task<RunnerJob?> DispatchBotAsync(string workspaceId, string botId, string runnerId,
        bool isDryRun = false, AssetEnvironment assetEnvironment = AssetEnvironment.Dev,
        string? inlineScript = null, int? overrideVersion = null)
    {
        if (await IsBlockedAsync(workspaceId))
        {
            _logger.LogWarning("Dispatch blocked (BLOCK_RUN) — workspace={Workspace} bot={Bot}", workspaceId, botId);
            return null;
        }

        var bot = await _bots.GetByIdAsync(botId, workspaceId);
        if (bot is null) return null;
        // Dispatching rebinds the bot to this runner and saves it before the runner is looked up.
        // The saved assignment therefore stays even when the call returns null later.
        bot.RunnerId = runnerId;
        await _bots.SaveAsync(bot);
        var runner = await _runners.GetByIdAsync(runnerId, workspaceId);
        if (runner is null) return null;

        // Defense-in-depth: reject before building the payload.
        if (!IsOsCompatible(bot, runner))
        {
            _logger.LogWarning(
                "Dispatch rejected: runner {Runner} ({OsFamily}) does not match bot {Bot}'s required OS ({Kind}).",
                runner.Id, runner.OsFamily, bot.Id, bot.AutomationKind);
            return null;
        }

        var payload = await _payloadBuilder.BuildEncryptedPayloadAsync(
            workspaceId, bot, runner.ApiKeyHash, isDryRun: isDryRun, assetEnvironment: assetEnvironment,
            inlineScript: inlineScript);

        var job = new RunnerJob
        {
            RunnerId         = runner.Id,
            RunnerName       = runner.Name,
            TargetType       = "Bot",
            TargetId         = bot.Id,
            TargetName       = bot.Name,
            Payload          = payload,
            IsDryRun         = isDryRun,
            AssetEnvironment = assetEnvironment.ToString(),
            BotVersion       = overrideVersion ?? bot.ArtifactVersion,
        };
        await _jobs.CreateAsync(job);
        _logger.LogInformation("Job {JobId} created for runner {Runner} ({Bot}){DryRun}",
            job.Id[..8], runner.Name, bot.Name, isDryRun ? " [DRY-RUN]" : "");
        return job;
    }

    private async Task FinishQueueAsync(QueueExecution exec, string status)
    {
        // This guard makes finishing idempotent. A second call, or a call on a Paused or Cancelled
        // run, changes nothing and does not advance the workflow twice.
        if (exec.Status != "Running") return;
        exec.Status = status;
        exec.FinishedAt = DateTime.UtcNow;
        await _queueExecs.UpdateAsync(exec);
        _logger.LogInformation("Queue {Name} finished: {Status}", exec.QueueName, status);

        // Advance the workflow node that launched this queue, if any.
        if (!string.IsNullOrEmpty(exec.WorkflowExecutionId))
            await _workflowExecutor.AdvanceAsync(exec.WorkflowExecutionId, exec.WorkflowNodeId ?? "", status == "Completed");
    }
}
