using CommunityToolkit.Mvvm.Input;

namespace TalvaTor.Studio.ViewModels;

/// <summary>
/// MatchCount is the number of elements the selector matched; 1 means unique, 0 means none.
/// </summary>
public record SelectorOption(string Text, string Kind, int MatchCount)
{
    /// <summary>Abbreviated kind label.</summary>
    public string KindLabel => Kind == "xpath" ? "xpath" : "css";

    /// <summary>Green for unique (1), orange for several, gray for none.</summary>
    public string CountColor => MatchCount switch
    {
        1 => "#22C55E",
        > 1 => "#F59E0B",
        _ => "#6B7280",
    };

    /// <summary>Whether to render the count badge.</summary>
    public bool ShowCount => MatchCount > 0;
}

public sealed class LoopInsertOption
{
    public string Label { get; }
    public bool IsEnabled { get; }
    public RelayCommand Command { get; }

    /// <summary>
    /// Command may be null; IsEnabled is stored as given and not derived from the command.
    /// </summary>
    public LoopInsertOption(string label, bool isEnabled, RelayCommand command = null)
    {
        Label = label;
        IsEnabled = isEnabled;
        Command = command;
    }
}
