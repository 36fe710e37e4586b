/*
 * Avalonia user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace TalvaTor.Studio.Views
{
    public partial class RecorderView : UserControl
    {
        public RecorderView()
        {
            InitializeComponent();
        }
    }
}
