/*
 * Renders one workflow node as a card. A header holds an icon, a title and Configure/Delete
 * buttons, a subtitle names what the node targets, and ports are spread along the left, right and
 * bottom edges. Icon, title, subtitle and CSS class are all chosen from the node's NodeType string
 * and fields. Each port's tooltip and input/output styling come from PortInfos, matched to the
 * port by its index in Ports. The buttons hand the node to handlers cascaded from an ancestor by
 * name.
 */
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Models.Base;
using Microsoft.AspNetCore.Components;
using System;
using System.Globalization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Blazor.Diagrams.Components.Renderers;

namespace TalvaTor.Web.Components;

public class WorkflowNodeWidget : ComponentBase
{
    /// <summary>
    /// Node must be a WorkflowNodeModel, because WfNode casts it directly and would throw
    /// InvalidCastException for any other NodeModel.
    /// </summary>
    [Parameter] public NodeModel Node { get; set; }
    /// <summary>
    /// When no ancestor cascades a value with this name, the property stays null and the button
    /// does nothing.
    /// </summary>
    [CascadingParameter(Name = "ConfigureNodeAction")] private Action<WorkflowNodeModel>? ConfigureNodeAction { get; set; }
    [CascadingParameter(Name = "DeleteNodeAction")]    private Action<WorkflowNodeModel>? DeleteNodeAction { get; set; }

    private WorkflowNodeModel WfNode => (WorkflowNodeModel)Node!;

    /// <summary>
    /// The port's position in Ports indexes PortInfos. With 3 ports and 2 infos, the third port
    /// gets null, so it has no tooltip and gets input styling; a port not found in Ports gives
    /// index −1 and also null.
    /// </summary>
    private WfPortInfo? GetPortInfo(PortModel port)
    {
        var allPorts = WfNode.Ports.ToList();
        int idx = allPorts.IndexOf(port);
        return idx >= 0 && idx < WfNode.PortInfos.Count ? WfNode.PortInfos[idx] : null;
    }

    /// <summary>
    /// Any flow type other than "Output", null included, is styled as an input.
    /// </summary>
    private static string PortCss(WfPortInfo? info) =>
        info?.FlowType == "Output" ? "wf-port wf-port-output" : "wf-port wf-port-input";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // NodeType is appended directly as a CSS class suffix, for example "bot" gives "wf-node
        // wf-node-bot".
        __builder.AddAttribute(1, "class", "wf-node wf-node-" + WfNode.NodeType);
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "wf-node-hdr");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "wf-node-title");
        __builder.AddAttribute(6, "title", Title);
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "wf-node-icon");
        __builder.AddContent(9, Icon);
        __builder.CloseElement();
        __builder.AddContent(10, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n        ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "wf-node-btns");
        __builder.OpenElement(14, "button");
        __builder.AddAttribute(15, "class", "wf-node-btn");
        __builder.AddAttribute(16, "title", "Configure");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, new Action(Configure)));
        // Stopping propagation keeps the button click from bubbling to the node's surrounding
        // elements.
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 18, "onclick", true);
        __builder.AddMarkupContent(19, "⚙");
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n            ");
        __builder.OpenElement(21, "button");
        __builder.AddAttribute(22, "class", "wf-node-btn wf-node-del");
        __builder.AddAttribute(23, "title", "Delete");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(24, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object) this, new Action(DeleteMe)));
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 25, "onclick", true);
        __builder.AddMarkupContent(26, "✕");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n    ");
        __builder.OpenElement(28, "div");
        __builder.AddAttribute(29, "class", SubtitleClass);
        __builder.AddAttribute(30, "title", Subtitle);
        __builder.AddContent(31, Subtitle);
        __builder.CloseElement();

        // Port renderers — iterate by position but ordered as in Ports collection
        var lefts = WfNode.Ports.Where(p => p.Alignment == Blazor.Diagrams.Core.Models.PortAlignment.Left).ToList();
        for (int i = 0; i < lefts.Count; i++)
        {
            var port = lefts[i];
            // Ports are spaced evenly with gaps at both ends: 3 ports sit at 25, 50 and 75
            // percent. The single-port branch gives the same 50 the formula would.
            double topPct = lefts.Count == 1 ? 50 : (i + 1.0) / (lefts.Count + 1) * 100;
            var pInfo = GetPortInfo(port);
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "wf-port-wrap wf-port-wrap-left");
            // "F0" rounds to whole percents, so 2 ports give "33%" and "67%".
            __builder.AddAttribute(34, "style", "top:" + topPct.ToString("F0", CultureInfo.InvariantCulture) + "%");
            __builder.AddAttribute(35, "title", pInfo?.Title);
            __builder.OpenComponent<PortRenderer>(36);
            __builder.AddComponentParameter(37, "Port", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PortModel>(port));
            __builder.AddComponentParameter(38, "Class", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(PortCss(pInfo)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        // Right-side ports use the same spacing rule as the left side, counted among right-side
        // ports only.
        var rights = WfNode.Ports.Where(p => p.Alignment == Blazor.Diagrams.Core.Models.PortAlignment.Right).ToList();
        for (int i = 0; i < rights.Count; i++)
        {
            var port = rights[i];
            double topPct = rights.Count == 1 ? 50 : (i + 1.0) / (rights.Count + 1) * 100;
            var pInfo = GetPortInfo(port);
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "wf-port-wrap wf-port-wrap-right");
            __builder.AddAttribute(41, "style", "top:" + topPct.ToString("F0", CultureInfo.InvariantCulture) + "%");
            __builder.AddAttribute(42, "title", pInfo?.Title);
            __builder.OpenComponent<PortRenderer>(43);
            __builder.AddComponentParameter(44, "Port", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PortModel>(port));
            __builder.AddComponentParameter(45, "Class", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(PortCss(pInfo)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        var bottoms = WfNode.Ports.Where(p => p.Alignment == Blazor.Diagrams.Core.Models.PortAlignment.Bottom).ToList();
        for (int i = 0; i < bottoms.Count; i++)
        {
            var port = bottoms[i];
            // Bottom ports are spread horizontally, so the same fraction is applied as a left
            // offset instead of a top offset.
            double leftPct = bottoms.Count == 1 ? 50 : (i + 1.0) / (bottoms.Count + 1) * 100;
            var pInfo = GetPortInfo(port);
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "wf-port-wrap wf-port-wrap-bottom");
            __builder.AddAttribute(48, "style", "left:" + leftPct.ToString("F0", CultureInfo.InvariantCulture) + "%");
            __builder.AddAttribute(49, "title", pInfo?.Title);
            __builder.OpenComponent<PortRenderer>(50);
            __builder.AddComponentParameter(51, "Port", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PortModel>(port));
            __builder.AddComponentParameter(52, "Class", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(PortCss(pInfo)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Unknown node types fall back to a bullet icon.
    /// </summary>
    private string Icon => WfNode.NodeType switch
    {
        "trigger"  => "⚡",
        "start"    => "▶",
        "bot"      => "</>",
        "wait"     => "⏳",
        "queue"    => "≡",
        "workflow" => "⊕",
        _          => "•"
    };

    /// <summary>
    /// A bot node shows its chosen bot name once one is set, and an unknown type shows its raw
    /// NodeType string.
    /// </summary>
    private string Title => WfNode.NodeType switch
    {
        "trigger"  => "Trigger",
        "start"    => "Flow Start",
        "bot"      => string.IsNullOrEmpty(WfNode.BotName) ? "Run Bot" : WfNode.BotName,
        "wait"     => "Wait for Bots",
        "queue"    => "Run Queue",
        "workflow" => "Run Workflow",
        _          => WfNode.NodeType
    };

    /// <summary>
    /// The "start" type and unknown types get an empty subtitle, and a wait node shows
    /// RequiredBotsCount, for example "Wait for 2 bot(s)".
    /// </summary>
    private string Subtitle => WfNode.NodeType switch
    {
        "trigger"  => string.IsNullOrEmpty(WfNode.TriggerName)      ? "No trigger"       : WfNode.TriggerName,
        "bot"      => string.IsNullOrEmpty(WfNode.RunnerName)       ? "⚠ No runner"      : $"🖥 {WfNode.RunnerName}",
        "wait"     => $"Wait for {WfNode.RequiredBotsCount} bot(s)",
        "queue"    => string.IsNullOrEmpty(WfNode.QueueName)        ? "No queue"         : WfNode.QueueName,
        "workflow" => string.IsNullOrEmpty(WfNode.SubWorkflowName)  ? "No sub-workflow" : WfNode.SubWorkflowName,
        _          => ""
    };

    /// <summary>
    /// The warning class is added only in the case where the subtitle reads "⚠ No runner", that is,
    /// a bot node with no RunnerName.
    /// </summary>
    private string SubtitleClass =>
        WfNode.NodeType == "bot" && string.IsNullOrEmpty(WfNode.RunnerName)
            ? "wf-node-sub wf-node-warn"
            : "wf-node-sub";

    /// <summary>
    /// Both buttons pass this node to the ancestor's handler; with no cascaded handler the
    /// null-conditional makes the click a no-op.
    /// </summary>
    private void Configure()  => ConfigureNodeAction?.Invoke(WfNode);
    private void DeleteMe()   => DeleteNodeAction?.Invoke(WfNode);
}
