/*
 * Generates output into a folder from a recorded session, its analysis and a bot configuration,
 * returning a string.
 */
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Recorder.Models;

namespace TalvaTor.Studio.Modules.Recorder.Services;

public interface IGeneratorService
{
    Task<string> GenerateAsync(RecordedSession session, SessionAnalysis analysis, BotConfig config, string outputFolder, CancellationToken cancellationToken = default);
}
