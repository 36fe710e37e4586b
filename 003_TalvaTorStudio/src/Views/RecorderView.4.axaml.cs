/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using TalvaTor.Studio.ViewModels;

namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    public RecorderView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
