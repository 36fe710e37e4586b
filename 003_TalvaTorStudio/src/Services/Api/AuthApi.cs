/*
 * Handles sign-in before any session exists. LoginAsync sends email and password and gets back a
 * user token with the user's workspaces, and SelectWorkspaceAsync sends that token with a chosen
 * workspace id to get a workspace session token. Each call builds its own short-lived HttpClient
 * aimed at the URL it is given. Failures are not caught, and any non-success code, including 401,
 * surfaces as HttpRequestException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalvaTor.Studio.Services.Api;

/// <summary>
/// Backs the connect screen. Both calls use a standalone client pointed at the given URL, because the app's shared
/// ApiClient only talks to the already-configured backend.
/// </summary>
public class AuthApi
{
    /// <summary>
    /// These options match the ones ApiClient uses, so DTOs read the same on both paths.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public async Task<LoginResponse?> LoginAsync(string backendUrl, string email, string password, CancellationToken ct = default)
    {
        // The client is disposed when the call returns, and its 15-second timeout is shorter than
        // ApiClient's 30.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var resp = await http.PostAsJsonAsync(backendUrl.TrimEnd('/') + "/api/auth/login", new { email, password }, JsonOpts, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<LoginResponse>(JsonOpts, ct);
    }

    public async Task<WorkspaceSessionResponse?> SelectWorkspaceAsync(string backendUrl, string userToken, string workspaceId, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var req = new HttpRequestMessage(HttpMethod.Post, backendUrl.TrimEnd('/') + "/api/auth/select-workspace");
        // The token is passed in explicitly, since the session does not hold it yet.
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", userToken);
        req.Content = System.Net.Http.Json.JsonContent.Create(new { workspaceId }, options: JsonOpts);
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<WorkspaceSessionResponse>(JsonOpts, ct);
    }
}

public class LoginResponse
{
    public string AccessToken { get; set; } = "";
    public AuthUserDto User { get; set; } = new();
    public List<WorkspaceSummaryDto> Workspaces { get; set; } = new();
}

public class WorkspaceSessionResponse
{
    public string AccessToken { get; set; } = "";
    public AuthUserDto User { get; set; } = new();
    public WorkspaceSummaryDto Workspace { get; set; } = new();
    /// <summary>
    /// Left null when the backend sends no warning.
    /// </summary>
    public string? CollaboratorWarning { get; set; }
}

public class AuthUserDto
{
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public class WorkspaceSummaryDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
}
