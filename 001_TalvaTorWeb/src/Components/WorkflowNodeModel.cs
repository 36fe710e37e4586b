using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;
using System.Collections.Generic;

namespace TalvaTor.Web.Components;

/// <summary>
/// FlowType "Output" gives the output port style; any other value, or a missing entry, is styled as
/// an input.
/// </summary>
public record WfPortInfo(string Title, string FlowType);

public class WorkflowNodeModel : NodeModel
{
    // Title and flow type of each port, in positional order
    public List<WfPortInfo> PortInfos { get; } = new();

    /// <summary>
    /// NodeType picks the icon, title, subtitle and CSS class in the node widget; unknown types
    /// show a bullet and the raw type as title.
    /// </summary>
    public WorkflowNodeModel(string id, string nodeType, Blazor.Diagrams.Core.Geometry.Point position)
        : base(id, position)
    {
        NodeType = nodeType;
    }

    public string NodeType { get; set; } = "start";

    // Run Bot fields
    public string BotId { get; set; } = "";
    public string BotName { get; set; } = "";
    /// <summary>Non-empty when targeting a specific runner. Mutually exclusive with RunnerGroupId.</summary>
    public string RunnerId { get; set; } = "";
    /// <summary>Non-empty when targeting a runner group. Mutually exclusive with RunnerId.</summary>
    public string RunnerGroupId { get; set; } = "";
    public string RunnerName { get; set; } = "";

    // Trigger node fields
    public string TriggerId { get; set; } = "";
    public string TriggerName { get; set; } = "";

    // Run Queue fields
    public string QueueId { get; set; } = "";
    public string QueueName { get; set; } = "";

    // Run Workflow fields
    public string SubWorkflowId { get; set; } = "";
    public string SubWorkflowName { get; set; } = "";

    // Wait for Bots fields
    public int RequiredBotsCount { get; set; } = 2;

    /// <summary>
    /// Composite runner target value.
    /// Prefixed "r:" for a specific runner, "g:" for a runner group, or "" for none.
    /// </summary>
    public string TargetValue
    {
        // The group wins if both ids are somehow set, so the "g:" branch is checked first.
        get
        {
            if (!string.IsNullOrEmpty(RunnerGroupId)) return "g:" + RunnerGroupId;
            if (!string.IsNullOrEmpty(RunnerId))      return "r:" + RunnerId;
            return "";
        }
        set
        {
            // Prefixes are case-sensitive; "G:abc" is neither prefix and clears both ids. A null
            // value would throw here.
            if (value.StartsWith("g:"))
            {
                // "g:42" gives RunnerGroupId "42" and clears RunnerId, keeping the two targets
                // mutually exclusive.
                RunnerGroupId = value[2..];
                RunnerId      = "";
            }
            else if (value.StartsWith("r:"))
            {
                RunnerId      = value[2..];
                RunnerGroupId = "";
            }
            else
            {
                RunnerId = RunnerGroupId = "";
            }
        }
    }
}
