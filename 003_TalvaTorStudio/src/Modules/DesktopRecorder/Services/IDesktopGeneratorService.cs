/*
 * Turns a recorded desktop session and a bot name into generated text, asynchronously.
 */
using TalvaTor.Studio.Modules.DesktopRecorder.Models;

namespace TalvaTor.Studio.Modules.DesktopRecorder.Services;

public interface IDesktopGeneratorService
{
    Task<string> GenerateAsync(DesktopSession session, string botName, CancellationToken ct = default);
}
