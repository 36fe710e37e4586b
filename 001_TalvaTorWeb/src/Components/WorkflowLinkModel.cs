/*
 * A diagram link that carries a workflow condition: a connection type, a simple test made of
 * variable, operator and expected value, or a raw expression used when advanced mode is on.
 * Setting ConnectionType asks the diagram to redraw the link.
 */
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Models.Base;

namespace TalvaTor.Web.Components;

public class WorkflowLinkModel : LinkModel
{
    private string _connectionType = "Success";
    public string VariableName { get; set; } = "";
    public string ExpectedValue { get; set; } = "";
    public string Operator      { get; set; } = "==";

    // Mode: false = simple, true = advanced
    public bool IsAdvancedMode { get; set; } = false;
    // Raw expression text used when IsAdvancedMode == true
    public string AdvancedExpression { get; set; } = "";

    public WorkflowLinkModel(string id, PortModel source, PortModel? target = null)
        : base(id, source, target) { }

    public WorkflowLinkModel(PortModel source, PortModel? target = null)
        : base(source, target) { }

    // Type of flow: "Success", "Failure", or "Value"
    public string ConnectionType
    {
        get => _connectionType;
        set
        {
            // Equal values return early to skip a redundant redraw. Otherwise Refresh raises the
            // model's change notification so WorkflowLinkWidget re-renders with the new color and
            // label.
            if (_connectionType == value) return;
            _connectionType = value;
            Refresh();
        }
    }
}
