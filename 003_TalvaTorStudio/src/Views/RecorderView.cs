/*
 * Supplies item templates, built in code, for the recorder's lists: variables, selectors, log
 * lines and recorded steps. Each static template calls a builder that makes a fresh control tree
 * for every item, and data reaches it only through bindings that resolve against the item set as
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia;
using System;


namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    /// <summary>
    /// Both lambda arguments (the item and the name scope) are ignored, so every item gets the same
    /// layout and its values arrive only through the DataContext bindings made in the builders.
    /// </summary>
    private static readonly FuncDataTemplate<object> VariableItemTemplate = new((_, _) => BuildVariableItem());
    private static readonly FuncDataTemplate<object> MonospaceItemTemplate = new((_, _) => BuildMonospaceItem());
    private static readonly FuncDataTemplate<object> LogLineTemplate = new((_, _) => BuildLogLine());
    private static readonly FuncDataTemplate<object> StepItemTemplate = new((_, _) => BuildStepItem());

    private static Control BuildVariableItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3
        };

        var keyIcon = new TextBlock
        {
            Text = "🔑",
            FontSize = 10,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The key icon appears only when the item's IsSecret resolves to true.
        keyIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSecret"));
        panel.Children.Add(keyIcon);

        var nameText = new TextBlock
        {
            FontSize = 11
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(nameText);

        return panel;
    }

    private static Control BuildMonospaceItem()
    {
        var text = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Monospace")
        };
        // Binds the item's Selector property, shown in a fixed-width font.
        text.Bind(TextBlock.TextProperty, new Binding("Selector"));
        return text;
    }

    private static Control BuildLogLine()
    {
        var text = new TextBlock
        {
            FontFamily = new FontFamily("Monospace"),
            FontSize = 10,
            Foreground = Brush.Parse("#86EFAC"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        };
        // A Binding with no path binds to the DataContext itself, so each log entry is shown as
        // its own text.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    /// <summary>
    /// Builds one step row from left to right: the action in a tinted badge, then the target, then
    /// the value, dimmed and in italics.
    /// </summary>
    private static Control BuildStepItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(2)
        };

        var actionText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold
        };
        actionText.Bind(TextBlock.TextProperty, new Binding("Action"));

        var badge = new Border
        {
            Background = Brush.Parse("#3355A3E3"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 2, 4, 2),
            Child = actionText
        };
        panel.Children.Add(badge);

        var targetText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        targetText.Bind(TextBlock.TextProperty, new Binding("Target"));
        panel.Children.Add(targetText);

        var valueText = new TextBlock
        {
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            FontStyle = FontStyle.Italic
        };
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        panel.Children.Add(valueText);

        return panel;
    }
}
