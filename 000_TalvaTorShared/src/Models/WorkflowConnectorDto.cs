using System.Text.Json.Serialization;

namespace TalvaTor.Shared.Models;

/// <summary>A connection point of a <see cref="WorkflowNodeDto"/> in the editor layout.</summary>
public class WorkflowConnectorDto
{
    [JsonPropertyName("title")]       public string Title { get; set; } = "";
    [JsonPropertyName("orientation")] public string Orientation { get; set; } = "Left";
    [JsonPropertyName("flowType")]    public string FlowType { get; set; } = "Input";
}
