using Avalonia.Controls;

namespace TalvaTor.Studio.Views;

/// <summary>
/// The "Map Edit" tab: bot list, the open bot's steps, data sources and private assets, Save and
/// Republish. DataContext is a <see cref="ViewModels.MapEditViewModel"/> (RecorderViewModel.MapEdit).
/// </summary>
public partial class MapEditView : UserControl
{
    public MapEditView()
    {
        InitializeComponent();
    }
}
