/*
 * Forwards sign-in checks and sign-ups to a remote HTTP service, posting JSON through the "cloud"
 * named client to a base URL and shared secret read from configuration on every call. VerifyAsync
 * posts to /verify-local and folds the reply into a tuple. RegisterAsync posts to /register and,
 * on failure, returns a message taken from the reply's "error" field by TryParseError. Both return
 * early without any network call when ApiUrl is unset, and both turn exceptions into failure
 * results instead of throwing.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TalvaTor.Backend.Services.Auth;

public class CloudAuthService : ICloudAuthService
{
    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _config;
    private readonly ILogger<CloudAuthService> _logger;

    public CloudAuthService(IHttpClientFactory http, IConfiguration config, ILogger<CloudAuthService> logger)
    {
        _http = http;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Null when the key is absent; a trailing '/' is trimmed so appending a path such as
    /// "/verify-local" gives a single slash.
    /// </summary>
    private string? ApiUrl => _config["CloudAuth:ApiUrl"]?.TrimEnd('/');
    private string? SharedSecret => _config["CloudAuth:SharedSecret"];

    /// <summary>
    /// Valid is true only when the remote reply says so, and LocalPart then holds a display name or
    /// the email. Reason carries the service's explanation on a rejection and is null for
    /// configuration, HTTP or exception failures.
    /// </summary>
    public async Task<(bool Valid, string LocalPart, string? Reason)> VerifyAsync(string email, string password)
    {
        if (string.IsNullOrEmpty(ApiUrl))
        {
            _logger.LogDebug("CloudAuth:ApiUrl not configured — skipping cloud verify for {Email}", email);
            // Missing configuration gives the same result as a network failure, so callers can't
            // tell the two apart.
            return (false, "", null);
        }

        var url = $"{ApiUrl}/verify-local";
        _logger.LogInformation("[CloudAuth] VerifyAsync → POST {Url} (email={Email})", url, email);

        try
        {
            using var client = _http.CreateClient("cloud");
            // No per-call cts — cloud worker is on the other side of the globe, give it room to breathe.
            // The default HttpClient.Timeout (100s) still caps the worst case.
            var res = await client.PostAsJsonAsync(url, new
            {
                email,
                password,
                sharedSecret = SharedSecret
            });

            _logger.LogInformation("[CloudAuth] VerifyAsync ← HTTP {Status}", (int)res.StatusCode);

            // A non-success status is logged with its body and treated as invalid, with no reason
            // passed on.
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                _logger.LogWarning("[CloudAuth] VerifyAsync failed — status={Status} body={Body}", (int)res.StatusCode, body);
                return (false, "", null);
            }

            var data = await res.Content.ReadFromJsonAsync<VerifyLocalResponse>();
            _logger.LogInformation("[CloudAuth] VerifyAsync valid={Valid} name={Name} reason={Reason}",
                data?.Valid, data?.Name, data?.Reason);

            // A null body also lands here, because a null Valid is not equal to true.
            if (data?.Valid != true)
            {
                return (false, "", data?.Reason);
            }

            // Name "Ana" with a null LastName gives "Ana " and then "Ana" after Trim; a blank Name
            // falls back to the email itself.
            var localPart = string.IsNullOrWhiteSpace(data.Name)
                ? email
                : (data.Name + " " + data.LastName).Trim();
            return (true, localPart, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CloudAuth] VerifyAsync exception for {Email} → {Message}", email, ex.Message);
            return (false, "", null);
        }
    }

    /// <summary>
    /// Ok is true on any 2xx status; lastName is always sent empty because only one name is taken
    /// in.
    /// </summary>
    public async Task<(bool Ok, string? Error)> RegisterAsync(string email, string password, string name)
    {
        if (string.IsNullOrEmpty(ApiUrl))
        {
            _logger.LogWarning("[CloudAuth] RegisterAsync — ApiUrl not configured");
            return (false, "Cloud registration is not configured.");
        }

        var url = $"{ApiUrl}/register";
        _logger.LogInformation("[CloudAuth] RegisterAsync → POST {Url} (email={Email})", url, email);

        try
        {
            using var client = _http.CreateClient("cloud");
            var res = await client.PostAsJsonAsync(url, new
            {
                email,
                password,
                name,
                lastName = ""
            });

            _logger.LogInformation("[CloudAuth] RegisterAsync ← HTTP {Status}", (int)res.StatusCode);

            if (res.IsSuccessStatusCode)
            {
                return (true, null);
            }

            var body = await res.Content.ReadAsStringAsync();
            _logger.LogWarning("[CloudAuth] RegisterAsync failed — status={Status} body={Body}", (int)res.StatusCode, body);

            // Worker returns 400 with `{ error: "Email already in use." }`. Surface that verbatim so the UI can show it.
            var friendly = TryParseError(body);
            // Without a readable "error" field, the generic message is used.
            return (false, friendly ?? "Registration failed.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CloudAuth] RegisterAsync exception for {Email} → {Message}", email, ex.Message);
            return (false, "Could not reach cloud. Try again later.");
        }
    }

    /// <summary>
    /// Returns the string value of a top-level "error" property. Invalid JSON, a non-object root or
    /// a non-string value throws and is caught, giving null, as does a missing property.
    /// </summary>
    private static string? TryParseError(string rawBody)
    {
        try
        {
            var doc = JsonDocument.Parse(rawBody);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                return err.GetString();
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Bound from the verify reply; ReadFromJsonAsync uses web defaults, so property names match
    /// case-insensitively.
    /// </summary>
    private record VerifyLocalResponse(bool Valid, string Name, string LastName, string Reason);
}
