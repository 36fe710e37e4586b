/*
 * Constructs a window whose layout comes entirely from its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using TalvaTor.Studio.ViewModels;

namespace TalvaTor.Studio.Views;

public partial class DataSourceEditorWindow : Window
{
    public DataSourceEditorWindow()
    {
        // Without this call, no markup-defined controls appear.
        AvaloniaXamlLoader.Load(this);
    }
}
