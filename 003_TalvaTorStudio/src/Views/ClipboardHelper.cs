/*
 * Copies text to the system clipboard through the top level of the desktop main window. If no top
 * level or clipboard is found, it returns without copying and without reporting it.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace TalvaTor.Studio.Views;

public static class ClipboardHelper
{
    public static async Task CopyAsync(string text)
    {
        var topLevel = TopLevel.GetTopLevel(
            (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow!
        );
        if (topLevel is null) return;
        var clipboard = topLevel.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }
}
