/*
 * Produces a string-to-string column mapping from a session analysis and bot configuration, and
 * lists the configured source's headers.
 */
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Recorder.Models;

namespace TalvaTor.Studio.Modules.Recorder.Services;

public interface IMapperService
{
    Task<Dictionary<string, string>> MapColumnsAsync(SessionAnalysis analysis, BotConfig config, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetSourceHeadersAsync(BotConfig config);
}
