/*
 * Draws one diagram link as SVG from the path produced by the diagram's path generator. The same
 * path data feeds two paths: a wide transparent one that catches hover and clicks, and a thin
 * dashed one colored by connection type. A text label naming the type sits just above the midpoint
 * between source and target. Links that are not WorkflowLinkModel are styled as Success, and
 * nothing is drawn until a path has been generated.
 */
using System.Globalization;
using System.Net;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Models.Base;
using Blazor.Diagrams.Extensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SvgPathProperties;

namespace TalvaTor.Web.Components;

public class WorkflowLinkWidget : ComponentBase
{
    [Parameter]
    public BaseLinkModel Link { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The generator result can be null before the link has been laid out; in that case the
        // component renders nothing.
        SvgPath path = Link?.PathGeneratorResult?.FullPath;
        if (path != null)
        {
            var connectionType = (Link as WorkflowLinkModel)?.ConnectionType ?? "Success";

            // Colors: green Success, red Failure, blue Value
            string color = connectionType switch
            {
                "Failure" => "#e74c3c",
                "Value"   => "#3498db",
                _         => "#2ecc71",
            };

            string d = path.ToString() ?? "";

            // Midpoint of link for the label
            var src = Link.Source?.GetPlainPosition();
            // Target is null for a link that is not yet attached to a port, and then the label is
            // skipped while the paths are still drawn.
            var tgt = Link.Target?.GetPlainPosition();

            // Wide transparent path — receives hover and click events.
            // NO CSS pointer-events:none so CSS :hover selector works too.
            __builder.OpenElement(0, "path");
            __builder.AddAttribute(1, "d", d);
            __builder.AddAttribute(2, "style",
                $"stroke:transparent;stroke-width:14;fill:none;pointer-events:stroke;cursor:pointer");
            __builder.CloseElement();
            __builder.AddMarkupContent(3, "\n    ");

            // Animated dashes — visual only, pointer-events:none lets input fall through.
            __builder.OpenElement(4, "path");
            __builder.AddAttribute(5, "d", d);
            __builder.AddAttribute(6, "class", $"wf-link-anim");
            __builder.AddAttribute(7, "style",
                $"stroke:{color};stroke-width:2.5;stroke-dasharray:8 5;fill:none;pointer-events:none");
            __builder.CloseElement();

            // Condition label at midpoint — visual only
            if (src != null && tgt != null)
            {
                // The label uses the midpoint of the straight line between the endpoints, not of
                // the curve. For example, a source at (0,0) and a target at (200,100) give x 100
                // and y 50 − 10 = 40, so the label sits 10 units above that point.
                double mx = (src.X + tgt.X) / 2.0;
                double my = (src.Y + tgt.Y) / 2.0 - 10;
                // Invariant culture keeps a dot as the decimal separator in the SVG attributes
                // whatever the server culture is; "F1" gives one decimal, for example "40.0".
                string ty = my.ToString("F1", CultureInfo.InvariantCulture);
                string tx = mx.ToString("F1", CultureInfo.InvariantCulture);
                // The label is inserted as raw MarkupString, so the type text is HTML-encoded
                // first to keep it as text.
                string encoded = WebUtility.HtmlEncode(connectionType);
                string labelSvg = $"<text x=\"{tx}\" y=\"{ty}\" fill=\"{color}\" " +
                    $"font-size=\"11\" font-weight=\"600\" text-anchor=\"middle\" " +
                    $"style=\"pointer-events:none;user-select:none;paint-order:stroke;" +
                    $"stroke:#0f1117;stroke-width:3px;stroke-linejoin:round\">{encoded}</text>";
                __builder.AddContent(8, (MarkupString)labelSvg);
            }
        }
    }
}
