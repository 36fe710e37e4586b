using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.DesktopRecorder.Models;
using TalvaTor.Studio.Modules.DesktopRecorder.Services;

namespace TalvaTor.Studio.ViewModels;

/// <summary>
/// Editable per-action view of a captured <see cref="DesktopInteraction"/>. The
/// recorder hands an ordered collection of these to the review list so the user can
/// retarget, tune the delay, or delete each action before inserting.
/// <para>
/// The exposed fields are deliberately FLAT and READ/WRITE over primitive types
/// (<c>string</c>, <c>bool</c>, <c>int</c>). The source model is exposed read-only
/// through <see cref="Source"/> for the commit transform.
/// </para>
/// </summary>
public partial class DesktopInteractionItemViewModel : ViewModelBase
{
    /// <summary>The captured model this editor transforms back into on commit.</summary>
    private readonly DesktopInteraction _source;

    /// <summary>The owning ObservableCollection, used by the move/delete commands to rearrange the review list.</summary>
    private readonly ObservableCollection<DesktopInteractionItemViewModel> _owner;

    /// <summary>Platform of the owning session, used to run the candidate anchor's Test-match scan in desktop terms.</summary>
    private readonly DesktopPlatform _platform;

    /// <summary>The captured action as an editable label, seeded from the captured label. Commit writes it back to the model.</summary>
    [ObservableProperty]
    private string _actionLabel = string.Empty;

    /// <summary>Editable target-window title for the window-anchored tiers.</summary>
    [ObservableProperty]
    private string _windowTitle = string.Empty;

    /// <summary>Editable target-window class for the window-anchored tiers.</summary>
    [ObservableProperty]
    private string _windowClass = string.Empty;

    /// <summary>True when the window title must match exactly; false matches it in Matches mode.</summary>
    [ObservableProperty]
    private bool _titleExactMatch;

    /// <summary>The chosen anchor tier, set by the tier commands.</summary>
    [ObservableProperty]
    private DesktopAnchorTier _selectedTier;

    /// <summary>Editable type/key text for the input actions (empty for clicks and waits).</summary>
    [ObservableProperty]
    private string _value = string.Empty;

    /// <summary>Editable comma-joined hotkey keys (empty for non-hotkey actions).</summary>
    [ObservableProperty]
    private string _keysText = string.Empty;

    /// <summary>Editable post-action settle delay in ms.</summary>
    [ObservableProperty]
    private int _delayMs;

    /// <summary>Human-readable live-scan result for the candidate anchor (e.g. "1 match").</summary>
    [ObservableProperty]
    private string _matchCountLabel = string.Empty;

    /// <summary>True while a Test-match scan is in flight.</summary>
    [ObservableProperty]
    private bool _isProbing;

    /// <summary>
    /// Wraps a captured interaction for editing.
    /// </summary>
    /// <param name="interaction">The captured model to edit.</param>
    /// <param name="index">Zero-based position in the sequence (display only).</param>
    /// <param name="platform">Platform of the owning session, for the Test-match scan.</param>
    /// <param name="owner">The owning collection, for move/delete.</param>
    public DesktopInteractionItemViewModel(
        DesktopInteraction interaction,
        int index,
        DesktopPlatform platform,
        ObservableCollection<DesktopInteractionItemViewModel> owner)
    {
        _source = interaction;
        _owner = owner;
        _platform = platform;

        // Index is fixed at construction, so it goes stale after MoveUp, MoveDown or Delete
        // reorder the owner.
        Index = index;
        Type = interaction.Type;
        // Null captured strings are seeded as "" so the bound text fields never hold null.
        // ApplyBack maps blank text back to null.
        _actionLabel = interaction.ActionLabel ?? "";
        _windowTitle = interaction.WindowTitle ?? "";
        _windowClass = interaction.WindowClass ?? "";
        // Any match mode other than Exact is shown as false, and ApplyBack writes false back as
        // Matches. A different captured non-exact mode is therefore turned into Matches on commit.
        _titleExactMatch = interaction.TitleMatchMode == WindowTitleMatchMode.Exact;
        _selectedTier = interaction.SelectedTier;
        _value = interaction.Value ?? "";
        // Keys are shown as one editable string joined with ", ", e.g. ["Ctrl","S"] becomes "Ctrl,
        // S". ApplyBack splits on commas and trims, so this round-trips unless a key name itself
        // contains a comma.
        _keysText = string.Join(", ", interaction.Keys);
        _delayMs = interaction.DelayMs;
    }

    /// <summary>The captured model this editor wraps.</summary>
    public DesktopInteraction Source => _source;

    /// <summary>Position in the sequence (display only, never written back).</summary>
    public int Index { get; }

    /// <summary>capture action kind code ("click", "type", ...) for the card header.</summary>
    public string Type { get; }

    /// <summary>True when this action is a click (so an enclosing window tier is meaningful).</summary>
    public bool IsClickAction => Type is "click" or "double_click" or "right_click";

    /// <summary>True for type actions (owns the editable Value field).</summary>
    public bool IsTypeAction => Type == "type";

    /// <summary>True for key actions (owns the editable Value field holding the key name).</summary>
    public bool IsKeyAction => Type == "key";

    /// <summary>True for hotkey actions (owns the editable KeysText field).</summary>
    public bool IsHotkeyAction => Type == "hotkey";

    /// <summary>True for wait actions (delay-only, no target to retarget).</summary>
    public bool IsWaitAction => Type == "wait";

    /// <summary>
    /// True when the Control tier is meaningful -- the captured element exposed an
    /// automation id or name to anchor against.
    /// </summary>
    public bool CanUseControlTier =>
        !string.IsNullOrEmpty(_source.AutomationId) || !string.IsNullOrEmpty(_source.ControlName);

    /// <summary>True when a top window title was captured, making the Window tier meaningful.</summary>
    public bool HasWindowAnchor => !string.IsNullOrEmpty(_source.WindowTitle);

    /// <summary>
    /// Live-scans the desktop for windows matching the EDITED window title/class (not the
    /// captured ones) and reports the count.
    /// </summary>
    [RelayCommand]
    private async Task TestMatchAsync()
    {
        // IsProbing is cleared in finally, so a failed scan still ends the probing state. The
        // exception itself still propagates and leaves MatchCountLabel at "...".
        IsProbing = true;
        MatchCountLabel = "...";
        try
        {
            // Blank title or class is passed as null so the scan treats it as unconstrained
            // instead of matching an empty string. The scan uses the edited fields, not the
            // captured ones, so the count reflects what the user is about to commit.
            var count = await WindowMatchProbe.CountMatchesAsync(
                _platform,
                string.IsNullOrWhiteSpace(WindowTitle) ? null : WindowTitle,
                TitleExactMatch,
                string.IsNullOrWhiteSpace(WindowClass) ? null : WindowClass);
            // The `_ => "?"` arm is only reached for a negative count, because 0, 1 and > 1 cover
            // every non-negative value.
            MatchCountLabel = count switch
            {
                0 => "no windows match",
                1 => "1 window matches (unique)",
                > 1 => $"{count} windows match -- consider narrowing",
                _ => "?",
            };
        }
        finally
        {
            IsProbing = false;
        }
    }

    /// <summary>Retargets this action onto the control tier.</summary>
    [RelayCommand]
    private void UseControlTier() => SelectedTier = DesktopAnchorTier.Control;

    /// <summary>Retargets this action onto the window tier.</summary>
    [RelayCommand]
    private void UseWindowTier() => SelectedTier = DesktopAnchorTier.Window;

    /// <summary>Retargets this action onto the screen-coordinate tier (always available).</summary>
    [RelayCommand]
    private void UseCoordinatesOnly() => SelectedTier = DesktopAnchorTier.Coordinates;

    /// <summary>Removes this action from the review list.</summary>
    [RelayCommand]
    private void Delete() => _owner.Remove(this);

    /// <summary>Moves this action one position earlier.</summary>
    [RelayCommand]
    private void MoveUp()
    {
        // IndexOf returns -1 if this item was already removed from the owner. The i > 0 guard
        // turns that case into a no-op.
        var i = _owner.IndexOf(this);
        if (i > 0) _owner.Move(i, i - 1);
    }

    /// <summary>Moves this action one position later.</summary>
    [RelayCommand]
    private void MoveDown()
    {
        // For a removed item i is -1, which passes this check and would make Move(-1, 0) throw on
        // a non-empty list. Only call this while the item is still in the owner.
        var i = _owner.IndexOf(this);
        if (i < _owner.Count - 1) _owner.Move(i, i + 1);
    }

    /// <summary>
    /// Writes the edited targeting/value/delay back into the captured model. Never
    /// touches coordinates or keycodes -- they stay exactly as captured.
    /// </summary>
    public void ApplyBack()
    {
        // Whitespace-only text is stored as null rather than an empty string, undoing the `?? ""`
        // seeding in the constructor. An untouched empty field therefore goes back as null, not as
        // an empty match value.
        _source.ActionLabel = string.IsNullOrWhiteSpace(ActionLabel) ? null : ActionLabel;
        _source.WindowTitle = string.IsNullOrWhiteSpace(WindowTitle) ? null : WindowTitle;
        _source.WindowClass = string.IsNullOrWhiteSpace(WindowClass) ? null : WindowClass;
        _source.TitleMatchMode = TitleExactMatch ? WindowTitleMatchMode.Exact : WindowTitleMatchMode.Matches;
        _source.SelectedTier = SelectedTier;
        _source.DelayMs = DelayMs;
        // Value is written only for type and key actions, so clicks, waits and hotkeys keep
        // whatever Value was captured. Unlike the label and window fields it is not turned into
        // null when blank, so clearing a typed value stores an empty string.
        if (IsTypeAction || IsKeyAction)
            _source.Value = Value;
        if (IsHotkeyAction)
            _source.Keys = KeysText
                .Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .ToList();
    }
}
