/*
 * Builds in code the control tree for one recorded step, and binds every displayed or edited value
 * by name to the row's data context, so the row keeps no state of its own. The value cell switches
 * between a read-only display and an inline editor on the IsEditing flag. The edit, commit and
 * cancel buttons only invoke commands on the data context, which is where the value and the mode
 * change. Trailing columns hold a confidence badge and an anchor checkbox.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TalvaTor.Studio.ViewModels;

namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    public RecorderView()
    {
        // Loads the markup for this partial class; it must run before any named element from that
        // markup is used.
        InitializeComponent();
    }

    // Row layout for a single recorded step.
    private static Control BuildStepRow()
    {
        // The five columns are action, value, buttons, score and anchor. Only the value column is
        // star-sized, so it takes the leftover width and its text can be trimmed with an ellipsis.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var actionText = new TextBlock
        {
            FontFamily = new FontFamily("Monospace"),
            FontSize = 11,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 80
        };
        // These are string bindings with no source set, so they resolve against whatever step
        // object becomes the row's DataContext. A misspelled property name fails when the row is
        // shown, not at compile time.
        actionText.Bind(TextBlock.TextProperty, new Binding("ActionType"));
        Grid.SetColumn(actionText, 0);
        row.Children.Add(actionText);

        // Holds both the display panel and the editor in the same cell, so toggling their
        // visibility swaps one for the other without moving the other columns.
        var valueArea = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(valueArea, 1);
        row.Children.Add(valueArea);

        var valueDisplay = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        // The leading "!" negates the bound value. The display is shown when IsEditing is false
        // and the editor, bound to the same flag without negation, when it is true, so exactly one
        // of them is visible.
        valueDisplay.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        valueArea.Children.Add(valueDisplay);

        var valueText = new TextBlock
        {
            FontFamily = new FontFamily("Monospace"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        valueDisplay.Children.Add(valueText);

        var templateBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0x22A78BFA),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "TPL",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFA78BFA)
            }
        };
        // The badge shows only while the step's IsTemplated is true, which marks the displayed
        // value as templated.
        templateBadge.Bind(Visual.IsVisibleProperty, new Binding("IsTemplated"));
        valueDisplay.Children.Add(templateBadge);

        var valueEditor = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 4
        };
        valueEditor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        valueArea.Children.Add(valueEditor);

        var valueBox = new TextBox
        {
            FontFamily = new FontFamily("Monospace"),
            FontSize = 11,
            Height = 26,
            Padding = new Thickness(6, 2, 6, 2),
            PlaceholderText = "value or *{COLUMN}*"
        };
        // The editor writes to EditValue, not Value, so what is typed stays apart from the shown
        // value until a command on the data context acts on it.
        valueBox.Bind(TextBox.TextProperty, new Binding("EditValue"));
        Grid.SetColumn(valueBox, 0);
        valueEditor.Children.Add(valueBox);

        // Each entry in the picker is built by BuildTemplateFieldItem for items of type
        // TemplateField.
        var fieldPicker = new ComboBox
        {
            PlaceholderText = "+ Field",
            MinWidth = 110,
            FontSize = 11,
            ItemTemplate = new FuncDataTemplate<TemplateField>((_, _) => BuildTemplateFieldItem())
        };
        fieldPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("TemplateFields"));
        fieldPicker.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedTemplateField"));
        // When HasTemplateFields is false the picker is hidden, and the Auto column shrinks so the
        // text box fills the editor.
        fieldPicker.Bind(Visual.IsVisibleProperty, new Binding("HasTemplateFields"));
        Grid.SetColumn(fieldPicker, 1);
        valueEditor.Children.Add(fieldPicker);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(buttons, 2);
        row.Children.Add(buttons);

        var editButton = new Button
        {
            Content = "✎",
            Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(2, 0, 2, 0),
            FontSize = 11,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        // The edit button sits in the same panel as commit and cancel, with the opposite
        // visibility, so the buttons column shows either edit alone or the commit/cancel pair.
        editButton.Bind(Button.CommandProperty, new Binding("StartEditCommand"));
        editButton.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        ToolTip.SetTip(editButton, "Edit value / insert dynamic field");
        buttons.Children.Add(editButton);

        var confirmButton = new Button
        {
            Content = "✓",
            Padding = new Thickness(5, 2, 5, 2),
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF22C55E)
        };
        confirmButton.Bind(Button.CommandProperty, new Binding("CommitEditCommand"));
        confirmButton.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        buttons.Children.Add(confirmButton);

        var cancelButton = new Button
        {
            Content = "✕",
            Padding = new Thickness(5, 2, 5, 2),
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFEF4444)
        };
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelEditCommand"));
        cancelButton.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        buttons.Children.Add(cancelButton);

        var scoreText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        scoreText.Bind(TextBlock.TextProperty, new Binding("ConfidenceText"));

        var scoreBadge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(2, 0, 0, 0),
            MinWidth = 46,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Child = scoreText
        };
        // The badge color and tooltip both come from the data context, so the row has no
        // thresholds of its own for the confidence score.
        scoreBadge.Bind(Border.BackgroundProperty, new Binding("ConfidenceBrush"));
        scoreBadge.Bind(ToolTip.TipProperty, new Binding("ConfidenceTooltip"));
        Grid.SetColumn(scoreBadge, 3);
        row.Children.Add(scoreBadge);

        var anchorCheck = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // The check state is bound straight to IsAnchor, so ticking it sets the step's anchor flag
        // without a command.
        anchorCheck.Bind(CheckBox.IsCheckedProperty, new Binding("IsAnchor"));
        ToolTip.SetTip(anchorCheck, "Use as anchor selector");
        Grid.SetColumn(anchorCheck, 4);
        row.Children.Add(anchorCheck);

        return row;
    }
}
