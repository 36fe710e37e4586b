/*
 * Holds the application preferences in Current, read from preferences.json under the roaming
 * application-data folder during construction and replaced by each reload or save. Saving writes
 * the whole object and then makes sure the bot output folder exists.
 */
using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public class PreferencesService : IPreferencesService
{
    private readonly string _filePath;

    public AppPreferences Current { get; private set; } = new();

    public PreferencesService()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TalvaTor");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "preferences.json");

        // Load synchronously so Current is available immediately after construction
        LoadSync();
    }

    private void LoadSync()
    {
        // A missing file keeps whatever Current already holds, which is the defaults on first
        // start; an unreadable one resets it to defaults.
        if (!File.Exists(_filePath)) return;
        try
        {
            var json = File.ReadAllText(_filePath);
            Current = JsonSerializer.Deserialize<AppPreferences>(json) ?? new AppPreferences();
        }
        catch
        {
            Current = new AppPreferences();
        }
    }

    public Task<AppPreferences> LoadAsync()
    {
        LoadSync();
        return Task.FromResult(Current);
    }

    public async Task SaveAsync(AppPreferences preferences)
    {
        // Current becomes the caller's own instance and is set before the write, so it changes
        // even if writing the file fails.
        Current = preferences;
        var json = JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_filePath, json);
        EnsureBotOutputFolderExists();
    }

    private void EnsureBotOutputFolderExists()
    {
        if (!string.IsNullOrWhiteSpace(Current.BotOutputFolder))
            Directory.CreateDirectory(Current.BotOutputFolder);
    }
}
