using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Recorder.Models;

namespace TalvaTor.Studio.Modules.Recorder.Services;

public class BotMapService : IBotMapService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Retorna o caminho do arquivo .map.json associado ao bot.
    /// Ex: "consulta_cep.py" → "consulta_cep.map.json"
    ///     "C:\bots\consulta_cep.json" → "consulta_cep.map.json"
    /// </summary>
    public string GetMapPath(string botFilePath)
    {
        // A bare file name has an empty directory, so Combine yields a relative path such as
        // "bot.map.json".
        var dir  = Path.GetDirectoryName(botFilePath) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(botFilePath);
        return Path.Combine(dir, name + ".map.json");
    }

    public async Task SaveAsync(BotMap map, string botFilePath)
    {
        // The timestamp is stamped on the caller's object before writing, so the caller sees it
        // even if the write fails.
        map.SavedAt = DateTime.UtcNow;
        var path = GetMapPath(botFilePath);
        var json = JsonSerializer.Serialize(map, JsonOpts);
        // Overwrites any existing map file; IO errors are not caught here, unlike in LoadAsync.
        await File.WriteAllTextAsync(path, json);
    }

    /// <summary>
    /// Aceita o caminho do bot (.py, .json, etc) e calcula o .map.json automaticamente.
    /// Retorna null se o .map.json não existir ou não puder ser lido.
    /// </summary>
    public async Task<BotMap?> LoadAsync(string botFilePath)
    {
        var path = GetMapPath(botFilePath);
        if (!File.Exists(path)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<BotMap>(json);
        }
        catch
        {
            return null;
        }
    }

    public bool ExistsForBot(BotConfig config)
    {
        // Without a bot path there is no map path to check.
        if (string.IsNullOrEmpty(config.BotFilePath)) return false;
        return File.Exists(GetMapPath(config.BotFilePath));
    }
}
