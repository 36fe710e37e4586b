/*
 * Builds the JSON job payload that a runner receives for one bot run, either in clear or encrypted
 * with the API key hash. BuildEncryptedPayloadAsync wraps BuildPlainPayloadAsync.
 * BuildPlainPayloadAsync collects environment variables from workspace and bot assets for the
 * chosen environment. It then reads data sources from the bot's session.json, layers caller
 * variables and the dry-run flag on top, and serializes the result. Asset reads go through the
 * asset repository and session reads through the artifact service. A failed data-source read gives
 * an empty list, and the debug log file write ignores its own errors.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalvaTor.Shared.Crypto;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Dispatch;

public class JobPayloadBuilder
{
    private readonly Assets.IAssetRepository _assets;
    private readonly Artifacts.IArtifactService _artifacts;
    private readonly ILogger<JobPayloadBuilder> _logger;

    public JobPayloadBuilder(
        Assets.IAssetRepository assets,
        Artifacts.IArtifactService artifacts,
        ILogger<JobPayloadBuilder> logger)
    {
        _assets = assets;
        _artifacts = artifacts;
        _logger = logger;
    }
    /// <summary>
    /// CamelCase renames payload property names, for example BotFilePath becomes "botFilePath". No
    /// DictionaryKeyPolicy is set, so the EnvVars keys are written exactly as built.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Indexed by the numeric "kind" value found in session.json: 0 gives Excel, 1 gives Csv, 2
    /// gives Sql.
    /// </summary>
    private static readonly string[] KindNames = new[] { "Excel", "Csv", "Sql" };

    /// <summary>
    /// Envelope criptografado pela chave do api key (usado enquanto o dispatch
    /// via NATS/control-ws não está pronto).
    /// </summary>
    public async Task<string> BuildEncryptedPayloadAsync(
        string workspaceId, Bot bot, string? apiKeyHash,
        Dictionary<string, string>? extraEnvVars = null,
        bool isDryRun = false,
        AssetEnvironment assetEnvironment = AssetEnvironment.Dev,
        string? inlineScript = null,
        CancellationToken ct = default)
    {
        // The plain JSON is built completely first, so both payload flavours carry identical
        // content and differ only in the encryption step.
        var plain = await BuildPlainPayloadAsync(workspaceId, bot, extraEnvVars, isDryRun, assetEnvironment, inlineScript, ct);
        return RunnerPayloadCrypto.Encrypt(plain, apiKeyHash);
    }

    /// <summary>
    /// Envelope em claro — usado pelo dispatcher NATS, cuja transporte já é TLS
    /// + NKey e não tem api key side-specific para criptografar o payload.
    /// </summary>
    public async Task<string> BuildPlainPayloadAsync(
        string workspaceId, Bot bot,
        Dictionary<string, string>? extraEnvVars = null,
        bool isDryRun = false,
        AssetEnvironment assetEnvironment = AssetEnvironment.Dev,
        string? inlineScript = null,
        CancellationToken ct = default)
    {
        // Precedence runs from low to high: asset values, then extraEnvVars, then the dry-run
        // flag. Each later step overwrites the same key from an earlier one.
        var envVars = await BuildAssetEnvVarsAsync(workspaceId, bot.Id, assetEnvironment);
        var dataSources = await ReadDataSourcesAsync(workspaceId, bot, ct);
        // The dictionary compares keys case-insensitively, so an extra "norderen_asset_x" replaces
        // "NORDEREN_ASSET_X" rather than adding a second key.
        if (extraEnvVars != null)
            foreach (var (k, v) in extraEnvVars) envVars[k] = v;
        // This is set after the extra variables are copied, so a caller-supplied NORDEREN_DRY_RUN
        // of "0" is replaced by "1" when isDryRun is true.
        if (isDryRun) envVars["NORDEREN_DRY_RUN"] = "1";

        // Only RunnerLocal bots get a file path: BotFilePath when it has non-whitespace text,
        // otherwise ArtifactPath. Every other backend sends an empty string.
        var isCloned = bot.ArtifactBackend == ArtifactBackend.RunnerLocal;
        var botFilePath = isCloned
            ? (!string.IsNullOrWhiteSpace(bot.BotFilePath) ? bot.BotFilePath : bot.ArtifactPath)
            : "";

        // ExpectedHash and StrictModeEnabled apply only to RunnerLocal bots. ExpectedHash is null
        // unless LastKnownHash is non-empty, and StrictModeEnabled is forced false for other
        // backends.
        var payload = new RunnerJobPayload
        {
            BotId = bot.Id,
            BotFilePath = botFilePath,
            ArtifactBackend = bot.ArtifactBackend.ToString(),
            ArtifactPath = bot.ArtifactPath,
            ArtifactVersion = bot.ArtifactVersion,
            IsDryRun = isDryRun,
            InlineScript = inlineScript,
            ExpectedHash = isCloned && !string.IsNullOrEmpty(bot.LastKnownHash) ? bot.LastKnownHash : null,
            StrictModeEnabled = isCloned && bot.StrictModeEnabled,
            AiErrorAnalysisEnabled = bot.AiErrorAnalysisEnabled,
            EnvVars = envVars,
            DataSources = dataSources,
        };

        return JsonSerializer.Serialize(payload, JsonOpts);
    }

    private async Task<Dictionary<string, string>> BuildAssetEnvVarsAsync(
        string workspaceId, string botId, AssetEnvironment env = AssetEnvironment.Dev)
    {
        // A null result from either lookup counts as no assets. Workspace assets are placed before
        // bot assets, so a bot asset with the same group and name is processed later and its key
        // wins.
        var workspaceAssets = await _assets.GetAllAsync(workspaceId) ?? new List<Asset>();
        var botAssets = await _assets.GetForBotAsync(workspaceId, botId) ?? new List<Asset>();
        var assets = workspaceAssets.Concat(botAssets).ToList();

        _logger.LogInformation("[AssetEnv] Building env vars — env={Env}, workspace={Ws}, bot={Bot}, workspaceAssetCount={WsCount}, botAssetCount={BotCount}",
            env, workspaceId, botId, workspaceAssets.Count, botAssets.Count);

        // Keys use uppercase names, but the case-insensitive comparer also makes later overwrites
        // match regardless of case.
        var envVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var a in assets)
        {
            // Staging and Prod pick their own values, and any other environment value falls back
            // to the Dev value.
            var value = env switch
            {
                AssetEnvironment.Staging => a.ValueStaging,
                AssetEnvironment.Prod => a.ValueProd,
                _ => a.ValueDev
            };
            // Credential values are masked as "***" in this line, and non-credential values are
            // written as they are.
            _logger.LogInformation("[ASSET] {Group}.{Name} env={Env} hasDev={HasDev} hasStaging={HasStaging} hasProd={HasProd} selectedEmpty={Empty} value='{Val}'",
                a.Group, a.Name, env,
                !string.IsNullOrEmpty(a.ValueDev), !string.IsNullOrEmpty(a.ValueStaging), !string.IsNullOrEmpty(a.ValueProd),
                string.IsNullOrEmpty(value),
                a.IsCredential ? "***" : (value ?? "<empty>"));

            // A null or empty value adds no key, so it can never erase a value set by an earlier
            // asset.
            if (string.IsNullOrEmpty(value)) continue;

            // Example: group "Mail" and name "host" give NORDEREN_ASSET_MAIL_HOST.
            var key = $"NORDEREN_ASSET_{a.Group.ToUpperInvariant()}_{a.Name.ToUpperInvariant()}";
            envVars[key] = value;

            // GLOBAL assets also get a short alias without the group, e.g. NORDEREN_ASSET_HOST.
            // Any asset whose group-qualified key is the same string is overwritten by whichever
            // comes later.
            if (string.Equals(a.Group, "GLOBAL", StringComparison.OrdinalIgnoreCase))
                envVars[$"NORDEREN_ASSET_{a.Name.ToUpperInvariant()}"] = value;
        }

        _logger.LogInformation("[ASSET] Done — {Count} env var(s) built for env={Env}: {Keys}",
            envVars.Count, env, string.Join(", ", envVars.Keys));

        // Appends the same per-asset summary to a local file. Any exception, such as a missing
        // permission, is swallowed so the payload is still returned.
        try
        {
            Directory.CreateDirectory("/tmp/norderen-debug");
            // The timestamp uses the server's local time, not UTC.
            var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[{ts}] [BACKEND-DISPATCH] workspace={workspaceId} env={env} totalAssets={assets.Count}");
            foreach (var a in assets)
            {
                var val = env switch
                {
                    AssetEnvironment.Staging => a.ValueStaging,
                    AssetEnvironment.Prod => a.ValueProd,
                    _ => a.ValueDev
                };
                sb.AppendLine($"  {a.Group}.{a.Name} hasDev={!string.IsNullOrEmpty(a.ValueDev)} hasHom={!string.IsNullOrEmpty(a.ValueStaging)} hasProd={!string.IsNullOrEmpty(a.ValueProd)} selected='{(a.IsCredential ? "***" : (val ?? "<empty>"))}'");
            }
            sb.AppendLine($"  RESULT: {envVars.Count} env var(s): {string.Join(", ", envVars.Keys)}");
            await File.AppendAllTextAsync("/tmp/norderen-debug/backend-dispatch.log", sb.ToString());
        }
        catch { }

        return envVars;
    }

    /// <summary>
    /// Lê o session.json do bot e extrai o dataSources como lista de
    /// (Name, Kind, PathOrConnection). Falha silenciosa: se o
    /// session.json não existir (sem dataSources), retorna lista vazia.
    /// </summary>
    private async Task<List<RunnerDataSourceEntry>> ReadDataSourcesAsync(
        string workspaceId, Bot bot, CancellationToken ct)
    {
        // RunnerLocal bots get no data sources, and no artifact read is attempted for them.
        if (bot.ArtifactBackend == ArtifactBackend.RunnerLocal)
            return new List<RunnerDataSourceEntry>();

        // Any exception from the read, the UTF-8 parse or a value of the wrong JSON type discards
        // the whole list, not just one entry. For example, a "kind" given as a string makes
        // GetValue<int> throw, and the method returns empty.
        try
        {
            // A temporary Bot that keeps the same id and backend but points ArtifactPath at the
            // session file. This lets the artifact service read session.json instead of the bot's
            // own artifact.
            var sessionBot = new Bot
            {
                Id = bot.Id,
                ArtifactBackend = bot.ArtifactBackend,
                ArtifactPath = $"bots/{bot.Id}/session.json",
            };
            var bytes = await _artifacts.ReadAsync(workspaceId, sessionBot, ct);
            var json = System.Text.Encoding.UTF8.GetString(bytes);
            var root = JsonNode.Parse(json);
            // A missing root, a missing "dataSources" property or a JSON null all give an empty
            // list.
            var arr = root?["dataSources"]?.AsArray();
            if (arr == null) return new List<RunnerDataSourceEntry>();

            var list = new List<RunnerDataSourceEntry>();
            foreach (var node in arr)
            {
                if (node == null) continue;
                // Missing properties fall back to defaults: name and pathOrConnection become ""
                // and kind becomes 0, which maps to Excel.
                var name = node["name"]?.GetValue<string>() ?? "";
                var kindInt = node["kind"]?.GetValue<int>() ?? 0;
                var pathOrConn = node["pathOrConnection"]?.GetValue<string>() ?? "";
                // A kind outside 0–2 also maps to Excel, for example a kind of 5 or -1.
                var kind = kindInt >= 0 && kindInt < KindNames.Length ? KindNames[kindInt] : "Excel";

                list.Add(new RunnerDataSourceEntry { Name = name, Kind = kind, PathOrConnection = pathOrConn });
            }
            return list;
        }
        catch
        {
            return new List<RunnerDataSourceEntry>();
        }
    }
}
