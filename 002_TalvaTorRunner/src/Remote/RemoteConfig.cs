/*
 * Holds the remote server URL, API key and runner name, stored as indented JSON in
 * remote-runner.json under the user's ApplicationData TalvaTor folder. Load returns a default
 * instance when the file is missing, unreadable or invalid. Save creates the folder and overwrites
 * the file.
 */
using System.IO;
using System.Text.Json;

namespace TalvaTor.Runner.Remote;

public class RemoteConfig
{
    public string ServerUrl { get; set; } = "";
    public string ApiKey    { get; set; } = "";
    public string RunnerName { get; set; } = "";

    /// <summary>
    /// RunnerName is not checked; only these two fields decide configuration.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerUrl)
                             && !string.IsNullOrWhiteSpace(ApiKey);

    // ── Persistence ───────────────────────────────────────────────────────

    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "TalvaTor",
                     "remote-runner.json");

    public static RemoteConfig Load()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return new RemoteConfig();
            var        json   = File.ReadAllText(ConfigPath);
            var        result = JsonSerializer.Deserialize<RemoteConfig>(json);
            return result ?? new RemoteConfig();
        }
        catch { return new RemoteConfig(); }
    }

    public void Save()
    {
        // The folder must exist before WriteAllText. Exceptions from Save reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json);
    }
}
