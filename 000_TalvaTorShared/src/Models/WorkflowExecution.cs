namespace TalvaTor.Shared.Models;

/// <summary>
/// One run of a workflow (one row of workflow_executions). ContentJson is the workflow content as
/// it was when the run started; Status is the stored text ("Running" is the DB default).
/// </summary>
public class WorkflowExecution
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string WorkflowId { get; set; } = "";
    public string WorkflowName { get; set; } = "";
    public string Status { get; set; } = "Running";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? LogTail { get; set; }
    public string? CurrentNodeId { get; set; }
    public string ContentJson { get; set; } = "{}";
    /// <summary>Name of the <see cref="Models.AssetEnvironment"/> the run uses.</summary>
    public string AssetEnvironment { get; set; } = "Dev";
}
