/*
 * Avalonia window that only loads its markup-defined layout on construction.
 */
using Avalonia.Controls;

namespace TalvaTor.Studio.Views;

public partial class ConnectWindow : Window
{
    public ConnectWindow()
    {
        InitializeComponent();
    }
}
