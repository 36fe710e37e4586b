/*
 * Analyses a recorded session into a SessionAnalysis; the call can be cancelled.
 */
using TalvaTor.Studio.Modules.Recorder.Models;

namespace TalvaTor.Studio.Modules.Recorder.Services;

public interface IAnalyzerService
{
    Task<SessionAnalysis> AnalyzeAsync(RecordedSession session, CancellationToken cancellationToken = default);
}
