/*
 * Builds the Blazor authentication state from the server's "api/auth/me" reply and turns that
 * reply into claims for the signed-in user and workspace. LoginAsync posts credentials to the
 * server, reads any optional warnings from the reply, and then tells listeners to fetch the state
 * again. LogoutAsync posts to the logout endpoint and publishes the shared Unauthenticated state.
 * All three calls use the single injected HttpClient. Any failure while reading "me" leaves the
 * user anonymous instead of throwing.
 */
namespace TalvaTor.Web.Auth;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;


public class CookieAuthStateProvider : AuthenticationStateProvider
{
    private System.Net.Http.HttpClient _http;
    public CookieAuthStateProvider(HttpClient http)
    {
        this._http = http;
    }
    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status, so a 401 or a network error goes to
            // the catch block and the user becomes unauthenticated.
            global::TalvaTor.Web.Auth.MeResponse me = await System.Net.Http.Json.HttpClientJsonExtensions.GetFromJsonAsync<global::TalvaTor.Web.Auth.MeResponse>(this._http, "api/auth/me", default(System.Threading.CancellationToken));
            // A JSON body of "null" gives a null reply. That reply also falls through to
            // Unauthenticated.
            if ((global::System.Object)me != null)
            {
                var claims = new List<Claim>
                {
                    new Claim(ClaimTypes.Email, me.Email),
                    new Claim(ClaimTypes.Name, me.DisplayName)
                };
                // Optional fields become claims only when they are non-empty. Code that reads
                // "role" or "workspace_id" must handle the claim being absent.
                if (!string.IsNullOrEmpty(me.WorkspaceId)) claims.Add(new Claim("workspace_id", me.WorkspaceId));
                if (!string.IsNullOrEmpty(me.WorkspaceName)) claims.Add(new Claim("workspace_name", me.WorkspaceName));
                if (!string.IsNullOrEmpty(me.Role)) claims.Add(new Claim("role", me.Role));
                if (!string.IsNullOrEmpty(me.UsageWarning)) claims.Add(new Claim("usage_warning", me.UsageWarning));
                // Giving an authentication type makes IsAuthenticated true. The shared
                // Unauthenticated identity has no type, so it reports false.
                var identity = new ClaimsIdentity(claims, "cookie");
                return new AuthenticationState(new ClaimsPrincipal(identity));
            }
        }
        catch
        {
        }
        return Unauthenticated;
    }
    public async Task<(bool Success, string ErrorMessage, string? CollaboratorWarning, string? TrialWarning)> LoginAsync(string email, string password)
    {
        System.Net.Http.HttpResponseMessage response;
        try
        {
            response = await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(this._http, "api/auth/web-login", new { Email = email, Password = password }, (System.Text.Json.JsonSerializerOptions)null, default(System.Threading.CancellationToken));
        }
        catch (System.Exception ex)
        {
            // A transport failure is returned as a failed result carrying the exception message.
            // It is not rethrown.
            return (false, ex.Message, null, null);
        }
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            try
            {
                // The error body is optional. If it is missing or is not JSON with an Error field,
                // the generic message below is used.
                var errBody = await System.Net.Http.Json.HttpContentJsonExtensions.ReadFromJsonAsync<global::TalvaTor.Web.Auth.ErrorBody>(response.Content, default(System.Threading.CancellationToken));
                error = errBody?.Error;
            }
            catch
            {
            }
            return (false, error ?? "Invalid email or password.", null, null);
        }
        // Warnings are optional. A body that cannot be read still counts as a successful login,
        // with both warnings null.
        global::TalvaTor.Web.Auth.LoginWarningsBody warnings = null;
        try
        {
            warnings = await System.Net.Http.Json.HttpContentJsonExtensions.ReadFromJsonAsync<global::TalvaTor.Web.Auth.LoginWarningsBody>(response.Content, default(System.Threading.CancellationToken));
        }
        catch
        {
        }
        // The fresh "me" query is not awaited here. Listeners receive the pending task and see the
        // state after the new cookie is in place.
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        return (true, null, warnings?.CollaboratorWarning, warnings?.TrialWarning);
    }
    /// <summary>
    /// This returns void, so callers cannot await the refresh. Listeners get the pending state
    /// task.
    /// </summary>
    public void RefreshAsync()
    {
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }
    public async Task LogoutAsync()
    {
        // The response status is not checked, so the state turns anonymous even if the server
        // refuses. An exception from the post propagates before any notification.
        await this._http.PostAsync("api/auth/web-logout", null);
        NotifyAuthenticationStateChanged(Task.FromResult(Unauthenticated));
    }
    /// <summary>
    /// This single shared instance represents signed-out state everywhere in this class.
    /// </summary>
    private static readonly AuthenticationState Unauthenticated =
        new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
}
public record MeResponse(string Email, string DisplayName, string? WorkspaceId, string? WorkspaceName, string? Role, string? UsageWarning = null);
public record ErrorBody(string Error);
public record LoginWarningsBody(string? CollaboratorWarning, string? TrialWarning);
