/*
 * Avalonia user control whose code-behind only loads its markup-defined content.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    public RecorderView()
    {
        // Builds the child controls declared in the paired AXAML markup.
        InitializeComponent();
    }
}
