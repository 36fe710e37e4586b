/*
 * Builds the recorder view: the constructor loads its markup, and BuildDataSourceItem assembles,
 * in code, a card for one data source. The card shows a kind badge, an editable name with a
 * validation message, and edit and remove buttons. Every binding names only a path, so all text,
 * colours and commands come from whatever DataContext the card inherits.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TalvaTor.Studio.ViewModels;
using VmRecordingAction = TalvaTor.Studio.ViewModels.RecordingAction;
using Avalonia.Markup.Xaml;

namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    public RecorderView()
    {
        // Loads the paired XAML markup into this instance, so the view's content exists once
        // construction finishes.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Static, so it reads no view state; each call returns a fresh control tree that can host one
    /// item's DataContext.
    /// </summary>
    private static Control BuildDataSourceItem()
    {
        // Brush literals are ARGB: the 0x33 alpha gives a roughly 20% white border and 0x08 a
        // roughly 3% white fill, a faint outline over any backdrop.
        var card = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x33FFFFFFu),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Background = new ImmutableSolidColorBrush(0x08FFFFFFu)
        };

        // The name column takes the leftover width, while the badge and both buttons size to their
        // content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 8
        };
        card.Child = grid;

        // Kind badge
        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 0);
        // The badge's fill, label and text colour are all bound, so the item decides how each kind
        // looks.
        badge.Bind(Border.BackgroundProperty, new Binding("KindBackground"));

        var badgeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("KindForeground"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        // Name and validation message
        var namePanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(namePanel, 1);

        var nameBox = new TextBox
        {
            PlaceholderText = "DATASET_NAME  (token: {DATA.NAME.COLUMN})",
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(0)
        };
        // TextBox.Text binds two-way by default, so typing writes straight back to the item's
        // Name.
        nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        ToolTip.SetTip(nameBox, "Identifier used in tokens: {DATA.NAME.COLUMN} — uppercase, letters/digits/_ only");
        namePanel.Children.Add(nameBox);

        var nameError = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFFEF4444u)
        };
        nameError.Bind(TextBlock.TextProperty, new Binding("NameError"));
        // Hidden whenever NameError is null or empty, so a valid name leaves no empty error row.
        nameError.Bind(Visual.IsVisibleProperty, new Binding("NameError") { Converter = StringConverters.IsNotNullOrEmpty });
        namePanel.Children.Add(nameError);
        grid.Children.Add(namePanel);

        // Edit button
        var editButton = new Button
        {
            Content = "✎ Edit",
            FontSize = 11,
            Padding = new Thickness(8, 3, 8, 3)
        };
        Grid.SetColumn(editButton, 2);
        // Commands come from the item, so each card's buttons act on their own data source.
        editButton.Bind(Button.CommandProperty, new Binding("EditCommand"));
        ToolTip.SetTip(editButton, "Edit source, columns and test data");
        grid.Children.Add(editButton);

        // Remove button
        var removeButton = new Button
        {
            Content = "✕",
            Foreground = new ImmutableSolidColorBrush(0xFFEF4444u),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3),
            FontSize = 11
        };
        Grid.SetColumn(removeButton, 3);
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(removeButton, "Remove data source");
        grid.Children.Add(removeButton);

        return card;
    }
}
