/*
 * Builds a fixed-width modal confirmation window in code and returns the user's choice as a bool.
 * The constructor puts the message above a right-aligned pair of cancel and confirm buttons, which
 * close the window with false and true. Both static helpers find the desktop main window, use it
 * as the dialog's owner and await the result. They differ in labels, accent color and what they
 * return when there is no main window.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalvaTor.Studio.Views;

public class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string confirmLabel = "Delete", string cancelLabel = "Cancel", string confirmColor = "#EF4444")
    {
        Title = title;
        Width = 400;
        // Width stays at 400 while height follows the wrapped message, so long text makes the
        // window taller, not wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var content = new Border
        {
            Padding = new Avalonia.Thickness(24),
            Background = new SolidColorBrush(Color.Parse("#1A1A2E")),
        };

        var panel = new StackPanel { Spacing = 20 };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = Brushes.White,
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12,
        };

        var cancelButton = new Button
        {
            Content = cancelLabel,
            Padding = new Avalonia.Thickness(16, 8),
        };
        cancelButton.Click += (_, _) => Close(false);

        var okButton = new Button
        {
            Content = confirmLabel,
            Padding = new Avalonia.Thickness(16, 8),
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.Parse(confirmColor)),
        };
        // The value passed to Close becomes the awaited ShowDialog<bool> result, so only this
        // button yields true.
        okButton.Click += (_, _) => Close(true);

        buttons.Children.Add(cancelButton);
        buttons.Children.Add(okButton);

        panel.Children.Add(buttons);
        content.Child = panel;
        Content = content;
    }

    public static async Task<bool> ShowAsync(string message, string title = "Confirm deletion")
    {
        var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // With no desktop main window there is no owner for a modal dialog, so the question is
        // skipped and treated as confirmed.
        if (mainWindow is null)
            return true;

        var dialog = new ConfirmDialog(title, message);
        return await dialog.ShowDialog<bool>(mainWindow);
    }

    public static async Task<bool> ShowYesNoAsync(string message, string title)
    {
        var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Unlike ShowAsync, a missing main window counts as answering No here.
        if (mainWindow is null)
            return false;

        var dialog = new ConfirmDialog(title, message, "Yes", "No", "#2563EB");
        return await dialog.ShowDialog<bool>(mainWindow);
    }
}
