/*
 * Desktop recording contract: start, arm each capture, then stop to get the session; events report
 * captures and diagnostics.
 */
using TalvaTor.Studio.Modules.DesktopRecorder.Models;

namespace TalvaTor.Studio.Modules.DesktopRecorder.Services;

public interface IDesktopRecorderService
{
    Task StartAsync(CancellationToken cancellationToken = default);
    Task<DesktopSession> StopAsync();
    void ArmNextCapture();
    event Action<DesktopInteraction>? InteractionCaptured;
    event Action<string>? DiagnosticLogged;
}
