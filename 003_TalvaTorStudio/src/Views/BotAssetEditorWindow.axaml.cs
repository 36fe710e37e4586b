/*
 * Shows a modal editor dialog for a bot asset view-model, owned by the desktop main window and
 * closed through a click handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalvaTor.Studio.ViewModels;
using System;

namespace TalvaTor.Studio.Views;

public partial class BotAssetEditorWindow : Window
{
    public BotAssetEditorWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Open the editor dialog for the given view-model. Modal — caller should await.
    /// </summary>
    public static async System.Threading.Tasks.Task ShowAsync(BotAssetItemViewModel vm)
    {
        var owner = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Without a classic desktop lifetime or main window there is no owner, so no dialog opens
        // and the task completes at once.
        if (owner == null) return;

        var win = new BotAssetEditorWindow();
        win.DataContext = vm;
        // A blank name such as "  " gets the placeholder title; otherwise FullRef is shown.
        win.Title = string.IsNullOrWhiteSpace(vm.Name) ? "New Bot Asset" : vm.FullRef;
        await win.ShowDialog(owner);
    }
}
