/*
 * Records for workflow data: a returned workflow with timestamps and optional content, plus
 * requests to save, rename and run one.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Dtos;

public record WorkflowDto(string Id, string Name, DateTime CreatedAt, DateTime UpdatedAt,
    WorkflowContent? Content);

public class SaveWorkflowRequest
{
    public string Name { get; set; } = "";
    public WorkflowContent Content { get; set; } = new();
}

public record RenameWorkflowRequest(string Name);

public record RunWorkflowRequest(string? AssetEnvironment = null);
