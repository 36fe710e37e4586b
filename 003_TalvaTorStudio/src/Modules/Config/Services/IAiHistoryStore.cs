/*
 * Keeps AI conversation turns keyed by bot id and history id; reads or appends.
 */
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public interface IAiHistoryStore
{
    Task<List<AiHistoryTurn>> GetTurnsAsync(string botId, string historyId);
    Task AppendTurnAsync(string botId, string historyId, AiHistoryTurn turn);
}
