namespace TalvaTor.Studio.Modules.Recorder.Models;

public class RecordedInteraction
{
    public string Type { get; set; } = string.Empty;
    public List<string> Selectors { get; set; } = new();
    public string? Value { get; set; }
    public string? Label { get; set; }
    public string? Tag { get; set; }
    public string? XPath { get; set; }
    public string? Url { get; set; }
    public long Timestamp { get; set; }
    public bool IsPassword { get; set; }
    /// <summary>
    /// Nullable so "not a checkbox step" differs from unchecked.
    /// </summary>
    public bool? Checked { get; set; }
    public string? OptionValue { get; set; }
    public string? SelectedSelector { get; set; }
    public string? MappedColumn { get; set; }
    public int DelayMs { get; set; }
    public Dictionary<string, string>? AllAttributes { get; set; }
    public Dictionary<string, int>? MatchCounts { get; set; }
    public string? VariableName { get; set; }
    public string? OutputColumn { get; set; }
    /// <summary>
    /// Defaults to None, so extract steps write nowhere unless set.
    /// </summary>
    public ExtractOutputDestination OutputDest { get; set; } = ExtractOutputDestination.None;
    public string? OutputFilePath { get; set; }
    public string? OutputSheetName { get; set; }
    /// <summary>
    /// Defaults to "visible" for wait steps.
    /// </summary>
    public string WaitState { get; set; } = "visible";
    public string? AssetRef { get; set; }
    public string? Key { get; set; }
    public bool KeyCtrl { get; set; }
    public bool KeyShift { get; set; }
    public int ScrollX { get; set; }
    public int ScrollY { get; set; }
    public Dictionary<string, string>? AttributeTemplates { get; set; }
    public string? UrlTemplate { get; set; }
    public string? ActionLabel { get; set; }
    public string? ParamName { get; set; }
    /// <summary>
    /// Defaults to Act when not set.
    /// </summary>
    public StructurePhase Phase { get; set; } = StructurePhase.Act;

    // ── Control-flow statements ──
    public string? ConditionLabel { get; set; }

    // Download fields — set when the recorded click opened a browser download.
    public bool TriggerDownload { get; set; }
    public string? DownloadFilename { get; set; }

    // Selector path from the top document down to the frame holding the target element.
    public string? FrameLocator { get; set; }

    /// <summary>Bounding rectangle of the interaction's target element at capture time.</summary>
    public int? BoundingX { get; set; }
    /// <summary>
    /// All four are null when no target element was captured.
    /// </summary>
    public int? BoundingY { get; set; }
    public int? BoundingW { get; set; }
    public int? BoundingH { get; set; }

    // Relative path to a screenshot crop of the recorded interaction's target element.
    public string? ScreenshotPath { get; set; }

    // ID of this step's Prompt History record when produced by the AI assistant agent.
    // Null for normally-recorded interactions.
    public string? AiPromptHistoryId { get; set; }

    /// <summary>Join key for AI-generated steps; null elsewhere.</summary>
    public string? AiKeyId { get; set; }

    /// <summary>What to show as this step's name: the element's own label first, then the DOM's
    /// placeholder/name/id, then the tag, then the step type.</summary>
    public string DisplayLabel =>
        Label
        ?? AllAttributes?.GetValueOrDefault("placeholder")
        ?? AllAttributes?.GetValueOrDefault("name")
        ?? AllAttributes?.GetValueOrDefault("id")
        ?? Tag
        ?? Type;

    /// <summary>
    /// Factory for one of the wrapping control-flow steps. <paramref name="kind"/> is both the
    /// Type and the dropdown id; unknown kinds yield null. loop_range defaults to Value "10" and
    /// VariableName "i".
    /// </summary>
    public static RecordedInteraction? CreateFlowControl(string kind, StructurePhase phase, long timestamp = 0) => kind switch
    {
        "if_custom" =>
            new RecordedInteraction { Type = "if_custom", Value = "", Phase = phase, Timestamp = timestamp },
        "elseif_custom" =>
            new RecordedInteraction { Type = "elseif_custom", Value = "", Phase = phase, Timestamp = timestamp },
        "else_branch" =>
            new RecordedInteraction { Type = "else_branch", Phase = phase, Timestamp = timestamp },
        "end_if" =>
            new RecordedInteraction { Type = "end_if", Phase = phase, Timestamp = timestamp },
        "loop_range" =>
            new RecordedInteraction { Type = "loop_range", Value = "10", VariableName = "i", Phase = phase, Timestamp = timestamp },
        "end_loop" =>
            new RecordedInteraction { Type = "end_loop", Phase = phase, Timestamp = timestamp },
        "custom_code" =>
            new RecordedInteraction { Type = "custom_code", Value = "", Phase = phase, Timestamp = timestamp },
        // AI assistant agent step: Type is still "custom_code", with a fresh AiPromptHistoryId.
        "ai_action" =>
            new RecordedInteraction
            {
                Type = "custom_code",
                Value = "",
                Phase = phase,
                Timestamp = timestamp,
                AiPromptHistoryId = Guid.NewGuid().ToString("N"),
            },
        _ => null,
    };
}
