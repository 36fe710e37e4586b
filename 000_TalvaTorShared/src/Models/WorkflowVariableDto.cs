using System.Text.Json.Serialization;

namespace TalvaTor.Shared.Models;

/// <summary>A workflow variable; each run passes it to bots as WORKFLOW_VAR_&lt;NAME&gt;.</summary>
public class WorkflowVariableDto
{
    [JsonPropertyName("name")]         public string Name { get; set; } = "";
    [JsonPropertyName("type")]         public string Type { get; set; } = "string";
    [JsonPropertyName("initialValue")] public string InitialValue { get; set; } = "";
}
