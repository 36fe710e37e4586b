/*
 * Code-behind for the recorder view that either starts a timed recording on its own or prepares
 * manual editing when the view is attached. When the app is activated by command or MCP, it
 * navigates the embedded browser to the start URL if one is given, starts recording silently,
 * waits three minutes and then finishes the recording. Otherwise it marks the session as editing
 * an existing recording when draft steps are already present.
 */
namespace TalvaTor.Studio.Views;

using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TalvaTor.Studio.Modules.Recorder.Browser;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Modules.Recorder.Services;
using TalvaTor.Studio.Services;
using TalvaTor.Studio.ViewModels;
using System.Text.Json;

public partial class RecorderView: UserControl
{
    public RecorderView()
    {
        InitializeComponent();
    }

    private void ActionLogItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changing the value or selector of a recorded action can change whether saving is
        // allowed, so the save command's can-execute state is re-evaluated.
        if (e.PropertyName is nameof(RecordedAction.Value) or nameof(RecordedAction.Selector))
            _vm.SaveRecordingCommand.NotifyCanExecuteChanged();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        if (ActivatorService.IsByCommand || ActivatorService.IsByMCP)
        {
            // The task is not awaited, so attaching returns at once and the auto-recording path
            // skips the existing-draft check.
            _ = StartAutoRecordingAsync();
            return;
        }

        _vm.IsEditingExisting = _vm.DraftSteps.Count > 0;
    }

    private async Task StartAutoRecordingAsync()
    {
        try
        {
            // Navighează AgentBrowser la URL (fără a lansa Chromium separat)
            if (!string.IsNullOrWhiteSpace(ActivatorService.StartUrl))
                await AgentBrowserHost.NavigateToAsync(ActivatorService.StartUrl);

            await _vm.StartRecordingSilentAsync();

            // The recording always runs for a fixed 180,000 ms, which is three minutes, before it
            // is finished.
            await Task.Delay(180_000);

            _vm.FinishRecordingCommand.Execute(null);
        }
        catch (Exception ex)
        {
            // Errors are logged rather than rethrown, because the discarded task has no caller to
            // observe them.
            BottomLogService.Error($"[AutoActivation] Error: {ex.Message}");
        }
    }
}
