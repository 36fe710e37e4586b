/*
 * Records a session from a URL in a chosen mode, DataMining by default, or replays given
 * interactions and records; events stream captures and diagnostics.
 */
using TalvaTor.Studio.Modules.Recorder.Models;

namespace TalvaTor.Studio.Modules.Recorder.Services;

public interface IRecorderService
{
    Task<RecordedSession> RecordAsync(string url, RecordingMode mode = RecordingMode.DataMining, CancellationToken cancellationToken = default);
    Task<RecordedSession> ReplayAndRecordAsync(string startUrl, IEnumerable<RecordedInteraction> actionsToReplay, CancellationToken cancellationToken = default);
    event Action<RecordedInteraction>? InteractionCaptured;
    event Action<string>? DiagnosticLogged;
}
