/*
 * Adapts one recorded interaction for review. The constructor normalises the recorded type, copies
 * the display fields, picks the initial expanded state and builds a tick list of selector rows
 * from the recording's attributes and match counts. Users edit the type, labels, URL template,
 * typed value and selections through observable properties and commands. Delete, insert, redefine,
 * wrap and asset-picker commands only invoke callbacks set by the owner. The owner runs the static
 * RecalculateIndents over the whole ordered list to set indent, colour and else state. Nothing
 * reaches the recording until ApplyBack, except IfVariable and IfExpectedValue, which write
 * straight through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Views;

namespace TalvaTor.Studio.ViewModels;

/// <summary>
/// Wraps one <see cref="RecordedInteraction"/> for the two-stage review pipeline.
/// <list type="bullet">
///   <item>Collapsed: a one-line step card.</item>
///   <item>Expanded: action-type picker + per-attribute tick list with match counts.</item>
/// </list>
/// <see cref="ApplyBack"/> writes the edits to <see cref="Source"/> (and its
/// AttributeTemplates/Selectors), so the session's interaction list reflects them.
/// </summary>
public partial class InteractionReviewItemViewModel : ViewModelBase
{
    /// <summary>
    /// The wrapped recording. The constructor reads it, IfVariable and IfExpectedValue write to it
    /// on every set, and ApplyBack copies the remaining edits into it.
    /// </summary>
    private readonly RecordedInteraction _source;

    public RecordedInteraction Source => _source;

    /// <summary>
    /// When no asset group is linked, the label shows a placeholder glyph instead of a group name.
    /// </summary>
    public bool HasLinkedGroup => !string.IsNullOrEmpty(LinkedAssetGroup);
    public string LinkedGroupLabel => HasLinkedGroup ? LinkedAssetGroup! : "⬡";

    public IReadOnlyList<TemplateField> AvailableFields
    {
        get
        {
            // With no linked group only the base fields are offered, and every asset field is
            // hidden.
            if (string.IsNullOrEmpty(_linkedAssetGroup))
                return _baseFields;

            // Keeps asset fields whose token starts with "{ASSET.<group>.", ignoring case; e.g.
            // with group Users, {ASSET.users.email} is kept but {ASSET.Orders.id} is not.
            var prefix = "{ASSET." + _linkedAssetGroup + ".";
            var assetFilteredFields = _assetFields
                .Where(f => f.Token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            // Base session fields first, then group-filtered asset fields
            var combined = new List<TemplateField>();
            // Base fields come first so their order in pickers does not depend on the linked
            // group.
            foreach (var f in _baseFields)
                combined.Add(f);
            foreach (var f in assetFilteredFields)
                combined.Add(f);

            // A new list is built on every read, so repeated reads return different instances.
            return combined;
        }
    }

    /// <summary>
    /// Re-runs the AvailableFields getter on each read.
    /// </summary>
    public bool HasAvailableFields =>
        AvailableFields.Count > 0;

    /// <summary>
    /// Setting the group re-notifies the field list and label bindings, and
    /// OnLinkedAssetGroupChanged pushes the new list into each attribute row.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvailableFields))]
    [NotifyPropertyChangedFor(nameof(HasAvailableFields))]
    [NotifyPropertyChangedFor(nameof(HasLinkedGroup))]
    [NotifyPropertyChangedFor(nameof(LinkedGroupLabel))]
    private string _linkedAssetGroup = string.Empty;

    /// <summary>
    /// Runs after the generated setter stores the value, so AvailableFields already reflects the
    /// new group. Without it, the attribute rows would keep offering the old group's tokens.
    /// </summary>
    partial void OnLinkedAssetGroupChanged(string value)
    {
        var fields = AvailableFields;
        foreach (var attr in Attributes)
            attr.AvailableFields = fields;
    }

    /// <summary>
    /// DisplayLabel, Value and XPath are snapshots taken in the constructor; ApplyBack never writes
    /// them back.
    /// </summary>
    public string DisplayLabel { get; }

    public string Value { get; }

    public string XPath { get; }

    /// <summary>Variable name the value is stored under for extract and upload steps.</summary>
    [ObservableProperty] private string _variableName = string.Empty;

    /// <summary>Human-readable / self-healing label.</summary>
    [ObservableProperty] private string _actionLabel = string.Empty;

    // ── URL field ────────────────────────────────────────────────────────────

    /// <summary>
    /// URL template. A value containing {TOKEN} makes the URL dynamic; "*" acts as a wildcard.
    /// </summary>
    [ObservableProperty] private string _urlTemplateValue = string.Empty;
    /// <summary>
    /// Snapshot taken by StartEditUrl and restored by CancelEditUrl; it only matters while
    /// IsEditingUrl is true.
    /// </summary>
    private string _savedUrlTemplateValue = string.Empty;

    // ── Type field ────────────────────────────────────────────────────────────

    /// <summary>Text typed / option value selected for write and select actions.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TypeValueIsTemplate))]
    private string _typeValue = string.Empty;

    /// <summary>
    /// True when both a '{' and a '}' appear anywhere in the text; e.g. "Hi {NAME}" counts as a
    /// template, "Hi NAME" does not.
    /// </summary>
    public bool TypeValueIsTemplate =>
        TypeValue.Contains('{') && TypeValue.Contains('}');

    // ── Flags ────────────────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExtract))]
    [NotifyPropertyChangedFor(nameof(IsFileUpload))]
    [NotifyPropertyChangedFor(nameof(IsType))]
    [NotifyPropertyChangedFor(nameof(IsSelect))]
    [NotifyPropertyChangedFor(nameof(IsNavigate))]
    [NotifyPropertyChangedFor(nameof(IsConditional))]
    [NotifyPropertyChangedFor(nameof(IsIfBlock))]
    [NotifyPropertyChangedFor(nameof(IsIfElement))]
    [NotifyPropertyChangedFor(nameof(IsIfValue))]
    [NotifyPropertyChangedFor(nameof(IsEndIf))]
    [NotifyPropertyChangedFor(nameof(IsInsideIfBlock))]
    [NotifyPropertyChangedFor(nameof(IsExpandedNavigate))]
    [NotifyPropertyChangedFor(nameof(IsExpandedNonNavigate))]
    [NotifyPropertyChangedFor(nameof(IsExpandedAction))]
    [NotifyPropertyChangedFor(nameof(IsExpandedRegular))]
    [NotifyPropertyChangedFor(nameof(IsExpandedNotEndIf))]
    [NotifyPropertyChangedFor(nameof(IsExpandedIfValue))]
    [NotifyPropertyChangedFor(nameof(IsExpandedIfBlock))]
    [NotifyPropertyChangedFor(nameof(IsExpandedType))]
    [NotifyPropertyChangedFor(nameof(IsExpandedSelect))]
    [NotifyPropertyChangedFor(nameof(ShowsAttributes))]
    [NotifyPropertyChangedFor(nameof(ActionTypeLabel))]
    [NotifyPropertyChangedFor(nameof(BlockBorderBrush))]
    [NotifyPropertyChangedFor(nameof(BlockBackground))]
    [NotifyPropertyChangedFor(nameof(BlockBorderThickness))]
    [NotifyPropertyChangedFor(nameof(ActionBadgeBackground))]
    private string _actionType;

    /// <summary>
    /// These flags are computed from ActionType, whose setter raises change notifications for each
    /// of them. "extract_table" counts as an extract, and both "write" and "type" count as a type
    /// step.
    /// </summary>
    public bool IsExtract     => ActionType is "extract" or "extract_table";
    public bool IsFileUpload  => ActionType == "file_upload";
    public bool IsType        => ActionType is "write" or "type";
    public bool IsSelect      => ActionType == "select";
    public bool IsNavigate    => ActionType == "navigate";

    /// <summary>
    /// Short badge text: some long names are shortened, e.g. "double_click" shows as "dbl_clk", and
    /// any other type is shown unchanged.
    /// </summary>
    public string ActionTypeLabel => ActionType switch
    {
        "extract_table" => "table",
        "file_upload"   => "upload",
        "right_click"   => "r_click",
        "double_click"  => "dbl_clk",
        "select"        => "select",
        _               => ActionType
    };

    /// <summary>
    /// Pairs IsExpanded with a type flag so the view can bind one property per panel; both
    /// IsExpanded and ActionType notify these properties.
    /// </summary>
    public bool IsExpandedNavigate    => IsExpanded && IsNavigate;
    public bool IsExpandedNonNavigate => IsExpanded && !IsNavigate;
    /// <summary>
    /// The action editor is shown only for expanded steps that are neither navigate nor
    /// conditional.
    /// </summary>
    public bool IsExpandedAction      => IsExpanded && !IsNavigate && !IsConditional;
    public bool IsExpandedRegular     => IsExpanded && !IsConditional;

    /// <summary>
    /// Compares the raw type, so an end_if row never shows an editor, even while IsExpanded is
    /// true.
    /// </summary>
    public bool IsExpandedNotEndIf   => IsExpanded && ActionType != "end_if";
    public bool IsExpandedIfValue    => IsExpanded && IsIfValue;
    public bool IsExpandedIfBlock    => IsExpanded && IsIfBlock;
    public bool IsExpandedType       => IsExpanded && IsType;
    public bool IsExpandedSelect    => IsExpanded && IsSelect;
    /// <summary>
    /// The constructor assigns the backing field directly, so the initial value raises no
    /// notifications.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpandedNavigate))]
    [NotifyPropertyChangedFor(nameof(IsExpandedNonNavigate))]
    [NotifyPropertyChangedFor(nameof(IsExpandedAction))]
    [NotifyPropertyChangedFor(nameof(IsExpandedRegular))]
    [NotifyPropertyChangedFor(nameof(IsExpandedNotEndIf))]
    [NotifyPropertyChangedFor(nameof(IsExpandedIfValue))]
    [NotifyPropertyChangedFor(nameof(IsExpandedIfBlock))]
    [NotifyPropertyChangedFor(nameof(IsExpandedType))]
    [NotifyPropertyChangedFor(nameof(IsExpandedSelect))]    [NotifyPropertyChangedFor(nameof(ShowsAttributes))]    private bool _isExpanded;
    /// <summary>
    /// Navigate and if_value_equals steps have no tick list even when expanded; if_element_exists
    /// and ordinary steps do.
    /// </summary>
    public bool ShowsAttributes => IsExpanded && !IsNavigate && !IsIfValue;

    // ── Conditional flags ────────────────────────────────────────────────────

    /// <summary>Indentation level in the <see cref="ReviewSectionViewModel"/> list (0-based per block).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IndentLeftMargin))]
    private int _indentLevel;

    /// <summary>Thickness with dynamic left indent = IndentLevel × 20px.</summary>
    public Thickness IndentLeftMargin => new(IndentLevel * 20, 3, 0, 3);

    /// <summary>
    /// else_branch and end_if count as conditional but not as if blocks; RecalculateIndents opens a
    /// block only for the two if types.
    /// </summary>
    public bool IsConditional => ActionType is "if_element_exists" or "if_value_equals" or "else_branch" or "end_if";
    public bool IsIfBlock      => ActionType is "if_element_exists" or "if_value_equals";
    public bool IsIfElement    => ActionType == "if_element_exists";
    public bool IsIfValue      => ActionType == "if_value_equals";
    public bool IsEndIf        => ActionType == "end_if";

    /// <summary>Variable name (without braces) for if_value_equals. Stored in VariableName.</summary>
    public string IfVariable
    {
        // Reads and writes _source directly, so edits take effect without ApplyBack. ApplyBack for
        // if_value_equals leaves VariableName and Value alone, so these edits are kept.
        get => _source.VariableName ?? string.Empty;
        set { _source.VariableName = value; OnPropertyChanged(nameof(IfVariable)); }
    }

    /// <summary>Expected value for if_value_equals. Stored in Value.</summary>
    public string IfExpectedValue
    {
        // Writes through like IfVariable; the Value property keeps its constructor snapshot and
        // does not follow this edit.
        get => _source.Value ?? string.Empty;
        set { _source.Value = value; OnPropertyChanged(nameof(IfExpectedValue)); }
    }

    // ── Colour bracket ───────────────────────────────────────────────────────

    /// <summary>Color index into the palette, or -1 if not inside a conditional block.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BlockBorderBrush))]
    [NotifyPropertyChangedFor(nameof(BlockBackground))]
    [NotifyPropertyChangedFor(nameof(IsInsideIfBlock))]
    private int _colorIndex = -1;

    /// <summary>
    /// True if this step is inside a conditional block, is not a conditional itself
    /// and is not in an else-branch.
    /// </summary>
    public bool IsInsideIfBlock => ColorIndex >= 0 && !IsConditional && !IsInElseBranch;

    /// <summary>
    /// Palette cycled by ColorIndex modulo its length, so a fifth block reuses the first entry.
    /// </summary>
    private static readonly string[] _blockColors = ["#3B82F6", "#8B5CF6", "#10B981", "#F59E0B"];

    /// <summary>True if this step is in the else-branch of a conditional block.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInsideIfBlock))]
    private bool _isInElseBranch;

    public IBrush BlockBorderBrush
    {
        get
        {
            // Outside any block a fixed fallback brush is used.
            if (ColorIndex < 0) return new SolidColorBrush(Color.Parse("#33FFFFFF"));
            var c = Color.Parse(_blockColors[ColorIndex % _blockColors.Length]);
            // Only the alpha byte differs: the conditional row itself gets full alpha and the rows
            // it contains get less. R, G and B come from the palette entry; e.g. ColorIndex 5 uses
            // entry 5 % 4 = 1.
            return new SolidColorBrush(new Color(IsConditional ? (byte)0xFF : (byte)0x99, c.R, c.G, c.B));
        }
    }
    public IBrush BlockBackground
    {
        get
        {
            // Same scheme as the border: transparent outside blocks, and inside a tint with higher
            // alpha on conditional rows than on their children.
            if (ColorIndex < 0) return Brushes.Transparent;
            var c = Color.Parse(_blockColors[ColorIndex % _blockColors.Length]);
            return new SolidColorBrush(new Color(IsConditional ? (byte)0x22 : (byte)0x0D, c.R, c.G, c.B));
        }
    }
    /// <summary>
    /// Conditional rows get a thicker left edge to mark where a block starts, branches or ends.
    /// </summary>
    public Thickness BlockBorderThickness => IsConditional ? new(3, 1, 1, 1) : new(1);
    /// <summary>
    /// A new brush is created on each read, as with the block brushes; unknown types get the
    /// default entry.
    /// </summary>
    public IBrush ActionBadgeBackground => ActionType switch
    {
        "navigate"   => new SolidColorBrush(Color.Parse("#33F59E0B")),
        "extract" or "extract_table" => new SolidColorBrush(Color.Parse("#3322C55E")),
        "click" or "hover" or "double_click" or "right_click" => new SolidColorBrush(Color.Parse("#333B82F6")),
        "write" or "file_upload" or "type" => new SolidColorBrush(Color.Parse("#3306B6D4")),
        "select"     => new SolidColorBrush(Color.Parse("#3310B981")),
        "wait_for"   => new SolidColorBrush(Color.Parse("#33F59E0B")),
        "if_element_exists" or "if_value_equals" => new SolidColorBrush(Color.Parse("#33A78BFA")),
        "else_branch" => new SolidColorBrush(Color.Parse("#33C084FC")),
        "end_if"      => new SolidColorBrush(Color.Parse("#22FFFFFF")),
        _            => new SolidColorBrush(Color.Parse("#3355A3E3"))
    };

    // ── Conditional wrap commands ─────────────────────────────────────────────

    public Action? OnWrapInIfRequested { get; set; }
    public Action? OnWrapInElseIfRequested { get; set; }

    /// <summary>
    /// These commands only forward to callbacks the owner assigns; an unset callback makes the
    /// command do nothing.
    /// </summary>
    [RelayCommand]
    private void WrapInIf() => OnWrapInIfRequested?.Invoke();

    [RelayCommand]
    private void WrapInElseIf() => OnWrapInElseIfRequested?.Invoke();

    /// <summary>
    /// Same forwarding pattern, for adding an else branch.
    /// </summary>
    public Action? OnAddElseRequested { get; set; }
    [RelayCommand]
    private void AddElse() => OnAddElseRequested?.Invoke();

    /// <summary>
    /// Recalculates IndentLevel and ColorIndex for a flat list based on conditional blocks.
    /// Each if_element_exists / if_value_equals block takes the next color and indents its
    /// children by 1; else_branch and end_if sit at the block's own level.
    /// </summary>
    public static void RecalculateIndents(IList<InteractionReviewItemViewModel> items)
    {
        // indent counts open if blocks. colorIdx counts blocks seen so far and never decreases, so
        // consecutive blocks at the same depth still get different colours.
        int indent    = 0;
        int colorIdx  = 0;
        // Holds each open block's colour, so branches, end_if and children use the innermost
        // block's colour.
        var colorStack = new Stack<int>();   // pushes color index for nested ifs
        var elseStack  = new Stack<bool>();  // true = inside else branch

        // Example: if, click, else, click, end_if, click gives indents 0,1,0,1,0,0 and colours
        // 0,0,0,0,0,-1. Only the second click is in the else branch, and the last click is outside
        // any block.
        foreach (var item in items)
        {
            switch (item.ActionType)
            {
                case "if_element_exists" or "if_value_equals":
                    // Takes the next colour before incrementing, so the first block gets 0, the
                    // second 1, and the fifth wraps back to 0.
                    int myColor = colorIdx++ % _blockColors.Length;
                    colorStack.Push(myColor);
                    elseStack.Push(false);
                    // The if row sits at the outer level; indent grows only for the rows after it.
                    item.IndentLevel = indent++;
                    item.ColorIndex  = myColor;
                    item.IsInElseBranch = false;
                    break;
                case "else_branch":
                    // Flips the innermost block's flag so the children that follow are marked as
                    // in the else branch; an else with no open block leaves the stacks alone.
                    if (elseStack.Count > 0) { elseStack.Pop(); elseStack.Push(true); }
                    // Aligns with its if row; Math.Max keeps an else outside any block at 0.
                    item.IndentLevel = Math.Max(0, indent - 1);
                    item.ColorIndex  = colorStack.Count > 0 ? colorStack.Peek() : -1;
                    item.IsInElseBranch = false;
                    break;
                case "end_if":
                    // Decrements first so end_if lines up with its if row; Math.Max keeps the row
                    // at 0 when no block is open.
                    item.IndentLevel = Math.Max(0, --indent);
                    // Pops the colour so later rows no longer use it; with no open block the row
                    // gets -1.
                    item.ColorIndex  = colorStack.Count > 0 ? colorStack.Pop() : -1;
                    if (elseStack.Count > 0) elseStack.Pop();
                    item.IsInElseBranch = false;
                    break;
                default:
                    item.IndentLevel = indent;
                    item.ColorIndex  = colorStack.Count > 0 ? colorStack.Peek() : -1;
                    // Children take the innermost block's else flag; outside blocks it is false.
                    item.IsInElseBranch = elseStack.Count > 0 && elseStack.Peek();
                    break;
            }
        }
    }

    // ── Attributes and Selection ─────────────────────────────────────────────

    public ObservableCollection<SelectorAttributeViewModel> Attributes { get; }

    /// <summary>
    /// Kept in step with each row's IsSelected by the PropertyChanged handlers hooked in the
    /// constructor.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMultipleSelected))]
    [NotifyPropertyChangedFor(nameof(CombinedSelectorsSummary))]
    private int _selectedAttributesCount;

    public bool HasMultipleSelected => SelectedAttributesCount > 1;

    public string CombinedSelectorsSummary =>
        $"{SelectedAttributesCount} combined selectors — Playwright requires that ALL match";

    public InteractionReviewItemViewModel(
        RecordedInteraction interaction,
        IReadOnlyList<TemplateField>? baseFields = null,
        IReadOnlyList<TemplateField>? assetFields = null)
    {
        _source       = interaction;
        // Null field lists become empty arrays, so AvailableFields and the attribute rows never
        // see null.
        _baseFields   = baseFields   ?? Array.Empty<TemplateField>();
        _assetFields  = assetFields  ?? Array.Empty<TemplateField>();
        // Maps recorded types to editor names: "alt_click" is edited as an extract and "type" is
        // shown as "write". ApplyBack maps "write" back to "type" but writes "extract" for
        // alt_click.
        _actionType   = interaction.Type switch
        {
            "extract_table" => "extract_table",
            "alt_click"     => "extract",
            "type"          => "write",
            _               => interaction.Type
        };
        DisplayLabel  = interaction.DisplayLabel;
        Value         = interaction.Value;
        XPath         = interaction.XPath;
        // VariableName and TypeValue are set through their backing fields, so construction raises
        // no change notifications.
        _variableName  = interaction.VariableName ?? string.Empty;

        // Extract, table and upload steps start expanded; navigate starts expanded only when base
        // fields exist.
        _isExpanded   = interaction.Type is "alt_click" or "extract_table" or "file_upload" || (interaction.Type == "navigate" && _baseFields.Count > 0);

        // A stored UrlTemplate wins; otherwise navigate steps fall back to the recorded Url and
        // other steps start empty.
        _urlTemplateValue = interaction.UrlTemplate ?? (interaction.Type == "navigate" ? interaction.Url ?? string.Empty : string.Empty);
        // A stored label wins over the generated suggestion.
        _actionLabel      = interaction.ActionLabel ?? SuggestActionLabel(interaction);
        // Seeded from Value for every type, but ApplyBack writes it back only for write/type and
        // select steps.
        _typeValue        = interaction.Value ?? string.Empty;

        // Rows get only the base fields here; OnLinkedAssetGroupChanged replaces them with the
        // group-filtered list later.
        Attributes = new ObservableCollection<SelectorAttributeViewModel>(
            BuildAttributes(interaction, _baseFields));
        foreach (var attr in Attributes)
            attr.PropertyChanged += OnAttributeSelectionChanged;
        // Sets the starting count, because the handlers only react to later changes.
        UpdateSelectedAttributesCount();
    }

    private void OnAttributeSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other row property changes, such as template edits, do not affect the count.
        if (e.PropertyName == nameof(SelectorAttributeViewModel.IsSelected))
            UpdateSelectedAttributesCount();
    }

    private void UpdateSelectedAttributesCount()
    {
        // Counts the rows whose IsSelected is true, for the selection summary.
        SelectedAttributesCount = Attributes.Count(a => a.IsSelected);
    }

    /// <summary>
    /// Fixed at construction; AvailableFields combines them according to the linked group.
    /// </summary>
    private readonly IReadOnlyList<TemplateField> _baseFields;
    private readonly IReadOnlyList<TemplateField> _assetFields;

    // ── Screenshot ───────────────────────────────────────────────────────────

    public bool HasScreenshot =>
        !string.IsNullOrEmpty(_source.ScreenshotPath) &&
        File.Exists(_source.ScreenshotPath);

    /// <summary>
    /// Loaded on the first read and cached; a failed load leaves it null, so the next read tries
    /// again.
    /// </summary>
    private Bitmap? _screenshotBitmap;
    public Bitmap? ScreenshotBitmap
    {
        get
        {
            if (_screenshotBitmap is null && HasScreenshot)
            {
                // Any load failure is swallowed, so the binding does not throw.
                try { _screenshotBitmap = new Bitmap(_source.ScreenshotPath!); }
                catch { /* file in use / corrupt */ }
            }
            return _screenshotBitmap;
        }
    }

    [RelayCommand]
    private Task TogglePreview()
    {
        // With no screenshot file, the command completes at once without opening a window.
        if (!HasScreenshot)
            return Task.CompletedTask;

        // Crops to the recorded bounding box; a missing bound becomes 0, e.g. no bounds at all
        // gives a zero-size rectangle at the origin.
        var crop = new Rect(
            _source.BoundingX ?? 0,
            _source.BoundingY ?? 0,
            _source.BoundingW ?? 0,
            _source.BoundingH ?? 0);

        // ScreenshotBitmap can still be null here if the file exists but failed to load.
        return ImagePreviewWindow.ShowAsync(ScreenshotBitmap, crop, _source.DisplayLabel);
    }

    // ── Asset Picker ─────────────────────────────────────────────────────────

    public Action? OnOpenAssetPickerRequested { get; set; }

    /// <summary>
    /// Forwards to the owner's asset-picker callback; nothing happens if none is set.
    /// </summary>
    [RelayCommand]
    private void OpenAssetPicker() => OnOpenAssetPickerRequested?.Invoke();

    // ── URL field actions ────────────────────────────────────────────────────

    [RelayCommand]
    private void StartEditUrl()
    {
        // Saves the current template so a cancel can undo every edit made since editing began.
        _savedUrlTemplateValue = UrlTemplateValue;
        IsEditingUrl = true;
    }

    [RelayCommand]
    private void ConfirmEditUrl() => IsEditingUrl = false;

    [RelayCommand]
    private void CancelEditUrl()
    {
        // Restores the snapshot; assigning through the property notifies bound views.
        UrlTemplateValue = _savedUrlTemplateValue;
        IsEditingUrl = false;
    }

    [ObservableProperty]
    private TemplateField? _selectedUrlField;

    [ObservableProperty]
    private bool _isEditingUrl;

    /// <summary>
    /// Appends the chosen token and then clears the selection, so picking the same field again
    /// fires again. The null reset re-enters this handler and stops at the guard.
    /// </summary>
    partial void OnSelectedUrlFieldChanged(TemplateField? value)
    {
        if (value is null) return;
        // Appends rather than replaces; e.g. "/items/" plus {ID} gives "/items/{ID}".
        UrlTemplateValue += value.Token;
        SelectedUrlField = null;
    }

    [ObservableProperty]
    private TemplateField? _selectedTypeField;

    /// <summary>
    /// Same append-and-reset pattern as the URL picker, applied to TypeValue.
    /// </summary>
    partial void OnSelectedTypeFieldChanged(TemplateField? value)
    {
        if (value is null) return;
        TypeValue += value.Token;
        SelectedTypeField = null;
    }

    // ── Other action commands ─────────────────────────────────────────────────

    public Action? OnRedefineRequested { get; set; }
    public Action? OnInsertAfterRequested { get; set; }
    public Action? OnDeleteRequested { get; set; }

    /// <summary>
    /// Redefine and InsertAfter only invoke the owner's callbacks.
    /// </summary>
    [RelayCommand]
    private void Redefine() => OnRedefineRequested?.Invoke();

    [RelayCommand]
    private void InsertAfter() => OnInsertAfterRequested?.Invoke();

    [RelayCommand]
    private void Delete()
    {
        // Remove screenshot file and its path reference
        if (!string.IsNullOrEmpty(_source.ScreenshotPath))
        {
            // Delete failures are ignored, so the step is still removed.
            try { File.Delete(_source.ScreenshotPath); } catch { /* already deleted or locked */ }
        }
        // Releases the cached bitmap and clears the cache, so a later read would reload from disk.
        _screenshotBitmap?.Dispose();
        _screenshotBitmap = null;

        // The owner's callback removes the item, after the file handling above.
        OnDeleteRequested?.Invoke();
    }

    [RelayCommand]
    private void ToggleExpand()
    {
        // Scroll steps never expand, so they keep their collapsed card.
        if (ActionType == "scroll") return;   // scroll is an automatic unit — not toggleable
        IsExpanded = !IsExpanded;
    }

    // ── Label helpers ────────────────────────────────────────────────────────

    public string UrlFieldLabel => IsNavigate
        ? "Destination URL (use {COLUMN} and * as a wildcard):"
        : "Page URL (optional — verifies with page.wait_for_url before executing):";

    // ── Apply back ───────────────────────────────────────────────────────────

    public void ApplyBack()
    {
        // UrlTemplate/ActionLabel apply to every action type: db-derived tokens and the
        // self-healing label can be attached on any step. The destination `url` column
        // stays immutable for navigate (the recording's original target stays viewable).
        _source.UrlTemplate = string.IsNullOrWhiteSpace(UrlTemplateValue) ? null : UrlTemplateValue;
        // Blank labels and templates are stored as null rather than as empty strings.
        _source.ActionLabel = string.IsNullOrWhiteSpace(ActionLabel) ? null : ActionLabel;

        // Navigate stops here: only the template and label are written, and the recorded
        // selectors, type and value stay as they are.
        if (ActionType == "navigate") return;
        if (IsConditional)
        {
            // Type is the user's chosen action type and must be preserved. ConditionLabel is the label.
            _source.Type = ActionType;
            // The label is also stored as ConditionLabel for conditional steps.
            _source.ConditionLabel = ActionLabel;
            // Only if_element_exists replaces selectors, using the ticked rows, and clears
            // variable and value. if_value_equals keeps what IfVariable and IfExpectedValue wrote,
            // and else/end_if change only type and label.
            if (IsIfElement)
            {
                _source.Selectors = Attributes
                    .Where(a => a.IsSelected)
                    .Select(a => a.Selector)
                    .ToList();
                _source.VariableName = null;
                _source.Value = null;
            }
            return;
        }
        // Selectors are replaced by the ticked rows' selectors in row order; with nothing ticked
        // the list becomes empty.
        _source.Selectors  = Attributes
            .Where(a => a.IsSelected)
            .Select(a => a.Selector)
            .ToList();

        _source.Type           = ActionType == "write" ? "type" : ActionType; // "write" was user-facing name, "type" is log format
        // Extract steps always get a name, defaulting to "extracted_value" when blank. Upload
        // keeps what was entered, even if empty, and every other type clears it.
        _source.VariableName   = ActionType switch
        {
            "extract" or "extract_table" => string.IsNullOrWhiteSpace(VariableName) ? "extracted_value" : VariableName,
            "file_upload" => VariableName,
            _             => null
        };
        // Other types keep their recorded value.
        if (IsType || IsSelect) _source.Value = TypeValue;

        // Persist template assignments alongside the selectors
        var templates = Attributes
            .Where(a => a.IsTemplate)
            .ToDictionary(a => a.Name, a => a.EditableValue);

        // An empty map is stored as null, so a step without templates looks like one recorded
        // without any.
        _source.AttributeTemplates = templates.Count > 0 ? templates : null;
    }

    // ── Static factory: build ordered attribute list ─────────────────────────

    private static IEnumerable<SelectorAttributeViewModel> BuildAttributes(
        RecordedInteraction it, IReadOnlyList<TemplateField>? availableFields = null)
    {
        // Lets callers omit the field list; rows then offer no fields.
        availableFields ??= Array.Empty<TemplateField>();

        // Fall back to legacy selectors when per-attribute data is missing
        if (it.AllAttributes is null || it.MatchCounts is null)
        {
            // Without per-attribute data, each recorded selector becomes a ticked row with an
            // empty value and a match count of 1.
            foreach (var sel in it.Selectors)
                yield return new SelectorAttributeViewModel(sel, "", 1, selected: true, availableFields);
            yield break;
        }

        // These two names are never offered as selectors.
        var skipNames = new HashSet<string> { "_tag", "style" };

        // Also skips empty values and values of 200 characters or more.
        var rows = it.AllAttributes
            .Where(kv => !skipNames.Contains(kv.Key)
                      && !string.IsNullOrEmpty(kv.Value)
                      && kv.Value.Length < 200)
            .Select(kv =>
            {
                // -1 marks an attribute with no recorded match count; the sort below places such
                // rows last.
                int count  = it.MatchCounts.TryGetValue(kv.Key, out int c) ? c : -1;
                // Example: id main gives [id="main"] and _innerText Log in gives text="Log in";
                // embedded double quotes are escaped with a backslash.
                var escaped = kv.Value.Replace("\"", "\\\"");
                var sel = kv.Key == "_innerText"
                    ? $"text=\"{escaped}\""
                    : $"[{kv.Key}=\"{escaped}\"]";
                // A stored template for this attribute takes priority over recovery from the
                // selector strings.
                var tmpl = it.AttributeTemplates?.GetValueOrDefault(kv.Key);
                // Recover the template format from the legacy selector strings if not already stored
                if (tmpl is null)
                {
                    // Looks for a recorded selector for this attribute that contains '{', meaning
                    // it was saved with a token.
                    var tmplSel = it.Selectors.FirstOrDefault(s =>
                        s.Contains('{') && (s.StartsWith($"[{kv.Key}=") || (kv.Key == "_innerText" && s.StartsWith("text="))));
                    if (tmplSel is not null)
                    {
                        // Strips the prefix and, for attribute selectors, the trailing bracket;
                        // e.g. [name="{USER}"] yields "{USER}" with its quotes.
                        tmpl = kv.Key == "_innerText"
                            ? tmplSel.Substring("text=".Length)
                            : tmplSel.Substring($"[{kv.Key}=".Length).TrimEnd(']');
                    }
                }
                // Since && binds tighter than ||, a row is ticked in two cases. Either no
                // non-XPath selector was recorded and this attribute matches exactly one element,
                // or a recorded selector equals this one or is a tokenised selector for the same
                // attribute.
                bool isSelected = it.Selectors.Any(s => !s.StartsWith("xpath=")) is false && count == 1 || it.Selectors.Any(s => s == sel || (s.Contains('{') && (s.StartsWith($"[{kv.Key}=") || (kv.Key == "_innerText" && s.StartsWith("text=")))));
                return new SelectorAttributeViewModel(kv.Key, kv.Value, count, isSelected, availableFields, tmpl);
            })
            .OrderBy(a => a.MatchCount < 0 ? int.MaxValue : a.MatchCount)
            .ToList();

        // Rows come out by ascending match count; the list is built once so the XPath check below
        // can scan it.
        foreach (var row in rows)
            yield return row;

        // The XPath row, when present, always comes last.
        if (!string.IsNullOrEmpty(it.XPath))
        {
            var xpathSelector = "xpath=" + it.XPath;
            // With attribute selectors recorded, the XPath stays ticked only if it was recorded
            // too; otherwise it is ticked when no attribute identifies the element exactly once.
            bool xpathSelected = it.Selectors.Any(s => !s.StartsWith("xpath="))
                ? it.Selectors.Contains(xpathSelector)
                : !rows.Any(r => r.MatchCount == 1);
            // Uses the key "xpath", the same name the row carries, so ApplyBack's template map
            // stores and reloads it under one key.
            var xpathTmpl = it.AttributeTemplates?.GetValueOrDefault("xpath");
            // Match count -1, because no count is recorded for the XPath.
            yield return new SelectorAttributeViewModel("xpath", it.XPath, -1, xpathSelected, availableFields, xpathTmpl);
        }
    }

    // ── Action suggestion: generate natural language label from interaction ─

    private static string SuggestActionLabel(RecordedInteraction it)
    {
        var displayName = it.DisplayLabel;

        // Switches on the recorded type, so "type" and "alt_click" are matched here rather than
        // the editor's names; unknown types fall back to the display label.
        return it.Type switch
        {
            "navigate" => SuggestNavigateLabel(it),
            "click" or "alt_click" => $"Click on \"{displayName}\"",
            "double_click" => $"Double click on \"{displayName}\"",
            "right_click" => $"Right click on \"{displayName}\"",
            "hover" => $"Hover over \"{displayName}\"",
            "type" => $"Fill \"{displayName}\"",
            "select" => $"Select in \"{displayName}\"",
            "checkbox" => $"Check/uncheck \"{displayName}\"",
            "extract" => !string.IsNullOrEmpty(it.VariableName) ? $"Extract {it.VariableName}" : $"Extract from \"{displayName}\"",
            "extract_table" => !string.IsNullOrEmpty(it.VariableName) ? $"Extract table {it.VariableName}" : $"Extract table from \"{displayName}\"",
            "wait_for" => (it.Tag?.ToLower() is "h1" or "h2" or "h3") ? "Wait for page to load" : $"Wait for \"{displayName}\"",
            "scroll" => $"Scroll page (Y={it.ScrollY})",
            "key" => $"Press {it.Key}",
            "file_upload" => $"Upload to \"{displayName}\"",
            _ => displayName
        };
    }

    private static string SuggestNavigateLabel(RecordedInteraction it)
    {
        // A template wins over the recorded URL; with neither, the empty string falls through to
        // the generic label.
        var url = it.UrlTemplate ?? it.Url ?? "";

        // If the URL has a token like {COLUMN}, name the page after the first token
        var tokenIndex = url.IndexOf('{');
        // Uses only the first '{' and the first '}'; e.g. "/items/{CITY}/list" gives "Go to CITY
        // page", and a '}' before the '{' falls through.
        var tokenEnd   = url.IndexOf('}');
        if (tokenIndex >= 0 && tokenEnd > tokenIndex)
        {
            return $"Go to {url[(tokenIndex + 1)..tokenEnd]} page";
        }

        // For static URLs, name the page after the host
        try
        {
            // new Uri throws on malformed text, and the catch falls through to the generic label.
            if (url.StartsWith("http"))
                return $"Go to {new Uri(url).Host}";
        }
        catch { }

        return "Navigate to URL";
    }

    /// <summary>
    /// Actions offered for ordinary steps; navigate, scroll and the conditional types are not
    /// included.
    /// </summary>
    private static readonly IReadOnlyList<string> _availableActions = new[]
    {
        "click", "write", "hover", "right_click", "double_click",
        "select", "extract", "extract_table", "file_upload", "wait_for"
    };

    /// <summary>
    /// Exposes the shared static list, so every item offers the same choices.
    /// </summary>
    public static IReadOnlyList<string> AvailableActions => _availableActions;

    /// <summary>Action types that create conditional blocks (user picks one in the step editor).</summary>
    public static IReadOnlyList<string> IfTypes { get; } =
        new[] { "if_element_exists", "if_value_equals" };
}
