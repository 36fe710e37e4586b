using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using TalvaTor.Studio.ViewModels;

namespace TalvaTor.Studio.Views;

public partial class DataSourceEditorWindow : Window
{
    public DataSourceEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closing ends the dialog and completes the task awaited in ShowAsync.
    /// </summary>
    private void OnCloseClicked(object? sender, RoutedEventArgs e)
        => Close();

    /// <summary>
    /// Opens this editor window as a dialog with the given ViewModel.
    /// The returned task completes after the user closes the window.
    /// </summary>
    public static async Task ShowAsync(DataSourceViewModel vm)
    {
        var owner = (Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        // Without a desktop lifetime or main window there is no owner for ShowDialog, so the
        // editor is never shown and the returned task completes at once without any edit.
        if (owner is null) return;

        var window = new DataSourceEditorWindow();
        window.DataContext = vm;
        // A null, empty or whitespace-only name falls back to the default title.
        window.Title = string.IsNullOrWhiteSpace(vm.Name) ? "Edit Data Source" : vm.Name;
        await window.ShowDialog(owner);
    }
}
