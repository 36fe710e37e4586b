/*
 * Reports workspace membership changes and execution counts to the same remote service as the auth
 * code, reading back plan, usage and limit data. Both calls are best-effort: they return null when
 * ApiUrl is unset, on a non-success status, on timeout or on any exception, so a null result means
 * no answer from the cloud and must not block the caller.
 */
using System.Net.Http.Json;

namespace TalvaTor.Backend.Services.Auth;

/// <summary>
/// Shape of the /workspace-sync reply, read with web JSON defaults.
/// </summary>
public record CloudSyncResult(
    string Status,
    int CollaboratorCount,
    int Limit,
    string UpgradeUrl,
    CloudSubscriptionInfo Subscription);

/// <summary>
/// The nullable fields may be absent from the reply; BlockRun is a plain flag.
/// </summary>
public record CloudSubscriptionInfo(
    string Status,
    DateTime? TrialEndsAt,
    int? DaysLeft,
    int? ExecutionLimit,
    int? ExecutionCount,
    bool BlockRun);

public record CloudUsageReportResult(int ExecutionCount, int ExecutionLimit, bool BlockRun);

public class CloudSyncService : ICloudSyncService
{
    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _config;
    private readonly ILogger<CloudSyncService> _logger;

    public CloudSyncService(IHttpClientFactory http, IConfiguration config, ILogger<CloudSyncService> logger)
    {
        _http = http;
        _config = config;
        _logger = logger;
    }

    private string? ApiUrl => _config["CloudAuth:ApiUrl"]?.TrimEnd('/');
    private string? SharedSecret => _config["CloudAuth:SharedSecret"];

    /// <summary>
    /// action is sent unchanged; this method does not check it.
    /// </summary>
    public async Task<CloudSyncResult?> SyncAsync(string ownerEmail, string workspaceId, string memberEmail, string memberName, string action)
    {
        if (string.IsNullOrEmpty(ApiUrl)) return null;
        try
        {
            // One token covers both the POST and reading the body, so the whole exchange has three
            // seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var client = _http.CreateClient("cloud");
            var res = await client.PostAsJsonAsync($"{ApiUrl}/workspace-sync", new
            {
                sharedSecret = SharedSecret,
                ownerEmail,
                workspaceId,
                member = new { email = memberEmail, name = memberName },
                action
            }, cts.Token);

            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("[CloudSync] {Action} workspace={Ws} → HTTP {Status}", action, workspaceId, (int)res.StatusCode);
                return null;
            }

            return await res.Content.ReadFromJsonAsync<CloudSyncResult>(cts.Token);
        }
        catch (Exception ex)
        {
            // Logged at Debug so that an unreachable cloud stays quiet.
            _logger.LogDebug("[CloudSync] non-blocking failure — {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// count is sent as given, and the reply carries the service's updated totals and block flag.
    /// </summary>
    public async Task<CloudUsageReportResult?> ReportExecutionAsync(string ownerEmail, int count)
    {
        if (string.IsNullOrEmpty(ApiUrl)) return null;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var client = _http.CreateClient("cloud");
            var res = await client.PostAsJsonAsync($"{ApiUrl}/report-execution", new
            {
                sharedSecret = SharedSecret,
                ownerEmail,
                count
            }, cts.Token);

            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("[CloudSync] report-execution owner={Owner} count={Count} → HTTP {Status}",
                    ownerEmail, count, (int)res.StatusCode);
                return null;
            }

            return await res.Content.ReadFromJsonAsync<CloudUsageReportResult>(cts.Token);
        }
        catch (Exception ex)
        {
            // As with sync, failures are logged quietly and give null.
            _logger.LogDebug("[CloudSync] report-execution non-blocking failure — {Message}", ex.Message);
            return null;
        }
    }
}
