using System.Text.Json.Serialization;

namespace TalvaTor.Shared.Models;

/// <summary>
/// A link between two nodes of a <see cref="WorkflowContent"/>. ConnectionType says when it is
/// followed: "Success", "Failure" or "Value" (compare a variable with an expected value).
/// </summary>
public class WorkflowEdgeDto
{
    [JsonPropertyName("sourceNodeId")]         public string SourceNodeId { get; set; } = "";
    [JsonPropertyName("sourceConnectorIndex")] public int SourceConnectorIndex { get; set; }
    [JsonPropertyName("targetNodeId")]         public string TargetNodeId { get; set; } = "";
    [JsonPropertyName("targetConnectorIndex")] public int TargetConnectorIndex { get; set; }
    [JsonPropertyName("connectionType")]       public string ConnectionType { get; set; } = "Success";
    [JsonPropertyName("variableName")]         public string? VariableName { get; set; }
    [JsonPropertyName("expectedValue")]        public string? ExpectedValue { get; set; }
    [JsonPropertyName("operator")]             public string Operator { get; set; } = "==";
    [JsonPropertyName("isAdvancedMode")]       public bool IsAdvancedMode { get; set; }
    [JsonPropertyName("advancedExpression")]   public string? AdvancedExpression { get; set; }
}
