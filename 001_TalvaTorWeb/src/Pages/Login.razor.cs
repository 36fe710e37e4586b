/*
 * Renders the sign-in page by building its render tree by hand, and runs the login flow behind it.
 * On initialization it redirects users who are already authenticated. When an invite token is in
 * the query string, it also fetches an invite preview that fills a banner and pre-fills the email.
 * Submitting calls the cookie auth provider, and after success a pending invite is accepted before
 * navigating. Return targets pass through LocalReturnUrl, and ShowWarningThenNavigate may hold the
 * page briefly to show a warning.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net.Http.Json;
using TalvaTor.Web.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TalvaTor.Web.Pages;

[Route("/login")]
public class Login : ComponentBase
{
    /// <summary>
    /// Bound from the query string and only used after LocalReturnUrl checks that it stays under
    /// the base URI.
    /// </summary>
    [SupplyParameterFromQuery] private string? ReturnUrl { get; set; }
    [SupplyParameterFromQuery] private string? Invite { get; set; }
    /// <summary>
    /// Supplied by an enclosing authentication cascade; when it is absent, the already-signed-in
    /// redirect is skipped.
    /// </summary>
    [CascadingParameter] private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthState { get; set; }
    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private CookieAuthStateProvider Auth { get; set; } = default!;

    /// <summary>
    /// Bound by the EditForm; its Email may be pre-filled from the invite preview during
    /// initialization.
    /// </summary>
    private readonly LoginModel _model = new();
    private string? _error;
    private bool _loading;
    /// <summary>
    /// Copy of the Invite query value, kept once a non-blank token is seen, for the accept call in
    /// HandleLogin and the register link.
    /// </summary>
    private string? _inviteToken;
    /// <summary>
    /// Set only just before navigating, from whichever warning ShowWarningThenNavigate picks.
    /// </summary>
    private string? _postLoginWarning;
    private InvitePreview? _invitePreview;

    /// <summary>
    /// JSON shape of the invite lookup response; this page reads WorkspaceName, Role and
    /// InviteeEmail.
    /// </summary>
    private record InvitePreview(string WorkspaceId, string WorkspaceName, string InviteeEmail, string Role, string InvitedBy);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can match frames across
        // renders, and conditional blocks keep their numbers whether or not they appear.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "TalvaTor — Sign in")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-wrap");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-card");
        builder.AddMarkupContent(7, "<h1>TalvaTor</h1>");
        builder.AddMarkupContent(8, "<p class=\"subtitle\">Web Console</p>");

        // Shown only when the invite lookup returned a body.
        if (_invitePreview is not null)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "invite-banner");
            builder.AddContent(11, "You've been invited to join ");
            builder.OpenElement(12, "strong");
            builder.AddContent(13, _invitePreview.WorkspaceName);
            builder.CloseElement();
            builder.AddContent(14, " as ");
            builder.OpenElement(15, "strong");
            builder.AddContent(16, _invitePreview.Role);
            builder.CloseElement();
            builder.AddContent(17, ". Sign in to accept.");
            builder.CloseElement();
        }

        if (_postLoginWarning is not null)
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "warning-msg");
            builder.AddContent(20, "⚠ ");
            builder.AddContent(21, _postLoginWarning);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(22);
        builder.AddAttribute(23, "Model", _model);
        builder.AddAttribute(24, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleLogin));
        builder.AddAttribute(25, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenElement(26, "div");
            form.AddAttribute(27, "class", "field");
            form.AddMarkupContent(28, "<label>Email</label>");
            form.OpenComponent<InputText>(29);
            form.AddAttribute(30, "type", "email");
            form.AddAttribute(31, "autocomplete", "username");
            form.AddAttribute(32, "placeholder", "you@example.com");
            form.AddAttribute(33, "Value", _model.Email);
            form.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Email = value));
            // InputText needs ValueExpression to identify the bound field and throws if it is
            // missing.
            form.AddAttribute(35, "ValueExpression", (Expression<Func<string>>)(() => _model.Email));
            form.CloseComponent();
            form.CloseElement();

            form.OpenElement(36, "div");
            form.AddAttribute(37, "class", "field");
            form.AddMarkupContent(38, "<label>Password</label>");
            form.OpenComponent<InputText>(39);
            form.AddAttribute(40, "type", "password");
            form.AddAttribute(41, "autocomplete", "current-password");
            form.AddAttribute(42, "Value", _model.Password);
            form.AddAttribute(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Password = value));
            form.AddAttribute(44, "ValueExpression", (Expression<Func<string>>)(() => _model.Password));
            form.CloseComponent();
            form.CloseElement();

            if (_error is not null)
            {
                form.OpenElement(45, "p");
                form.AddAttribute(46, "class", "error-msg");
                form.AddContent(47, _error);
                form.CloseElement();
            }

            form.OpenElement(48, "button");
            form.AddAttribute(49, "class", "btn-primary");
            form.AddAttribute(50, "type", "submit");
            // Rendered as a boolean attribute, so it is dropped when _loading is false and blocks
            // repeat submits while a login is in flight.
            form.AddAttribute(51, "disabled", _loading);
            form.AddContent(52, _loading ? "Signing in…" : "Sign in");
            form.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(53, "p");
        builder.AddAttribute(54, "class", "login-footer");
        builder.AddContent(55, "Don't have an account? ");
        builder.OpenElement(56, "a");
        // Forwards the invite token to the register page when one came in the query.
        builder.AddAttribute(57, "href", _inviteToken != null ? "/register?invite=" + _inviteToken : "/register");
        builder.AddContent(58, "Create account");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Redirect if already logged in
        if (AuthState is not null)
        {
            var state = await AuthState;
            if (state.User.Identity?.IsAuthenticated == true)
            {
                // Execution continues after this call, so the invite lookup below still runs.
                Nav.NavigateTo(LocalReturnUrl(), forceLoad: false, replace: false);
            }
        }

        // Fetch invite preview if token in URL
        if (!string.IsNullOrWhiteSpace(Invite))
        {
            _inviteToken = Invite;
            try
            {
                // The token is escaped so characters such as / or ? cannot change the request
                // path. Any exception, including a non-success status, leaves the preview null and
                // the banner hidden.
                _invitePreview = await Http.GetFromJsonAsync<InvitePreview>($"api/auth/invites/{Uri.EscapeDataString(Invite)}");
                if (_invitePreview?.InviteeEmail is not null)
                    _model.Email = _invitePreview.InviteeEmail;
            }
            catch { }
        }
    }

    private async Task HandleLogin()
    {
        // The first await below yields, so the disabled "Signing in…" button renders before the
        // login call completes.
        _error = null;
        _loading = true;

        var (success, error, collaboratorWarning, trialWarning) = await Auth.LoginAsync(_model.Email, _model.Password);
        _loading = false;

        if (!success)
        {
            // Falls back to a generic message when the provider gives no reason.
            _error = error ?? "Invalid email or password.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(_inviteToken))
        {
            try
            {
                var inviteResp = await Http.PostAsync($"api/auth/invites/{Uri.EscapeDataString(_inviteToken)}/accept", content: null);
                if (inviteResp.IsSuccessStatusCode)
                {
                    try
                    {
                        var warnings = await inviteResp.Content.ReadFromJsonAsync<LoginWarningsBody>();
                        // Warnings from the accept response replace the login ones only when
                        // present. An empty or unreadable body keeps the login warnings.
                        collaboratorWarning = warnings?.CollaboratorWarning ?? collaboratorWarning;
                        trialWarning = warnings?.TrialWarning ?? trialWarning;
                    }
                    catch { }

                    // An accepted invite always goes to the root with a full reload, ignoring
                    // ReturnUrl.
                    await ShowWarningThenNavigate(collaboratorWarning, trialWarning, "/", forceLoad: true);
                    return;
                }
            }
            catch { }
        }

        // Reached with no invite, or when accepting it failed or threw; goes to the checked return
        // URL without a reload.
        await ShowWarningThenNavigate(collaboratorWarning, trialWarning, LocalReturnUrl(), forceLoad: false);
    }

    /// <summary>
    /// Resolves ReturnUrl against the base URI and keeps the absolute result only if it still
    /// starts with the base URI. For a base ending in /app/, "orders/5" resolves under /app/ and is
    /// kept. "/orders" resolves to the host root, and a protocol-relative "//other/x" resolves to
    /// another host, so both fall back to "/". Blank values also give "/".
    /// </summary>
    private string LocalReturnUrl()
    {
        if (string.IsNullOrWhiteSpace(ReturnUrl))
            return "/";

        if (Uri.TryCreate(new Uri(Nav.BaseUri), ReturnUrl, out var target)
            && target.AbsoluteUri.StartsWith(Nav.BaseUri, StringComparison.OrdinalIgnoreCase))
            return target.AbsoluteUri;

        return "/";
    }

    private async Task ShowWarningThenNavigate(string? collaboratorWarning, string? trialWarning, string url, bool forceLoad)
    {
        // Trial warning takes precedence over collaborator warning
        _postLoginWarning = trialWarning ?? collaboratorWarning;
        // The returned task is not awaited, so the method carries straight on.
        Auth.RefreshAsync();

        if (_postLoginWarning is not null)
        {
            // An explicit render is needed because the warning is set inside the handler and the
            // delay follows. The 4-second wait gives the user time to read it before navigating;
            // with no warning, navigation happens at once.
            StateHasChanged();
            await Task.Delay(4000);
        }

        Nav.NavigateTo(url, forceLoad);
    }

    private sealed class LoginModel
    {
        /// <summary>
        /// Empty-string defaults keep the bound InputText values non-null.
        /// </summary>
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
