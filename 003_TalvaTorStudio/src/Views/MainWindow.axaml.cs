using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalvaTor.Studio.Views;

/// <summary>
/// The Studio's shell: workspace label, web/desktop mode switch, logout and the recorder of the
/// current mode. DataContext is a <see cref="ViewModels.MainWindowViewModel"/>; the window is also
/// the owner of every dialog.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnKeysClicked(object? sender, RoutedEventArgs e) => await new KeyVaultWindow().ShowDialog(this);
}
