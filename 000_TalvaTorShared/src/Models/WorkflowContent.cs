using System.Text.Json.Serialization;

namespace TalvaTor.Shared.Models;

/// <summary>
/// The graph of a workflow: nodes, the edges between them and the workflow variables. The JSON
/// names are the ones the web editor sends and reads (camel-case), so a content saved through the
/// backend comes back unchanged, layout included.
/// </summary>
public class WorkflowContent
{
    [JsonPropertyName("nodes")]     public List<WorkflowNodeDto> Nodes { get; set; } = new();
    [JsonPropertyName("edges")]     public List<WorkflowEdgeDto> Edges { get; set; } = new();
    [JsonPropertyName("variables")] public List<WorkflowVariableDto> Variables { get; set; } = new();
}
