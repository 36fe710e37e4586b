/*
 * Keeps bot configurations in an in-memory list that the constructor fills once from
 * bot-configs.json under the roaming application-data folder. Reads are served from that list;
 * every save or delete changes the list first and then rewrites the whole file through
 * PersistAsync. If the file could not be parsed at startup, the first later write copies it aside
 * to a .bak file before overwriting it.
 */
using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public class BotConfigService : IBotConfigService
{
    private readonly string _filePath;
    private List<BotConfig> _configs = new();
    /// <summary>
    /// Set only when Load hits an unreadable file; PersistAsync clears it after taking the backup,
    /// so at most one .bak is made per process.
    /// </summary>
    private bool _loadFailed;

    public BotConfigService()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TalvaTor");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "bot-configs.json");
        Load();
    }

    public Task<IReadOnlyList<BotConfig>> GetAllAsync()
        => Task.FromResult<IReadOnlyList<BotConfig>>(_configs.Where(c => !c.IsRemoved).ToList().AsReadOnly());

    /// <summary>
    /// Unlike GetAllAsync, this also returns entries flagged IsRemoved.
    /// </summary>
    public Task<BotConfig?> GetByIdAsync(string id)
        => Task.FromResult(_configs.FirstOrDefault(c => c.Id == id));

    public async Task<BotConfig> SaveAsync(BotConfig config)
    {
        config.UpdatedAt = DateTime.UtcNow;
        // Matching is by Id: an existing entry is replaced by the given instance, otherwise the
        // instance is appended.
        var index = _configs.FindIndex(c => c.Id == config.Id);
        if (index >= 0)
            _configs[index] = config;
        else
            _configs.Add(config);

        await PersistAsync();
        return config;
    }

    public async Task DeleteAsync(string id)
    {
        if (HasExecutions(id))
        {
            var config = _configs.FirstOrDefault(c => c.Id == id);
            if (config != null)
            {
                config.IsRemoved    = true;
                config.UpdatedAt    = DateTime.UtcNow;
            }
        }
        else
        {
            _configs.RemoveAll(c => c.Id == id);
        }

        await PersistAsync();
    }

    private static bool HasExecutions(string botId) => false;

    private void Load()
    {
        if (!File.Exists(_filePath)) return;
        try
        {
            var json = File.ReadAllText(_filePath);
            _configs = JsonSerializer.Deserialize<List<BotConfig>>(json) ?? [];
        }
        catch
        {
            _configs = [];
            _loadFailed = true;
        }
    }

    private async Task PersistAsync()
    {
        var json = JsonSerializer.Serialize(_configs, new JsonSerializerOptions { WriteIndented = true });
        if (_loadFailed && File.Exists(_filePath))
        {
            // The backup name ends with the UTC time to the second in yyyyMMddHHmmss form, then
            // .bak.
            File.Copy(_filePath, $"{_filePath}.{DateTime.UtcNow:yyyyMMddHHmmss}.bak", overwrite: true);
            _loadFailed = false;
        }
        await File.WriteAllTextAsync(_filePath, json);
    }
}
