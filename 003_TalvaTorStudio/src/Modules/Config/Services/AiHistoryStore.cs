/*
 * Keeps AI conversation turns on disk as one indented JSON file per bot under the user's
 * application-data folder. Each file maps a history id to its ordered list of turns. A read loads
 * the whole file. An append loads the file, adds the turn to the named history (creating the
 * history on first use), and rewrites the whole file.
 */
using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public class AiHistoryStore : IAiHistoryStore
{
    private readonly string _dir;

    public AiHistoryStore()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _dir = Path.Combine(appData, "TalvaTor", "ai-history");
        Directory.CreateDirectory(_dir);
    }

    public async Task<List<AiHistoryTurn>> GetTurnsAsync(string botId, string historyId)
    {
        Dictionary<string, List<AiHistoryTurn>> all;
        // A failure to read or parse the file yields an empty list instead of throwing;
        // AppendTurnAsync has no such catch, so the same failure propagates from appends.
        try { all = await LoadAsync(botId); }
        catch { return new(); }
        return all.TryGetValue(historyId, out var turns) ? turns : new();
    }

    public async Task AppendTurnAsync(string botId, string historyId, AiHistoryTurn turn)
    {
        var all = await LoadAsync(botId);
        if (!all.TryGetValue(historyId, out var turns))
            all[historyId] = turns = new();
        turns.Add(turn);
        await SaveAsync(botId, all);
    }

    private string FilePath(string botId) => Path.Combine(_dir, botId + ".json");

    private async Task<Dictionary<string, List<AiHistoryTurn>>> LoadAsync(string botId)
    {
        var path = FilePath(botId);
        if (!File.Exists(path)) return new();
        var json = await File.ReadAllTextAsync(path);
        return JsonSerializer.Deserialize<Dictionary<string, List<AiHistoryTurn>>>(json) ?? new();
    }

    private async Task SaveAsync(string botId, Dictionary<string, List<AiHistoryTurn>> all)
    {
        var json = JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(FilePath(botId), json);
    }
}
