/*
 * A thin JSON-over-HTTP client for the configured backend. Each public method builds a request
 * through CreateRequest, which reads the backend URL and bearer token from AppSession at call
 * time, then sends it, runs EnsureSuccess and, for typed calls, deserializes the body with the
 * shared camelCase options. A 401 from any of these methods becomes SessionExpiredException, and
 * other non-success codes become HttpRequestException. Changes to the session therefore take
 * effect on the next request, with no need to rebuild this client.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalvaTor.Studio.Services.Api;

/// <summary>
/// Thrown when a request is authenticated with a token the backend has rejected. Callers send the user back to the
/// connect screen.
/// </summary>
public class SessionExpiredException : Exception
{
    public SessionExpiredException() : base("Session expired. Please reconnect to the backend.") { }
}

/// <summary>
/// Thin HTTP client that talks to the backend. Every request carries the session's bearer token, and a 401 response
/// is surfaced as <see cref="SessionExpiredException"/>.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Each ApiClient owns one HttpClient with a 30-second timeout, shared by every request it
    /// sends.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Property names are sent in camelCase and read case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public async Task<T?> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var req = CreateRequest(HttpMethod.Get, path);
        var resp = await _http.SendAsync(req, ct);
        EnsureSuccess(resp);
        // A JSON literal null in the body comes back as a null result.
        return await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct);
    }

    public async Task<T?> PostAsync<T>(string path, object? body, CancellationToken ct = default)
    {
        using var req = CreateRequest(HttpMethod.Post, path);
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await _http.SendAsync(req, ct);
        EnsureSuccess(resp);
        return await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct);
    }

    public async Task<T?> PutAsync<T>(string path, object? body, CancellationToken ct = default)
    {
        using var req = CreateRequest(HttpMethod.Put, path);
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await _http.SendAsync(req, ct);
        EnsureSuccess(resp);
        return await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct);
    }

    public async Task DeleteAsync(string path, CancellationToken ct = default)
    {
        using var req = CreateRequest(HttpMethod.Delete, path);
        var resp = await _http.SendAsync(req, ct);
        EnsureSuccess(resp);
    }

    public async Task<T?> UploadFileAsync<T>(string path, string filePath, CancellationToken ct = default)
    {
        using var req = CreateRequest(HttpMethod.Post, path);
        // The file stays open until the upload returns, because the stream content reads it during
        // SendAsync.
        await using var fs = System.IO.File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        // The backend receives the file under the form field "file", with the file's own name and
        // no directory.
        content.Add(new StreamContent(fs), "file", System.IO.Path.GetFileName(filePath));
        req.Content = content;
        var resp = await _http.SendAsync(req, ct);
        EnsureSuccess(resp);
        return await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct);
    }

    private static void EnsureSuccess(HttpResponseMessage resp)
    {
        // This check has to come before EnsureSuccessStatusCode, or a 401 would surface as a plain
        // HttpRequestException.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new SessionExpiredException();
        resp.EnsureSuccessStatusCode();
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, AppSession.BackendUrl + path);
        // When the token is blank the request goes out with no Authorization header at all.
        if (!string.IsNullOrWhiteSpace(AppSession.AccessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AppSession.AccessToken);
        return req;
    }
}
