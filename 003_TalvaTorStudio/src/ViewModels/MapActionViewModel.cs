/*
 * Wraps one recorded step (a RecordedInteraction) as an editable row in an Avalonia action list.
 * The constructor copies the step's fields into observable properties and builds selector options
 * and anchor chips from its selectors, attributes and server match counts. Several change hooks
 * and commands write edits straight back onto Source, so the owner sees them without a separate
 * save. Running, inserting, deleting, moving, AI generation and loop or flow-control insertion go
 * through callback properties that the owner assigns. The owner must call RefreshLoopMenu to fill
 * the loop menu and RecalculateIndents over the whole ordered list to set nesting.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Config.Services;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Services.Api;
using TalvaTor.Studio.Views;

namespace TalvaTor.Studio.ViewModels;

public partial class MapActionViewModel : ViewModelBase
{
    /// <summary>
    /// Shared collection owned by the caller and read only by RefreshLoopMenu, so the loop menu
    /// reflects changes to it only after that method runs again.
    /// </summary>
    private readonly ObservableCollection<DataSourceViewModel> _availableDataSources;
    /// <summary>
    /// Lazily loaded cache for the screenshot; it stays null after a failed load, so the next read
    /// tries again.
    /// </summary>
    private Bitmap? _screenshotBitmap;

    // Static column reference keys always shown (id/name are in MatchCounts from server).
    private static readonly string[] _attrKeys =
        ["id", "name", "class", "type", "placeholder", "aria-label", "_innerText"];

    /// <summary>
    /// Snapshots taken when selector or URL editing starts and restored by the matching cancel
    /// command.
    /// </summary>
    private string _savedSelector = string.Empty;
    private string _savedUrl      = string.Empty;

    /// <summary>
    /// The recorded step itself; several hooks below mutate it directly, so its state is shared
    /// with whoever owns it.
    /// </summary>
    public RecordedInteraction Source { get; }
    public ObservableCollection<AssetDto> AvailableAssets { get; }
    public IReadOnlyList<DataColumnToken> DataColumns     { get; }
    public ObservableCollection<LoopInsertOption> LoopMenuItems { get; } = new();
    public ObservableCollection<LoopInsertOption> FlowControlMenuItems { get; } = new();

    /// <summary>
    /// Owner-supplied callbacks; when one is null its command does nothing, and the async ones then
    /// never set their busy flag.
    /// </summary>
    public Func<MapActionViewModel, Task>? RunUntilRequested { get; set; }
    public Func<MapActionViewModel, Task>? InsertAfterRequested { get; set; }
    public Action<MapActionViewModel>? DeleteRequested { get; set; }
    public Action<MapActionViewModel, string>? InsertLoopBeforeRequested { get; set; }
    public Action<MapActionViewModel, string>? InsertFlowControlBeforeRequested { get; set; }
    public Action<MapActionViewModel>? MoveUpRequested { get; set; }
    public Action<MapActionViewModel>? MoveDownRequested { get; set; }
    public Func<MapActionViewModel, Task>? GenerateAiRequested { get; set; }

    public ObservableCollection<LlmKeyOption> AvailableAiKeys { get; }
    public ObservableCollection<AiHistoryTurn> AiHistory { get; } = new();

    /// <summary>
    /// A prompt-history id marks an AI-generated step, which also switches BadgeText and
    /// TypeBadgeColor.
    /// </summary>
    public bool ShowAiAssistSection => !string.IsNullOrEmpty(Source.AiPromptHistoryId);
    public bool HasAiHistory => AiHistory.Count > 0;

    public string BadgeText => ShowAiAssistSection ? "ai_action" : Type;

    public LlmKeyOption? SelectedAiKeyOption
    {
        // Returns null when SelectedAiKeyId matches no entry in AvailableAiKeys; setting null
        // clears the id.
        get => AvailableAiKeys.FirstOrDefault(k => k.Id == SelectedAiKeyId);
        set   => SelectedAiKeyId = value?.Id;
    }

    public bool HasAiKeys  => AvailableAiKeys.Count > 0;
    public bool HasAiError => !string.IsNullOrEmpty(AiError);

    /// <summary>
    /// Shows only the first line, trimmed, so "  x = 1\r\ny = 2" becomes "x = 1"; Trim also removes
    /// the trailing '\r' that Split on '\n' leaves behind.
    /// </summary>
    public string CustomCodePreview
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Value))
                return Value.Split('\n', 2)[0].Trim();
            return "(empty — click ⬇ to open editor)";
        }
    }

    /// <summary>
    /// Backing fields are assigned directly rather than through properties, so the generated change
    /// hooks (which write into Source) do not run during construction.
    /// </summary>
    public MapActionViewModel(
        RecordedInteraction source,
        ObservableCollection<AssetDto> availableAssets,
        IReadOnlyList<DataColumnToken> dataColumns,
        ObservableCollection<DataSourceViewModel> availableDataSources,
        ObservableCollection<LlmKeyOption>? availableAiKeys = null)
    {
        Source          = source;
        AvailableAssets = availableAssets;
        DataColumns     = dataColumns;
        _availableDataSources = availableDataSources;
        // With no key list given, an empty collection is used, so HasAiKeys is false and
        // SelectedAiKeyOption is always null.
        AvailableAiKeys = availableAiKeys ?? [];
        _selectedAiKeyId         = source.AiKeyId;
        // Only loop_range steps keep a stored variable name; a loop_range step with a null name
        // and every other type start with "i".
        _loopRangeVariableName   = source.Type == "loop_range" ? (source.VariableName ?? "i") : "i";
        // Adding or removing turns changes Count, which raises no notification on this view model
        // by itself, so HasAiHistory is re-announced here.
        AiHistory.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasAiHistory));

        foreach (var (kind, label) in StructureReviewItemViewModel.FlowControlKinds)
        {
            // Copies the loop variable so each menu item's command sends its own kind to
            // InsertFlowControlBeforeRequested.
            var kindCapture = kind;
            FlowControlMenuItems.Add(new LoopInsertOption(label, true,
                new RelayCommand(() => InsertFlowControlBeforeRequested?.Invoke(this, kindCapture))));
        }

        _type  = source.Type;
        // Shows "AI Action" only when the step has a history id and its display label is still
        // just the type name; a custom label is kept.
        _label = source.AiPromptHistoryId != null && source.DisplayLabel == source.Type
            ? "AI Action"
            : source.DisplayLabel;
        _actionLabel   = source.ActionLabel ?? "";
        // Selector priority is the explicitly chosen selector, then the first recorded one, then
        // an empty string.
        _selector      = source.SelectedSelector ?? source.Selectors.FirstOrDefault() ?? "";
        _url           = source.Url ?? "";
        _value         = source.Value ?? "";
        _assetRef      = source.AssetRef ?? "";
        // RowVarName comes from VariableName and IndexVarName from Key, defaulting to "row" and
        // "index".
        _rowVarName    = source.VariableName ?? "row";
        _indexVarName  = source.Key ?? "index";
        _extractDest    = source.OutputDest;
        _writeBackColumn = source.OutputColumn ?? "";
        _outputFilePath  = source.OutputFilePath ?? "";
        _outputSheetName = source.OutputSheetName ?? "";

        // ── Selector options ──────────────────────────────────────────────
        var opts = new List<SelectorOption>();
        // One CSS option per recorded selector with its server match count, or 0 when no count
        // exists; an XPath, if present, is appended last with count 0.
        foreach (var s in source.Selectors)
        {
            int c = source.MatchCounts?.GetValueOrDefault(s, 0) ?? 0;
            opts.Add(new SelectorOption(s, "css", c));
        }
        if (!string.IsNullOrEmpty(source.XPath))
            opts.Add(new SelectorOption(source.XPath, "xpath", 0));
        SelectorOptions = opts;
        // Preselects the option whose text equals the current selector, or null if none matches,
        // for example when the selector is empty.
        _selectedSelectorOption = SelectorOptions.FirstOrDefault(o => o.Text == _selector);

        // ── Anchors (static keys: id, name + all other attributes) ────────
        var attrs = new List<MapAttributeEditViewModel>();
        // Anchor chips come only from the keys in _attrKeys, in that order; keys missing from
        // AllAttributes or with empty values are skipped.
        if (source.AllAttributes is not null)
        {
            foreach (var key in _attrKeys)
            {
                if (!source.AllAttributes.TryGetValue(key, out var rawVal) || string.IsNullOrEmpty(rawVal))
                    continue;

                // Split class on spaces — one chip per CSS class so individual classes can be anchored
                if (key == "class")
                {
                    // A class value such as "btn  primary" yields one chip per class, keyed
                    // "_cls_btn" and "_cls_primary"; a single class falls through and becomes one
                    // ordinary "class" chip.
                    var classes = rawVal.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (classes.Length > 1)
                    {
                        foreach (var cls in classes)
                        {
                            string clsKey = "_cls_" + cls;
                            // -1 stands for an unknown match count when the server sent none for
                            // this key.
                            int clsCount  = source.MatchCounts?.GetValueOrDefault(clsKey, -1) ?? -1;
                            attrs.Add(new MapAttributeEditViewModel(clsKey, cls, clsCount, source, availableAssets, dataColumns));
                        }
                        continue;
                    }
                }

                int count = source.MatchCounts?.GetValueOrDefault(key, -1) ?? -1;
                attrs.Add(new MapAttributeEditViewModel(key, rawVal, count, source, availableAssets, dataColumns));
            }
        }
        // The XPath chip is always added with a fixed count of 1 whenever an XPath exists, even
        // without AllAttributes.
        if (!string.IsNullOrEmpty(source.XPath))
            attrs.Add(new MapAttributeEditViewModel("xpath", source.XPath, 1, source, availableAssets, dataColumns));
        Attributes = attrs;

        // Notify which anchor chip is selected (for the collapsed summary)
        foreach (var attr in attrs)
            attr.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MapAttributeEditViewModel.IsSelected))
                {
                    OnPropertyChanged(nameof(FirstAnchorDisplay));
                    OnPropertyChanged(nameof(ShowAnchorSummary));
                    OnPropertyChanged(nameof(AnchorIsSelected));
                }
            };
    }

    /// <summary>
    /// Does nothing for non-AI steps; after the store returns, the current turns are replaced in
    /// order, each add raising HasAiHistory.
    /// </summary>
    internal async Task LoadAiHistoryAsync(IAiHistoryStore store, string botId)
    {
        if (string.IsNullOrEmpty(Source.AiPromptHistoryId)) return;
        var turns = await store.GetTurnsAsync(botId, Source.AiPromptHistoryId);
        AiHistory.Clear();
        foreach (var t in turns) AiHistory.Add(t);
    }

    [ObservableProperty] private string _aiPromptDraft = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAiError))] private string _aiError = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SelectedAiKeyOption))] private string? _selectedAiKeyId;
    [ObservableProperty] private bool _isGeneratingAi;

    /// <summary>
    /// The busy flag is reset in finally, so a throwing callback still leaves IsGeneratingAi false.
    /// </summary>
    [RelayCommand]
    private async Task GenerateAi()
    {
        if (GenerateAiRequested is null) return;
        IsGeneratingAi = true;
        try   { await GenerateAiRequested(this); }
        finally { IsGeneratingAi = false; }
    }

    /// <summary>
    /// Rebuilds the loop menu from scratch. With sources "A" and "B" it holds "Loop over: A", "Loop
    /// over: B", a disabled separator, END LOOP and two disabled placeholders; with no sources the
    /// separator is omitted.
    /// </summary>
    internal void RefreshLoopMenu()
    {
        LoopMenuItems.Clear();
        HasDataSources = _availableDataSources.Count > 0;
        foreach (var ds in _availableDataSources)
        {
            // Captured per iteration so each command sends its own name; a source with an empty
            // name is listed but disabled.
            string dsName = ds.Name;
            LoopMenuItems.Add(new LoopInsertOption(
                "Loop over: " + dsName,
                !string.IsNullOrEmpty(dsName),
                new RelayCommand(() => InsertLoopBeforeRequested?.Invoke(this, dsName))));
        }
        if (_availableDataSources.Count > 0)
            LoopMenuItems.Add(new LoopInsertOption("─────────────────", false, null));
        // END LOOP sends the fixed token "END_LOOP" through the same callback as data-source
        // loops.
        LoopMenuItems.Add(new LoopInsertOption("END LOOP", true, new RelayCommand(() => InsertLoopBeforeRequested?.Invoke(this, "END_LOOP"))));
        LoopMenuItems.Add(new LoopInsertOption("BREAK  (coming soon)", false, null));
        LoopMenuItems.Add(new LoopInsertOption("CONTINUE  (coming soon)", false, null));
    }

    [ObservableProperty] private bool _isEditingSelector;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FirstAnchorDisplay), nameof(ShowAnchorSummary), nameof(AnchorIsSelected))]
    private bool _isSelectorAnchorChecked;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowUrlLabel), nameof(ShowUrlEdit))] private bool _isEditingUrl;

    // ── Anchor dropdown ───────────────────────────────────────────────────

    /// <summary>CSS selector value or name of the single selected anchor for the collapsed chip.</summary>
    public string FirstAnchorDisplay
    {
        get
        {
            if (IsSelectorAnchorChecked) return Selector;
            var sel = Attributes.FirstOrDefault(a => a.IsSelected);
            return sel is null ? "" : $"{sel.Key}: {sel.DisplayValue}";
        }
    }

    /// <summary>Controls the summary chip checkbox — setting it clears the current anchor selection.</summary>
    public bool AnchorIsSelected
    {
        get => IsSelectorAnchorChecked || Attributes.Any(a => a.IsSelected);
        set
        {
            if (IsSelectorAnchorChecked)
            {
                IsSelectorAnchorChecked = false;   // triggers FirstAnchorDisplay refresh
            }
            else
            {
                var sel = Attributes.FirstOrDefault(a => a.IsSelected);
                if (sel is not null) sel.IsSelected = false;
            }
        }
    }

    /// <summary>
    /// Shown only for selector-based actions while collapsed and with an anchor actually chosen.
    /// </summary>
    public bool ShowAnchorSummary => IsActionWithSelector && !IsExpanded && !string.IsNullOrEmpty(FirstAnchorDisplay);

    [ObservableProperty] private SelectorOption? _selectedSelectorOption;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RowMargin))] private int _indentLevel;

    public bool IsLoopDataset  => Type == "loop_dataset";
    public bool IsEndLoop      => Type == "end_loop";
    public bool IsCustomCode   => Type == "custom_code";

    public bool IsIfCustom     => Type == "if_custom";
    public bool IsElseIfCustom => Type == "elseif_custom";
    public bool IsElseBranch   => Type == "else_branch";
    public bool IsEndIf        => Type == "end_if";
    public bool IsLoopRange    => Type == "loop_range";

    // Flow-control types never show the generic expanded panel.
    public bool IsControlFlow => IsLoopDataset || IsEndLoop || IsCustomCode
                               || IsIfCustom || IsElseIfCustom || IsElseBranch || IsEndIf || IsLoopRange;

    public bool IsNavigate => Type == "navigate";
    /// <summary>
    /// Navigate steps have a URL instead of a selector, so they are excluded along with flow
    /// control.
    /// </summary>
    public bool IsActionWithSelector => !IsControlFlow && !IsNavigate;

    public bool ShowCustomCodeSection => IsCustomCode;
    public bool ShowExpressionEditor  => IsIfCustom || IsElseIfCustom;
    public bool ShowLoopRangeEditor   => IsLoopRange;

    public string LoopDatasetName => Source.Value ?? "";

    public string LoopTokenHint => IsLoopDataset
        ? $"Use {{DATA.{LoopDatasetName}.COLUMN}} tokens in action values inside this loop"
        : "";

    public string LoopRangeSummary => $"range({Value}) as {LoopRangeVariableName}";

    /// <summary>True for types that have details to show when expanded (everything except
    /// pure flow-control open/close markers that have no sub-fields).</summary>
    public bool CanToggleExpand => IsCustomCode || IsLoopRange || !IsControlFlow || IsLoopDataset;

    public bool ShowGenericExpandedPanel => IsExpanded && !IsControlFlow;
    public bool ShowLoopRangeDetails    => IsLoopRange && IsExpanded;

    public string ExpandToggleTooltip => IsCustomCode   ? "Open code editor"
                                 : IsLoopRange    ? "Show loop count and variable name"
                                 : IsLoopDataset  ? "Show row/index variable names"
                                 : "Show selector alternatives and details";

    /// <summary>
    /// Ten pixels per nesting level plus a fixed bottom gap, so level 2 gives a left margin of 20.
    /// </summary>
    public Thickness RowMargin => new(IndentLevel * 10.0, 0, 0, 8);

    /// <summary>
    /// Walks the ordered list once with a running depth: openers take the current depth then raise
    /// it, branches sit one level up, closers lower it first. Example: loop_range 0, click 1,
    /// if_custom 1, click 2, else_branch 1, click 2, end_if 1, end_loop 0.
    /// </summary>
    public static void RecalculateIndents(IList<MapActionViewModel> items)
    {
        int indent = 0;
        foreach (var vm in items)
        {
            switch (vm.Type)
            {
                case "if_element_exists":
                case "if_value_equals":
                case "if_custom":
                case "loop_dataset":
                case "loop_range":
                    vm.IndentLevel = indent++;
                    break;
                case "elseif_custom":
                case "else_branch":
                    // Math.Max keeps the displayed level of a stray branch or closer from going
                    // below zero.
                    vm.IndentLevel = Math.Max(0, indent - 1);
                    break;
                case "end_if":
                case "end_loop":
                    vm.IndentLevel = Math.Max(0, --indent);
                    break;
                default:
                    vm.IndentLevel = indent;
                    break;
            }
        }
    }

    public IReadOnlyList<SelectorOption> SelectorOptions { get; }
    public IReadOnlyList<MapAttributeEditViewModel> Attributes { get; }

    // ── Image Preview ─────────────────────────────────────────────────────

    public Bitmap? ScreenshotBitmap
    {
        // Loads the file on first read only when HasScreenshot holds; an exception is swallowed
        // and null is returned.
        get
        {
            if (_screenshotBitmap is not null || !HasScreenshot) return _screenshotBitmap;
            try   { _screenshotBitmap = new Bitmap(Source.ScreenshotPath!); }
            catch { }
            return _screenshotBitmap;
        }
    }

    // ── Edit mode commands ────────────────────────────────────────────────

    [RelayCommand]
    private void StartEditSelector()
    {
        // Stores the current selector so CancelEditSelector can restore it.
        _savedSelector = Selector;
        IsEditingSelector = true;
    }

    [RelayCommand]
    private void ConfirmEditSelector()
    {
        // Confirming keeps whatever Selector now holds; the snapshot is simply left unused.
        IsEditingSelector = false;
    }

    [RelayCommand]
    private void CancelEditSelector()
    {
        Selector = _savedSelector;
        IsEditingSelector = false;
    }

    public bool ShowUrlLabel => IsNavigate && !IsEditingUrl;
    public bool ShowUrlEdit  => IsNavigate &&  IsEditingUrl;

    [RelayCommand]
    private void StartEditUrl()
    {
        _savedUrl = Url;
        IsEditingUrl = true;
    }

    [RelayCommand]
    private void ConfirmEditUrl()
    {
        // Only confirmation copies the edited URL to Source; edits made while editing stay in the
        // view model until then.
        Source.Url = Url;
        IsEditingUrl = false;
    }

    [RelayCommand]
    private void CancelEditUrl()
    {
        // Restores the URL captured by StartEditUrl; Source.Url was never changed during the edit.
        Url = _savedUrl;
        IsEditingUrl = false;
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAssetRef))]
    private string _assetRef = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelectedAsset))]
    private AssetDto? _selectedAsset;

    [ObservableProperty]
    private DataColumnToken? _selectedDataColumn;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowAnchorSummary), nameof(ShowGenericExpandedPanel), nameof(ShowLoopRangeDetails))]
    private bool _isExpanded;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isInserting;
    [ObservableProperty] private bool _hasDataSources;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(LoopTokenHint))] private string _rowVarName    = "row";
    [ObservableProperty] private string _indexVarName  = "index";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(LoopRangeSummary))] private string _loopRangeVariableName = "i";

    public bool HasAssetRef => !string.IsNullOrEmpty(AssetRef);

    public bool HasSelectedAsset => SelectedAsset is not null;

    public bool HasValueBinding
    {
        get
        {
            string t = Type;
            return t is "type" or "fill" or "keyboard";
        }
    }

    public bool HasScreenshot => !string.IsNullOrEmpty(Source.ScreenshotPath) && File.Exists(Source.ScreenshotPath);

    public bool HasAttributes => Attributes.Count > 0;

    public bool ShowAttributesSection => IsActionWithSelector || HasAttributes;

    /// <summary>
    /// Looks up the exact selector text in the server counts; -1 when there are no counts or no
    /// entry.
    /// </summary>
    private int SelectorMatchCount
        => Source.MatchCounts?.GetValueOrDefault(Selector, -1) ?? -1;

    /// <summary>
    /// 1 gives "UNIQUE", 0 and 2 through 5 give the number itself, 12 gives "&gt;12", and -1 gives
    /// "?".
    /// </summary>
    public string SelectorBadge => SelectorMatchCount switch
    {
        1   => "UNIQUE",
        >= 0 and <= 5 => SelectorMatchCount.ToString(),
        >= 0          => ">"+SelectorMatchCount,
        _   => "?"
    };

    /// <summary>
    /// A count of 0 falls through to the grey default even though the badge text shows "0".
    /// </summary>
    public string SelectorBadgeColor => SelectorMatchCount switch
    {
        1             => "#55A03D",   // unique — green
        >= 2 and <= 5 => "#EF8C00",   // a few — orange warning
        >= 6          => "#E53935",   // too many — red danger
        _             => "#666666"    // unknown
    };

    /// <summary>
    /// A count of 0 produces "Found in 0 elements"; only negative counts are reported as unknown.
    /// </summary>
    public string SelectorBadgeTooltip => SelectorMatchCount switch
    {
        1             => "Unique on page — excellent anchor",
        >= 0          => $"Found in {SelectorMatchCount} elements — verify specificity",
        _             => "Unknown count"
    };

    /// <summary>
    /// Selector changes re-announce the badge text, colour and tooltip, which all depend on the
    /// count looked up for it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FirstAnchorDisplay), nameof(SelectorBadge), nameof(SelectorBadgeColor), nameof(SelectorBadgeTooltip))]
    private string _selector = "";

    [ObservableProperty] private string _url   = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CustomCodePreview), nameof(LoopRangeSummary))] private string _value = "";
    [ObservableProperty] private string _type  = "";
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private string _actionLabel = "";

    // ── Commands ──────────────────────────────────────────────────────────

    partial void OnSelectedAiKeyIdChanged(string? value) => Source.AiKeyId = value;
    /// <summary>
    /// An empty label is stored on Source as null rather than as an empty string.
    /// </summary>
    partial void OnActionLabelChanged(string value) => Source.ActionLabel = string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Null selections are ignored, which is why ClearAsset clears AssetRef and Source.AssetRef
    /// itself.
    /// </summary>
    partial void OnSelectedAssetChanged(AssetDto? value)
    {
        if (value is null) return;
        AssetRef     = value.FullRef;
        Source.AssetRef = value.FullRef;
    }

    /// <summary>
    /// Appends the chosen token to Value, so "Hello " plus a column token becomes a templated
    /// value; the reset re-enters this hook with null and returns at once.
    /// </summary>
    partial void OnSelectedDataColumnChanged(DataColumnToken? value)
    {
        if (value is null) return;
        Value += value.Token;
        SelectedDataColumn = null; // reset combobox so it can be used again
    }

    /// <summary>
    /// Picking an option overwrites Selector; a null selection leaves the current selector
    /// untouched.
    /// </summary>
    partial void OnSelectedSelectorOptionChanged(SelectorOption? value)
    {
        if (value is not null) Selector = value.Text;
    }

    /// <summary>
    /// Custom-code steps open the editor window and are never expanded; all other steps just flip
    /// IsExpanded.
    /// </summary>
    [RelayCommand]
    private async Task ToggleExpandAsync()
    {
        if (IsCustomCode)
        {
            await CustomCodeEditorWindow.ShowAsync(this);
            return;
        }
        IsExpanded = !IsExpanded;
    }

    /// <summary>
    /// Passes the lazily loaded bitmap, which may be null if the file is missing or failed to load.
    /// </summary>
    [RelayCommand]
    private Task TogglePreview() => ImagePreviewWindow.ShowAsync(ScreenshotBitmap, title: Source.DisplayLabel);

    // ── Extract output fields ─────────────────────────────────────────────

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDestVariable), nameof(IsDestWriteBack), nameof(IsDestCsv), nameof(IsDestExcel), nameof(ShowWriteBackSection), nameof(ShowFileSection), nameof(ShowSheetSection))]
    private ExtractOutputDestination _extractDest = ExtractOutputDestination.Variable;

    [ObservableProperty] private string _writeBackColumn = "";
    [ObservableProperty] private string _outputFilePath  = "";
    [ObservableProperty] private string _outputSheetName = "";

    public bool IsExtract      => Type == "extract";
    public bool IsExtractTable => Type == "extract_table";
    public bool ShowExtractOutput => Type is "extract" or "extract_table";

    public bool IsDestVariable  => ExtractDest == ExtractOutputDestination.Variable;
    public bool IsDestWriteBack => ExtractDest == ExtractOutputDestination.WriteBack;
    public bool IsDestCsv       => ExtractDest == ExtractOutputDestination.AppendCsv;
    public bool IsDestExcel     => ExtractDest == ExtractOutputDestination.AppendExcel;
    /// <summary>
    /// The write-back section applies only to plain extract, while the file and sheet sections
    /// depend on the destination alone.
    /// </summary>
    public bool ShowWriteBackSection => IsExtract && IsDestWriteBack;
    public bool ShowFileSection      => IsDestCsv || IsDestExcel;
    public bool ShowSheetSection     => IsDestExcel;

    /// <summary>
    /// Offers the display names of the data-column tokens as write-back targets.
    /// </summary>
    public IEnumerable<string> WriteBackColumns =>
        DataColumns.Select(t => t.Display);

    /// <summary>
    /// These hooks mirror each edited output field straight onto Source.
    /// </summary>
    partial void OnExtractDestChanged(ExtractOutputDestination value) => Source.OutputDest = value;
    partial void OnWriteBackColumnChanged(string value) => Source.OutputColumn = value;
    partial void OnOutputFilePathChanged(string value) => Source.OutputFilePath = value;
    partial void OnOutputSheetNameChanged(string value) => Source.OutputSheetName = value;

    /// <summary>
    /// The explicit Source write also covers the case where ExtractDest already equals the target
    /// value, because the generated setter skips its change hook when the value is unchanged.
    /// </summary>
    [RelayCommand] private void SetDestVariable()  { ExtractDest = ExtractOutputDestination.Variable;   Source.OutputDest = ExtractOutputDestination.Variable; }
    [RelayCommand] private void SetDestWriteBack() { ExtractDest = ExtractOutputDestination.WriteBack;  Source.OutputDest = ExtractOutputDestination.WriteBack; }
    [RelayCommand] private void SetDestCsv()       { ExtractDest = ExtractOutputDestination.AppendCsv;  Source.OutputDest = ExtractOutputDestination.AppendCsv; }
    [RelayCommand] private void SetDestExcel()     { ExtractDest = ExtractOutputDestination.AppendExcel; Source.OutputDest = ExtractOutputDestination.AppendExcel; }

    /// <summary>
    /// AI-generated steps get one colour regardless of type; unlisted types fall back to the
    /// default.
    /// </summary>
    public string TypeBadgeColor => ShowAiAssistSection ? "#0E7490" : Type switch
    {
        "navigate"       => "#8B5E3C",
        "click"          => "#2563EB",
        "type"           => "#059669",
        "loop_dataset"   => "#7C3AED",
        "end_loop"       => "#6D28D9",
        "extract"        => "#EA580C",
        "extract_table"  => "#0891B2",
        "custom_code"    => "#475569",
        "if_custom"      => "#B45309",
        "elseif_custom"  => "#C2740C",
        "else_branch"    => "#92400E",
        "end_if"         => "#78350F",
        "loop_range"     => "#7C3AED",
        _                => "#6B7280"
    };

    /// <summary>
    /// Each busy flag is raised only when a callback exists and is cleared in finally, even if the
    /// callback throws.
    /// </summary>
    [RelayCommand] private async Task RunUntilAsync()     { if (RunUntilRequested != null)     { IsRunning = true; try { await RunUntilRequested(this); }    finally { IsRunning = false; } } }
    [RelayCommand] private async Task InsertAfterAsync()  { if (InsertAfterRequested != null)  { IsInserting = true; try { await InsertAfterRequested(this); } finally { IsInserting = false; } } }
    /// <summary>
    /// The delete callback is invoked only after the user confirms the dialog; cancelling leaves
    /// the step untouched.
    /// </summary>
    [RelayCommand] private async Task DeleteAsync()
    {
        bool confirmed = await ConfirmDialog.ShowAsync(
            $"Are you sure you want to delete this \"{Type}\" action?\n\nThis action cannot be undone.",
            "Confirm deletion");
        if (!confirmed) return;
        DeleteRequested?.Invoke(this);
    }
    [RelayCommand] private void SelectSelector(string s)  => Selector = s;
    /// <summary>
    /// Clears the displayed reference, the selection and Source; setting SelectedAsset to null does
    /// not trigger the asset hook's copy.
    /// </summary>
    [RelayCommand] private void ClearAsset()              { AssetRef = ""; SelectedAsset = null; Source.AssetRef = null; }

    /// <summary>
    /// Forwards the kind straight to the owner; the menu items built in the constructor invoke the
    /// same callback.
    /// </summary>
    [RelayCommand] private void InsertFlowControlBefore(string kind) => InsertFlowControlBeforeRequested?.Invoke(this, kind);
    [RelayCommand] private void MoveUp()               => MoveUpRequested?.Invoke(this);
    [RelayCommand] private void MoveDown()             => MoveDownRequested?.Invoke(this);
}
