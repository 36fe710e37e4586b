/*
 * Builds the recorder screen: the constructor connects the recorder view model's request events to
 * the main window's modals, and InteractionTemplates builds, entirely in code, the card control
 * for one recorded interaction. Each event handler stores data on the shared
 * MainWindowViewModel.Instance before opening a modal. The data is an interaction item, an IF/ELSE
 * mode, or the selected tab passed to RedefineElement. The card holds no state of its own. Every
 * text, visibility and command on it comes from a named binding resolved against the card's
 * DataContext, so the item view model must expose these property names. Several controls bind the
 * same property, so editing one updates the others.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TalvaTor.Studio.ViewModels;

namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    /// <summary>
    /// Loads the view, then attaches handlers to the Recorder view model held by the
    /// MainWindowViewModel singleton. Each handler turns a recorder request into either a
    /// RedefineElement call or a modal opened on the main window.
    /// </summary>
    public RecorderView()
    {
        InitializeComponent();

        // Read once here, so all handlers below stay attached to this particular Recorder object.
        var vm = MainWindowViewModel.Instance.Recorder;
        // The target tab is read when the event fires, not at construction, so a redefine always
        // goes to whichever tab is selected at that moment.
        vm.RedefineElementRequested += (attr, el) =>
        {
            var tab = MainWindowViewModel.Instance.SelectedTab;
            // With no selected tab the request is dropped without any message; otherwise
            // RedefineElement receives the attribute, the element and that tab.
            if (tab != null) RedefineElement(attr, el, tab);
        };
        // A new session only opens the recorder form modal; unlike the insert handler below, it
        // leaves RunningInteraction unchanged.
        vm.NewSessionRequested += () =>
            MainWindowViewModel.Instance.ShowAddTabModal(ModalType.RecorderForm);

        // Opens the same recorder form modal as a new session, but first stores the clicked item
        // as RunningInteraction, which is the only difference between the two handlers.
        vm.InsertActionAfterRequested += item =>
        {
            // Assigned before ShowAddTabModal, so the item is already in place when the modal
            // opens.
            MainWindowViewModel.Instance.RunningInteraction = item;
            MainWindowViewModel.Instance.ShowAddTabModal(ModalType.RecorderForm);
        };

        // Parent-child IF: open IF modal to create the else-branch
        vm.AddElseBranchRequested += item =>
        {
            // The item and the mode are both set before the CommandIf modal is shown. This handler
            // and the else-if handler below differ only in the IfElseMode value they store.
            MainWindowViewModel.Instance.RunningInteraction = item;
            MainWindowViewModel.Instance.IfElseMode = IfElseMode.ElseBranch;
            MainWindowViewModel.Instance.ShowAddTabModal(ModalType.CommandIf);
        };

        // Sibling IF ELSE (tail): open IF modal to add a new elseif after this element
        vm.AddElseIfRequested += item =>
        {
            // Follows the same sequence as the else-branch handler but stores ElseIfSibling, so
            // the same CommandIf modal receives a different mode.
            MainWindowViewModel.Instance.RunningInteraction = item;
            MainWindowViewModel.Instance.IfElseMode = IfElseMode.ElseIfSibling;
            MainWindowViewModel.Instance.ShowAddTabModal(ModalType.CommandIf);
        };
    }

    private static partial class InteractionTemplates
    {
        // Card shown for each recorded interaction in the review list
        public static Control BuildInteractionItem()
        {
            // Border thickness, margin, brush and background are all bound to the item, so the
            // card's look is decided per item by the view model and not here.
            var card = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0)
            };
            card.Bind(Border.BorderThicknessProperty, new Binding("CardBorderThickness"));
            card.Bind(Layoutable.MarginProperty, new Binding("CardMargin"));
            card.Bind(Border.BorderBrushProperty, new Binding("CardBorderBrush"));
            card.Bind(Border.BackgroundProperty, new Binding("CardBackground"));

            // Stacks the card's sections from top to bottom: header, action editor row, fill
            // panel, select panel, URL block, label editor and selector attributes. Most sections
            // hide themselves through visibility bindings.
            var body = new StackPanel();
            card.Child = body;

            // Header row
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
            // Column 0 (star width) holds the expand button and takes the leftover space. The
            // three Auto columns hold the screenshot button (1), the ELSE or actions button (2,
            // shared) and the remove button (3).
            body.Children.Add(header);

            // The whole left part of the header is one stretched button with a transparent
            // background. A click anywhere on the badge, label or selector preview therefore runs
            // ToggleExpandCommand.
            var expandButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 8),
                Background = Brushes.Transparent
            };
            Grid.SetColumn(expandButton, 0);
            expandButton.Bind(Button.CommandProperty, new Binding("ToggleExpandCommand"));
            header.Children.Add(expandButton);

            // The badge and the label size to their content. The selector preview takes the
            // remaining star width, and the asset badge and arrow sit at the right end.
            var headerContent = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto") };
            expandButton.Content = headerContent;

            // Both the badge colour (ActionBadgeBrush) and its text (ActionLabel) come from the
            // item.
            var actionBadge = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2),
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(actionBadge, 0);
            actionBadge.Bind(Border.BackgroundProperty, new Binding("ActionBadgeBrush"));
            var actionBadgeText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold };
            actionBadgeText.Bind(TextBlock.TextProperty, new Binding("ActionLabel"));
            actionBadge.Child = actionBadgeText;
            headerContent.Children.Add(actionBadge);

            var labelText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(labelText, 1);
            // Bound to the same Label property as the Label text box further down, so the header
            // reflects edits made there.
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            headerContent.Children.Add(labelText);

            // Sits in the star column with character ellipsis, so a long selector is trimmed
            // instead of pushing the asset badge and arrow off the card.
            var selectorText = new TextBlock
            {
                Opacity = 0.4,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontStyle = FontStyle.Italic,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(selectorText, 2);
            selectorText.Bind(TextBlock.TextProperty, new Binding("SelectorPreview"));
            headerContent.Children.Add(selectorText);

            var assetBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0x33F59E0Bu),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1),
                Margin = new Thickness(6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(assetBadge, 3);
            // Shown only when IsLinkedToAsset is true, and its text is LinkedAssetName.
            assetBadge.Bind(Visual.IsVisibleProperty, new Binding("IsLinkedToAsset"));
            var assetBadgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFF59E0Bu)
            };
            assetBadgeText.Bind(TextBlock.TextProperty, new Binding("LinkedAssetName"));
            assetBadge.Child = assetBadgeText;
            headerContent.Children.Add(assetBadge);

            // Both arrows occupy column 4. IsExpanded shows this one and the negated binding shows
            // the other, so only one of the two appears at a time.
            var collapseArrow = new TextBlock
            {
                Text = "▲",
                Opacity = 0.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(collapseArrow, 4);
            collapseArrow.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            headerContent.Children.Add(collapseArrow);

            var expandArrow = new TextBlock
            {
                Text = "▼",
                Opacity = 0.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(expandArrow, 4);
            // A leading "!" in an Avalonia binding path negates the bound boolean.
            expandArrow.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
            headerContent.Children.Add(expandArrow);

            // A fixed 28 by 28 icon button in header column 1. It appears only when HasScreenshot
            // is true and runs ToggleScreenshotCommand.
            var screenshotButton = new Button
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0, 4, 2, 4),
                Width = 28,
                Height = 28,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                Content = new TextBlock
                {
                    Text = "📷",
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(screenshotButton, 1);
            // The four header icon buttons (screenshot, ELSE, actions, remove) all carry the
            // action-btn style class.
            screenshotButton.Classes.Add("action-btn");
            screenshotButton.Bind(Button.CommandProperty, new Binding("ToggleScreenshotCommand"));
            screenshotButton.Bind(Visual.IsVisibleProperty, new Binding("HasScreenshot"));
            ToolTip.SetTip(screenshotButton, "Toggle screenshot preview");
            header.Children.Add(screenshotButton);

            // The ELSE button appears only for IF blocks (IsIfBlock) and runs AddElseBranchCommand
            // on the item.
            var elseButton = new Button
            {
                Padding = new Thickness(6, 0),
                Margin = new Thickness(0, 4, 4, 4),
                Height = 28,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 11,
                Background = Brushes.Transparent,
                Foreground = new ImmutableSolidColorBrush(0xFFA78BFAu),
                Content = "+ ELSE"
            };
            // Shares header column 2 with the actions button; the IsIfBlock and !IsControlBlock
            // bindings decide which of the two is displayed.
            Grid.SetColumn(elseButton, 2);
            elseButton.Classes.Add("action-btn");
            elseButton.Bind(Visual.IsVisibleProperty, new Binding("IsIfBlock"));
            elseButton.Bind(Button.CommandProperty, new Binding("AddElseBranchCommand"));
            ToolTip.SetTip(elseButton, "Insert ELSE block in this IF");
            header.Children.Add(elseButton);

            // The "⋯" button carries the flyout menu built below and is hidden when IsControlBlock
            // is true.
            var actionsButton = new Button
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0, 4, 4, 4),
                Width = 28,
                Height = 28,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 14,
                Background = Brushes.Transparent
            };
            Grid.SetColumn(actionsButton, 2);
            actionsButton.Classes.Add("action-btn");
            actionsButton.Bind(Visual.IsVisibleProperty, new Binding("!IsControlBlock"));
            ToolTip.SetTip(actionsButton, "Actions");

            // Attached through Button.Flyout, so a click on the actions button opens this menu.
            var actionsMenu = new MenuFlyout();

            // Redefine, insert-after, the separator and Add IF all hide for synthetic actions
            // through !IsSyntheticAction. Link Asset has no visibility binding, so it stays in the
            // menu for every item that shows this button.
            var redefineItem = new MenuItem { Header = "↺  Redefine element" };
            redefineItem.Bind(MenuItem.CommandProperty, new Binding("RedefineElementCommand"));
            redefineItem.Bind(Visual.IsVisibleProperty, new Binding("!IsSyntheticAction"));
            actionsMenu.Items.Add(redefineItem);

            var insertAfterItem = new MenuItem { Header = "➕  Insert actions after" };
            insertAfterItem.Bind(MenuItem.CommandProperty, new Binding("InsertActionAfterCommand"));
            insertAfterItem.Bind(Visual.IsVisibleProperty, new Binding("!IsSyntheticAction"));
            actionsMenu.Items.Add(insertAfterItem);

            var linkAssetItem = new MenuItem { Header = "⬡  Link Asset" };
            linkAssetItem.Bind(MenuItem.CommandProperty, new Binding("LinkAssetCommand"));
            actionsMenu.Items.Add(linkAssetItem);

            var separator = new Separator();
            separator.Bind(Visual.IsVisibleProperty, new Binding("!IsSyntheticAction"));
            actionsMenu.Items.Add(separator);

            var addIfItem = new MenuItem { Header = "+ Add IF (wrap this element)" };
            addIfItem.Bind(MenuItem.CommandProperty, new Binding("AddIfCommand"));
            addIfItem.Bind(Visual.IsVisibleProperty, new Binding("!IsSyntheticAction"));
            actionsMenu.Items.Add(addIfItem);

            // Add ELSEIF uses its own condition, CanAddElseIf, which is bound independently of
            // IsSyntheticAction.
            var addElseIfItem = new MenuItem { Header = "+ Add ELSEIF (else_branch + if this element)" };
            addElseIfItem.Bind(MenuItem.CommandProperty, new Binding("AddElseIfCommand"));
            addElseIfItem.Bind(Visual.IsVisibleProperty, new Binding("CanAddElseIf"));
            actionsMenu.Items.Add(addElseIfItem);

            actionsButton.Flyout = actionsMenu;
            actionsButton.Content = new TextBlock
            {
                Text = "⋯",
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.7
            };
            header.Children.Add(actionsButton);

            // The remove button is the last header column and runs RemoveCommand on the item.
            var removeButton = new Button
            {
                Content = "✕",
                Padding = new Thickness(8, 0),
                Margin = new Thickness(0, 4, 8, 4),
                Width = 28,
                Height = 28,
                Background = Brushes.Transparent,
                Foreground = new ImmutableSolidColorBrush(0xFFEF4444u),
                FontSize = 13,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(removeButton, 3);
            removeButton.Classes.Add("action-btn");
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            ToolTip.SetTip(removeButton, "Remove this interaction");
            header.Children.Add(removeButton);

            // Action editor row
            var actionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(12, 8, 12, 4)
            };
            // The whole row, including the action combo, appears only while ShowActionEditor is
            // true.
            actionRow.Bind(Visual.IsVisibleProperty, new Binding("ShowActionEditor"));
            body.Children.Add(actionRow);

            actionRow.Children.Add(new TextBlock
            {
                Text = "Action:",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Opacity = 0.7,
                MinWidth = 38
            });

            // The choices come from a static list on InteractionReviewItemViewModel, which is the
            // same source for every card. Only the selection is bound per item, through
            // SelectedAction.
            var actionCombo = new ComboBox
            {
                ItemsSource = InteractionReviewItemViewModel.AvailableActions,
                MinWidth = 130,
                FontSize = 12
            };
            actionCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedAction"));
            actionRow.Children.Add(actionCombo);

            var pythonLabel = new TextBlock
            {
                Text = "Python Variable:",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Opacity = 0.7
            };
            // The Python and file inputs are toggled by IsPythonAction and IsFileAction. Both text
            // boxes write ActionArgument, so the item holds one argument whose meaning depends on
            // the chosen action.
            pythonLabel.Bind(Visual.IsVisibleProperty, new Binding("IsPythonAction"));
            actionRow.Children.Add(pythonLabel);

            var pythonBox = new TextBox
            {
                PlaceholderText = "ex: fund_quota",
                MinWidth = 160,
                FontSize = 12,
                FontFamily = new FontFamily("Monospace")
            };
            pythonBox.Bind(TextBox.TextProperty, new Binding("ActionArgument"));
            pythonBox.Bind(Visual.IsVisibleProperty, new Binding("IsPythonAction"));
            actionRow.Children.Add(pythonBox);

            var fileLabel = new TextBlock
            {
                Text = "File Path:",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Opacity = 0.7
            };
            fileLabel.Bind(Visual.IsVisibleProperty, new Binding("IsFileAction"));
            actionRow.Children.Add(fileLabel);

            var fileBox = new TextBox
            {
                PlaceholderText = "ex: /home/user/docs/relatorio.xlsx",
                MinWidth = 280,
                FontSize = 12
            };
            fileBox.Bind(TextBox.TextProperty, new Binding("ActionArgument"));
            fileBox.Bind(Visual.IsVisibleProperty, new Binding("IsFileAction"));
            actionRow.Children.Add(fileBox);

            // Value to fill
            var fillPanel = new Border
            {
                Background = new ImmutableSolidColorBrush(0x0D3B82F6u),
                BorderBrush = new ImmutableSolidColorBrush(0x333B82F6u),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8),
                Margin = new Thickness(12, 2, 12, 8)
            };
            // The fill panel is shown only for fill actions (IsFillAction).
            fillPanel.Bind(Visual.IsVisibleProperty, new Binding("IsFillAction"));
            body.Children.Add(fillPanel);

            var fillStack = new StackPanel { Spacing = 6 };
            fillPanel.Child = fillStack;

            fillStack.Children.Add(new TextBlock
            {
                Text = "Value to fill",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Opacity = 0.8
            });

            // The text box takes the star width, and the field picker sizes to its content on the
            // right.
            var fillGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
            fillStack.Children.Add(fillGrid);

            // FillValue accepts a literal or brace placeholders, as the placeholder text shows.
            // The hint below depends on IsFillValueTemplate, not on this box directly.
            var fillBox = new TextBox
            {
                FontFamily = new FontFamily("Monospace"),
                FontSize = 11,
                Height = 28,
                Padding = new Thickness(6, 2),
                PlaceholderText = "literal, {COLUMN}, {ASSET.GROUP.NAME}"
            };
            Grid.SetColumn(fillBox, 0);
            fillBox.Bind(TextBox.TextProperty, new Binding("FillValue"));
            fillGrid.Children.Add(fillBox);

            // Picker items come from TemplateFields, and each is drawn by BuildValueFieldItem. The
            // template ignores its arguments and builds a new control per item, which then takes
            // the field as its data context. A pick writes SelectedFillField, and the picker hides
            // when HasTemplateFields is false.
            var fillFieldCombo = new ComboBox
            {
                PlaceholderText = "+ Field",
                MinWidth = 110,
                FontSize = 11,
                ItemTemplate = new FuncDataTemplate<TemplateField>((_, _) => BuildValueFieldItem())
            };
            Grid.SetColumn(fillFieldCombo, 1);
            fillFieldCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("TemplateFields"));
            fillFieldCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFillField"));
            fillFieldCombo.Bind(Visual.IsVisibleProperty, new Binding("HasTemplateFields"));
            fillGrid.Children.Add(fillFieldCombo);

            var fillTemplateHint = new TextBlock
            {
                Text = "Template active — resolved at runtime",
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFFA78BFAu),
                Opacity = 0.85
            };
            // This hint is visible only while IsFillValueTemplate is true.
            fillTemplateHint.Bind(Visual.IsVisibleProperty, new Binding("IsFillValueTemplate"));
            fillStack.Children.Add(fillTemplateHint);

            // Option to select
            var selectPanel = new Border
            {
                Background = new ImmutableSolidColorBrush(0x0D10B981u),
                BorderBrush = new ImmutableSolidColorBrush(0x3310B981u),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8),
                Margin = new Thickness(12, 2, 12, 8)
            };
            // Mirrors the fill panel but is shown for IsSelectAction instead of IsFillAction.
            selectPanel.Bind(Visual.IsVisibleProperty, new Binding("IsSelectAction"));
            body.Children.Add(selectPanel);

            var selectStack = new StackPanel { Spacing = 6 };
            selectPanel.Child = selectStack;

            selectStack.Children.Add(new TextBlock
            {
                Text = "Option to select",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Opacity = 0.8
            });

            var selectGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
            selectStack.Children.Add(selectGrid);

            var optionBox = new TextBox
            {
                FontFamily = new FontFamily("Monospace"),
                FontSize = 11,
                Height = 28,
                Padding = new Thickness(6, 2),
                PlaceholderText = "option text, {COLUMN} or {ASSET.NAME}"
            };
            Grid.SetColumn(optionBox, 0);
            // Binds the same FillValue and SelectedFillField as the fill panel, so fill and select
            // actions store their value in one property. Only the panel shown and the picker's
            // item template (BuildOptionFieldItem) differ.
            optionBox.Bind(TextBox.TextProperty, new Binding("FillValue"));
            selectGrid.Children.Add(optionBox);

            var optionFieldCombo = new ComboBox
            {
                PlaceholderText = "+ Field",
                MinWidth = 110,
                FontSize = 11,
                ItemTemplate = new FuncDataTemplate<TemplateField>((_, _) => BuildOptionFieldItem())
            };
            Grid.SetColumn(optionFieldCombo, 1);
            optionFieldCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("TemplateFields"));
            optionFieldCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFillField"));
            optionFieldCombo.Bind(Visual.IsVisibleProperty, new Binding("HasTemplateFields"));
            selectGrid.Children.Add(optionFieldCombo);

            var optionTemplateHint = new TextBlock
            {
                Text = "Template active — resolved at runtime",
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF34D399u),
                Opacity = 0.85
            };
            optionTemplateHint.Bind(Visual.IsVisibleProperty, new Binding("IsFillValueTemplate"));
            selectStack.Children.Add(optionTemplateHint);

            // URL (view and edit)
            var urlPanel = new StackPanel
            {
                Margin = new Thickness(12, 2, 12, 6),
                Spacing = 4
            };
            // The URL block appears only when the card is expanded. Inside it, IsEditingUrl
            // switches between the read-only row and the edit row, through a binding and its
            // negation.
            urlPanel.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            body.Children.Add(urlPanel);

            var urlViewGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
            urlViewGrid.Bind(Visual.IsVisibleProperty, new Binding("!IsEditingUrl"));
            urlPanel.Children.Add(urlViewGrid);

            var urlViewLabel = new TextBlock
            {
                Text = "URL:",
                FontSize = 11,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 52
            };
            Grid.SetColumn(urlViewLabel, 0);
            urlViewGrid.Children.Add(urlViewLabel);

            // Long URLs are trimmed with an ellipsis, while the tooltip binds the same Url so the
            // full value is visible on hover.
            var urlText = new TextBlock
            {
                FontFamily = new FontFamily("Monospace"),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.85
            };
            Grid.SetColumn(urlText, 1);
            urlText.Bind(TextBlock.TextProperty, new Binding("Url"));
            urlText.Bind(ToolTip.TipProperty, new Binding("Url"));
            urlViewGrid.Children.Add(urlText);

            // The pencil runs EditUrlCommand. Whenever IsEditingUrl is true this view row hides
            // and the edit row below shows instead.
            var editUrlButton = new Button
            {
                Content = "✎",
                Padding = new Thickness(5, 2),
                FontSize = 11,
                Background = Brushes.Transparent
            };
            Grid.SetColumn(editUrlButton, 2);
            editUrlButton.Bind(Button.CommandProperty, new Binding("EditUrlCommand"));
            ToolTip.SetTip(editUrlButton, "Edit URL / insert dynamic field");
            urlViewGrid.Children.Add(editUrlButton);

            // Edit row columns, from left to right: caption, URL box (star), field picker, confirm
            // button and cancel button.
            var urlEditGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), ColumnSpacing = 4 };
            urlEditGrid.Bind(Visual.IsVisibleProperty, new Binding("IsEditingUrl"));
            urlPanel.Children.Add(urlEditGrid);

            var urlEditLabel = new TextBlock
            {
                Text = "URL:",
                FontSize = 11,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 52
            };
            Grid.SetColumn(urlEditLabel, 0);
            urlEditGrid.Children.Add(urlEditLabel);

            var urlBox = new TextBox
            {
                PlaceholderText = "https://site.com/{COLUMN}/  (leave empty to ignore)",
                FontFamily = new FontFamily("Monospace"),
                FontSize = 11,
                Height = 26,
                Padding = new Thickness(6, 2)
            };
            Grid.SetColumn(urlBox, 1);
            // Writes Url through its binding, the same property the read-only text displays,
            // rather than a separate draft property. The confirm and cancel buttons only run
            // ConfirmUrlCommand or CancelUrlEditCommand.
            urlBox.Bind(TextBox.TextProperty, new Binding("Url"));
            urlEditGrid.Children.Add(urlBox);

            var urlFieldCombo = new ComboBox
            {
                PlaceholderText = "+ Field",
                MinWidth = 110,
                FontSize = 11,
                ItemTemplate = new FuncDataTemplate<TemplateField>((_, _) => BuildUrlFieldItem())
            };
            Grid.SetColumn(urlFieldCombo, 2);
            urlFieldCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("TemplateFields"));
            // The URL picker binds its own SelectedUrlField, so its selection is kept apart from
            // SelectedFillField, which the fill and option pickers share.
            urlFieldCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedUrlField"));
            urlFieldCombo.Bind(Visual.IsVisibleProperty, new Binding("HasTemplateFields"));
            urlEditGrid.Children.Add(urlFieldCombo);

            var confirmUrlButton = new Button
            {
                Content = "✓",
                Padding = new Thickness(6, 2),
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF22C55Eu)
            };
            Grid.SetColumn(confirmUrlButton, 3);
            confirmUrlButton.Bind(Button.CommandProperty, new Binding("ConfirmUrlCommand"));
            urlEditGrid.Children.Add(confirmUrlButton);

            var cancelUrlButton = new Button
            {
                Content = "✕",
                Padding = new Thickness(6, 2),
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFFEF4444u)
            };
            Grid.SetColumn(cancelUrlButton, 4);
            cancelUrlButton.Bind(Button.CommandProperty, new Binding("CancelUrlEditCommand"));
            urlEditGrid.Children.Add(cancelUrlButton);

            // Label shown in the bot logs
            var labelGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8,
                Margin = new Thickness(12, 0, 12, 8)
            };
            // The label editor is also visible only when expanded. It edits the same Label that
            // the header displays.
            labelGrid.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            body.Children.Add(labelGrid);

            var labelCaption = new TextBlock
            {
                Text = "Label:",
                FontSize = 11,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 52
            };
            Grid.SetColumn(labelCaption, 0);
            labelGrid.Children.Add(labelCaption);

            var labelBox = new TextBox
            {
                FontSize = 11,
                Height = 26,
                Padding = new Thickness(6, 2)
            };
            Grid.SetColumn(labelBox, 1);
            labelBox.Bind(TextBox.TextProperty, new Binding("Label"));
            ToolTip.SetTip(labelBox, "Description shown in bot logs. Edit to make the log clearer.");
            labelGrid.Children.Add(labelBox);

            // Selector attributes
            var attributesList = new ItemsControl
            {
                Margin = new Thickness(12, 0, 12, 10),
                ItemTemplate = new FuncDataTemplate<SelectorAttributeViewModel>((_, _) => BuildSelectorAttributeItem())
            };
            // Shows one BuildSelectorAttributeItem control per entry in SelectorAttributes, and
            // the list is hidden when HasSelectorAttributes is false.
            attributesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectorAttributes"));
            attributesList.Bind(Visual.IsVisibleProperty, new Binding("HasSelectorAttributes"));
            body.Children.Add(attributesList);

            // Returned with no DataContext of its own; every binding above resolves once an
            // interaction view model is supplied as the card's data context.
            return card;
        }
    }
}
