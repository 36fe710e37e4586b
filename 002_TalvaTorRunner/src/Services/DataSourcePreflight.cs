using System.Text.RegularExpressions;
using TalvaTor.Shared.Models;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Runner.Services;

public class DataSourcePreflight
{
    /// <summary>
    /// Captures the name inside {ASSET.name}; the name may itself contain dots.
    /// </summary>
    private static readonly Regex AssetToken = new(@"\{ASSET\.([^}]+)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly ILogger _logger;

    public DataSourcePreflight(ILogger logger) => _logger = logger;

    /// <summary>
    /// Validates each data source before the bot run starts.
    /// Uses <paramref name="envVars"/> to expand {ASSET.path} tokens in the path.
    /// Logs warnings for missing paths but does not throw — the bot itself decides if a missing file is fatal.
    /// </summary>
    public void Validate(IReadOnlyList<RunnerDataSourceEntry> sources, IDictionary<string, string> envVars)
    {
        if (sources.Count == 0)
            return;

        foreach (var src in sources)
        {
            // Kind comparison is case-sensitive; SQL sources are not checked here.
            if (src.Kind == "Sql")
            {
                _logger.LogInformation("[DataSource:{Name}] SQL — connection validated at runtime.", src.Name);
                continue;
            }

            // Tokens with no matching variable become empty strings rather than staying in the
            // path.
            var resolvedPath = ResolveAssetTokens(src.PathOrConnection, envVars);

            // An all-token path with no matching variables ends up here.
            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                _logger.LogWarning("[DataSource:{Name}] Path is empty after token resolution — bot may fail.", src.Name);
            }
            else if (File.Exists(resolvedPath))
            {
                _logger.LogInformation("[DataSource:{Name}] ✓ {Path}", src.Name, resolvedPath);
            }
            else
            {
                _logger.LogWarning("[DataSource:{Name}] File not found: {Path} — bot may fail.", src.Name, resolvedPath);
            }
        }
    }

    private static string ResolveAssetTokens(string path, IDictionary<string, string> envVars) =>
        AssetToken.Replace(path, m =>
        {
            // Example: {ASSET.input.csv} looks up NORDEREN_ASSET_INPUT_CSV.
            var key = "NORDEREN_ASSET_" + m.Groups[1].Value.ToUpperInvariant().Replace('.', '_');
            return envVars.TryGetValue(key, out var v) ? v : "";
        });
}
