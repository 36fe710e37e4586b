/*
 * Builds one row of a step list as a control tree and returns its root Border. The row has five
 * columns: a step label, a detail area, edit/confirm/cancel buttons, a status badge and an anchor
 * checkbox. The detail area switches between a read-only selector line and a value editor with
 * asset and data pickers. One bound value drives that switch: some elements bind it directly and
 * others bind its negation, so the two groups show in opposite states. Every element is pushed
 * onto the shared context's parent stack and popped in reverse order, so the stack is back to
 * where it started when the root is returned.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using TalvaTor.Studio.Services.Api;
using TalvaTor.Studio.ViewModels;

namespace TalvaTor.Studio.Views;

public partial class RecorderView : UserControl
{
    private partial class XamlClosure_5
    {
        /// <summary>
        /// Creates the whole row in one pass from the service provider and hands back the outer
        /// Border; item templates for the two pickers delegate to Build_11 and Build_12.
        /// </summary>
        public static unsafe object Build_10(IServiceProvider param)
        {
            // This single context is shared by every binding and by the parent stack below, so
            // pushes and pops across the whole method must stay balanced.
            XamlIlContext.Context<RecorderView> context = CreateContext(param);

            // Turns one source property into a compiled binding for a given target property,
            // optionally inverted.
            static CompiledBinding CreateBinding(XamlIlContext.Context<RecorderView> context, AvaloniaProperty target, IPropertyInfo source, bool negate = false)
            {
                var path = new CompiledBindingPathBuilder();
                // With negate set, Not is put at the start of the path, so the bound value is
                // inverted. For example, a source value of true yields false for IsVisible.
                if (negate)
                {
                    path = path.Not();
                }
                // The property step reads the source through an INotifyPropertyChanged accessor,
                // so the target updates when the source raises change notifications.
                var extension = new CompiledBindingExtension(path.Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                // ProvideValue reads the target property from the context, so it is set just
                // before the call. It is cleared afterwards so the next binding cannot pick up a
                // stale target.
                context.ProvideTargetProperty = target;
                CompiledBinding binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            var row = new Border();
            // The root is recorded before any child exists, so anything resolved during
            // construction can reach the top of the tree.
            context.IntermediateRoot = row;
            ((ISupportInitialize)row).BeginInit();
            // Each element is pushed as the current parent while it is configured and popped
            // before its EndInit, in the reverse order of the pushes.
            context.PushParent(row);
            row.BorderBrush = new ImmutableSolidColorBrush(0x15FFFFFFu);
            // Thickness takes left, top, right, bottom, so only a bottom rule separates this row
            // from the next.
            row.BorderThickness = new Thickness(0, 0, 0, 1);
            row.Padding = new Thickness(0, 5, 0, 5);

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            row.Child = grid;
            context.PushParent(grid);
            // The first column is fixed at 70 px, the second takes all remaining width, and the
            // last three size to their content. With ColumnSpacing 6 and five columns, the four
            // gaps take 24 px in total.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            };
            grid.ColumnSpacing = 6;

            // Step label
            var label = new TextBlock();
            ((ISupportInitialize)label).BeginInit();
            // The child is attached to the grid before its properties and bindings are set.
            grid.Children.Add(label);
            context.PushParent(label);
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.cxg()));
            label.FontSize = 10;
            label.Opacity = 0.55;
            label.FontWeight = FontWeight.SemiBold;
            label.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)label).EndInit();

            // Selector / value editor
            var detail = new StackPanel();
            ((ISupportInitialize)detail).BeginInit();
            grid.Children.Add(detail);
            context.PushParent(detail);
            Grid.SetColumn(detail, 1);
            detail.VerticalAlignment = VerticalAlignment.Center;

            var selectorRow = new StackPanel();
            ((ISupportInitialize)selectorRow).BeginInit();
            detail.Children.Add(selectorRow);
            context.PushParent(selectorRow);
            selectorRow.Orientation = Orientation.Horizontal;
            selectorRow.Spacing = 4;
            // Shown only when the shared edit-state value is false; the editor at the editor stack
            // binds the same value without negation.
            selectorRow.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.cxj(), negate: true));

            var selectorText = new TextBlock();
            ((ISupportInitialize)selectorText).BeginInit();
            selectorRow.Children.Add(selectorText);
            context.PushParent(selectorText);
            selectorText.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.cxl()));
            selectorText.FontSize = 11;
            // The family name is resolved against the context's base URI.
            selectorText.FontFamily = new FontFamily(((IUriContext)(object)context).BaseUri, "Monospace");
            selectorText.TextTrimming = TextTrimming.CharacterEllipsis;
            // Long selector text is cut at 200 px and ends in an ellipsis rather than widening the
            // row.
            selectorText.MaxWidth = 200;
            context.PopParent();
            ((ISupportInitialize)selectorText).EndInit();

            var templateBadge = new Border();
            ((ISupportInitialize)templateBadge).BeginInit();
            selectorRow.Children.Add(templateBadge);
            context.PushParent(templateBadge);
            // The badge has its own visibility source, independent of the edit-state switch.
            templateBadge.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.cxn()));
            templateBadge.Background = new ImmutableSolidColorBrush(0x22A78BFAu);
            templateBadge.CornerRadius = new CornerRadius(3, 3, 3, 3);
            templateBadge.Padding = new Thickness(4, 1, 4, 1);
            templateBadge.VerticalAlignment = VerticalAlignment.Center;

            var templateBadgeText = new TextBlock();
            ((ISupportInitialize)templateBadgeText).BeginInit();
            // Unlike its siblings, the badge text is never pushed as a parent: it has only fixed
            // values and no bindings.
            templateBadge.Child = templateBadgeText;
            templateBadgeText.Text = "TPL";
            templateBadgeText.FontSize = 9;
            templateBadgeText.FontWeight = FontWeight.Bold;
            templateBadgeText.Foreground = new ImmutableSolidColorBrush(0xFFA78BFAu);
            ((ISupportInitialize)templateBadgeText).EndInit();

            // Closes the badge, then the selector row, matching the order in which they were
            // pushed.
            context.PopParent();
            ((ISupportInitialize)templateBadge).EndInit();
            context.PopParent();
            ((ISupportInitialize)selectorRow).EndInit();

            var editor = new StackPanel();
            ((ISupportInitialize)editor).BeginInit();
            detail.Children.Add(editor);
            context.PushParent(editor);
            // Visible in the opposite state from the selector row, so at any moment only one of
            // the two shows.
            editor.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.cxj()));
            editor.Spacing = 4;

            var valueBox = new TextBox();
            ((ISupportInitialize)valueBox).BeginInit();
            editor.Children.Add(valueBox);
            context.PushParent(valueBox);
            // TextBox.Text binds two-way by default, so typed text flows back to the bound source.
            valueBox.Bind(TextBox.TextProperty, CreateBinding(context, TextBox.TextProperty, XamlIlHelpers.cxq()));
            valueBox.FontFamily = new FontFamily(((IUriContext)(object)context).BaseUri, "Monospace");
            valueBox.FontSize = 11;
            valueBox.Height = 28;
            valueBox.Padding = new Thickness(6, 2, 6, 2);
            // The placeholder shows the accepted forms: a literal value or a token in braces.
            valueBox.PlaceholderText = "value, {COLUMN}, {ASSET.GROUP.NAME}";
            context.PopParent();
            ((ISupportInitialize)valueBox).EndInit();

            var tokenRow = new StackPanel();
            ((ISupportInitialize)tokenRow).BeginInit();
            editor.Children.Add(tokenRow);
            context.PushParent(tokenRow);
            tokenRow.Orientation = Orientation.Horizontal;
            tokenRow.Spacing = 4;

            var assetPicker = new ComboBox();
            ((ISupportInitialize)assetPicker).BeginInit();
            tokenRow.Children.Add(assetPicker);
            context.PushParent(assetPicker);
            // Items come from one bound source, and the chosen item is reported through a second
            // bound property.
            assetPicker.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(context, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cxs()));
            assetPicker.Bind(SelectingItemsControl.SelectedItemProperty, CreateBinding(context, SelectingItemsControl.SelectedItemProperty, XamlIlHelpers.cxv()));
            assetPicker.PlaceholderText = "+ Asset";
            assetPicker.MinWidth = 100;
            assetPicker.FontSize = 11;
            var assetTemplate = new DataTemplate();
            context.PushParent(assetTemplate);
            // The template applies only to AssetDto items.
            assetTemplate.DataType = typeof(AssetDto);
            // The template content is not built here. A function pointer to Build_11 and the
            // current context are handed over, and that builder runs when the template creates an
            // item visual.
            assetTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)(&Build_11), context);
            context.PopParent();
            assetPicker.ItemTemplate = assetTemplate;
            context.PopParent();
            ((ISupportInitialize)assetPicker).EndInit();

            var columnPicker = new ComboBox();
            ((ISupportInitialize)columnPicker).BeginInit();
            tokenRow.Children.Add(columnPicker);
            context.PushParent(columnPicker);
            columnPicker.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(context, ItemsControl.ItemsSourceProperty, XamlIlHelpers.cxx()));
            // Same pattern as the asset picker, with separate sources for the items and the
            // selection.
            columnPicker.Bind(SelectingItemsControl.SelectedItemProperty, CreateBinding(context, SelectingItemsControl.SelectedItemProperty, XamlIlHelpers.cya()));
            columnPicker.PlaceholderText = "+ Data";
            columnPicker.MinWidth = 80;
            columnPicker.FontSize = 11;
            var columnTemplate = new DataTemplate();
            context.PushParent(columnTemplate);
            columnTemplate.DataType = typeof(DataColumnToken);
            // DataColumnToken items get their visuals from Build_12, deferred in the same way as
            // the asset template.
            columnTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)(&Build_12), context);
            context.PopParent();
            columnPicker.ItemTemplate = columnTemplate;
            context.PopParent();
            ((ISupportInitialize)columnPicker).EndInit();

            // Pops the token row, the editor and the detail panel, unwinding the stack to the grid
            // level.
            context.PopParent();
            ((ISupportInitialize)tokenRow).EndInit();
            context.PopParent();
            ((ISupportInitialize)editor).EndInit();
            context.PopParent();
            ((ISupportInitialize)detail).EndInit();

            // Edit / confirm / cancel
            var actions = new StackPanel();
            ((ISupportInitialize)actions).BeginInit();
            grid.Children.Add(actions);
            context.PushParent(actions);
            Grid.SetColumn(actions, 2);
            actions.Orientation = Orientation.Horizontal;
            actions.VerticalAlignment = VerticalAlignment.Center;

            var editButton = new Button();
            ((ISupportInitialize)editButton).BeginInit();
            actions.Children.Add(editButton);
            context.PushParent(editButton);
            editButton.Content = "✎";
            // The edit button is visible only outside the edit state, and the confirm and cancel
            // buttons only inside it. Together with the detail area, this makes the whole row
            // switch as one.
            editButton.Bind(Button.CommandProperty, CreateBinding(context, Button.CommandProperty, XamlIlHelpers.cyc()));
            editButton.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.cxj(), negate: true));
            editButton.Padding = new Thickness(5, 2, 5, 2);
            editButton.FontSize = 11;
            editButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            ToolTip.SetTip(editButton, "Edit value / insert token");
            context.PopParent();
            ((ISupportInitialize)editButton).EndInit();

            var applyButton = new Button();
            ((ISupportInitialize)applyButton).BeginInit();
            actions.Children.Add(applyButton);
            context.PushParent(applyButton);
            applyButton.Content = "✓";
            // Confirm and cancel call separate bound commands, but they share the edit-state
            // visibility binding.
            applyButton.Bind(Button.CommandProperty, CreateBinding(context, Button.CommandProperty, XamlIlHelpers.cye()));
            applyButton.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.cxj()));
            applyButton.Padding = new Thickness(5, 2, 5, 2);
            applyButton.FontSize = 12;
            applyButton.Foreground = new ImmutableSolidColorBrush(0xFF22C55Eu);
            context.PopParent();
            ((ISupportInitialize)applyButton).EndInit();

            var cancelButton = new Button();
            ((ISupportInitialize)cancelButton).BeginInit();
            actions.Children.Add(cancelButton);
            context.PushParent(cancelButton);
            cancelButton.Content = "✕";
            cancelButton.Bind(Button.CommandProperty, CreateBinding(context, Button.CommandProperty, XamlIlHelpers.cyg()));
            cancelButton.Bind(Visual.IsVisibleProperty, CreateBinding(context, Visual.IsVisibleProperty, XamlIlHelpers.cxj()));
            cancelButton.Padding = new Thickness(5, 2, 5, 2);
            cancelButton.FontSize = 12;
            cancelButton.Foreground = new ImmutableSolidColorBrush(0xFFEF4444u);
            context.PopParent();
            ((ISupportInitialize)cancelButton).EndInit();

            context.PopParent();
            ((ISupportInitialize)actions).EndInit();

            // Status badge
            var statusBadge = new Border();
            ((ISupportInitialize)statusBadge).BeginInit();
            grid.Children.Add(statusBadge);
            context.PushParent(statusBadge);
            Grid.SetColumn(statusBadge, 3);
            // The badge background is taken from the binding, so its colour follows the bound
            // status value rather than being fixed here.
            statusBadge.Bind(Border.BackgroundProperty, CreateBinding(context, Border.BackgroundProperty, XamlIlHelpers.cyi()));
            statusBadge.CornerRadius = new CornerRadius(3, 3, 3, 3);
            statusBadge.Padding = new Thickness(5, 1, 5, 1);
            // The minimum width keeps short status text from shrinking the badge.
            statusBadge.MinWidth = 38;
            statusBadge.HorizontalAlignment = HorizontalAlignment.Right;
            statusBadge.VerticalAlignment = VerticalAlignment.Center;
            // The tooltip is bound, not set to fixed text like the buttons and checkbox.
            statusBadge.Bind(ToolTip.TipProperty, CreateBinding(context, ToolTip.TipProperty, XamlIlHelpers.cyk()));

            var statusText = new TextBlock();
            ((ISupportInitialize)statusText).BeginInit();
            statusBadge.Child = statusText;
            context.PushParent(statusText);
            statusText.Bind(TextBlock.TextProperty, CreateBinding(context, TextBlock.TextProperty, XamlIlHelpers.cym()));
            statusText.FontSize = 10;
            statusText.FontWeight = FontWeight.Bold;
            statusText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu);
            statusText.HorizontalAlignment = HorizontalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)statusText).EndInit();

            context.PopParent();
            ((ISupportInitialize)statusBadge).EndInit();

            // Anchor flag
            var anchorCheck = new CheckBox();
            ((ISupportInitialize)anchorCheck).BeginInit();
            grid.Children.Add(anchorCheck);
            context.PushParent(anchorCheck);
            Grid.SetColumn(anchorCheck, 4);
            // The checked state is bound to the source.
            anchorCheck.Bind(ToggleButton.IsCheckedProperty, CreateBinding(context, ToggleButton.IsCheckedProperty, XamlIlHelpers.cyp()));
            anchorCheck.VerticalAlignment = VerticalAlignment.Center;
            ToolTip.SetTip(anchorCheck, "Mark as anchor selector");
            context.PopParent();
            ((ISupportInitialize)anchorCheck).EndInit();

            // The final pops remove the grid and then the row, so every push in this method has a
            // matching pop before the root is returned.
            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)row).EndInit();
            return row;
        }
    }
}
