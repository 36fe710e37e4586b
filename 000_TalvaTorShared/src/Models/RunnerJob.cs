namespace TalvaTor.Shared.Models;

/// <summary>
/// One job handed to a runner (one row of runner_jobs). Status is the stored text: "Pending",
/// "Running", "Completed", "Failed" or "Cancelled".
/// </summary>
public class RunnerJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>Null for a group job that no runner has claimed yet.</summary>
    public string? RunnerId { get; set; }
    public string? RunnerGroupId { get; set; }
    public string RunnerName { get; set; } = "";
    public string TargetType { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string TargetName { get; set; } = "";
    /// <summary>The <see cref="RunnerJobPayload"/> JSON, encrypted or plain (see <see cref="PayloadEncrypted"/>).</summary>
    public string Payload { get; set; } = "";
    /// <summary>
    /// True (the default, as the column's backfill) when <see cref="Payload"/> is already encrypted
    /// for its runner; false for a plain payload that is encrypted when a runner claims it.
    /// </summary>
    public bool PayloadEncrypted { get; set; } = true;
    public string Status { get; set; } = "Pending";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public int? ExitCode { get; set; }
    public string? LogTail { get; set; }
    public string? QueueExecutionId { get; set; }
    public int QueueItemOrder { get; set; }
    public int AttemptNumber { get; set; } = 1;
    public string? WorkflowExecutionId { get; set; }
    public string? WorkflowNodeId { get; set; }
    public bool IsDryRun { get; set; }
    /// <summary>Name of the <see cref="Models.AssetEnvironment"/> the job runs against.</summary>
    public string AssetEnvironment { get; set; } = "Dev";
    /// <summary>Bot version recorded at dispatch; 0 = not recorded.</summary>
    public int BotVersion { get; set; }
    public string? ReportedHash { get; set; }
    public bool? HashMatched { get; set; }
    public string? ActionTallyJson { get; set; }
    public double? TimeSavedSeconds { get; set; }
}
