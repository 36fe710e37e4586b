/*
 * Shows a signed-in user a read-only, indented outline of a bot's published session steps.
 * `OnInitializedAsync` first fetches the bot's name and then the session payload, whose embedded
 * JSON string is parsed into interactions. `RecalculateIndents` then gives each interaction a
 * nesting depth. `BuildRenderTree` shows at most one of these states: loading, error, unpublished
 * or empty. Otherwise it draws one row per step, using three switches on the step type for the CSS
 * class, the icon and the label. A failed name lookup only changes the header to "Bot"; it never
 * blocks the flow.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalvaTor.Web.Pages;

[Authorize]
[Route("/bots/{BotId}/flow")]
public class BotFlow : ComponentBase
{
    [Inject] private HttpClient Http { get; set; } = null!;

    [Parameter] public string BotId { get; set; } = "";

    /// <summary>
    /// Starts true, so the first render, which runs before the async initialization finishes, shows
    /// only the header and the loading text.
    /// </summary>
    private bool _loading = true;
    private bool _available;
    private string? _loadError;
    private string? _botName;

    private List<FlowInteraction> _steps = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so Blazor's diff can match render frames
        // between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Flow — TalvaTor")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "display:flex;align-items:center;gap:10px");
        builder.AddMarkupContent(8, "<span style=\"font-size:20px;color:#22d3ee\">🔄</span>\n        ");
        builder.OpenElement(9, "h2");
        builder.AddContent(10, _botName ?? "Bot");
        builder.AddMarkupContent(11, " — Flow");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "<div class=\"header-actions\"><a class=\"btn\" href=\"/bots\">← Back to Bots</a></div>");
        builder.CloseElement();

        // The checks run in priority order: loading, then error, then unpublished, then empty. An
        // error therefore hides the flow even if `_available` was already set to true.
        if (_loading)
        {
            builder.AddMarkupContent(14, "<p class=\"loading\">Loading…</p>");
            return;
        }

        if (_loadError != null)
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "error-msg");
            builder.AddContent(17, _loadError);
            builder.CloseElement();
            return;
        }

        if (!_available)
        {
            builder.AddMarkupContent(18, "<p class=\"text-muted\" style=\"padding:24px\">No published version yet — publish this bot from Studio first.</p>");
            return;
        }

        if (_steps.Count == 0)
        {
            builder.AddMarkupContent(19, "<p class=\"text-muted\" style=\"padding:24px\">This bot's session has no recorded actions.</p>");
            return;
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "flow-list");
        // Rows carry no key, so Blazor matches them by position when the list re-renders.
        foreach (var step in _steps)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "flow-row");
            // Draws one empty lane div per nesting level. For example, a step with `IndentLevel` 2
            // gets two lanes before its box.
            for (int lane = 0; lane < step.IndentLevel; lane++)
            {
                builder.AddMarkupContent(24, "<div class=\"flow-lane\"></div>");
            }
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "flow-box " + StepClass(step));
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "flow-icon");
            builder.AddContent(29, StepIcon(step));
            builder.CloseElement();
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "flow-label");
            builder.AddContent(33, StepLabel(step));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // If this request throws, `_botName` stays null and the header shows "Bot".
            var bot = await Http.GetFromJsonAsync<BotNameDto>($"api/bots/{BotId}");
            _botName = bot?.Name;
        }
        catch { /* cosmetic only — non-fatal if this lookup fails */ }

        try
        {
            var res = await Http.GetFromJsonAsync<BotSessionResponse>($"api/bots/{BotId}/session");
            // Requires both the flag and a non-empty `Json` string, which is why `res!.Json!`
            // below cannot be null.
            _available = res?.Available == true && !string.IsNullOrEmpty(res.Json);
            if (_available)
            {
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // The flow arrives as a JSON string inside the JSON response, so it is parsed a
                // second time. Case-insensitive matching lets camelCase keys fill these PascalCase
                // properties.
                var data = JsonSerializer.Deserialize<FlowSessionData>(res!.Json!, opts);
                _steps = data?.Interactions ?? new List<FlowInteraction>();
                RecalculateIndents(_steps);
            }
        }
        catch (Exception ex)
        {
            // Catches a failure from either the request or the inner parse, including malformed
            // step JSON.
            _loadError = "Could not load flow: " + ex.Message;
        }
        finally
        {
            // Clears the flag on both the success and the failure path, so the render after
            // initialization leaves the loading state.
            _loading = false;
        }
    }

    /// <summary>
    /// Walks the steps in order with a running depth: openers take the current depth and then
    /// increase it. For example, `if_custom`, click, `else_branch`, type, `end_if` get the levels
    /// 0, 1, 0, 1, 0.
    /// </summary>
    private static void RecalculateIndents(List<FlowInteraction> items)
    {
        int depth = 0;
        foreach (var it in items)
        {
            switch (it.Type)
            {
                case "if_element_exists":
                case "if_value_equals":
                case "if_custom":
                case "loop_dataset":
                case "loop_range":
                    it.IndentLevel = depth++;
                    break;
                case "elseif_custom":
                case "else_branch":
                    // ELSE and ELSE IF sit at their opener's level, one less than the body they
                    // introduce.
                    it.IndentLevel = Math.Max(0, depth - 1);
                    break;
                case "end_if":
                case "end_loop":
                    // Decrements before assigning, so the END marker lines up with its IF or LOOP
                    // opener.
                    it.IndentLevel = Math.Max(0, --depth);
                    break;
                default:
                    it.IndentLevel = depth;
                    break;
            }
        }
    }

    /// <summary>
    /// Maps each step type to a CSS class. All branch types share one style, and unknown types fall
    /// back to the action style.
    /// </summary>
    private static string StepClass(FlowInteraction it) => it.Type switch
    {
        "if_custom" or "if_element_exists" or "if_value_equals" or "elseif_custom" or "else_branch" => "flow-box-if",
        "end_if" or "end_loop" => "flow-box-marker",
        "loop_dataset" or "loop_range" => "flow-box-loop",
        "custom_code" => "flow-box-code",
        _ => "flow-box-action",
    };

    private static string StepIcon(FlowInteraction it) => it.Type switch
    {
        "click" or "alt_click" or "double_click" or "right_click" => "🖱",
        "type" or "fill" or "key" => "⌨",
        "select" or "select_option" or "checkbox" => "☑",
        "hover" => "👆",
        "scroll" => "📜",
        "file_upload" => "📁",
        "navigate" => "🌐",
        "extract_table" or "extract" => "📤",
        "wait_for" => "⏳",
        "if_custom" or "if_element_exists" or "if_value_equals" => "◆",
        "else_branch" or "elseif_custom" => "◇",
        "end_if" or "end_loop" => "▫",
        "loop_dataset" or "loop_range" => "🔁",
        "custom_code" => "🐍",
        _ => "▶",
    };

    /// <summary>
    /// IF prefers `ConditionLabel`, then `Value`, then "condition". Loops default their variable to
    /// "row" or "i". A `custom_code` step with a prompt-history id reads "AI Action". Any other
    /// type shows `ActionLabel`, or the raw type name when `ActionLabel` is empty.
    /// </summary>
    private static string StepLabel(FlowInteraction it) => it.Type switch
    {
        "if_custom" or "if_element_exists" or "if_value_equals" => "IF " + (it.ConditionLabel ?? it.Value ?? "condition"),
        "elseif_custom" => "ELSE IF " + it.Value,
        "else_branch" => "ELSE",
        "end_if" => "END IF",
        "loop_dataset" => $"LOOP {(string.IsNullOrEmpty(it.Key) ? "row" : it.Key)} in {it.Value}",
        "loop_range" => $"LOOP {(string.IsNullOrEmpty(it.VariableName) ? "i" : it.VariableName)} in range({it.Value})",
        "end_loop" => "END LOOP",
        "custom_code" => string.IsNullOrEmpty(it.AiPromptHistoryId) ? "Custom Code" : "AI Action",
        _ => string.IsNullOrEmpty(it.ActionLabel) ? it.Type : it.ActionLabel,
    };

    private record BotNameDto(string Id, string Name);

    /// <summary>
    /// `Json` holds the serialized session text, which is parsed separately into `FlowSessionData`.
    /// </summary>
    private record BotSessionResponse(string? Json, bool Available);

    private class FlowSessionData
    {
        public List<FlowInteraction> Interactions { get; set; } = new();
    }

    private class FlowInteraction
    {
        public string Type { get; set; } = "";
        public string? Value { get; set; }
        public string? VariableName { get; set; }
        public string? Key { get; set; }
        public string? ActionLabel { get; set; }
        public string? ConditionLabel { get; set; }
        public string? AiPromptHistoryId { get; set; }
        /// <summary>
        /// `RecalculateIndents` overwrites any value read from JSON before rendering.
        /// </summary>
        public int IndentLevel { get; set; }
    }
}
