/*
 * Fetches the server's approved-library list with the API key header and caches it for five
 * minutes. Within that window repeated calls return the same list without a request. On a
 * non-success status or any exception it logs a warning and falls back to whatever was cached
 * before. The second constructor replaces the default 10-second HttpClient with one supplied by
 * the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Runner.Remote;

public class LibraryApprovalClient(RemoteConfig config, ILogger logger)
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private List<ApprovedLibrary>? _cache;
    private DateTime _cacheExpiry = DateTime.MinValue;
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fields bind to the record's PascalCase
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    public LibraryApprovalClient(RemoteConfig config, ILogger logger, HttpClient http)
        : this(config, logger) { _http = http; }

    public async Task<List<ApprovedLibrary>> GetApprovedAsync(CancellationToken ct)
    {
        // An expired cache is not cleared, so it stays available as the fallback below.
        if (_cache is not null && DateTime.UtcNow < _cacheExpiry)
            return _cache;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                config.ServerUrl + "/api/libraries/approved");
            req.Headers.Add("X-Api-Key", config.ApiKey);

            var resp = await _http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                var json    = await resp.Content.ReadAsStringAsync(ct);
                // A literal null JSON body becomes an empty list, and the expiry still resets.
                _cache      = JsonSerializer.Deserialize<List<ApprovedLibrary>>(json, JsonOpts) ?? [];
                _cacheExpiry = DateTime.UtcNow.Add(CacheTtl);
                return _cache;
            }

            logger.LogWarning("Could not fetch approved library list (HTTP {Code}); using cache.", (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Could not fetch approved library list ({Msg}); using cache.", ex.Message);
        }

        return _cache!;
    }
}
