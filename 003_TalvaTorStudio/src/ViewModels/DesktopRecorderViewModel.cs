/*
 * Drives the desktop recording flow as a step machine keyed on Step. StartRecordingAsync prepares
 * a Python environment, installs the platform packages when the probe package is missing, and then
 * starts the recorder service. The service's InteractionCaptured event turns each capture into a
 * review item in Steps, and StopRecordingAsync keeps the returned session. PublishAsync writes the
 * edited items back into that session, generates a script, creates a bot through BotsApi and
 * publishes the script together with the serialized session. Service events are posted to the UI
 * thread before they touch bound state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Core;
using TalvaTor.Studio.Modules.DesktopRecorder.Models;
using TalvaTor.Studio.Modules.DesktopRecorder.Services;
using TalvaTor.Studio.Services;
using TalvaTor.Studio.Services.Api;

namespace TalvaTor.Studio.ViewModels;

public partial class DesktopRecorderViewModel : ViewModelBase
{
    /// <summary>
    /// Evaluated once per process. The package lists, the bot category and PlatformLabel all branch
    /// on it, and any operating system other than Windows is treated as Linux.
    /// </summary>
    private static readonly DesktopPlatform CurrentPlatform =
        OperatingSystem.IsWindows() ? DesktopPlatform.Windows : DesktopPlatform.Linux;

    private readonly IDesktopRecorderService _recorder;
    private readonly IDesktopGeneratorService _generator;
    private readonly BotsApi _botsApi;
    private DesktopSession? _session;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Each change of Step re-raises every derived Is* flag. It also re-evaluates CanExecute for
    /// ArmCaptureCommand and StopRecordingCommand, which both require IsRecording.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsCheckingDeps), nameof(IsInstalling), nameof(IsRecording), nameof(IsDone), nameof(IsBusy))]
    [NotifyCanExecuteChangedFor(nameof(ArmCaptureCommand), nameof(StopRecordingCommand))]
    private DesktopRecordingStep _step;

    [ObservablePropertyAttribute]
    private string _statusMessage;

    [ObservablePropertyAttribute]
    private string _selectedActionType;

    [ObservablePropertyAttribute]
    private string _botName;

    [ObservablePropertyAttribute]
    private bool _isArmed;

    public bool IsIdle => Step == DesktopRecordingStep.Idle;
    public bool IsCheckingDeps => Step == DesktopRecordingStep.CheckingDeps;
    public bool IsInstalling => Step == DesktopRecordingStep.Installing;
    public bool IsRecording => Step == DesktopRecordingStep.Recording;
    public bool IsDone => Step == DesktopRecordingStep.Done;
    /// <summary>
    /// Publishing has no Is* flag of its own and is visible to the view only through IsBusy.
    /// </summary>
    public bool IsBusy => Step is DesktopRecordingStep.CheckingDeps or DesktopRecordingStep.Installing or DesktopRecordingStep.Publishing;

    public ObservableCollection<DesktopInteractionItemViewModel> Steps { get; }
    public List<string> ActionTypes { get; }
    public string PlatformLabel => CurrentPlatform == DesktopPlatform.Windows ? "Windows" : "Linux";

    public DesktopRecorderViewModel()
    {
        _recorder = AppServices.Get<IDesktopRecorderService>();
        _generator = AppServices.Get<IDesktopGeneratorService>();
        _botsApi = AppServices.Get<BotsApi>();

        _statusMessage = "Ready to record desktop interactions.";
        _selectedActionType = "click";
        _botName = string.Empty;

        Steps = new ObservableCollection<DesktopInteractionItemViewModel>();
        ActionTypes = new List<string> { "click", "double_click", "right_click", "type", "key", "hotkey", "wait" };

        // The handlers are attached once in the constructor rather than on each start, so a
        // capture is turned into a step whenever the service raises the event.
        _recorder.InteractionCaptured += OnInteractionCaptured;
        _recorder.DiagnosticLogged += OnDiagnostic;
    }

    [RelayCommandAttribute]
    private async Task StartRecordingAsync()
    {
        // A new token source is created on each start. StopRecordingAsync and CancelAsync cancel
        // it before they stop the recorder.
        _cts = new CancellationTokenSource();
        Steps.Clear();

        Step = DesktopRecordingStep.CheckingDeps;
        StatusMessage = "Checking Python dependencies...";

        var platformPkgs = CurrentPlatform == DesktopPlatform.Windows
            ? "pynput pywinauto pyautogui pillow"
            : "pynput pyautogui pillow";
        // Only one package is probed: pywinauto on Windows, pynput on Linux. If it is absent, the
        // whole platform list in platformPkgs is installed.
        var requiredPkg = CurrentPlatform == DesktopPlatform.Windows ? "pywinauto" : "pynput";

        // The venv is created first (with the system's site packages), so pip and distribution
        // packages are there to probe and install into.
        if (!await PythonEnv.EnsureAsync(s => Dispatcher.UIThread.Post(() => StatusMessage = s)))
        {
            StatusMessage = "Failed to create the Python environment (is python3-venv installed?).";
            Step = DesktopRecordingStep.Idle;
            return;
        }

        var depsOk = await PythonEnv.IsInstalledAsync(requiredPkg);
        if (!depsOk)
        {
            Step = DesktopRecordingStep.Installing;
            StatusMessage = $"Installing {platformPkgs}...";
            // pip progress lines may arrive off the UI thread, so they are posted before they
            // update StatusMessage. A non-zero exit code returns the view to Idle without starting
            // the recorder.
            var exit = await PythonEnv.InstallAsync(platformPkgs,
                onLine: s => Dispatcher.UIThread.Post(() => StatusMessage = s));
            if (exit != 0)
            {
                StatusMessage = "Failed to install dependencies.";
                Step = DesktopRecordingStep.Idle;
                return;
            }
        }

        try
        {
            await _recorder.StartAsync(_cts.Token);
            // Step reaches Recording only after StartAsync completes, and that is what enables the
            // Arm and Stop commands. If StartAsync throws, the view stays Idle.
            Step = DesktopRecordingStep.Recording;
            StatusMessage = "Recording active -- pick an action type, Arm, then Alt+Click the target.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to start recorder: {ex.Message}";
            Step = DesktopRecordingStep.Idle;
        }
    }

    [RelayCommandAttribute(CanExecute = nameof(IsRecording))]
    private void ArmCapture()
    {
        IsArmed = true;
        StatusMessage = "Armed -- Alt+Click the target element.";
        // IsArmed goes back to false in OnInteractionCaptured once the next capture arrives.
        _recorder.ArmNextCapture();
    }

    [RelayCommandAttribute(CanExecute = nameof(IsRecording))]
    private async Task StopRecordingAsync()
    {
        _cts?.Cancel();
        // The token is cancelled before StopAsync is awaited. The returned session is kept for
        // PublishAsync, while Steps, as captured and edited live, stays the list that gets
        // published.
        _session = await _recorder.StopAsync();

        if (string.IsNullOrWhiteSpace(BotName))
            BotName = "desktop_bot";

        IsArmed = false;
        Step = DesktopRecordingStep.Done;
        StatusMessage = $"Recording finished -- {Steps.Count} step(s) captured. Review anchors below, then Publish.";
    }

    [RelayCommandAttribute]
    private async Task PublishAsync()
    {
        // Without a stopped session or a non-blank name the command does nothing.
        // StopRecordingAsync fills in a default name, so the name check matters only when the user
        // has cleared it.
        if (_session == null || string.IsNullOrWhiteSpace(BotName))
            return;

        // Each item writes its edits back into its Source interaction. Interactions is then
        // rebuilt from Steps, so items removed through RemoveStep are dropped from the published
        // session.
        foreach (var item in Steps)
            item.ApplyBack();

        _session.Interactions = Steps.Select(s => s.Source).ToList();
        _session.AppName = BotName;

        Step = DesktopRecordingStep.Publishing;
        StatusMessage = "Generating Python script...";

        var script = await _generator.GenerateAsync(_session, BotName);

        // Serialization happens after Interactions and AppName are overwritten, so the uploaded
        // JSON describes the same steps as the generated script.
        var json = JsonSerializer.Serialize(_session);
        var category = CurrentPlatform == DesktopPlatform.Windows ? "DesktopWindows" : "DesktopLinux";

        // A new bot is created on every publish; on either failure below the view stays in Done so
        // the user can retry. API errors (401 session expired, 400, no connection) end up there too.
        BotDto? created = null;
        try
        {
            created = await _botsApi.CreateAsync(BotName, null, category);
            if (created == null)
            {
                StatusMessage = "Failed to create bot.";
                Step = DesktopRecordingStep.Done;
                return;
            }

            var publishResult = await _botsApi.PublishAsync(created.Id, script, json);
            if (publishResult == null)
            {
                StatusMessage = "Bot created, but publishing the script failed -- check the connection and try again from the bot list.";
                Step = DesktopRecordingStep.Done;
                return;
            }
        }
        catch (Exception ex)
        {
            // created tells which call threw: null means CreateAsync failed, non-null means the
            // bot exists and PublishAsync failed.
            StatusMessage = created == null
                ? $"Failed to create bot: {ex.Message}"
                : $"Bot created, but publishing the script failed: {ex.Message}";
            Step = DesktopRecordingStep.Done;
            return;
        }

        // Only a complete success clears the captured steps and the name and returns the view to
        // Idle.
        StatusMessage = $"Bot '{BotName}' published ({PlatformLabel}).";
        Steps.Clear();
        BotName = string.Empty;
        Step = DesktopRecordingStep.Idle;
    }

    [RelayCommandAttribute]
    private async Task CancelAsync()
    {
        _cts?.Cancel();
        // StopAsync is awaited only while Recording; in the Done state the recorder has already
        // been stopped by StopRecordingAsync.
        if (IsRecording)
            await _recorder.StopAsync();
        Step = DesktopRecordingStep.Idle;
        IsArmed = false;
        Steps.Clear();
        BotName = string.Empty;
        StatusMessage = "Ready to record desktop interactions.";
    }

    [RelayCommandAttribute]
    private void RemoveStep(DesktopInteractionItemViewModel item)
    {
        // Removal affects only Steps; the interaction leaves the session when PublishAsync
        // rebuilds Interactions from Steps.
        Steps.Remove(item);
    }

    private void OnInteractionCaptured(DesktopInteraction interaction)
    {
        // The recorder service may raise this event off the UI thread, so every change to bound
        // state is posted.
        Dispatcher.UIThread.Post(() =>
        {
            interaction.Type = SelectedActionType;
            // The interaction's Type is overwritten with whatever action type is selected when the
            // post runs. Each item gets a 1-based index (the first capture gets 1) and a reference
            // to the shared Steps collection.
            Steps.Add(new DesktopInteractionItemViewModel(interaction, Steps.Count + 1, CurrentPlatform, Steps));
            IsArmed = false;
            StatusMessage = $"Step {Steps.Count} captured -- pick next action and arm.";
        });
    }

    private void OnDiagnostic(string message)
    {
        // Diagnostics replace the current status message rather than accumulating.
        Dispatcher.UIThread.Post(() => StatusMessage = message);
    }
}
