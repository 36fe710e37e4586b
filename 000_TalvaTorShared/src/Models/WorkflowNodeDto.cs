using System.Text.Json.Serialization;

namespace TalvaTor.Shared.Models;

/// <summary>
/// One node of a <see cref="WorkflowContent"/>. NodeType is the editor's text ("bot", "queue",
/// …); only the fields of that type are set. X, Y and Connectors are the editor layout.
/// </summary>
public class WorkflowNodeDto
{
    [JsonPropertyName("id")]                public string Id { get; set; } = "";
    [JsonPropertyName("nodeType")]          public string NodeType { get; set; } = "";
    [JsonPropertyName("x")]                 public double X { get; set; }
    [JsonPropertyName("y")]                 public double Y { get; set; }
    [JsonPropertyName("triggerId")]         public string? TriggerId { get; set; }
    [JsonPropertyName("triggerName")]       public string? TriggerName { get; set; }
    [JsonPropertyName("botId")]             public string? BotId { get; set; }
    [JsonPropertyName("botName")]           public string? BotName { get; set; }
    [JsonPropertyName("runnerId")]          public string? RunnerId { get; set; }
    [JsonPropertyName("runnerGroupId")]     public string? RunnerGroupId { get; set; }
    [JsonPropertyName("runnerName")]        public string? RunnerName { get; set; }
    [JsonPropertyName("queueId")]           public string? QueueId { get; set; }
    [JsonPropertyName("queueName")]         public string? QueueName { get; set; }
    [JsonPropertyName("subWorkflowId")]     public string? SubWorkflowId { get; set; }
    [JsonPropertyName("subWorkflowName")]   public string? SubWorkflowName { get; set; }
    /// <summary>Inputs a wait node needs; 2 when the JSON omits it, as in the editor.</summary>
    [JsonPropertyName("requiredBotsCount")] public int RequiredBotsCount { get; set; } = 2;
    [JsonPropertyName("connectors")]        public List<WorkflowConnectorDto> Connectors { get; set; } = new();
}
