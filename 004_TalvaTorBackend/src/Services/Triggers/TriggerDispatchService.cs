/*
 * Turns a fired trigger into work: each trigger item either enqueues a queue run or creates a
 * runner job for a bot. FireAsync starts one FireItemAsync per item and waits for all of them.
 * Each item looks up its bot, runner group or runner, always scoped by the trigger's workspace,
 * and asks JobPayloadBuilder for the job payload. Item failures are logged and never reach the
 * caller, so one bad item does not stop the others.
 */
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.Dispatch;
using TalvaTor.Backend.Services.Queues;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Triggers;

public class TriggerDispatchService : ITriggerDispatchService
{
    private readonly IQueueRepository           _queues;
    private readonly IRunnerRepository          _runners;
    private readonly IRunnerGroupRepository     _runnerGroups;
    private readonly IRunnerJobRepository       _jobs;
    private readonly IBotRepository             _bots;
    private readonly JobPayloadBuilder          _payloadBuilder;
    private readonly ILogger<TriggerDispatchService> _logger;

    public TriggerDispatchService(
        IQueueRepository queues,
        IRunnerRepository runners,
        IRunnerGroupRepository runnerGroups,
        IRunnerJobRepository jobs,
        IBotRepository bots,
        JobPayloadBuilder payloadBuilder,
        ILogger<TriggerDispatchService> logger)
    {
        _queues = queues;
        _runners = runners;
        _runnerGroups = runnerGroups;
        _jobs = jobs;
        _bots = bots;
        _payloadBuilder = payloadBuilder;
        _logger = logger;
    }

    /// <summary>
    /// The source string is passed through unchanged into queue tags and log lines; it never
    /// changes which branch an item takes.
    /// </summary>
    public async Task FireAsync(Trigger trigger, string source)
    {
        if (trigger.Items.Count == 0)
        {
            _logger.LogWarning("Trigger {Id} has no items to fire.", trigger.Id);
            return;
        }
        // Items run concurrently, so there is no ordering between, say, a queue enqueue and a bot
        // job from the same trigger. Task.WhenAll would only throw if FireItemAsync threw, which
        // its catch-all prevents.
        var tasks = trigger.Items.Select(item => FireItemAsync(trigger, item, source));
        await Task.WhenAll(tasks);
    }

    private async Task FireItemAsync(Trigger trigger, TriggerItem item, string source)
    {
        try
        {
            if (item.ItemType == TriggerItemType.Queue)
            {
                // A queue item without a QueueId is skipped without any log entry.
                if (string.IsNullOrEmpty(item.QueueId)) return;
                // The name falls back to the id when QueueName is empty, and the run is tagged
                // "{source}:{triggerId}", so source "manual" and trigger "t1" give "manual:t1".
                await _queues.EnqueueRunAsync(item.QueueId,
                    string.IsNullOrEmpty(item.QueueName) ? item.QueueId : item.QueueName,
                    trigger.WorkspaceId, $"{source}:{trigger.Id}");
                _logger.LogInformation("Trigger {Id} enqueued queue {Queue}", trigger.Id[..8], item.QueueName);
                return;
            }

            var hasRunner = !string.IsNullOrEmpty(item.RunnerId);
            var hasGroup = !string.IsNullOrEmpty(item.RunnerGroupId);
            // Any non-queue item is handled as a bot item and needs a BotId plus at least one of
            // RunnerId or RunnerGroupId.
            if ((!hasRunner && !hasGroup) || string.IsNullOrEmpty(item.BotId))
            {
                _logger.LogWarning("Trigger {Id}: bot item without runner/group or bot.", trigger.Id);
                return;
            }

            var bot = await _bots.GetByIdAsync(item.BotId, trigger.WorkspaceId);
            if (bot is null) { _logger.LogWarning("Bot {Id} not found for trigger {Trigger}.", item.BotId, trigger.Id); return; }

            // When both a group and a runner are set, the group branch runs and RunnerId is
            // ignored.
            if (hasGroup)
            {
                var group = await _runnerGroups.GetByIdAsync(item.RunnerGroupId!, trigger.WorkspaceId);
                if (group is null) { _logger.LogWarning("Group {Id} not found for trigger {Trigger}.", item.RunnerGroupId, trigger.Id); return; }
                // The group job gets a plain payload, PayloadEncrypted false and RunnerId null,
                // because no single runner's ApiKeyHash is available here to build an encrypted
                // envelope.
                var payload = await _payloadBuilder.BuildPlainPayloadAsync(
                    trigger.WorkspaceId, bot, extraEnvVars: null, isDryRun: false,
                    assetEnvironment: trigger.AssetEnvironment);
                var job = new RunnerJob
                {
                    RunnerId      = null,
                    RunnerGroupId = group.Id,
                    RunnerName    = "Group: " + group.Name,
                    TargetType    = "Bot",
                    TargetId      = bot.Id,
                    TargetName    = bot.Name,
                    Payload       = payload,
                    PayloadEncrypted = false,
                    AssetEnvironment = trigger.AssetEnvironment.ToString()
                };
                await _jobs.CreateAsync(job);
                _logger.LogInformation("Trigger {Source} created job {Job} for group {Group} → {Bot}",
                    source, job.Id[..8], group.Name, item.BotName);
                return;
            }

            var runner = await _runners.GetByIdAsync(item.RunnerId!, trigger.WorkspaceId);
            if (runner is null) { _logger.LogWarning("Runner {Id} not found for trigger {Trigger}.", item.RunnerId, trigger.Id); return; }

            // A direct runner job is encrypted with that runner's ApiKeyHash; RunnerName is taken
            // from the trigger item, not from the runner record.
            var envelope = await _payloadBuilder.BuildEncryptedPayloadAsync(
                trigger.WorkspaceId, bot, runner.ApiKeyHash, extraEnvVars: null, isDryRun: false,
                assetEnvironment: trigger.AssetEnvironment);
            var solo = new RunnerJob
            {
                RunnerId   = runner.Id,
                RunnerName = item.RunnerName,
                TargetType = "Bot",
                TargetId   = bot.Id,
                TargetName = bot.Name,
                Payload    = envelope,
                AssetEnvironment = trigger.AssetEnvironment.ToString()
            };
            await _jobs.CreateAsync(solo);
            _logger.LogInformation("Trigger {Source} created job {Job} → {Bot}", source, solo.Id[..8], item.BotName);
        }
        catch (Exception ex)
        {
            // The exception is swallowed here, so the other items of the same trigger continue.
            _logger.LogError(ex, "Error firing trigger item {Id}", trigger.Id);
        }
    }
}
