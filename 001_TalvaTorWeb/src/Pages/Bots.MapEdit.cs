/*
 * Partial page component that keeps the bots page's UI state and implements the map-edit and
 * bot-asset dialogs, plus helpers that turn status, origin and action strings into badge classes
 * and labels. OpenMapEdit fetches the bot's stored session, deserializes its interactions into
 * _mapActions for editing and keeps the raw JSON in _mapSessionMeta. SaveMapEdit writes the edited
 * interactions back into that raw JSON, so other top-level session fields survive, and PUTs the
 * result. OpenBotAssets loads the asset list the same way, with Close methods clearing each
 * dialog's state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalvaTor.Web.Pages;

public partial class Bots : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// An empty LastKnownHash marks the bot as unverified, which is what VerifyClass, VerifyText
    /// and VerifyTitle test.
    /// </summary>
    private record BotItem(
        string Id, string Name, string BotFilePath, string Url,
        string Origin, string ArtifactBackend, int ArtifactVersion,
        string RunnerId, string? ActiveJobId, string? ActiveJobStatus,
        DateTime CreatedAt, DateTime UpdatedAt,
        string LastKnownHash = "", DateTime? LastVerifiedAt = null,
        bool StrictModeEnabled = false, double? TimeSavedOverrideSeconds = null,
        string AutomationKind = "Web", bool AiErrorAnalysisEnabled = false,
        string? AiErrorAnalysisKeyId = null);

    /// <summary>
    /// The default OsFamily "Unknown" never matches in IsOsCompatible, so such a runner only suits
    /// bots whose kind is neither DesktopWindows nor DesktopLinux.
    /// </summary>
    private record RunnerItem(
        string Id, string Name, string Description, string WorkspaceId,
        string Status, string Hostname, string Platform, DateTime? LastSeenAt,
        int Port, string OsFamily = "Unknown");

    private List<RunnerItem> _runners = [];
    private List<RunnerGroupRef> _groups = [];
    private Dictionary<string, string> _runnerNames = new();
    private bool _loading = true;
    private string _importPath = "";
    private string _importName = "";
    private string? _importRunnerId = "";

    private HashSet<string> _expandedDeps = [];
    private HashSet<string> _depsLoading = [];
    private Dictionary<string, List<string>?> _deps = [];

    // Run dialog state
    private string _selectedRunnerId = "";
    private string _selectedEnv = "Dev";
    private List<BotVersionItem> _runVersions = [];

    // Script editor state
    private string _scriptContent = "";
    private string _currentScriptContent = "";
    private List<BotVersionItem> _versions = [];

    // Config state
    private string _configName = "";
    private string _configFilePath = "";
    private string? _configRunnerId = "";

    // Map Edit state
    private List<MapInteraction> _mapActions = [];

    // Assets state
    private List<BotAssetItem> _assetsList = [];

    // Private Assets state
    private string _paFormTitle = "New Asset";
    private string _paFormName = "";
    private string? _paFormGroup = "GROUP";
    private string? _paFormValueProd = "";
    private string? _paFormValueStaging = "";
    private string? _paFormValueDev = "";
    private string? _paFormDescription = "";
    private List<PrivateAssetItem> _privateAssets = [];

    private Dictionary<string, string> _liveLogs = [];

    // === MAP EDIT METHODS ===

    private async Task OpenMapEdit(BotItem bot)
    {
        CloseMenu();
        _mapBot = bot;
        _mapMsg = null;
        _mapActions = [];
        _mapSessionMeta = null;
        _mapLoading = true;
        try
        {
            // A non-success status or bad JSON throws, and the empty catch below swallows it,
            // leaving the editor open with no actions and no stored session metadata.
            var resp = await Http.GetFromJsonAsync<BotSessionResponse>($"api/bots/{bot.Id}/session");
            if (resp?.Available == true && !string.IsNullOrEmpty(resp.Json))
            {
                // Case-insensitive matching lets the camelCase keys written by SaveMapEdit bind
                // back onto the SessionData properties.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var data = JsonSerializer.Deserialize<SessionData>(resp.Json, opts);
                _mapActions = data?.Interactions ?? [];
                // The untouched raw JSON is kept so a later save can replace only the interactions
                // and keep every other field.
                _mapSessionMeta = resp.Json;
            }
        }
        catch { }
        finally { _mapLoading = false; }
    }

    /// <summary>
    /// Resets the same fields OpenMapEdit sets, so reopening for another bot starts from a clean
    /// state.
    /// </summary>
    private void CloseMapEdit()
    {
        _mapBot = null;
        _mapMsg = null;
        _mapActions = [];
        _mapSessionMeta = null;
    }

    private async Task OpenBotAssets(BotItem bot)
    {
        CloseMenu();
        _assetsBot = bot;
        _assetsList = [];
        _assetsNote = null;
        _assetsAnalyzed = false;
        _assetsLoading = true;
        try
        {
            // On any failure the catch leaves the list empty and Analyzed false, and shows a fixed
            // error note instead of the server's.
            var resp = await Http.GetFromJsonAsync<BotAssetsResponse>($"api/bots/{bot.Id}/assets");
            _assetsList = resp?.Assets ?? [];
            _assetsAnalyzed = resp?.Analyzed ?? false;
            _assetsNote = resp?.Note;
        }
        catch
        {
            _assetsNote = "Failed to load assets.";
        }
        finally
        {
            _assetsLoading = false;
        }
    }

    private void CloseBotAssets()
    {
        _assetsBot = null;
        _assetsList = [];
        _assetsNote = null;
    }

    private async Task SaveMapEdit()
    {
        // Saving without an open bot does nothing, and _busy is not touched.
        if (_mapBot is null) return;
        _busy = true;
        try
        {
            // Null members are dropped from the serialized interactions rather than written as
            // null.
            var json = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            string sessionJson;
            // Invalid metadata, or a root that is not a JSON object, throws here and ends in the
            // "Error saving." message.
            if (_mapSessionMeta is not null && JsonNode.Parse(_mapSessionMeta)?.AsObject() is { } root)
            {
                // Only the interactions key is replaced: for {"url":"a","interactions":[…]}, url
                // stays "a" and the array becomes the edited list.
                root["interactions"] = JsonNode.Parse(JsonSerializer.Serialize(_mapActions, json));
                sessionJson = root.ToJsonString();
            }
            else
            {
                // With no earlier session, the saved document holds nothing but the interactions
                // array.
                sessionJson = JsonSerializer.Serialize(new { interactions = _mapActions }, json);
            }

            // Available is always sent as true here, on every save from the map editor.
            var saveResp = await Http.PutAsJsonAsync($"api/bots/{_mapBot.Id}/session", new { Json = sessionJson, Available = true });
            // A reply with an error status gives "Save failed.", while a thrown exception gives
            // "Error saving.", so the two messages tell these cases apart.
            _mapMsg = saveResp.IsSuccessStatusCode ? "Saved." : "Save failed.";
        }
        catch { _mapMsg = "Error saving."; }
        finally { _busy = false; }
    }

    // === UI HELPER METHODS ===

    private static string StatusClass(string? s) => s?.ToLower() switch
    {
        "running" => "badge-blue",
        "pending" => "badge-yellow",
        "completed" => "badge-green",
        "failed" => "badge-red",
        _ => "badge-gray"
    };

    /// <summary>
    /// Matching ignores case, and null or any unlisted status shows as "Idle", which covers a bot
    /// with no ActiveJobStatus.
    /// </summary>
    private static string StatusText(string? s) => s?.ToLower() switch
    {
        "running" => "Running",
        "pending" => "Pending",
        "completed" => "Completed",
        "failed" => "Failed",
        _ => "Idle"
    };

    private static string OriginClass(string? o) => o?.ToLower() == "studio" ? "badge-purple" : "badge-gray";
    /// <summary>
    /// Unlisted origins are shown as given, and a null origin is shown as an em dash.
    /// </summary>
    private static string OriginText(string? o) => o?.ToLower() switch { "studio" => "Studio", "imported" => "Imported", _ => o ?? "—" };

    private static bool IsImported(BotItem b) => b.Origin.Equals("Imported", StringComparison.OrdinalIgnoreCase);

    private static string AutomationKindText(string kind) => kind switch
    {
        "DesktopWindows" => "🖥️ Desktop · Windows",
        "DesktopLinux" => "🖥️ Desktop · Linux",
        _ => kind,
    };

    /// <summary>
    /// Kinds other than the two desktop ones run anywhere, so "Web" is compatible even with an
    /// "Unknown" runner.
    /// </summary>
    private static bool IsOsCompatible(string automationKind, string runnerOsFamily) => automationKind switch
    {
        "DesktopWindows" => runnerOsFamily == "Windows",
        "DesktopLinux" => runnerOsFamily == "Linux",
        _ => true,
    };

    private static string VerifyClass(BotItem b) => !string.IsNullOrEmpty(b.LastKnownHash) ? "badge-green" : "badge-yellow";
    private static string VerifyText(BotItem b) => !string.IsNullOrEmpty(b.LastKnownHash) ? "Verified" : "Unverified";
    /// <summary>
    /// If LastVerifiedAt is null while a hash exists, the null-conditional yields null and the
    /// title reads just "Verified " with no time.
    /// </summary>
    private static string VerifyTitle(BotItem b) => !string.IsNullOrEmpty(b.LastKnownHash)
        ? $"Verified {b.LastVerifiedAt?.ToLocalTime():dd/MM/yyyy HH:mm}"
        : "No verified snapshot yet — assign a runner or click Re-sync in Bot Config.";

    private static string ActionClass(string t) => t?.ToLower() switch
    {
        "navigate" => "badge-blue",
        "click" => "badge-green",
        "type" => "badge-yellow",
        _ => "badge-gray"
    };

    /// <summary>
    /// A 60-character URL becomes its first 45 characters plus an ellipsis, and a null URL becomes
    /// an empty string, because the null length comparison is false.
    /// </summary>
    private static string TruncateUrl(string? url) => url?.Length > 45 ? url[..45] + "…" : url ?? "";
}
