/*
 * Holds the studio's connection settings and persists them as JSON in the user's application-data
 * folder. Load never throws and falls back to defaults, while Save creates the folder and
 * overwrites the file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TalvaTor.Studio.Services;

public class StudioConfig
{
    /// <summary>
    /// The default used when no file exists or the file cannot be read.
    /// </summary>
    public string BackendUrl { get; set; } = "http://localhost:8766";
    public string AccessToken { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string WorkspaceName { get; set; } = "";

    /// <summary>True once a backend, a token and a workspace are all set.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(BackendUrl) &&
        !string.IsNullOrWhiteSpace(AccessToken) &&
        !string.IsNullOrWhiteSpace(WorkspaceId);

    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvaTor", "studio.json");

    public static StudioConfig Load()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return new StudioConfig();
            // A file holding the JSON literal null also yields defaults.
            return JsonSerializer.Deserialize<StudioConfig>(File.ReadAllText(ConfigPath)) ?? new StudioConfig();
        }
        catch
        {
            return new StudioConfig();
        }
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(ConfigPath)!;
        Directory.CreateDirectory(dir);
        // Default serializer options are used, so names stay PascalCase, matching what Load
        // expects. Write errors are not caught here.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
