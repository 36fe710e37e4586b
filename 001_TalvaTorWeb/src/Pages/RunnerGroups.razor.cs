/*
 * Renders the runner groups page: a list of groups with per-member status badges, an online count
 * per group, and a create/edit panel for users whose role ranks high enough. On start it fetches
 * the caller's role, then loads groups and runners with two GETs. After the first successful load,
 * a background loop refreshes both lists every 10 seconds until the component is disposed. The
 * form stages a desired member list next to a snapshot of the members the group had when the form
 * opened. SaveForm writes name and description first, then turns the difference between the two
 * sets into individual add and remove calls. The _busy flag is shared by the save, delete and
 * remove handlers.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages;

[Authorize]
[Route("/runner-groups")]
public class RunnerGroups : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Stays null until the first successful load. After that, the render path and the poll loop
    /// replace the whole list rather than editing it in place.
    /// </summary>
    private List<RunnerGroupItem>? _groups;
    /// <summary>
    /// All runners in the workspace. The form uses this list for its dropdown and to look up names
    /// and statuses of staged member ids.
    /// </summary>
    private List<RunnerItem>? _runners;
    /// <summary>
    /// Starts true, so the first render shows "Loading…" before any fetch has finished.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    /// <summary>
    /// Kept apart from _error so a failed delete shows above the list without hiding the list.
    /// </summary>
    private string? _deleteError;
    /// <summary>
    /// Set while a mutating request is in flight. It disables the Save, Delete and remove buttons.
    /// </summary>
    private bool _busy;

    // Mutations require Dev (level 3) and above.
    private string _role = "";
    /// <summary>
    /// Example: "Dev" maps to 3, so mutation controls show. "Runner" maps to 2, so they stay
    /// hidden. An empty or unknown role maps to 0.
    /// </summary>
    private bool _canMutate => RoleLevel(_role) >= 3;

    /// <summary>
    /// When true, the create/edit panel renders above the list.
    /// </summary>
    private bool _formVisible;
    private string? _formError;
    /// <summary>
    /// Set by ShowAddForm or EditGroup and shown as the panel heading.
    /// </summary>
    private string _formTitle = "Add Group";
    private string _formName = "";
    private string _formDesc = "";
    // Desired member set for the open form (the card-mutation member API is add+remove, not wholesale replacement)
    private List<string> _formMemberIds = new();
    private string _formAddRunnerId = "";
    /// <summary>
    /// Null means the form creates a new group; otherwise it holds the id of the group being
    /// edited. SaveForm picks its branch on this value.
    /// </summary>
    private string? _editingId;
    // Member ids the group had on the server when the form opened
    private HashSet<string> _formOriginalMemberIds = new();

    /// <summary>
    /// Sequence numbers are fixed per source position, and that includes positions inside loops.
    /// The renderer diffs on them, so new markup needs fresh numbers and existing ones must not be
    /// reused at a different position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Runner Groups — TalvaTor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.OpenElement(6, "div");
        builder.AddMarkupContent(7, "<h2>Runner Groups</h2>");
        if (_groups is not null)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "page-subtitle");
            builder.AddContent(10, _groups.Count);
            builder.AddContent(11, " group(s)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n    ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "header-actions");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn");
        // The refresh button reruns the full load and stays disabled while a load is running.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(18, "disabled", _loading);
        builder.AddMarkupContent(19, "↻");
        builder.CloseElement();
        if (_canMutate)
        {
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "btn bot-import-btn");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddForm));
            builder.AddContent(23, "+ Add Group");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_formVisible)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "import-panel");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "style", "margin-bottom:14px;font-size:15px;font-weight:600");
            builder.AddContent(28, _formTitle);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n        ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "import-row");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "import-field");
            builder.AddMarkupContent(34, "<label>Name</label>\n                ");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "placeholder", "E.g.: Invoicing Pool");
            // Hand-written two-way binding: the value is formatted into the input, and the
            // onchange binder writes the edited text back into the field.
            builder.AddAttribute(37, "value", BindConverter.FormatValue(_formName));
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => _formName = value!, _formName));
            // Marks "value" as updated by the event above, so a re-render does not overwrite what
            // the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n            ");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "import-field");
            builder.AddMarkupContent(42, "<label>Description</label>\n                ");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "placeholder", "Optional description");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(_formDesc));
            builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, value => _formDesc = value!, _formDesc));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n        ");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "style", "margin-top:14px");
            builder.AddMarkupContent(50, "<label style=\"font-size:12px;color:var(--text-muted);display:block;margin-bottom:6px\">Members</label>\n            ");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "hf-group");
            builder.AddAttribute(53, "style", "margin-bottom:10px");
            builder.OpenElement(54, "select");
            builder.AddAttribute(55, "class", "filter-select");
            // The select follows _formAddRunnerId. When AddFormMember resets it to an empty
            // string, the placeholder option shows again.
            builder.AddAttribute(56, "value", _formAddRunnerId);
            builder.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRunnerSelectChanged));
            builder.AddAttribute(58, "style", "flex:1");
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value");
            builder.AddMarkupContent(61, "— Select runner —");
            builder.CloseElement();
            // Runners already staged in the form are left out, so the same id cannot be picked
            // twice from the dropdown.
            foreach (var r in AvailableRunnersForForm())
            {
                builder.OpenElement(62, "option");
                builder.AddAttribute(63, "value", r.Id);
                builder.AddContent(64, r.Name);
                builder.AddContent(65, " ");
                // Filled dot for runners whose effective status is online; busy and offline
                // runners both get the hollow dot.
                builder.AddContent(66, EffectiveStatusIsOnline(r) ? "●" : "○");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n                ");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn");
            builder.AddAttribute(70, "style", "height:30px;font-size:12px");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFormMember));
            // Add stays disabled until a runner is chosen.
            builder.AddAttribute(72, "disabled", string.IsNullOrEmpty(_formAddRunnerId));
            builder.AddContent(73, "Add");
            builder.CloseElement();
            builder.CloseElement();

            if (_formMemberIds.Count == 0)
            {
                builder.AddMarkupContent(74, "<p class=\"loading\" style=\"margin:0\">No members selected yet.</p>");
            }
            else
            {
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "style", "display:flex;flex-direction:column;gap:6px");
                foreach (var runnerId in _formMemberIds)
                {
                    // A staged id may be missing from _runners, for example after a refresh drops
                    // that runner. It then renders with an "Unknown" badge and its raw id.
                    var runner = _runners?.FirstOrDefault(x => x.Id == runnerId);
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "style", "display:flex;align-items:center;gap:10px;padding:6px 10px;border:1px solid var(--border);border-radius:6px");
                    builder.OpenElement(79, "span");
                    builder.AddAttribute(80, "class", "badge " + (runner is not null && EffectiveStatusIsOnline(runner) ? "badge-green" : "badge-gray"));
                    builder.AddAttribute(81, "style", "flex-shrink:0");
                    builder.AddContent(82, runner is not null ? Capitalize(EffectiveStatus(runner)) : "Unknown");
                    builder.CloseElement();
                    builder.AddMarkupContent(83, "\n                            ");
                    builder.OpenElement(84, "span");
                    builder.AddAttribute(85, "style", "flex:1;font-size:13px");
                    builder.AddContent(86, runner?.Name ?? runnerId);
                    builder.CloseElement();
                    builder.AddMarkupContent(87, "\n                            ");
                    builder.OpenElement(88, "button");
                    builder.AddAttribute(89, "class", "icon-btn runner-icon-btn icon-btn-danger");
                    builder.AddAttribute(90, "title", "Remove");
                    // Each pass of the foreach gets its own runnerId, so each remove button
                    // targets its own row.
                    builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFormMember(runnerId)));
                    builder.AddMarkupContent(92, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(93, "\n\n        ");

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "import-footer");
            if (_formError is not null)
            {
                builder.OpenElement(96, "span");
                builder.AddAttribute(97, "class", "error-msg");
                builder.AddAttribute(98, "style", "margin:0;flex:1");
                builder.AddContent(99, _formError);
                builder.CloseElement();
            }
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "class", "btn");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(103, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n            ");
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "class", "btn bot-import-btn");
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveForm));
            // Blocks a second Save while one is still running.
            builder.AddAttribute(108, "disabled", _busy);
            builder.AddContent(109, "Save");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered before the loading and error checks, so a delete failure stays visible across
        // reloads.
        if (_deleteError is not null)
        {
            builder.OpenElement(110, "p");
            builder.AddAttribute(111, "class", "error-msg");
            builder.AddContent(112, _deleteError);
            builder.CloseElement();
        }

        // The early returns below stop the list from rendering. The header, the form and any
        // delete error were already emitted above them.
        if (_loading)
        {
            builder.AddMarkupContent(113, "<p class=\"loading\">Loading…</p>");
            return;
        }
        if (_error is not null)
        {
            builder.OpenElement(114, "p");
            builder.AddAttribute(115, "class", "error-msg");
            builder.AddContent(116, _error);
            builder.CloseElement();
            return;
        }
        // Reaching this point means the last load finished and set no error, so the list is
        // treated as non-null.
        if (_groups!.Count == 0)
        {
            builder.AddMarkupContent(117, "<p class=\"loading\">No runner groups yet. Create one to dispatch jobs across a pool of runners.</p>");
            return;
        }

        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "runner-list");
        foreach (var g in _groups)
        {
            // Counts members whose effective status is exactly "online". Busy members are not
            // counted, so a group with one busy and one online member shows "1 of 2".
            var online = g.Members.Count(EffectiveStatusIsOnline);
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "runner-card");
            builder.AddAttribute(122, "style", "flex-direction:column;align-items:stretch;gap:10px");
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "style", "display:flex;align-items:center;gap:10px");
            builder.OpenElement(125, "span");
            builder.AddAttribute(126, "class", "badge " + (online > 0 ? "badge-green" : "badge-gray"));
            builder.AddAttribute(127, "style", "flex-shrink:0");
            builder.AddContent(128, online);
            builder.AddContent(129, " of ");
            builder.AddContent(130, g.Members.Count);
            builder.AddMarkupContent(131, " online\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(132, "\n                    ");
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "runner-info");
            builder.OpenElement(135, "strong");
            builder.AddAttribute(136, "class", "runner-name");
            builder.AddContent(137, g.Name);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(g.Description))
            {
                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "runner-meta");
                builder.OpenElement(140, "span");
                builder.AddAttribute(141, "class", "text-muted");
                builder.AddContent(142, g.Description);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_canMutate)
            {
                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "runner-btns");
                builder.OpenElement(145, "button");
                builder.AddAttribute(146, "class", "icon-btn runner-icon-btn");
                builder.AddAttribute(147, "title", "Edit");
                // Edit copies this group's current data into the form. Later poll refreshes do not
                // change the open form.
                builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditGroup(g)));
                builder.AddMarkupContent(149, "⚙");
                builder.CloseElement();
                builder.AddMarkupContent(150, "\n                            ");
                builder.OpenElement(151, "button");
                builder.AddAttribute(152, "class", "icon-btn runner-icon-btn icon-btn-danger");
                builder.AddAttribute(153, "title", "Delete");
                builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteGroup(g.Id)));
                builder.AddAttribute(155, "disabled", _busy);
                builder.AddMarkupContent(156, "✕");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (g.Members.Count == 0)
            {
                builder.AddMarkupContent(157, "<p class=\"loading\" style=\"margin:0\">No members yet.</p>");
            }
            else
            {
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "style", "display:flex;flex-direction:column;gap:6px");
                foreach (var m in g.Members)
                {
                    var status = EffectiveStatus(m);
                    builder.OpenElement(160, "div");
                    builder.AddAttribute(161, "style", "display:flex;align-items:center;gap:10px;padding:6px 10px;border:1px solid var(--border);border-radius:6px");
                    builder.OpenElement(162, "span");
                    builder.AddAttribute(163, "class", "badge " + StatusClass(status));
                    builder.AddAttribute(164, "style", "flex-shrink:0");
                    builder.AddContent(165, Capitalize(status));
                    builder.CloseElement();
                    builder.AddMarkupContent(166, "\n                                ");
                    builder.OpenElement(167, "span");
                    builder.AddAttribute(168, "style", "flex:1;font-size:13px");
                    builder.AddContent(169, m.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(170, "\n                                ");
                    builder.OpenElement(171, "span");
                    builder.AddAttribute(172, "class", "text-muted mono");
                    builder.AddAttribute(173, "style", "font-size:12px");
                    builder.AddContent(174, m.Hostname ?? "—");
                    builder.CloseElement();
                    if (_canMutate)
                    {
                        builder.OpenElement(175, "button");
                        builder.AddAttribute(176, "class", "icon-btn runner-icon-btn icon-btn-danger");
                        builder.AddAttribute(177, "title", "Remove from group");
                        // Unlike the form, this removes the member on the server right away and
                        // then reloads.
                        builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMember(g.Id, m.Id)));
                        builder.AddAttribute(179, "disabled", _busy);
                        builder.AddMarkupContent(180, "✕");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// If the role lookup fails or returns nothing, _role stays empty. Its level is then 0 and the
    /// page is read-only.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var me = await Http.GetFromJsonAsync<MeDto>("api/auth/me");
            if (me is not null) _role = me.Role;
        }
        catch { }
        await LoadAsync();
    }

    private CancellationTokenSource? _pollCts;
    private bool _disposed;

    /// <summary>
    /// Loads groups, then runners. If either call throws, the message goes to _error and polling is
    /// not started by this call.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            _groups = await Http.GetFromJsonAsync<List<RunnerGroupItem>>("api/runner-groups");
            _runners = await Http.GetFromJsonAsync<List<RunnerItem>>("api/runners");
            // Runs only after both lists have loaded. StartPolling itself ignores calls made while
            // a loop is already active.
            StartPolling();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private void StartPolling()
    {
        // The _pollCts check keeps a single loop running across repeated loads. The _disposed
        // check stops a load that finishes after disposal from starting a new loop.
        if (_pollCts is not null || _disposed) return;
        _pollCts = new CancellationTokenSource();
        // Fire-and-forget: the loop runs on its own, and all of its exceptions are caught inside
        // it.
        _ = PollLoop(_pollCts.Token);
    }

    private async Task PollLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Waits before the first fetch, because LoadAsync has just fetched both lists.
                // Cancelling the token ends the wait with an exception that the outer catch
                // absorbs.
                await Task.Delay(10000, ct);
                List<RunnerGroupItem>? freshGroups;
                List<RunnerItem>? freshRunners;
                try
                {
                    freshGroups = await Http.GetFromJsonAsync<List<RunnerGroupItem>>("api/runner-groups", ct);
                    freshRunners = await Http.GetFromJsonAsync<List<RunnerItem>>("api/runners", ct);
                }
                catch (Exception) when (!ct.IsCancellationRequested) { continue; }
                // A null body leaves the current list in place instead of blanking the page.
                if (freshGroups is not null) _groups = freshGroups;
                if (freshRunners is not null) _runners = freshRunners;
                // The loop runs outside any UI event, so the re-render is queued through
                // InvokeAsync on the component's dispatcher.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch { /* disposed */ }
        finally { _pollCts = null; }
    }

    public ValueTask DisposeAsync()
    {
        // Set before cancelling, so a load still running cannot restart polling through
        // StartPolling.
        _disposed = true;
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        return ValueTask.CompletedTask;
    }

    // ---- create / edit form ----

    private void ShowAddForm()
    {
        // A null editing id puts SaveForm in create mode. Both member collections start empty, so
        // every staged member becomes an add.
        _editingId = null;
        _formTitle = "Add Group";
        _formName = _formDesc = "";
        _formMemberIds = new List<string>();
        _formOriginalMemberIds = new HashSet<string>();
        _formAddRunnerId = "";
        _formError = null;
        _formVisible = true;
    }

    private void EditGroup(RunnerGroupItem g)
    {
        _editingId = g.Id;
        _formTitle = "Edit Group";
        _formName = g.Name;
        _formDesc = g.Description ?? "";
        // Two copies of the member ids: the list is edited by the form, while the set keeps the
        // server state for SaveForm's diff.
        _formMemberIds = g.Members.Select(m => m.Id).ToList();
        _formOriginalMemberIds = g.Members.Select(m => m.Id).ToHashSet();
        _formAddRunnerId = "";
        _formError = null;
        _formVisible = true;
    }

    private void CancelForm()
    {
        // Only hides the panel. Staged values stay until the next ShowAddForm or EditGroup call
        // resets them.
        _formVisible = false;
        _formError = null;
    }

    private async Task OnRunnerSelectChanged(ChangeEventArgs e)
    {
        // A null value from the event becomes an empty string, which keeps the Add button
        // disabled.
        _formAddRunnerId = e.Value?.ToString() ?? "";
        await Log($"OnRunnerSelectChanged: raw='{e.Value}' -> _formAddRunnerId='{_formAddRunnerId}'");
    }

    private async Task AddFormMember()
    {
        await Log($"AddFormMember called. _formAddRunnerId='{_formAddRunnerId}' before=[{string.Join(",", _formMemberIds)}] availableRunners=[{string.Join(",", AvailableRunnersForForm().Select(r => r.Id))}]");
        // An empty selection or a duplicate id is ignored. The selection is cleared either way.
        if (!string.IsNullOrEmpty(_formAddRunnerId) && !_formMemberIds.Contains(_formAddRunnerId))
            _formMemberIds.Add(_formAddRunnerId);
        _formAddRunnerId = "";
        await Log($"AddFormMember after=[{string.Join(",", _formMemberIds)}]");
    }

    private async Task RemoveFormMember(string runnerId)
    {
        await Log($"RemoveFormMember called. runnerId='{runnerId}' before=[{string.Join(",", _formMemberIds)}]");
        _formMemberIds.Remove(runnerId);
        await Log($"RemoveFormMember after=[{string.Join(",", _formMemberIds)}]");
    }

    private async Task Log(string msg)
    {
        // Writes to the browser console through JS interop with a fixed prefix. Every form handler
        // awaits it before and after changing state.
        await JS.InvokeVoidAsync("console.log", "[RunnerGroups] " + msg);
    }

    private async Task SaveForm()
    {
        // Guards against a second save starting while one is still running.
        if (_busy) return;
        _busy = true;
        await Log($"SaveForm start. editingId={_editingId ?? "(new)"} name='{_formName}' memberIds=[{string.Join(",", _formMemberIds)}]");
        // A blank name sets a form error and sends no request.
        if (string.IsNullOrWhiteSpace(_formName))
        {
            _formError = "Name is required.";
            _busy = false;
            await Log("Aborted: name is blank.");
            return;
        }
        _busy = true;
        _formError = null;
        try
        {
            if (_editingId is null)
            {
                // Create
                await Log("POST api/runner-groups ...");
                var res = await Http.PostAsJsonAsync("api/runner-groups", new { name = _formName.Trim(), description = _formDesc.Trim() });
                // The body is read as text so it can be logged, shown in an error, and parsed as
                // the created group.
                var node = await res.Content.ReadAsStringAsync();
                await Log($"POST api/runner-groups -> {(int)res.StatusCode} {res.StatusCode}: {node}");
                if (!res.IsSuccessStatusCode)
                {
                    _formError = $"Failed to create group ({(int)res.StatusCode}): {node}";
                    return;
                }
                // Web defaults give camelCase, case-insensitive property matching, the same
                // defaults the GetFromJson calls use.
                var created = System.Text.Json.JsonSerializer.Deserialize<RunnerGroupItem>(node, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
                if (created is null)
                {
                    _formError = "Group created but response could not be parsed.";
                    await Log("Failed to deserialize created group response.");
                    return;
                }
                // From here on the form holds the new group's id. If a member add fails, the panel
                // stays open in edit mode, so the next Save takes the update branch.
                _editingId = created.Id;

                foreach (var runnerId in _formMemberIds)
                {
                    await Log($"POST api/runner-groups/{created.Id}/members runnerId={runnerId} ...");
                    var mr = await Http.PostAsJsonAsync($"api/runner-groups/{created.Id}/members", new { runnerId });
                    var mm = await mr.Content.ReadAsStringAsync();
                    await Log($"  -> {(int)mr.StatusCode} {mr.StatusCode}: {mm}");
                    if (!mr.IsSuccessStatusCode)
                    {
                        _formError = $"Group created, but failed to add member {runnerId} ({(int)mr.StatusCode}): {mm}";
                        await LoadAsync();
                        return;
                    }
                    // Records each member that was added. Example: staged [a, b, c] and adding b
                    // fails, so the snapshot becomes {a}. A second Save then sends a PUT and adds
                    // only b and c.
                    _formOriginalMemberIds.Add(runnerId);
                }
            }
            else
            {
                // Edit: update name/description
                await Log($"PUT api/runner-groups/{_editingId} ...");
                var res = await Http.PutAsJsonAsync($"api/runner-groups/{_editingId}", new { name = _formName.Trim(), description = _formDesc.Trim() });
                var node = await res.Content.ReadAsStringAsync();
                await Log($"PUT api/runner-groups/{_editingId} -> {(int)res.StatusCode} {res.StatusCode}: {node}");
                if (!res.IsSuccessStatusCode)
                {
                    _formError = $"Failed to update group ({(int)res.StatusCode}): {node}";
                    return;
                }

                // Reconcile membership diff against the member list we loaded when the form opened
                var current = new HashSet<string>(_formOriginalMemberIds);
                var desired = _formMemberIds.ToHashSet();
                await Log($"Member diff: current=[{string.Join(",", current)}] desired=[{string.Join(",", desired)}]");

                // Adds run before removes. Example: snapshot {a, b} and staged {b, c} give POST c,
                // then DELETE a.
                foreach (var add in desired.Except(current))
                {
                    await Log($"POST api/runner-groups/{_editingId}/members runnerId={add} ...");
                    var mr = await Http.PostAsJsonAsync($"api/runner-groups/{_editingId}/members", new { runnerId = add });
                    var mm = await mr.Content.ReadAsStringAsync();
                    await Log($"  -> {(int)mr.StatusCode} {mr.StatusCode}: {mm}");
                    // The first failing call stops the rest of the diff. The list is reloaded, and
                    // the panel stays open with the error.
                    if (!mr.IsSuccessStatusCode)
                    {
                        _formError = $"Group updated, but failed to add member {add} ({(int)mr.StatusCode}): {mm}";
                        await LoadAsync();
                        return;
                    }
                }
                foreach (var rem in current.Except(desired))
                {
                    await Log($"DELETE api/runner-groups/{_editingId}/members/{rem} ...");
                    var mr = await Http.DeleteAsync($"api/runner-groups/{_editingId}/members/{rem}");
                    var mm = await mr.Content.ReadAsStringAsync();
                    await Log($"  -> {(int)mr.StatusCode} {mr.StatusCode}: {mm}");
                    if (!mr.IsSuccessStatusCode)
                    {
                        _formError = $"Group updated, but failed to remove member {rem} ({(int)mr.StatusCode}): {mm}";
                        await LoadAsync();
                        return;
                    }
                }
            }

            await Log("SaveForm: closing form and reloading list.");
            // Only reached when every request succeeded. The panel closes and the list reloads
            // from the server.
            _formVisible = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Network or parse exceptions keep the panel open with the message shown.
            _formError = ex.Message;
            await Log($"EXCEPTION: {ex}");
        }
        finally
        {
            // Runs on every exit path, including the early returns after a failed request.
            _busy = false;
        }
    }

    private async Task DeleteGroup(string id)
    {
        // Falls back to "this group" when the id is not in the loaded list.
        var name = _groups?.FirstOrDefault(g => g.Id == id)?.Name ?? "this group";
        // Uses the browser's confirm dialog. Cancelling returns before any state changes.
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete group \"{name}\"?")) return;
        _busy = true;
        _deleteError = null;
        try
        {
            var res = await Http.DeleteAsync($"api/runner-groups/{id}");
            // On success the group is dropped from the local list with no reload; the next poll
            // brings the server's list.
            if (res.IsSuccessStatusCode) _groups?.RemoveAll(g => g.Id == id);
            else
            {
                var body = await res.Content.ReadAsStringAsync();
                _deleteError = $"Failed to delete group ({(int)res.StatusCode}): {body}";
            }
        }
        catch (Exception ex) { _deleteError = ex.Message; }
        finally { _busy = false; }
    }

    private async Task RemoveMember(string groupId, string runnerId)
    {
        _busy = true;
        try
        {
            // The reload that follows makes the card show the server's membership after the call.
            await Http.DeleteAsync($"api/runner-groups/{groupId}/members/{runnerId}");
            await LoadAsync();
        }
        catch { }
        finally { _busy = false; }
    }

    /// <summary>
    /// Treats a null runner list as empty, so the dropdown then shows only the placeholder.
    /// </summary>
    private List<RunnerItem> AvailableRunnersForForm()
        => (_runners ?? new()).Where(r => !_formMemberIds.Contains(r.Id)).ToList();

    /// <summary>
    /// Exact, case-sensitive match on role names. Any other string ranks 0.
    /// </summary>
    private static int RoleLevel(string role) => role switch
    {
        "Monitor" => 1,
        "Runner" => 2,
        "Dev" => 3,
        "Admin" => 4,
        "Owner" => 5,
        _ => 0,
    };

    // A runner last seen more than 2 minutes ago is displayed as offline, unless its status is busy
    private const int OnlineThresholdMinutes = 2;
    /// <summary>
    /// Examples: status "Busy" in any letter case gives "busy" whatever the last-seen time. Last
    /// seen 90 seconds ago gives "online". Last seen 3 minutes ago, or never, gives "offline".
    /// LastSeenAt is compared with DateTime.UtcNow.
    /// </summary>
    private static string EffectiveStatus(RunnerItem r)
    {
        if (r.Status?.ToLower() == "busy") return "busy";
        if (r.LastSeenAt is not null && r.LastSeenAt.Value >= DateTime.UtcNow.AddMinutes(-OnlineThresholdMinutes)) return "online";
        return "offline";
    }
    private static bool EffectiveStatusIsOnline(RunnerItem r) => EffectiveStatus(r) == "online";

    /// <summary>
    /// Any status outside the three known values, including null, falls back to the gray badge.
    /// </summary>
    private static string StatusClass(string? s) => s?.ToLower() switch
    {
        "online" => "badge-green",
        "busy" => "badge-yellow",
        "offline" => "badge-gray",
        _ => "badge-gray",
    };

    /// <summary>
    /// "online" becomes "Online". Null or empty input becomes "Unknown". Only the first character
    /// changes.
    /// </summary>
    private static string Capitalize(string? s) =>
        string.IsNullOrEmpty(s) ? "Unknown" : char.ToUpper(s[0]) + s[1..];

    /// <summary>
    /// Shape of a group in the API's JSON. Members come embedded, so card badges use the group
    /// payload, while the form uses the separate runner list.
    /// </summary>
    private record RunnerGroupItem(
        string Id,
        string WorkspaceId,
        string Name,
        string? Description,
        DateTime CreatedAt,
        List<RunnerItem> Members);

    /// <summary>
    /// Status is the server's raw value. Display goes through EffectiveStatus, which combines it
    /// with LastSeenAt.
    /// </summary>
    private record RunnerItem(
        string Id,
        string Name,
        string? Description,
        string WorkspaceId,
        string Status,
        string? Hostname,
        string? Platform,
        DateTime? LastSeenAt,
        int Port);

    /// <summary>
    /// Only Role is read, to set what the page allows.
    /// </summary>
    private record MeDto(string Email, string? DisplayName, string WorkspaceId, string WorkspaceName, string Role);
}
