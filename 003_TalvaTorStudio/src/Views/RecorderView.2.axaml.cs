/*
 * Builds the cells for a table of rows, one static factory per column, each returning a fresh
 * control tree whose bindings name properties on the row object. Binding paths are resolved
 * against whatever data context the returned control ends up with, so the factories need no
 * arguments and share no state. The constructor only loads the markup, and none of the factories
 * depend on it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalvaTor.Studio.Views
{
    public partial class RecorderView : UserControl
    {
        public RecorderView() => InitializeComponent();

        private static Control CreateCountCell()
        {
            var text = new TextBlock();
            // The count is shown as the bound value's text, with no formatting applied.
            text.Bind(TextBlock.TextProperty, new Binding("Count"));
            return text;
        }

        private static Control CreateBaseUrlVersionCell()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            var version = new TextBlock { FontSize = 12, FontFamily = new FontFamily("Monospace") };
            // A fixed "v" run followed by a bound run makes a single line such as "v" plus the
            // CurrentBaseURL value, all in one monospace text block.
            version.Inlines.Add(new Run { Text = "v" });
            var versionRun = new Run();
            versionRun.Bind(Run.TextProperty, new Binding("CurrentBaseURL"));
            version.Inlines.Add(versionRun);
            panel.Children.Add(version);

            var date = new TextBlock { FontSize = 11, Opacity = 0.55 };
            // The bound value is passed through the format string dd/MM HH:mm, so a date-time
            // value shows only day, month and time, for example 07/03 14:05.
            date.Bind(TextBlock.TextProperty, new Binding("CaptureDir") { StringFormat = "dd/MM HH:mm" });
            panel.Children.Add(date);

            return panel;
        }

        private static Control CreateProjectCell()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

            var key = new TextBlock { Text = "🔑", FontSize = 11, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
            // The key glyph stays in the panel but is shown only while CanEditProject is true.
            key.Bind(Visual.IsVisibleProperty, new Binding("CanEditProject"));
            panel.Children.Add(key);

            var name = new TextBlock { FontSize = 11 };
            name.Bind(TextBlock.TextProperty, new Binding("CurrentProjectPlaceholder"));
            panel.Children.Add(name);

            return panel;
        }

        private static Control CreateFileCell()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

            var path = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Monospace"), Opacity = 0.75 };
            path.Bind(TextBlock.TextProperty, new Binding("CurrentFileBase"));
            panel.Children.Add(path);

            // The dash is fixed text that separates the bound path from its context.
            panel.Children.Add(new TextBlock { Text = "—", FontSize = 11, Opacity = 0.35 });

            var context = new TextBlock { FontSize = 11, Opacity = 0.6 };
            context.Bind(TextBlock.TextProperty, new Binding("CurrentFileContext"));
            panel.Children.Add(context);

            return panel;
        }

        private static Control CreateAuthCell()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

            var badge = new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 1, 4, 1) };
            // The badge takes its background, text and text colour from three separate bound
            // properties.
            badge.Bind(Border.BackgroundProperty, new Binding("CurrentAuthBackground"));
            var badgeText = new TextBlock { FontSize = 9, FontWeight = FontWeight.Bold };
            badgeText.Bind(TextBlock.TextProperty, new Binding("CurrentAuthBadge"));
            badgeText.Bind(TextBlock.ForegroundProperty, new Binding("CurrentAuthColor"));
            badge.Child = badgeText;
            panel.Children.Add(badge);

            var hints = new TextBlock { FontSize = 11 };
            hints.Bind(TextBlock.TextProperty, new Binding("CurrentAuthHints"));
            panel.Children.Add(hints);

            return panel;
        }

        private static Control CreateBaseUrlDescriptionCell()
        {
            // This column is a single text block, not a panel.
            var text = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Monospace"), Opacity = 0.85 };
            text.Bind(TextBlock.TextProperty, new Binding("CurrentBaseURLDesc"));
            return text;
        }
    }
}
