using Avalonia.Controls;

namespace TalvaTor.Studio.Views;

/// <summary>
/// Desktop recorder (MainWindow, desktop mode): start/stop, arm capture, the captured steps with
/// their anchors and title match mode, test match, bot name and publish. DataContext is a
/// <see cref="ViewModels.DesktopRecorderViewModel"/>.
/// </summary>
public partial class DesktopRecorderView : UserControl
{
    public DesktopRecorderView()
    {
        InitializeComponent();
    }
}
