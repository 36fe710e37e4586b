using Avalonia.Controls;
using Avalonia.Interactivity;
using TalvaTor.Studio.ViewModels;

namespace TalvaTor.Studio.Views;

/// <summary>
/// Floating editor window opened from a block's "✎" pencil (TalvaTor).
/// The block's inline editor is too small for real Python; this gives
/// the same Label + Code + AI panel full real estate in a resizable window.
/// Editors bind straight to the SAME <see cref="MapActionViewModel"/> the
/// inline view uses, so text is live — no per-keystroke rebuild (which would
/// lose the caret mid-typing).
/// </summary>
public partial class CustomCodeEditorWindow : Window
{
    public CustomCodeEditorWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Open the editor for a custom-code block. Call on the UI thread (the
    /// clicked block gives us MainWindow via the Avalonia app lifetime).
    /// </summary>
    public static async System.Threading.Tasks.Task ShowAsync(MapActionViewModel vm)
    {
        // Without a classic desktop lifetime or a main window this returns at once and no editor
        // opens, since ShowDialog needs an owner.
        if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime
            && lifetime.MainWindow is { } owner)
        {
            // The window shares the caller's view model rather than a copy, so edits reach the
            // block as they are typed.
            var win = new CustomCodeEditorWindow { DataContext = vm };
            // Falls back to Label when ActionLabel is null, empty or whitespace, so the title is
            // never blank.
            win.Title = string.IsNullOrWhiteSpace(vm.ActionLabel) ? vm.Label : vm.ActionLabel!;
            await win.ShowDialog(owner);
        }
    }
}
