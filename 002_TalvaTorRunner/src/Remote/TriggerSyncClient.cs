/*
 * RemoteTrigger carries one server-defined trigger. TriggerSyncClient downloads the trigger list,
 * swaps it in under a lock and hands out that snapshot through GetTriggers. It also posts fire
 * requests. The API key is fixed on the default headers at construction, while the server URL is
 * passed to each call. Sync failures are logged at debug level and keep the previous list. A
 * failed fire request is logged as a warning, but exceptions from the POST propagate.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Runner.Remote;

public class RemoteTrigger
{
    public string  Id            { get; set; } = "";
    public bool    IsEnabled     { get; set; }
    public string  TriggerType   { get; set; } = "";
    public string? HotkeyKey1    { get; set; }
    public string? HotkeyKey2    { get; set; }
    public string? HotkeyKey3    { get; set; }
    public string? ProcessName   { get; set; }
    /// <summary>
    /// These defaults apply when the JSON omits the field: "Started" and 15 minutes.
    /// </summary>
    public string  ProcessEvent  { get; set; } = "Started";
    public string? WindowTitle   { get; set; }
    public int     IdleMinutes   { get; set; } = 15;
    public string? WatchFolder   { get; set; }
    public string? FileFilter    { get; set; }
}

public class TriggerSyncClient
{
    private readonly HttpClient _http;
    private readonly ILogger    _logger;
    private readonly object     _lock = new();

    /// <summary>
    /// Replaced as a whole and never edited, so a list already handed out stays unchanged.
    /// </summary>
    private List<RemoteTrigger> _triggers = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy       = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public TriggerSyncClient(RemoteConfig config, ILogger logger)
    {
        _logger = logger;
        _http   = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.Add("X-Api-Key", config.ApiKey);
    }

    public IReadOnlyList<RemoteTrigger> GetTriggers()
    {
        // Returns the current reference. A later sync swaps in a new list rather than modifying
        // this one.
        lock (_lock) return _triggers;
    }

    public async Task SyncAsync(string serverUrl, CancellationToken ct)
    {
        try
        {
            var url  = serverUrl.TrimEnd('/') + "/api/runners/triggers";
            var list = await _http.GetFromJsonAsync<List<RemoteTrigger>>(url, JsonOptions, ct);
            // A null body clears the triggers to an empty list.
            lock (_lock) _triggers = list ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Trigger sync failed: {Msg}", ex.Message);
        }
    }

    public async Task FireAsync(string serverUrl, string triggerId, CancellationToken ct = default)
    {
        var url      = serverUrl.TrimEnd('/') + $"/api/runners/triggers/{triggerId}/fire";
        var response = await _http.PostAsync(url, new StringContent("{}", Encoding.UTF8, "application/json"), ct);
        if (!response.IsSuccessStatusCode)
            _logger.LogWarning("Fire trigger {Id} failed: {Status}",
                triggerId.Length > 8 ? triggerId[..8] : triggerId, response.StatusCode);
    }
}
