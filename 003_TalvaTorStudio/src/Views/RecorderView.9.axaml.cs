/*
 * Builds two code-defined text blocks: one shows the data context's Message, the other shows the
 * bound item itself as small wrapped monospace text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    private static TextBlock BuildMessageText()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Message")
        };
    }

    private static TextBlock BuildMonospaceLine()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontFamily = new FontFamily("Monospace"),
            FontSize = 10.0,
            Foreground = new ImmutableSolidColorBrush(0xFF93C5FDu),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 1.0, 0.0, 1.0)
        };
    }
}
