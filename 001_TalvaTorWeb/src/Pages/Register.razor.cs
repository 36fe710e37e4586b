/*
 * Renders the self-service sign-up page by building the Blazor render tree by hand, with a few
 * private fields deciding which parts appear. On first load an `invite` query value triggers a
 * fetch of the invite's details, which fills a banner and pre-fills the email. A valid form submit
 * runs HandleRegister, which checks the password and posts to one of two endpoints depending on
 * whether an invite token is present. A successful invite registration refreshes auth state, may
 * show a warning for four seconds, then reloads at the root; a successful plain registration swaps
 * the form for a confirmation message.
 */
#pragma warning disable 1591
using System.Linq.Expressions;
using System.Net.Http.Json;
using TalvaTor.Web.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TalvaTor.Web.Pages;

[Route("/register")]
public class Register : ComponentBase
{
    [Inject] private CookieAuthStateProvider Auth { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Filled from the `invite` query-string parameter when the page is routed to.
    /// </summary>
    [SupplyParameterFromQuery] private string? Invite { get; set; }

    private readonly RegisterModel _model = new();
    private string? _error;
    private bool _loading;
    private bool _done;
    /// <summary>
    /// Set only when Invite is non-blank, and kept even if the preview fetch fails, so it alone
    /// picks the invite endpoint and the 6-character minimum.
    /// </summary>
    private string? _inviteToken;
    /// <summary>
    /// Null without an invite or after a failed fetch; when set, it shows the banner and disables
    /// the email field.
    /// </summary>
    private InvitePreview? _invitePreview;
    private string? _postRegisterWarning;

    /// <summary>
    /// The token is appended as it stands, e.g. token "abc" gives "/login?invite=abc".
    /// </summary>
    private string LoginUrl => _inviteToken != null ? "/login?invite=" + _inviteToken : "/login";

    /// <summary>
    /// Sequence numbers are fixed literals so the diff can match frames between renders even when
    /// the conditional blocks appear or disappear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "TalvaTor — Create account")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-wrap");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-card");
        builder.AddMarkupContent(7, "<h1>TalvaTor</h1>");
        builder.AddMarkupContent(8, "<p class=\"subtitle\">Create account</p>");

        if (_invitePreview != null)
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
            builder.AddContent(17, ". Create an account to accept.");
            builder.CloseElement();
        }

        if (_postRegisterWarning != null)
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "warning-msg");
            builder.AddContent(20, "⚠ ");
            builder.AddContent(21, _postRegisterWarning);
            builder.CloseElement();
        }

        // Only the plain registration path sets _done, replacing the form and footer with a
        // confirmation and a sign-in button.
        if (_done)
        {
            builder.AddMarkupContent(22, "<p class=\"success-msg\">Account created! Check your email to confirm before signing in.</p>");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "btn-primary");
            builder.AddAttribute(25, "style", "margin-top:16px");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(LoginUrl)));
            builder.AddContent(27, "Sign in");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<EditForm>(28);
            builder.AddComponentParameter(29, "Model", _model);
            builder.AddComponentParameter(30, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleRegister));
            // The EditContext argument is not used; fields bind straight to _model.
            builder.AddAttribute(31, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenComponent<DataAnnotationsValidator>(32);
                form.CloseComponent();

                // Each field gets its own region number so the sequence numbers 0–8 reused inside
                // RenderField do not collide between fields.
                RenderField(form, 33, "Name", _model.Name, v => _model.Name = v, () => _model.Name,
                    ("placeholder", "Your name"), ("autocomplete", "name"));
                RenderField(form, 34, "Email", _model.Email, v => _model.Email = v, () => _model.Email,
                    ("type", "email"), ("placeholder", "you@example.com"), ("autocomplete", "username"),
                    ("disabled", _invitePreview != null));
                RenderField(form, 35, "Password", _model.Password, v => _model.Password = v, () => _model.Password,
                    ("type", "password"), ("autocomplete", "new-password"));
                RenderField(form, 36, "Confirm password", _model.Confirm, v => _model.Confirm = v, () => _model.Confirm,
                    ("type", "password"), ("autocomplete", "new-password"));

                if (_error != null)
                {
                    form.OpenElement(37, "p");
                    form.AddAttribute(38, "class", "error-msg");
                    form.AddContent(39, _error);
                    form.CloseElement();
                }

                form.OpenElement(40, "button");
                form.AddAttribute(41, "class", "btn-primary");
                form.AddAttribute(42, "type", "submit");
                // Disabled while a request is in flight, which blocks a second submit.
                form.AddAttribute(43, "disabled", _loading);
                form.AddContent(44, _loading ? "Creating account…" : "Create account");
                form.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "login-footer");
            builder.AddContent(47, "Already have an account? ");
            builder.OpenElement(48, "a");
            builder.AddAttribute(49, "href", LoginUrl);
            builder.AddContent(50, "Sign in");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds a labelled InputText wrapped in a region. The setter becomes an EventCallback so the
    /// component re-renders after each change. The expression is passed as ValueExpression, which
    /// InputText needs to identify the field for validation. Extra attributes such as type or
    /// placeholder are passed before Value.
    /// </summary>
    private void RenderField(RenderTreeBuilder builder, int region, string label, string value,
        Action<string> setter, Expression<Func<string>> expression, params (string Name, object Value)[] attributes)
    {
        builder.OpenRegion(region);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.OpenElement(2, "label");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenComponent<InputText>(4);
        foreach (var (name, attributeValue) in attributes)
            builder.AddComponentParameter(5, name, attributeValue);
        builder.AddComponentParameter(6, "Value", value);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        builder.AddComponentParameter(8, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs once before first render; with no or blank invite it does nothing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrWhiteSpace(Invite))
        {
            _inviteToken = Invite;
            try
            {
                // The token is URL-escaped for the path; a non-success status or bad JSON throws
                // and is swallowed below, leaving _invitePreview null.
                _invitePreview = await Http.GetFromJsonAsync<InvitePreview>($"api/auth/invites/{Uri.EscapeDataString(Invite)}");
                // Email is pre-filled only when the invite names one.
                if (_invitePreview?.InviteeEmail != null)
                    _model.Email = _invitePreview.InviteeEmail;
            }
            catch { /* bad token — page handles gracefully */ }
        }
    }

    private async Task HandleRegister()
    {
        // These checks run after the data annotations pass. With no annotations on RegisterModel,
        // here mismatch and the backend's minimum length are the only password rules: 6 characters
        // for an invite registration, 8 for a new cloud account.
        if (_model.Password != _model.Confirm)
        {
            _error = "Passwords do not match.";
            return;
        }
        // E.g. a 7-character password passes on an invite registration but fails a new account
        // with "at least 8 characters".
        var minLength = _inviteToken != null ? 6 : 8;
        if (_model.Password.Length < minLength)
        {
            _error = $"Password must be at least {minLength} characters.";
            return;
        }

        _error   = null;
        // Blazor re-renders when the handler first awaits, so the button shows "Creating account…"
        // during the post.
        _loading = true;

        if (_inviteToken != null)
        {
            HttpResponseMessage res;
            try
            {
                // Only token, name and password are sent; the account's email comes from the
                // invite, not the form.
                res = await Http.PostAsJsonAsync("api/auth/invites/register",
                    new { inviteToken = _inviteToken, name = _model.Name, password = _model.Password });
            }
            catch (Exception ex) { _loading = false; _error = ex.Message; return; }
            // Reset before the status is read, so the button comes back on both success and
            // failure.
            _loading = false;

            if (res.IsSuccessStatusCode)
            {
                TalvaTor.Web.Auth.LoginWarningsBody? body = null;
                // An unreadable body leaves body null, so no warning is shown and navigation
                // follows at once.
                try { body = await res.Content.ReadFromJsonAsync<TalvaTor.Web.Auth.LoginWarningsBody>(); } catch { }
                Auth.RefreshAsync();
                // A trial warning wins over a collaborator warning when both are present.
                _postRegisterWarning = body?.TrialWarning ?? body?.CollaboratorWarning;
                if (_postRegisterWarning != null)
                {
                    // The handler does not finish for four seconds, so an explicit render is
                    // needed for the warning to appear during the delay.
                    StateHasChanged();
                    await Task.Delay(4000);
                }
                // forceLoad does a full page load rather than in-app navigation.
                Nav.NavigateTo("/", forceLoad: true);
            }
            else
            {
                _error = await ParseError(res, "Registration failed. Try again.");
            }
            return;
        }

        HttpResponseMessage r;
        try
        {
            // The plain path sends the typed email, which the invite path omits.
            r = await Http.PostAsJsonAsync("api/auth/register", new
            {
                email    = _model.Email,
                password = _model.Password,
                name     = _model.Name,
            });
        }
        catch (Exception ex) { _loading = false; _error = ex.Message; return; }
        _loading = false;

        // No sign-in happens here; the user must confirm by email and then use the Sign in button.
        if (r.IsSuccessStatusCode)
            _done = true;
        else
            _error = await ParseError(r, "Registration failed. Try again.");
    }

    /// <summary>
    /// Reads a JSON body like {"error":"Email taken"} and returns "Email taken". An empty or
    /// non-JSON body, or one without the field, yields the fallback text instead.
    /// </summary>
    private static async Task<string> ParseError(HttpResponseMessage res, string fallback)
    {
        try
        {
            return (await res.Content.ReadFromJsonAsync<ErrorBody>())?.Error ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private record ErrorBody(string? Error);
    /// <summary>
    /// Only WorkspaceName, Role and InviteeEmail are read on this page.
    /// </summary>
    private record InvitePreview(string WorkspaceId, string WorkspaceName, string? InviteeEmail, string Role, string InvitedBy);

    /// <summary>
    /// Carries no data annotations, so DataAnnotationsValidator adds no rules. Each property starts
    /// as an empty string, which lets Password.Length be read without a null check.
    /// </summary>
    private sealed class RegisterModel
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public string Confirm { get; set; } = "";
    }
}
#pragma warning restore 1591
