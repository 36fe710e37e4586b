/*
 * Implements the authorized `/runners` page, which lists runners from `api/runners` and lets the
 * user add, edit, delete and re-key them. Rendering is written by hand on a `RenderTreeBuilder`.
 * `BuildRenderTree` picks a loading, error, empty or list view from the `_loading`, `_error` and
 * `_runners` fields that the async handlers set. After the first successful load, `StartPolling`
 * launches one background loop that refetches the list every ten seconds and re-renders through
 * `InvokeAsync`. The add and edit flows share one form, and `_editingId` chooses POST or PUT.
 * Creating a runner or regenerating its key shows the returned key in a banner, and disposal
 * cancels the poll loop.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages;

/// <summary>
/// The route is declared by attribute because the page is plain C# with no markup file, and
/// `Authorize` keeps unauthenticated users off it.
/// </summary>
[Authorize]
[Route("/runners")]
public class Runners : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// `JS` is used only for the browser confirm dialog and the clipboard write; `Http` carries
    /// every `api/runners` request as a relative URL.
    /// </summary>
    [Inject] private IJSRuntime     JS   { get; set; } = default!;
    [Inject] private HttpClient     Http { get; set; } = default!;

    /// <summary>
    /// Non-null while a poll loop is running, so `StartPolling` can refuse to start a second one;
    /// `PollLoop` sets it back to null when it exits.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Set by `DisposeAsync` so that a `LoadAsync` still awaiting when the page goes away cannot
    /// start a new poll loop afterwards.
    /// </summary>
    private bool                     _disposed;

    /// <summary>
    /// Null until the first load returns; the list branches of `BuildRenderTree` read it only once
    /// `_loading` is false and `_error` is null.
    /// </summary>
    private List<RunnerItem>? _runners;
    /// <summary>
    /// Starts true so the first render, which happens while `OnInitializedAsync` is still awaiting,
    /// shows the loading text.
    /// </summary>
    private bool              _loading = true;
    private string?           _error;
    /// <summary>
    /// Disables Save, the key button and the delete button while a request is in flight; the edit
    /// button is not tied to it.
    /// </summary>
    private bool              _busy;

    // Form
    private bool    _formVisible;
    private string? _formError;
    /// <summary>
    /// Null means the form creates a runner; otherwise it holds the id put into the PUT URL.
    /// </summary>
    private string? _editingId;
    private string  _formTitle = "Add Runner";
    private string  _formName = "";
    private string  _formDesc = "";

    // API Key banner
    private bool   _apiKeyVisible;
    /// <summary>
    /// Holds the key from the latest create or regenerate call; it is displayed only while
    /// `_apiKeyVisible` is true.
    /// </summary>
    private string _newApiKey = "";
    /// <summary>
    /// True for the two-second window in `CopyApiKey`, and switches the copy button label.
    /// </summary>
    private bool   _copied;

    // ── Layout ────────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants that the diff uses to match frames across renders,
        // and they must stay unique across all helper methods. This method uses 0–3, the header
        // 4–26, the form 27–66, the banner 67–85, the status branches 86–90 and the list 91–140.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Runners — TalvaTor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        RenderHeader(builder);

        if (_formVisible)   RenderForm(builder);
        if (_apiKeyVisible) RenderApiKeyBanner(builder);

        // The form and key banner are drawn above whichever of these four states applies, so they
        // stay visible during a reload.
        if (_loading)
        {
            builder.AddMarkupContent(86, "<p class=\"loading\">Loading…</p>");
        }
        else if (_error != null)
        {
            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "error-msg");
            builder.AddContent(89, _error);
            builder.CloseElement();
        }
        else if (_runners!.Count == 0)
        {
            builder.AddMarkupContent(90,
                "<p class=\"loading\">No runners registered. Use <code>dotnet run -- --setup</code> in TalvaTor.Runner.</p>");
        }
        else
        {
            RenderRunnerList(builder);
        }
    }

    /// <summary>
    /// The subtitle with counts appears only after `_runners` has been set, so it is absent during
    /// the first load and after a failed first load.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");

        builder.OpenElement(6, "div");
        builder.AddMarkupContent(7, "<h2>Runners</h2>");
        if (_runners != null)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "page-subtitle");
            builder.AddContent(10, _runners.Count);
            builder.AddMarkupContent(11, " runner(s) — ");
            // Online is counted through `EffectiveStatus`, so busy runners are excluded. For
            // example, three runners where one is busy, one was seen 30 seconds ago and one 5
            // minutes ago render as "3 runner(s) — 1 online".
            builder.AddContent(12, _runners.Count(r => EffectiveStatus(r) == "online"));
            builder.AddContent(13, " online");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "header-actions");

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn");
        // Refresh calls `LoadAsync` directly; its `StartPolling` call returns at once if a loop is
        // already running.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(20, "disabled", _loading);
        builder.AddMarkupContent(21, "↻");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n        ");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn bot-import-btn");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddForm));
        builder.AddContent(26, "+ Add Runner");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "import-panel");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "style", "margin-bottom:14px;font-size:15px;font-weight:600");
        builder.AddContent(31, _formTitle);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n        ");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "import-row");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "import-field");
        builder.AddMarkupContent(37, "<label>Name</label>\n                ");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "placeholder", "E.g.: PC-RH");
        // This is the hand-written form of a two-way bind. The binder writes the field on the
        // browser's change event, and `SetUpdatesAttributeName` marks `value` as the attribute the
        // browser changes.
        builder.AddAttribute(40, "value", BindConverter.FormatValue(_formName));
        builder.AddAttribute(41, "onchange",
            EventCallback.Factory.CreateBinder(this, value => _formName = value, _formName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n            ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "import-field");
        builder.AddMarkupContent(45, "<label>Description</label>\n                ");
        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "placeholder", "Optional description");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_formDesc));
        builder.AddAttribute(49, "onchange",
            EventCallback.Factory.CreateBinder(this, value => _formDesc = value, _formDesc));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(50, "\n        ");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "import-footer");
        // The error span is rendered only while `_formError` is set, and it comes before the
        // buttons in the footer.
        if (_formError != null)
        {
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "error-msg");
            builder.AddAttribute(55, "style", "margin:0;flex:1");
            builder.AddContent(56, _formError);
            builder.CloseElement();
        }

        builder.OpenElement(57, "button");
        builder.AddAttribute(58, "class", "btn");
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
        builder.AddContent(60, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n            ");

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "btn bot-import-btn");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveForm));
        // Disabling Save while `_busy` is true keeps a second POST or PUT from starting before the
        // first returns.
        builder.AddAttribute(65, "disabled", _busy);
        builder.AddContent(66, "Save");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderApiKeyBanner(RenderTreeBuilder builder)
    {
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "apikey-banner");
        builder.AddMarkupContent(69,
            "<div class=\"apikey-title\">⚠ Copy the API Key — it won't be shown again</div>\n        ");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "apikey-row");

        builder.OpenElement(72, "code");
        builder.AddAttribute(73, "class", "apikey-value");
        builder.AddContent(74, _newApiKey);
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n            ");

        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "btn btn-sm apikey-copy-btn");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyApiKey));
        builder.AddAttribute(79, "title", "Copy to clipboard");
        builder.AddContent(80, _copied ? "✓ Copied" : "📋 Copy");
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n            ");

        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "class", "btn btn-sm");
        // The Got it button hides the banner and resets `_copied` so that the next key starts with
        // the Copy label; `_newApiKey` keeps its old value until replaced.
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _apiKeyVisible = false;
            _copied        = false;
        }));
        builder.AddContent(85, "Got it");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRunnerList(RenderTreeBuilder builder)
    {
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "runner-list");

        // The foreach variable is fresh on each iteration, so each button's lambda acts on its own
        // runner. The loop body reuses the same sequence numbers on every pass.
        foreach (var r in _runners!)
        {
            // Computed once per card so that the badge class and its label agree.
            var status = EffectiveStatus(r);

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "runner-card");

            builder.OpenElement(95, "span");
            builder.AddAttribute(96, "class", "badge " + StatusClass(status));
            builder.AddAttribute(97, "style", "flex-shrink:0;align-self:center");
            builder.AddContent(98, Capitalize(status));
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n                ");

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "runner-info");
            builder.OpenElement(102, "strong");
            builder.AddAttribute(103, "class", "runner-name");
            builder.AddContent(104, r.Name);
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n                    ");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "runner-meta");
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "text-muted mono");
            builder.AddContent(110, r.Hostname ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n                        ");
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "text-muted");
            builder.AddContent(114, r.Platform ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n                        ");
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "text-muted");
            builder.AddContent(118, LastSeenLabel(r));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n                ");

            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "runner-btns");

            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "icon-btn runner-icon-btn");
            builder.AddAttribute(124, "title", "Regenerate API Key");
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RegenerateKey(r.Id)));
            builder.AddAttribute(126, "disabled", _busy);
            builder.AddMarkupContent(127, "🔑");
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n                    ");

            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "class", "icon-btn runner-icon-btn");
            builder.AddAttribute(131, "title", "Edit");
            // The edit button copies this runner's current fields into the form, and the poll loop
            // can replace `_runners` while the form is open without touching them.
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditRunner(r)));
            builder.AddMarkupContent(133, "⚙");
            builder.CloseElement();
            builder.AddMarkupContent(134, "\n                    ");

            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "class", "icon-btn runner-icon-btn icon-btn-danger");
            builder.AddAttribute(137, "title", "Delete");
            builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRunner(r.Id)));
            builder.AddAttribute(139, "disabled", _busy);
            builder.AddMarkupContent(140, "✕");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance and performs the first load, which also starts polling.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Cancelling the token makes the pending `Task.Delay` in `PollLoop` throw, which the loop's
    /// outer catch absorbs before it ends.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _disposed = true;
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Used for the initial load, the refresh button and after a successful save. On failure
    /// `_error` replaces the list view, but `_runners` keeps its last value for the header count.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error   = null;
        try
        {
            _runners = await Http.GetFromJsonAsync<List<RunnerItem>>("api/runners");
            // Polling starts only after a successful fetch, so a failed first load leaves no loop
            // running until a later load succeeds.
            StartPolling();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally { _loading = false; }
    }

    private void StartPolling()
    {
        // This guard allows only one loop at a time and no new loop after disposal.
        if (_pollCts != null || _disposed) return;
        _pollCts = new CancellationTokenSource();
        // The task is not awaited; `PollLoop` catches everything itself, so nothing escapes
        // unobserved.
        _ = PollLoop(_pollCts.Token);
    }

    private async Task PollLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Waiting comes first, so the first refetch happens ten seconds after the load
                // that started the loop.
                await Task.Delay(10_000, ct);
                List<RunnerItem>? updated;
                try { updated = await Http.GetFromJsonAsync<List<RunnerItem>>("api/runners", ct); }
                catch (Exception) when (!ct.IsCancellationRequested) { continue; }
                // A null body keeps the previous list instead of blanking the page.
                if (updated != null) _runners = updated;
                // The loop runs outside any UI event, so the re-render must be marshalled through
                // `InvokeAsync` onto the renderer's context.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch { }
        finally { _pollCts = null; }
    }

    // ── Form ──────────────────────────────────────────────────────────────────

    private void ShowAddForm()
    {
        // Resetting `_editingId` to null is what makes `SaveForm` POST instead of PUT.
        _editingId   = null;
        _formTitle   = "Add Runner";
        _formName    = _formDesc = "";
        _formError   = null;
        _formVisible = true;
    }

    private void EditRunner(RunnerItem r)
    {
        _editingId   = r.Id;
        _formTitle   = "Edit Runner";
        _formName    = r.Name;
        // A null description becomes an empty string because the input and the `Trim` call in
        // `SaveForm` both expect a string.
        _formDesc    = r.Description ?? "";
        _formError   = null;
        _formVisible = true;
    }

    private void CancelForm()
    {
        // The field values are left as they are; `ShowAddForm` and `EditRunner` overwrite them on
        // the next open.
        _formVisible = false;
        _formError   = null;
    }

    private async Task SaveForm()
    {
        // A name made only of whitespace is rejected. Otherwise both fields are trimmed before
        // sending, so " PC-RH " is saved as "PC-RH".
        if (string.IsNullOrWhiteSpace(_formName)) { _formError = "Name is required."; return; }

        _busy      = true;
        _formError = null;

        try
        {
            if (_editingId == null)
            {
                var resp = await Http.PostAsJsonAsync(
                    "api/runners",
                    new { name = _formName.Trim(), description = _formDesc.Trim() });

                if (resp.IsSuccessStatusCode)
                {
                    var result = await resp.Content.ReadFromJsonAsync<CreateResult>();
                    // The banner opens only when the response carries a non-empty key. The form
                    // still closes and the list reloads either way.
                    if (result?.ApiKey is { Length: > 0 })
                    {
                        _newApiKey    = result.ApiKey;
                        _apiKeyVisible = true;
                    }
                    _formVisible = false;
                    await LoadAsync();
                }
                else
                {
                    // A non-success status keeps the form open with the numeric code, for example
                    // "Failed (409)."
                    _formError = $"Failed ({(int)resp.StatusCode}).";
                }
            }
            else
            {
                var resp = await Http.PutAsJsonAsync(
                    $"api/runners/{_editingId}",
                    new { name = _formName.Trim(), description = _formDesc.Trim() });

                if (resp.IsSuccessStatusCode)
                {
                    _formVisible = false;
                    await LoadAsync();
                }
                else
                {
                    _formError = $"Failed ({(int)resp.StatusCode}).";
                }
            }
        }
        catch (Exception ex) { _formError = ex.Message; }
        finally { _busy = false; }
    }

    // ── Actions ───────────────────────────────────────────────────────────────

    private async Task DeleteRunner(string id)
    {
        // The name is looked up only for the confirm text, and falls back to "this runner" if the
        // id is no longer in the list.
        var name = _runners?.FirstOrDefault(r => r.Id == id)?.Name ?? "this runner";
        // Calls the browser's `confirm` through JS interop; cancelling returns false and nothing
        // is sent.
        var ok   = await JS.InvokeAsync<bool>("confirm",
            $"Delete runner \"{name}\"?\n\nAll pending jobs will be removed.");
        if (!ok) return;

        // `_busy` is set only after confirmation, so other buttons stay enabled while the dialog
        // is open.
        _busy = true;
        try
        {
            // The row is removed locally only when the server confirms the delete.
            var resp = await Http.DeleteAsync($"api/runners/{id}");
            if (resp.IsSuccessStatusCode) _runners?.RemoveAll(r => r.Id == id);
        }
        catch { }
        finally { _busy = false; }
    }

    /// <summary>
    /// POSTs with no body and shows the returned key in the same banner as a new runner. The list
    /// is not reloaded, and errors leave the page unchanged.
    /// </summary>
    private async Task RegenerateKey(string id)
    {
        _busy = true;
        try
        {
            var resp = await Http.PostAsync($"api/runners/{id}/regenerate-key", null);
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<RegenerateResult>();
                if (result?.ApiKey is { Length: > 0 })
                {
                    _newApiKey    = result.ApiKey;
                    _apiKeyVisible = true;
                }
            }
        }
        catch { }
        finally { _busy = false; }
    }

    private async Task CopyApiKey()
    {
        try
        {
            // Writes through the browser Clipboard API; if that call throws, `_copied` stays false
            // and the label does not change.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", _newApiKey);
            _copied = true;
            await Task.Delay(2000);
            _copied = false;
        }
        catch { }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string EffectiveStatus(RunnerItem r)
    {
        // A server status of "busy" in any letter case wins. Otherwise a runner is online if
        // `LastSeenAt` is within two minutes of `UtcNow`: seen 90 seconds ago gives online and 3
        // minutes ago gives offline. A null `LastSeenAt` compares false, so it gives offline.
        if (r.Status?.ToLower() == "busy") return "busy";
        var cutoff = DateTime.UtcNow.AddMinutes(-2);
        return r.LastSeenAt >= cutoff ? "online" : "offline";
    }

    /// <summary>
    /// Converts the timestamp to local time and formats it as day/month and 24-hour hour:minute.
    /// </summary>
    private static string LastSeenLabel(RunnerItem r) =>
        r.LastSeenAt is null
            ? "Never seen"
            : $"Last heartbeat: {r.LastSeenAt.Value.ToLocalTime():dd/MM HH:mm}";

    /// <summary>
    /// Matching is case-insensitive, and any other or null status falls back to the gray badge.
    /// </summary>
    private static string StatusClass(string? s) => s?.ToLower() switch
    {
        "online"  => "badge-green",
        "busy"    => "badge-yellow",
        "offline" => "badge-gray",
        _         => "badge-gray",
    };

    /// <summary>
    /// Upper-cases only the first character, so "online" becomes "Online" and a one-letter string
    /// becomes that letter upper-cased. A null or empty string becomes "Unknown".
    /// </summary>
    private static string Capitalize(string? s) =>
        string.IsNullOrEmpty(s) ? "Unknown" : char.ToUpper(s[0]) + s[1..];

    // ── Inner types ───────────────────────────────────────────────────────────

    private record RunnerItem(
        string    Id,
        string    Name,
        string?   Description,
        string?   WorkspaceId,
        string?   Status,
        string?   Hostname,
        string?   Platform,
        DateTime? LastSeenAt,
        int       Port);

    /// <summary>
    /// Of the create response, only `ApiKey` is read; the list is refetched to pick up the new
    /// runner.
    /// </summary>
    private record CreateResult(string Id, string Name, string ApiKey, string? WorkspaceId);
    /// <summary>
    /// This record binds only the key from the regenerate response.
    /// </summary>
    private record RegenerateResult(string ApiKey);
}
