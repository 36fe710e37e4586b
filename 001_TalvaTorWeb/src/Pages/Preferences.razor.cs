/*
 * Preferences page that loads the signed-in user's settings and LLM key list over HTTP, lets the
 * user edit them on three tabs, and writes changes back. OnInitializedAsync fetches the
 * preferences, copies them into private fields through ApplyPrefs, and then starts loading the
 * keys without waiting. BuildRenderTree and its Render helpers draw inputs bound two-way to those
 * fields. SaveAsync, TestEmailAsync and SaveLlmKeyAsync read the same fields to build request
 * bodies, and they report results through status fields that the next render shows.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TalvaTor.Web.Pages;

/// <summary>
/// The component is reachable at /preferences only for authorized users, and it builds its UI in
/// code through BuildRenderTree rather than from markup.
/// </summary>
[Authorize]
[Route("/preferences")]
public class Preferences : ComponentBase
{
    /// <summary>
    /// Every call goes to a relative "api/preferences…" path, so the client's base address decides
    /// which server is reached.
    /// </summary>
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Shape of the GET api/preferences response: secrets never come back, only the
    /// HasEmailSmtpPassword and HasS3SecretKey flags that say whether one is stored.
    /// </summary>
    private record PrefsDto(
        string BotOutputFolder, string DefaultAiProvider, string Language, int FindRetries,
        string DefaultWebhookUrl, string EmailSmtpHost, int EmailSmtpPort, string EmailSmtpUser,
        bool HasEmailSmtpPassword, bool EmailUseTls,
        string DefaultArtifactBackend, string FilesystemRoot,
        string S3Endpoint, string S3Bucket, string S3AccessKey, bool HasS3SecretKey);

    /// <summary>
    /// Metadata of a stored LLM key as the list endpoint returns it; the key value itself is not
    /// part of it.
    /// </summary>
    private record LlmKeyItem(string Id, string Provider, string Label, DateTime CreatedAt);
    /// <summary>
    /// Body of a test-email response; TestEmailAsync shows Message and colours it by Success.
    /// </summary>
    private record TestEmailResult(bool Success, string Message);

    /// <summary>
    /// Active tab: 0 shows General, 1 shows Notifications, and any other value shows API Keys.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Stays true until the preferences request ends either way, and BuildRenderTree shows only the
    /// header and "Loading…" while it is true.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    /// <summary>
    /// Tracks the key list separately from _loading, because the keys load after the page is
    /// already shown.
    /// </summary>
    private bool _loadingKeys = true;
    private bool _savingKey;
    private bool _testingEmail;

    /// <summary>
    /// Set when the preferences request throws, and shown above the form, which then renders with
    /// the field defaults below.
    /// </summary>
    private string? _loadError;
    private string? _saveError;
    /// <summary>
    /// _saveOk and _saveError are shared by the General and Notifications tabs, since both call
    /// RenderSaveStatus.
    /// </summary>
    private bool _saveOk;
    private string? _testEmailMsg;
    private bool _testEmailOk;
    private string? _keyError;
    private bool _keyOk;

    // General form
    private string _botOutputFolder = "";
    /// <summary>
    /// _language and _defaultAiProvider have no input on this page: ApplyPrefs loads them and
    /// SaveAsync sends them back as they came.
    /// </summary>
    private string _language = "en-US";
    private string _defaultAiProvider = "OpenAI";
    /// <summary>
    /// Default until ApplyPrefs overwrites it; the spinner buttons keep it between 0 and 10.
    /// </summary>
    private int _findRetries = 2;
    /// <summary>
    /// Compared with "Filesystem" in RenderGeneralTab, and every other value shows the S3 fields.
    /// </summary>
    private string _artifactBackend = "Filesystem";
    private string _filesystemRoot = "";
    private string _s3Endpoint = "";
    private string _s3Bucket = "";
    private string _s3AccessKey = "";
    /// <summary>
    /// Secret fields start empty and are never filled from the server; they only hold what the user
    /// types.
    /// </summary>
    private string _s3SecretKey = "";
    /// <summary>
    /// When true, the Secret Key input shows dots as a placeholder to signal that a secret is
    /// stored, while its value stays empty.
    /// </summary>
    private bool _hasS3SecretKey;

    // Notifications form
    private string _webhookUrl = "";
    private string _smtpHost = "";
    /// <summary>
    /// 587 is the fallback both here and in ApplyPrefs when the server sends port 0.
    /// </summary>
    private int _smtpPort = 587;
    private string _smtpUser = "";
    private string _smtpPassword = "";
    private bool _smtpUseTls = true;
    private bool _hasSmtpPassword;

    // LLM keys
    private List<LlmKeyItem> _llmKeys = new();
    /// <summary>
    /// Provider chosen for a new key; it must match one of the three options in RenderKeysTab so
    /// the select shows it.
    /// </summary>
    private string _newKeyProvider = "Anthropic";
    private string _newKeyLabel = "";
    private string _newKeyValue = "";

    /// <summary>
    /// Fixed markup with no user data, so it can be inserted as raw markup.
    /// </summary>
    private const string SavedMarkup =
        "<p style=\"color:var(--accent);font-size:13px;margin-bottom:10px\">Settings saved.</p>";

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can diff trees between renders, and each
    /// helper gets one number for the region it opens.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Preferences — TalvaTor")));
        builder.CloseComponent();

        builder.AddMarkupContent(3,
            "<div class=\"page-header\"><div style=\"display:flex;align-items:center;gap:10px\">" +
            "<span style=\"font-size:18px;color:var(--text-muted)\">⚙</span>\n        <h2>Preferences</h2></div></div>");

        // The load error renders before the _loading check, but _loading is already false whenever
        // _loadError is set.
        if (_loadError is not null)
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "error-msg");
            builder.AddContent(6, _loadError);
            builder.CloseElement();
        }

        // Returning here leaves out the whole form, so no input can be edited before the loaded
        // values are in place.
        if (_loading)
        {
            builder.AddMarkupContent(7, "<p class=\"loading\">Loading…</p>");
            return;
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pref-container");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "pref-tab-bar");
        RenderTabButton(builder, 12, 0, "General");
        RenderTabButton(builder, 13, 1, "Notifications");
        RenderTabButton(builder, 14, 2, "API Keys (LLM)");
        builder.CloseElement();

        // The region gives the chosen tab its own sequence numbering, so each Render*Tab method
        // can start again at 0.
        builder.OpenRegion(15);
        if (_tab == 0)
            RenderGeneralTab(builder);
        else if (_tab == 1)
            RenderNotificationsTab(builder);
        else
            RenderKeysTab(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>
    /// Opens a region at the given sequence, so the inner numbers 0 to 3 can repeat across the
    /// three tab buttons.
    /// </summary>
    private void RenderTabButton(RenderTreeBuilder builder, int sequence, int tab, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "pref-tab " + (_tab == tab ? "pref-tab-active" : ""));
        // The lambda captures the tab parameter of this call, so each button switches to its own
        // tab; an EventCallback made with this component re-renders it after the handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab(tab)));
        builder.AddContent(3, title);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws a labelled input bound two-way to a string field: value shows the current text, and
    /// the onchange binder passes the new text to setter.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string label, string placeholder,
        string value, Action<string> setter, string? type = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pref-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "pref-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "class", "pref-input");
        // Without a type the browser uses a plain text input; callers pass "password" for secrets.
        if (type is not null)
            builder.AddAttribute(7, "type", type);
        builder.AddAttribute(8, "placeholder", placeholder);
        // SetUpdatesAttributeName tells the renderer that onchange updates the value attribute,
        // which keeps its diff in line with what the browser shows.
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The option's text and its submitted value are the same string, so the bound field holds the
    /// shown label, such as "S3".
    /// </summary>
    private static void RenderOption(RenderTreeBuilder builder, int sequence, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders an error line, a success line, both or nothing, according to _saveError and _saveOk.
    /// </summary>
    private void RenderSaveStatus(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        if (_saveError is not null)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "error-msg");
            builder.AddAttribute(2, "style", "margin-bottom:10px");
            builder.AddContent(3, _saveError);
            builder.CloseElement();
        }
        if (_saveOk)
            builder.AddMarkupContent(4, SavedMarkup);
        builder.CloseRegion();
    }

    /// <summary>
    /// Both tabs with settings use this button, and it always runs SaveAsync, which sends every
    /// setting and not only the current tab's.
    /// </summary>
    private void RenderSaveButton(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-primary");
        builder.AddAttribute(2, "style", "width:auto");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Blazor renders once the handler reaches its first await, so the button is disabled and
        // reads "Saving…" while the request runs.
        builder.AddAttribute(4, "disabled", _saving);
        builder.AddContent(5, _saving ? "Saving…" : "Save");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the output folder, the retry spinner and the storage backend, whose dependent fields
    /// change with _artifactBackend.
    /// </summary>
    private void RenderGeneralTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pref-section");

        RenderTextField(builder, 2, "Bot output folder", "/home/user/norderen-bots",
            _botOutputFolder, v => _botOutputFolder = v);

        // Retry count
        builder.OpenElement(3, "div");
        // The retry field combines a number input with two step buttons, and all of them write
        // _findRetries.
        builder.AddAttribute(4, "class", "pref-field");
        builder.AddMarkupContent(5, "<label class=\"pref-label\">Execution robustness</label>");
        builder.AddMarkupContent(6, "<p class=\"pref-hint\">Extra attempts when an element is not found (backoff: 1s, 2s, 4s):</p>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "display:flex;align-items:center;gap:12px");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pref-spinner-wrap");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "class", "pref-spinner");
        builder.AddAttribute(13, "type", "number");
        builder.AddAttribute(14, "min", "0");
        builder.AddAttribute(15, "max", "10");
        // Formatting and parsing with the invariant culture keeps the number text independent of
        // the browser's locale.
        builder.AddAttribute(16, "value", BindConverter.FormatValue(_findRetries, CultureInfo.InvariantCulture));
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, v => _findRetries = v, _findRetries, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "pref-spinner-btns");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        // Math.Min clamps the step-up: at 10 it computes Math.Min(10, 11), so the value stays 10.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _findRetries = Math.Min(10, _findRetries + 1)));
        builder.AddMarkupContent(23, "∧");
        builder.CloseElement();
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        // Math.Max clamps the step-down: at 0 it computes Math.Max(0, -1), so the value stays 0.
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _findRetries = Math.Max(0, _findRetries - 1)));
        builder.AddMarkupContent(27, "∨");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "<span class=\"pref-hint\" style=\"margin:0\">retries (0 = no retry)</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Artifact storage
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "pref-field");
        builder.AddMarkupContent(31, "<label class=\"pref-label\">Artifact storage</label>");
        // The select is bound to _artifactBackend, and changing it re-renders the tab so the
        // fields below switch at once.
        builder.OpenElement(32, "select");
        builder.AddAttribute(33, "class", "pref-select");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_artifactBackend));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, v => _artifactBackend = v, _artifactBackend));
        builder.SetUpdatesAttributeName("value");
        RenderOption(builder, 36, "Filesystem");
        RenderOption(builder, 37, "S3");
        builder.CloseElement();
        builder.CloseElement();

        // Only the chosen backend's fields are drawn, but the values typed for the other backend
        // stay in their fields and SaveAsync still sends them.
        if (_artifactBackend == "Filesystem")
        {
            RenderTextField(builder, 38, "Filesystem root", "/var/norderen/artifacts",
                _filesystemRoot, v => _filesystemRoot = v);
        }
        else
        {
            RenderTextField(builder, 39, "S3 Endpoint", "https://s3.amazonaws.com",
                _s3Endpoint, v => _s3Endpoint = v);
            RenderTextField(builder, 40, "S3 Bucket", "my-bucket",
                _s3Bucket, v => _s3Bucket = v);
            RenderTextField(builder, 41, "Access Key", "Access key ID",
                _s3AccessKey, v => _s3AccessKey = v);
            // Input type "password" masks what is typed, and the placeholder shows dots only while
            // a secret is stored and nothing new has been entered.
            RenderTextField(builder, 42, "Secret Key", _hasS3SecretKey ? "••••••••" : "Secret access key",
                _s3SecretKey, v => _s3SecretKey = v, "password");
        }

        // The sequence numbers here follow the backend branch's 38 to 42, so they stay unique
        // whichever branch ran.
        RenderSaveStatus(builder, 43);
        RenderSaveButton(builder, 44);

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the webhook URL and the SMTP settings, plus a button that tries to send a test email
    /// with the values in the form, saved or not.
    /// </summary>
    private void RenderNotificationsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pref-section");

        RenderTextField(builder, 2, "Default webhook URL", "https://hooks.example.com/notify",
            _webhookUrl, v => _webhookUrl = v);

        builder.AddMarkupContent(3, "<div class=\"pref-divider\"></div>");
        builder.AddMarkupContent(4, "<div style=\"font-size:13px;font-weight:600;color:var(--text);margin-bottom:16px\">Email (SMTP)</div>");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display:grid;grid-template-columns:1fr 100px;gap:12px");
        // Host and port sit in a two-column grid, and the fixed 100px column holds the port.
        RenderTextField(builder, 7, "SMTP Host", "smtp.gmail.com",
            _smtpHost, v => _smtpHost = v);
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pref-field");
        builder.AddMarkupContent(10, "<label class=\"pref-label\">Port</label>");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "class", "pref-input");
        builder.AddAttribute(13, "type", "number");
        // The port binder parses with the invariant culture, like the retry field.
        builder.AddAttribute(14, "value", BindConverter.FormatValue(_smtpPort, CultureInfo.InvariantCulture));
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, v => _smtpPort = v, _smtpPort, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        RenderTextField(builder, 16, "SMTP User", "user@example.com",
            _smtpUser, v => _smtpUser = v);
        // Like the S3 secret, the SMTP password shows dots in its placeholder only when the server
        // reports a stored password.
        RenderTextField(builder, 17, "SMTP Password", _hasSmtpPassword ? "••••••••" : "Password",
            _smtpPassword, v => _smtpPassword = v, "password");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "pref-field");
        builder.OpenElement(20, "label");
        builder.AddAttribute(21, "class", "chk-row");
        builder.AddAttribute(22, "style", "cursor:pointer;font-size:13px");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "type", "checkbox");
        // A checkbox binds through "checked" rather than "value", so SetUpdatesAttributeName names
        // that attribute.
        builder.AddAttribute(25, "checked", BindConverter.FormatValue(_smtpUseTls));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, v => _smtpUseTls = v, _smtpUseTls));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n                        Use TLS\n                    ");
        builder.CloseElement();
        builder.CloseElement();

        // The test result's colour follows _testEmailOk, with accent for success and danger for
        // failure.
        if (_testEmailMsg is not null)
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "style", "font-size:13px;margin-bottom:10px;color:" + (_testEmailOk ? "var(--accent)" : "var(--danger)"));
            builder.AddContent(30, _testEmailMsg);
            builder.CloseElement();
        }

        // The same save status as on the General tab; SwitchTab clears it so a message does not
        // follow the user to another tab.
        RenderSaveStatus(builder, 31);

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "style", "display:flex;gap:8px;flex-wrap:wrap");
        RenderSaveButton(builder, 34);
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "btn");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestEmailAsync));
        // Disabled while a test is running or when the host is empty, so TestEmailAsync never runs
        // without a host.
        builder.AddAttribute(38, "disabled", _testingEmail || string.IsNullOrEmpty(_smtpHost));
        builder.AddContent(39, _testingEmail ? "Sending…" : "Send test email");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Lists stored keys and a form to add one, and this tab keeps its own _keyError and _keyOk
    /// status, apart from the save status.
    /// </summary>
    private void RenderKeysTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pref-section");

        // Until LoadKeysAsync ends, a loading line takes the list's place, but the add-key form
        // below still renders.
        if (_loadingKeys)
        {
            builder.AddMarkupContent(2, "<p class=\"loading\" style=\"padding:16px 0\">Loading keys…</p>");
        }
        else if (_llmKeys.Count > 0)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "margin-bottom:24px");
            // Each key row reuses sequence numbers 5 to 16 within the loop.
            foreach (var key in _llmKeys)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "pref-key-item");
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "badge badge-blue");
                builder.AddContent(9, key.Provider);
                builder.CloseElement();
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "style", "flex:1;font-size:13px");
                // An empty or null label shows "(no label)".
                builder.AddContent(12, string.IsNullOrEmpty(key.Label) ? "(no label)" : key.Label);
                builder.CloseElement();
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "text-muted");
                builder.AddAttribute(15, "style", "font-size:11px");
                // The format string is passed with no culture, so the current culture's calendar
                // applies, but the pattern itself stays year-month-day.
                builder.AddContent(16, key.CreatedAt.ToString("yyyy-MM-dd"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(17,
                "<p class=\"text-muted\" style=\"margin-bottom:24px;font-size:13px;font-style:italic\">\n                        No API keys configured yet.\n                    </p>");
        }

        builder.AddMarkupContent(18, "<div style=\"font-size:13px;font-weight:600;color:var(--text);margin-bottom:16px\">Add Key</div>");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "pref-field");
        builder.AddMarkupContent(21, "<label class=\"pref-label\">Provider</label>");
        builder.OpenElement(22, "select");
        builder.AddAttribute(23, "class", "pref-select");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_newKeyProvider));
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, v => _newKeyProvider = v, _newKeyProvider));
        builder.SetUpdatesAttributeName("value");
        RenderOption(builder, 26, "Anthropic");
        RenderOption(builder, 27, "OpenAI");
        RenderOption(builder, 28, "Gemini");
        builder.CloseElement();
        builder.CloseElement();

        RenderTextField(builder, 29, "Label (optional)", "E.g.: production key",
            _newKeyLabel, v => _newKeyLabel = v);
        // The asterisk matches the rule in SaveLlmKeyAsync, which refuses an empty or
        // whitespace-only key.
        RenderTextField(builder, 30, "API Key *", "sk-…",
            _newKeyValue, v => _newKeyValue = v, "password");

        // _keyError comes either from the local required-field check or from a failed request.
        if (_keyError is not null)
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "error-msg");
            builder.AddAttribute(33, "style", "margin-bottom:10px");
            builder.AddContent(34, _keyError);
            builder.CloseElement();
        }
        if (_keyOk)
            builder.AddMarkupContent(35, "<p style=\"color:var(--accent);font-size:13px;margin-bottom:10px\">Key saved successfully.</p>");

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-primary");
        builder.AddAttribute(38, "style", "width:auto");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLlmKeyAsync));
        // Only the in-flight flag disables the button; an empty key is rejected when clicked
        // rather than blocked here.
        builder.AddAttribute(40, "disabled", _savingKey);
        builder.AddContent(41, _savingKey ? "Saving…" : "Add Key");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance, before the first render finishes, and Blazor renders again
    /// when this task completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // A null body leaves every field at its default, and an exception or non-success
            // status is caught below.
            var prefs = await Http.GetFromJsonAsync<PrefsDto>("api/preferences");
            if (prefs is not null) ApplyPrefs(prefs);
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; the page then shows the form with default values
            // under this error.
            _loadError = ex.Message;
        }
        finally
        {
            // Cleared in finally so the form appears after both success and failure.
            _loading = false;
        }

        // Not awaited, so the prefs form shows while keys still load, and LoadKeysAsync calls
        // StateHasChanged itself because nothing awaits it to trigger a render.
        _ = LoadKeysAsync();
    }

    /// <summary>
    /// Copies the response into the form fields, and each string falls back to its default with ??
    /// in case the JSON left it null.
    /// </summary>
    private void ApplyPrefs(PrefsDto p)
    {
        // The "Has…" secret flags are copied, but the password and secret fields stay as they are,
        // since the response carries no secret values.
        _botOutputFolder       = p.BotOutputFolder ?? "";
        _language              = p.Language ?? "en-US";
        _defaultAiProvider     = p.DefaultAiProvider ?? "OpenAI";
        // FindRetries is an int and is copied as is, with no clamping to the spinner's 0 to 10.
        _findRetries           = p.FindRetries;
        _artifactBackend       = p.DefaultArtifactBackend ?? "Filesystem";
        _filesystemRoot        = p.FilesystemRoot ?? "";
        _s3Endpoint            = p.S3Endpoint ?? "";
        _s3Bucket              = p.S3Bucket ?? "";
        _s3AccessKey           = p.S3AccessKey ?? "";
        _hasS3SecretKey        = p.HasS3SecretKey;
        _webhookUrl            = p.DefaultWebhookUrl ?? "";
        _smtpHost              = p.EmailSmtpHost ?? "";
        // The server sends 0 when no port is set, so 0 maps to 587; for example, 0 becomes 587 and
        // 465 stays 465.
        _smtpPort              = p.EmailSmtpPort == 0 ? 587 : p.EmailSmtpPort;
        _smtpUser              = p.EmailSmtpUser ?? "";
        // A bool has no null case, so a missing EmailUseTls reads as false and overwrites the
        // field's default of true.
        _smtpUseTls            = p.EmailUseTls;
        _hasSmtpPassword       = p.HasEmailSmtpPassword;
    }

    /// <summary>
    /// Fetches the key list; it runs both at start-up and after a key is added.
    /// </summary>
    private async Task LoadKeysAsync()
    {
        try
        {
            var res = await Http.GetFromJsonAsync<List<LlmKeyItem>>("api/preferences/llm-keys");
            // A null body empties the list, while an exception leaves the previous list untouched.
            _llmKeys = res ?? new();
        }
        catch { }
        finally
        {
            // The empty catch means a failure only ends the loading state, and the tab then shows
            // the existing list or the "no keys" text.
            _loadingKeys = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Changing tab clears every status message, while typed values stay because they live in
    /// fields and not in the tab markup.
    /// </summary>
    private void SwitchTab(int tab)
    {
        _tab       = tab;
        _saveOk    = false;
        _saveError = null;
        _keyOk     = false;
        _keyError  = null;
        _testEmailMsg = null;
    }

    /// <summary>
    /// Sends the settings from both the General and Notifications tabs in one PUT, whichever tab is
    /// active.
    /// </summary>
    private async Task SaveAsync()
    {
        // The flags are reset before the request, so an earlier success or error does not show
        // while the button reads "Saving…".
        _saving    = true;
        _saveError = null;
        _saveOk    = false;
        try
        {
            // The anonymous object's property names are the JSON names, so they must match what
            // the API expects; each empty secret is sent as null instead of "".
            var body = new
            {
                BotOutputFolder        = _botOutputFolder,
                DefaultAiProvider      = _defaultAiProvider,
                Language               = _language,
                FindRetries            = _findRetries,
                DefaultWebhookUrl      = _webhookUrl,
                EmailSmtpHost          = _smtpHost,
                EmailSmtpPort          = _smtpPort,
                EmailSmtpUser          = _smtpUser,
                EmailSmtpPassword      = string.IsNullOrEmpty(_smtpPassword) ? (string?)null : _smtpPassword,
                EmailUseTls            = _smtpUseTls,
                DefaultArtifactBackend = _artifactBackend,
                FilesystemRoot         = _filesystemRoot,
                S3Endpoint             = _s3Endpoint,
                S3Bucket               = _s3Bucket,
                S3AccessKey            = _s3AccessKey,
                S3SecretKey            = string.IsNullOrEmpty(_s3SecretKey) ? (string?)null : _s3SecretKey,
            };
            // Any non-success status becomes "Failed (code)", for example "Failed (400).", and the
            // response body is not read.
            var res = await Http.PutAsJsonAsync("api/preferences", body);
            if (res.IsSuccessStatusCode)
                _saveOk = true;
            else
                _saveError = $"Failed ({(int)res.StatusCode}).";
        }
        catch (Exception ex)
        {
            // Network or serialization exceptions show their message in the same place as a failed
            // status.
            _saveError = ex.Message;
        }
        finally
        {
            // The password and secret fields are not cleared after saving, so a value typed once
            // stays in memory and is sent again by the next save.
            _saving = false;
        }
    }

    /// <summary>
    /// Sends the SMTP values from the form, saved or not, and shows the result next to the buttons.
    /// </summary>
    private async Task TestEmailAsync()
    {
        _testingEmail = true;
        // Clearing the old message first means only this attempt's outcome is shown.
        _testEmailMsg = null;
        try
        {
            // As in SaveAsync, an empty password is sent as null.
            var body = new
            {
                SmtpHost     = _smtpHost,
                SmtpPort     = _smtpPort,
                SmtpUser     = _smtpUser,
                SmtpPassword = string.IsNullOrEmpty(_smtpPassword) ? (string?)null : _smtpPassword,
                UseTls       = _smtpUseTls,
            };
            // Only 401 has its own message; any other failure shows the numeric code, for example
            // "Request failed (500).".
            var res = await Http.PostAsJsonAsync("api/preferences/test-email", body);
            if (!res.IsSuccessStatusCode)
            {
                _testEmailMsg = res.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    ? "Session expired — please re-login."
                    : $"Request failed ({(int)res.StatusCode}).";
                _testEmailOk = false;
                return;
            }
            // A success status with an empty or null body yields the text "Done." and counts as a
            // success.
            var r = await res.Content.ReadFromJsonAsync<TestEmailResult>();
            _testEmailMsg = r?.Message ?? "Done.";
            // Success defaults to true only when the body is missing; a body that says
            // Success=false shows the message in the danger colour.
            _testEmailOk  = r?.Success ?? true;
        }
        catch (Exception ex)
        {
            _testEmailMsg = ex.Message;
            _testEmailOk  = false;
        }
        finally
        {
            _testingEmail = false;
        }
    }

    /// <summary>
    /// Validates the new key, posts it, and on success clears the inputs and reloads the list.
    /// </summary>
    private async Task SaveLlmKeyAsync()
    {
        // Whitespace-only input is rejected here, before _savingKey is set and before any request.
        if (string.IsNullOrWhiteSpace(_newKeyValue))
        {
            _keyError = "API key is required.";
            return;
        }

        // _keyError and _keyOk are reset only after the value check has passed.
        _savingKey = true;
        _keyError  = null;
        _keyOk     = false;
        try
        {
            // The label may be empty; the provider is one of the three options in the select.
            var body = new
            {
                Provider = _newKeyProvider,
                Label    = _newKeyLabel,
                ApiKey   = _newKeyValue,
            };
            // The new key goes out in the request body only; the list read back afterwards holds
            // metadata, never the key.
            var res = await Http.PostAsJsonAsync("api/preferences/llm-keys", body);
            if (res.IsSuccessStatusCode)
            {
                // The provider stays selected, so several keys for the same provider can be added
                // in a row.
                _newKeyValue = "";
                _newKeyLabel = "";
                _keyOk       = true;
                // Awaited so that the new key is in the list before the button turns on again;
                // _loadingKeys stays false, so the old list stays visible meanwhile.
                await LoadKeysAsync();
            }
            else
            {
                // As in SaveAsync, only the status code is reported, and the typed key stays in
                // the field for another try.
                _keyError = $"Failed ({(int)res.StatusCode}).";
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the reload cannot reach this catch, because LoadKeysAsync catches
            // its own.
            _keyError = ex.Message;
        }
        finally
        {
            // Runs after the reload has finished, so the button reads "Add Key" again only once
            // the list is up to date.
            _savingKey = false;
        }
    }
}
