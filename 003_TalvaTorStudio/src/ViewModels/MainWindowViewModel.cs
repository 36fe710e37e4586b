/*
 * Hosts the web and desktop recorder view models, both created once with the window model, and
 * switches between them through the single ShowDesktopRecorder flag. Its change re-raises the
 * mirrored IsWebMode and IsDesktopMode flags. It also shows the session's display and workspace
 * names and exposes logout.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Services;

namespace TalvaTor.Studio.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public RecorderViewModel Recorder { get; } = new();
    public DesktopRecorderViewModel DesktopRecorder { get; } = new();

    public string WorkspaceLabel => $"{AppSession.Config.DisplayName} · {AppSession.Config.WorkspaceName}";

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(IsWebMode), nameof(IsDesktopMode))]
    private bool _showDesktopRecorder;

    public bool IsWebMode => !ShowDesktopRecorder;
    public bool IsDesktopMode => ShowDesktopRecorder;

    [RelayCommandAttribute]
    private void ShowWebRecorder() => ShowDesktopRecorder = false;

    [RelayCommandAttribute]
    private void ShowDesktopRecorderMode() => ShowDesktopRecorder = true;

    [RelayCommandAttribute]
    private void Logout() => AppSession.Logout();
}
