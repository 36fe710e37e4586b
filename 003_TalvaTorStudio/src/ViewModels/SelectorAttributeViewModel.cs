using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalvaTor.Studio.ViewModels;

public partial class SelectorAttributeViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAvailableFields))]
    private IReadOnlyList<TemplateField> _availableFields;

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Selector), nameof(IsTemplate), nameof(DisplayValue))]
    private string _editableValue;

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private TemplateField? _selectedField;

    public string Name { get; }

    /// <summary>
    /// Clean name for display — maps _innerText to "text"
    /// </summary>
    public string DisplayName => Name == "_innerText" ? "text" : Name;

    public string Value { get; }
    public int MatchCount { get; }
    public bool HasAvailableFields => AvailableFields.Count > 0;

    /// <summary>
    /// True if value contains {{...}} template — used to decide single/double quotes in selector
    /// </summary>
    public bool IsTemplate => EditableValue.Contains('{') && EditableValue.Contains('}');

    /// <summary>
    /// What is actually shown in the UI. If edited, show the new value.
    /// </summary>
    public string DisplayValue => EditableValue != Value ? EditableValue : Value;

    [RelayCommand]
    private void StartEdit() => IsEditing = true;

    [RelayCommand]
    private void ConfirmEdit() => IsEditing = false;

    [RelayCommand]
    private void CancelEdit()
    {
        // Restoring the captured value also refreshes Selector, IsTemplate and DisplayValue.
        EditableValue = Value;
        IsEditing = false;
    }

    /// <summary>
    /// Grade badge text: "UNIQUE" / "?" / "2" / ">15"
    /// </summary>
    public string Badge
    {
        get
        {
            if (MatchCount == 1) return "UNIQUE";
            if (MatchCount < 0) return "?";
            // Counts from 2 to 5 show as the plain number, and 0 also falls through to "0".
            if (MatchCount > 5) return $">{MatchCount}";
            return MatchCount.ToString();
        }
    }

    /// <summary>
    /// Grade badge color (hex).
    /// </summary>
    public string BadgeColor
    {
        get
        {
            if (MatchCount == 1) return "#55A03D";    // unique — green
            if (MatchCount is > 1 and <= 5) return "#EF8C00"; // few — yellow
            // By this point the count is zero or negative, so both "none found" and "unknown" show
            // gray.
            if (MatchCount <= 5) return "#666666"; // unknown — gray
            return "#E53935";                              // many — red
        }
    }

    /// <summary>
    /// Hover-tooltip on badge — explains the grade in natural language.
    /// </summary>
    public string BadgeTooltip
    {
        get
        {
            if (MatchCount == 1) return "Unique on the page — safe selector";
            if (MatchCount < 0) return "Unknown count. If xpath: based on DOM position; may break if the layout changes";
            if (MatchCount > 5) return $"Found in more than {MatchCount} elements — selector too generic";
            return $"Found in {MatchCount} elements — check that it's specific enough";
        }
    }

    public string Selector
    {
        get
        {
            // XPath values are passed through as-is, with no quoting or escaping.
            if (Name == "xpath")
                return $"xpath={EditableValue}";

            // The inner-text pseudo attribute maps to a text= locator instead of an attribute
            // filter.
            if (Name == "_innerText")
                return IsTemplate ? $"text={EditableValue}" : $"text=\"{EditableValue.Replace("\"", "\\\"")}\"";

            // Template values are wrapped in single quotes, so the braces reach the locator as typed. Plain
            // values are wrapped in double quotes with inner quotes escaped, so a"b becomes
            // [id="a\"b"].
            return IsTemplate ? $"[{Name}='{EditableValue.Replace("'", "\\'")}']" : $"[{Name}=\"{EditableValue.Replace("\"", "\\\"")}\"]";
        }
    }

    /// <param name="name">Attribute name (id, name, class, _innerText, aria-label, xpath...).</param>
    /// <param name="value">Attribute value.</param>
    /// <param name="matchCount">How many elements match ([attr="value"] query). -1 = unknown.</param>
    /// <param name="selected">Whether the checkbox is initially checked.</param>
    /// <param name="availableFields">Template variables from the active field (for the Turn to Template dropdown).</param>
    /// <param name="templateValue">Existing template with {{f_N}} tokens (Select mode). Overrides value.</param>
    public SelectorAttributeViewModel(string name, string value, int matchCount, bool selected,
        IReadOnlyList<TemplateField>? availableFields = null, string? templateValue = null)
    {
        Name = name;
        Value = value;
        MatchCount = matchCount;
        IsSelected = selected;
        // Null becomes an empty list so HasAvailableFields can read Count safely.
        AvailableFields = availableFields ?? Array.Empty<TemplateField>();
        // Writing the backing field skips change notifications while the object is still being
        // built. A template value takes priority over the captured value.
        _editableValue = templateValue ?? value;
    }

    partial void OnSelectedFieldChanged(TemplateField? value)
    {
        // A null value comes from the reset below or from a cleared dropdown, and it leaves the
        // text unchanged.
        if (value == null) return;
        EditableValue += value.Token;
        // Setting this to null re-enters this handler, and the null check above returns at once,
        // so no token is appended twice.
        SelectedField = null; // reset so the user can add another one
    }
}
