/*
 * Renders an authorized page that lists configuration assets from the api/assets endpoint, filters
 * them by group and lets the user create, edit and delete them. LoadAsync fetches the full list
 * into _assets, and RebuildGroups derives per-group counts from it. BuildRenderTree draws the
 * header, the group picker, the optional new-group and asset forms, and then the rows of the
 * selected group. The asset form POSTs or PUTs a payload and reloads everything on success, while
 * delete removes the row locally and rebuilds the groups without refetching. New groups exist only
 * in the client-side _groups list, and RebuildGroups keeps them across reloads even when they hold
 * no assets.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages;

/// <summary>
/// Requires an authenticated user before the router renders this component at /assets.
/// </summary>
[Authorize]
[Route("/assets")]
public class Assets : ComponentBase
{
    /// <summary>
    /// Only DeleteAsset uses this, to call the browser's window.confirm dialog.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Every request uses a relative URL such as api/assets, so this client needs a BaseAddress to
    /// resolve against.
    /// </summary>
    [Inject] private HttpClient Http { get; set; } = default!;

    // ── Data ──────────────────────────────────────────────────────────────────
    private List<AssetItem>? _assets;
    /// <summary>
    /// Seeded with GLOBAL so the picker and the form have a choice before the first load.
    /// RebuildGroups replaces the list but carries every existing name over, so entries are never
    /// dropped while the page is alive.
    /// </summary>
    private List<GroupEntry> _groups = new() { new GroupEntry("GLOBAL", 0) };
    /// <summary>
    /// Drives both the row filter and the badge. RebuildGroups falls back to the first group if
    /// this name is no longer in _groups.
    /// </summary>
    private string _selectedGroup = "GLOBAL";
    private string? _loadError;
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the loading text
    /// instead of an empty list.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set during both save and delete. Only the Save Asset button reads it, which disables that
    /// button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Holds the Id of the asset whose gear menu is open, or null. Every row compares against this
    /// single value, so at most one menu is open at a time.
    /// </summary>
    private string? _openMenuId;

    // ── New-group inline form ─────────────────────────────────────────────────
    private bool _newGroupVisible;
    private string _newGroupName = "";
    private string? _newGroupError;

    // ── Asset form state ──────────────────────────────────────────────────────
    private bool _formVisible;
    /// <summary>
    /// Null while creating a new asset. While editing it holds the asset Id, which switches
    /// SaveForm from POST to PUT and drops the Prod-required check.
    /// </summary>
    private string? _editingId;
    private string _formTitle = "New Asset";
    private string _formName = "";
    private string _formGroup = "GLOBAL";
    private bool _formIsCredential;
    private string _formValueProd = "";
    private string _formValueStaging = "";
    private string _formValueDev = "";
    private string _formDescription = "";
    private string? _formError;
    /// <summary>
    /// These three flags record whether the edited asset already had a value for each environment.
    /// A credential's inputs are left blank, so the flags decide whether a masked placeholder or
    /// the required/optional hint is shown.
    /// </summary>
    private bool _editHasProd;
    private bool _editHasStaging;
    private bool _editHasDev;

    // ── Rendering ─────────────────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers in this method are literal constants in source order, and the renderer
        // uses them to diff one tree against the next. Loop bodies reuse the same numbers on each
        // iteration. No keys are set on the rows, so rows are matched by position.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Assets — TalvaTor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // Header
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<div style=\"display:flex;align-items:center;gap:10px\"><span style=\"font-size:20px;color:#f59e0b\">⚙</span>\n        <h2>Assets</h2></div>\n    ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "header-actions");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn");
        // Refresh runs the full LoadAsync, which also closes any open gear menu.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        // Disabled while a load is running, so a second fetch can't be started from this button
        // meanwhile.
        builder.AddAttribute(12, "disabled", _loading);
        builder.AddMarkupContent(13, "↻");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn bot-import-btn");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddForm));
        builder.AddContent(18, "+ New Asset");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Load failures and delete failures share this message. It stays until the next LoadAsync
        // clears it.
        if (_loadError != null)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "error-msg");
            builder.AddContent(21, _loadError);
            builder.CloseElement();
        }

        // Group selector
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "style", "display:flex;align-items:center;gap:10px;margin-bottom:12px");
        // The count is looked up by name. If no entry matches the selected group, the header shows
        // 0 assets.
        var current = _groups.FirstOrDefault(g => g.Name == _selectedGroup);
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "style", "flex:1;position:relative;background:var(--bg-card);border:1px solid var(--border);\n                border-radius:8px;height:38px;display:flex;align-items:center;padding:0 12px;gap:10px");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "asset-group-badge");
        // The badge color comes from GroupColor, so it is consistent for a given name within the
        // running process.
        builder.AddAttribute(28, "style", "--gc:" + GroupColor(_selectedGroup) + ";pointer-events:none");
        builder.AddContent(29, _selectedGroup);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "style", "font-size:12px;color:var(--text-muted);pointer-events:none;flex:1");
        builder.AddContent(33, current?.Count ?? 0);
        builder.AddContent(34, " asset(s)");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n        ");
        builder.AddMarkupContent(36, "<span style=\"font-size:10px;color:var(--text-muted);pointer-events:none\">▾</span>\n        ");
        // The native select is transparent and stretched over the styled box, so a click anywhere
        // opens the dropdown while the badge and count stay visible. The spans use
        // pointer-events:none so clicks pass through them to the select.
        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "style", "position:absolute;inset:0;opacity:0;cursor:pointer;width:100%;height:100%;border:none");
        builder.AddAttribute(39, "value", BindConverter.FormatValue(_selectedGroup));
        // On change, the binder writes the chosen option value into _selectedGroup, and the next
        // render filters the list by it.
        builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, value => _selectedGroup = value, _selectedGroup));
        builder.SetUpdatesAttributeName("value");
        foreach (var group in _groups)
        {
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", group.Name);
            builder.AddContent(43, group.Name);
            builder.AddContent(44, " (");
            builder.AddContent(45, group.Count);
            builder.AddContent(46, " assets)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n    ");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "btn");
        builder.AddAttribute(50, "style", "height:38px;white-space:nowrap");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNewGroupForm));
        builder.AddContent(52, "+ New Group");
        builder.CloseElement();
        builder.CloseElement();

        // New group panel
        if (_newGroupVisible)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "import-panel");
            builder.AddAttribute(55, "style", "margin-bottom:12px");
            builder.AddMarkupContent(56, "<div style=\"margin-bottom:10px;font-size:13px;font-weight:600\">New Asset Group</div>\n        ");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "import-row");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "import-field");
            builder.AddMarkupContent(61, "<label>Group Name</label>\n                ");
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "placeholder", "E.g.: FINANCEIRO, PRODUCTION, DEV…");
            builder.AddAttribute(64, "style", "font-family:monospace;font-size:13px");
            // Bound to the change event, so _newGroupName updates when the input loses focus or
            // Enter is pressed, not on every keystroke.
            builder.AddAttribute(65, "value", BindConverter.FormatValue(_newGroupName));
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => _newGroupName = value, _newGroupName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n        ");
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "import-footer");
            if (_newGroupError != null)
            {
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "error-msg");
                builder.AddAttribute(72, "style", "margin:0;flex:1");
                builder.AddContent(73, _newGroupError);
                builder.CloseElement();
            }
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "class", "btn");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelNewGroup));
            builder.AddContent(77, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n            ");
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "btn bot-import-btn");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNewGroup));
            builder.AddContent(82, "Create");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Asset form panel
        if (_formVisible)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "import-panel");
            builder.AddAttribute(85, "style", "margin-bottom:12px");
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "style", "margin-bottom:14px;font-size:15px;font-weight:600");
            builder.AddContent(88, _formTitle);
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n\n        ");

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "import-row");
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "import-field");
            builder.AddMarkupContent(94, "<label>Name *</label>\n                ");
            builder.OpenElement(95, "input");
            builder.AddAttribute(96, "placeholder", "E.g.: API_KEY");
            builder.AddAttribute(97, "style", "font-family:monospace;font-size:13px;text-transform:uppercase");
            builder.AddAttribute(98, "value", BindConverter.FormatValue(_formName));
            builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, value => _formName = value, _formName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n            ");
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "import-field");
            builder.AddMarkupContent(103, "<label>Group *</label>\n                ");
            // Offers the same entries as the picker, including empty groups made with New Group,
            // so a new asset can be saved straight into one.
            builder.OpenElement(104, "select");
            builder.AddAttribute(105, "class", "bot-select");
            builder.AddAttribute(106, "value", BindConverter.FormatValue(_formGroup));
            builder.AddAttribute(107, "onchange", EventCallback.Factory.CreateBinder(this, value => _formGroup = value, _formGroup));
            builder.SetUpdatesAttributeName("value");
            foreach (var group in _groups)
            {
                builder.OpenElement(108, "option");
                builder.AddAttribute(109, "value", group.Name);
                builder.AddContent(110, group.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n            ");
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "import-field");
            builder.AddAttribute(114, "style", "display:flex;align-items:flex-end;flex:0 0 auto");
            builder.OpenElement(115, "label");
            builder.AddAttribute(116, "class", "chk-row");
            builder.AddAttribute(117, "style", "padding-bottom:8px");
            builder.OpenElement(118, "input");
            builder.AddAttribute(119, "type", "checkbox");
            // Toggling this only changes how the value inputs render, as a password type and with
            // masked placeholders. The typed values are sent either way.
            builder.AddAttribute(120, "checked", BindConverter.FormatValue(_formIsCredential));
            builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _formIsCredential = value, _formIsCredential));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(122, "\n                    Credential (mask)\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n\n        ");

            // Per-environment values
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "style", "display:flex;flex-direction:column;gap:6px;margin-bottom:12px");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "asset-env-row");
            builder.AddMarkupContent(128, "<span class=\"badge asset-env-badge\" style=\"background:rgba(248,81,73,0.15);color:#f85149\">PROD *</span>\n                ");
            builder.OpenElement(129, "input");
            builder.AddAttribute(130, "class", "asset-env-input");
            // The dots appear only when editing a credential that already had a Prod value. The
            // input is empty because EditAsset does not copy credential values into the form.
            builder.AddAttribute(131, "placeholder", _formIsCredential && _editHasProd ? "••••••••" : "Prod value (required)");
            builder.AddAttribute(132, "type", _formIsCredential ? "password" : "text");
            builder.AddAttribute(133, "value", BindConverter.FormatValue(_formValueProd));
            builder.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, value => _formValueProd = value, _formValueProd));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n            ");
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "asset-env-row");
            builder.AddMarkupContent(138, "<span class=\"badge asset-env-badge\" style=\"background:rgba(245,158,11,0.15);color:#f59e0b\">STAGING</span>\n                ");
            builder.OpenElement(139, "input");
            builder.AddAttribute(140, "class", "asset-env-input");
            builder.AddAttribute(141, "placeholder", _formIsCredential && _editHasStaging ? "••••••••" : "Staging value (optional — uses PROD if empty)");
            builder.AddAttribute(142, "type", _formIsCredential ? "password" : "text");
            builder.AddAttribute(143, "value", BindConverter.FormatValue(_formValueStaging));
            builder.AddAttribute(144, "onchange", EventCallback.Factory.CreateBinder(this, value => _formValueStaging = value, _formValueStaging));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n            ");
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "asset-env-row");
            builder.AddMarkupContent(148, "<span class=\"badge asset-env-badge\" style=\"background:rgba(34,197,94,0.15);color:#22c55e\">DEV</span>\n                ");
            builder.OpenElement(149, "input");
            builder.AddAttribute(150, "class", "asset-env-input");
            builder.AddAttribute(151, "placeholder", _formIsCredential && _editHasDev ? "••••••••" : "Dev value (optional — uses PROD if empty)");
            builder.AddAttribute(152, "type", _formIsCredential ? "password" : "text");
            builder.AddAttribute(153, "value", BindConverter.FormatValue(_formValueDev));
            builder.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(this, value => _formValueDev = value, _formValueDev));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(155, "\n\n        ");

            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "import-row");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "import-field");
            builder.AddMarkupContent(160, "<label>Description</label>\n                ");
            builder.OpenElement(161, "input");
            builder.AddAttribute(162, "placeholder", "E.g.: Financial system API key");
            builder.AddAttribute(163, "value", BindConverter.FormatValue(_formDescription));
            builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, value => _formDescription = value, _formDescription));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(165, "\n\n        ");

            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "import-footer");
            if (_formError != null)
            {
                builder.OpenElement(168, "span");
                builder.AddAttribute(169, "class", "error-msg");
                builder.AddAttribute(170, "style", "margin:0;flex:1");
                builder.AddContent(171, _formError);
                builder.CloseElement();
            }
            builder.OpenElement(172, "button");
            builder.AddAttribute(173, "class", "btn");
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(175, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(176, "\n            ");
            builder.OpenElement(177, "button");
            builder.AddAttribute(178, "class", "btn bot-import-btn");
            builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveForm));
            // _busy is also set while a delete runs, so this button is disabled then too.
            builder.AddAttribute(180, "disabled", _busy);
            builder.AddContent(181, "Save Asset");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Returning here hides the list during a load but keeps the header and any open forms that
        // were rendered above.
        if (_loading)
        {
            builder.AddMarkupContent(182, "<p class=\"loading\">Loading…</p>");
            return;
        }

        // Stays null if the first load fails or the endpoint returns JSON null. If a later load
        // fails, the earlier list is kept.
        if (_assets is null) return;

        // Asset list
        var visible = _assets.Where(a => a.Group == _selectedGroup).ToList();
        // Rows match their group by exact string equality. SaveForm uppercases group names, so
        // they line up with the uppercased names created by SaveNewGroup.
        if (visible.Count == 0)
        {
            builder.AddMarkupContent(183, "<div style=\"text-align:center;padding:48px 0\"><div style=\"font-size:36px;opacity:0.25\">⚙</div>\n            <p style=\"color:var(--text-muted);font-style:italic;margin-top:10px\">No assets in this group.</p></div>");
            return;
        }

        // This header uses the same three-column grid as each row (1fr 1fr 44px), so the labels
        // align with the name and value columns.
        builder.AddMarkupContent(184, "<div style=\"display:grid;grid-template-columns:1fr 1fr 44px;gap:12px;padding:4px 8px;margin-bottom:4px\"><span class=\"asset-col-hdr\">Name / Description</span>\n            <span class=\"asset-col-hdr\">Value</span></div>");
        foreach (var a in visible)
        {
            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "style", "border-bottom:1px solid var(--border);padding:10px 8px");
            builder.OpenElement(187, "div");
            builder.AddAttribute(188, "style", "display:grid;grid-template-columns:1fr 1fr 44px;gap:12px;align-items:center");

            builder.OpenElement(189, "div");
            builder.OpenElement(190, "span");
            builder.AddAttribute(191, "style", "font-weight:700;font-family:'SFMono-Regular',Consolas,monospace;font-size:13px");
            builder.AddContent(192, a.Name);
            builder.CloseElement();
            builder.AddMarkupContent(193, "\n                        ");
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "style", "display:flex;align-items:center;gap:5px;margin-top:4px;flex-wrap:wrap");
            // The PROD chip is drawn for every row. The STAGING and DEV chips follow the Has*
            // flags, not the value strings.
            builder.AddMarkupContent(196, "<span class=\"asset-env-chip\" style=\"background:rgba(248,81,73,0.15);color:#f85149\">PROD</span>");
            if (a.HasStagingValue)
                builder.AddMarkupContent(197, "<span class=\"asset-env-chip\" style=\"background:rgba(245,158,11,0.15);color:#f59e0b\">STAGING</span>");
            if (a.HasDevValue)
                builder.AddMarkupContent(198, "<span class=\"asset-env-chip\" style=\"background:rgba(34,197,94,0.15);color:#22c55e\">DEV</span>");
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(a.Description))
            {
                builder.OpenElement(199, "div");
                builder.AddAttribute(200, "style", "font-size:11px;color:var(--text-muted);margin-top:3px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap");
                builder.AddContent(201, a.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(202, "\n\n                    ");

            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "style", "display:flex;align-items:center;gap:8px;min-width:0");
            builder.OpenElement(205, "span");
            // A credential only gets a muted text color here. The ValueProd string received from
            // the API is printed as is.
            builder.AddAttribute(206, "style", "font-family:'SFMono-Regular',Consolas,monospace;font-size:12px;\n                                     color:" + (a.IsCredential ? "var(--text-muted)" : "var(--text)") + ";\n                                     overflow:hidden;text-overflow:ellipsis;white-space:nowrap;max-width:240px");
            // A null or empty ValueProd is shown as an em dash.
            builder.AddContent(207, string.IsNullOrEmpty(a.ValueProd) ? "—" : a.ValueProd);
            builder.CloseElement();
            if (a.IsCredential)
                builder.AddMarkupContent(208, "<span class=\"badge badge-purple\" style=\"flex-shrink:0\">Credential</span>");
            builder.CloseElement();
            builder.AddMarkupContent(209, "\n\n                    ");

            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "gear-wrap");
            builder.OpenElement(212, "button");
            builder.AddAttribute(213, "class", "icon-btn");
            builder.AddAttribute(214, "style", "width:38px;height:38px;font-size:17px");
            // Each foreach iteration has its own variable a, so every row's gear, Edit and Delete
            // handlers act on that row's asset.
            builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMenu(a.Id)));
            builder.AddMarkupContent(216, "⚙");
            builder.CloseElement();
            // The menu is rendered only under the row whose Id matches _openMenuId.
            if (_openMenuId == a.Id)
            {
                builder.OpenElement(217, "div");
                builder.AddAttribute(218, "class", "gear-menu");
                builder.OpenElement(219, "button");
                builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsset(a)));
                builder.AddContent(221, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(222, "\n                                <div class=\"gear-sep\"></div>\n                                ");
                builder.OpenElement(223, "button");
                builder.AddAttribute(224, "class", "menu-danger");
                // The name is passed only for the confirmation text. The actual delete goes by Id.
                builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsset(a.Id, a.Name)));
                builder.AddContent(226, "Delete");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    // ── Lifecycle ─────────────────────────────────────────────────────────────
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Called for the first load, by the refresh button and after each successful save. The finally
    /// block clears _loading on every path. Any exception becomes _loadError and leaves _assets
    /// unchanged. This includes a non-success status, which GetFromJsonAsync raises as
    /// HttpRequestException.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _loadError = null;
        // Clears any open menu, since its row may no longer be in the reloaded list.
        _openMenuId = null;
        try
        {
            _assets = await Http.GetFromJsonAsync<List<AssetItem>>("api/assets");
            RebuildGroups();
        }
        catch (Exception ex) { _loadError = ex.Message; }
        finally { _loading = false; }
    }

    private void RebuildGroups()
    {
        if (_assets is null) return;
        // Builds one entry per distinct Group value, holding that group's asset count.
        var fromAssets = _assets
            .GroupBy(a => a.Group)
            .Select(g => new GroupEntry(g.Key, g.Count()))
            .ToList();
        // Keep empty groups that the user created
        var empty = _groups.Where(g => fromAssets.All(fa => fa.Name != g.Name)).Select(g => g with { Count = 0 });
        // Sorts GLOBAL first and the rest by name. For example, DEV, GLOBAL and ALPHA become
        // GLOBAL, ALPHA, DEV. Given prior groups GLOBAL, DEV and FINANCE and assets only in GLOBAL
        // (2) and DEV (1), the result is GLOBAL 2, DEV 1, FINANCE 0.
        _groups = fromAssets.Concat(empty)
            .OrderBy(g => g.Name == "GLOBAL" ? 0 : 1)
            .ThenBy(g => g.Name).ToList();
        // Keeps the list non-empty so the _groups[0] access below is valid.
        if (_groups.Count == 0)
            _groups.Add(new GroupEntry("GLOBAL", 0));
        // If the selected group is no longer present, selection falls back to the first entry,
        // which is GLOBAL whenever GLOBAL exists.
        if (!_groups.Any(g => g.Name == _selectedGroup))
            _selectedGroup = _groups[0].Name;
    }

    // ── New group inline ──────────────────────────────────────────────────────
    private void ToggleNewGroupForm()
    {
        // Every toggle, opening or closing, clears the typed name and any error.
        _newGroupVisible = !_newGroupVisible;
        _newGroupName = "";
        _newGroupError = null;
    }

    private void CancelNewGroup()
    {
        _newGroupVisible = false;
        _newGroupName = "";
        _newGroupError = null;
    }

    /// <summary>
    /// Adds the group only to the local list and sends nothing to the server. The group survives
    /// reloads only because RebuildGroups keeps names that have no assets. For example, " finance "
    /// becomes FINANCE, which is then selected.
    /// </summary>
    private void SaveNewGroup()
    {
        var name = _newGroupName.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(name)) { _newGroupError = "Name is required."; return; }
        // The duplicate check runs on the normalized name, so finance and FINANCE collide.
        if (_groups.Any(g => g.Name == name)) { _newGroupError = "Group already exists."; return; }
        _groups.Add(new GroupEntry(name, 0));
        // Uses the same GLOBAL-first ordering as RebuildGroups, so the picker order matches either
        // way.
        _groups = _groups.OrderBy(g => g.Name == "GLOBAL" ? 0 : 1).ThenBy(g => g.Name).ToList();
        _selectedGroup = name;
        _newGroupVisible = false;
        _newGroupName = "";
        _newGroupError = null;
    }

    // ── Asset form ────────────────────────────────────────────────────────────
    private void ShowAddForm()
    {
        // Resets all form state, including the edit flags, so nothing from a previous edit carries
        // into a new asset. The group defaults to the one currently being viewed.
        _editingId = null;
        _formTitle = "New Asset";
        _formName = "";
        _formGroup = _selectedGroup;
        _formIsCredential = false;
        _formValueProd = _formValueStaging = _formValueDev = "";
        _formDescription = "";
        _formError = null;
        _editHasProd = _editHasStaging = _editHasDev = false;
        _formVisible = true;
        _openMenuId = null;
    }

    /// <summary>
    /// Prefills the form from the clicked row and closes its menu.
    /// </summary>
    private void EditAsset(AssetItem a)
    {
        _editingId = a.Id;
        _formTitle = "Edit Asset";
        _formName = a.Name;
        _formGroup = a.Group;
        _formIsCredential = a.IsCredential;
        // Credential values are left blank instead of copied from the row. The matching Has* flags
        // then show the masked placeholder.
        _formValueProd = a.IsCredential ? "" : a.ValueProd;
        _formValueStaging = a.IsCredential ? "" : a.ValueStaging;
        _formValueDev = a.IsCredential ? "" : a.ValueDev;
        _formDescription = a.Description;
        _formError = null;
        _editHasProd = a.HasProdValue;
        _editHasStaging = a.HasStagingValue;
        _editHasDev = a.HasDevValue;
        _formVisible = true;
        _openMenuId = null;
    }

    /// <summary>
    /// Hides the panel but keeps the field values. The next ShowAddForm or EditAsset overwrites
    /// them.
    /// </summary>
    private void CancelForm() { _formVisible = false; _formError = null; }

    /// <summary>
    /// Validates the form, builds a normalized payload, then POSTs to api/assets for a new asset or
    /// PUTs to api/assets/{id} for an edit. On success it closes the form and reloads the whole
    /// list, so counts and groups come from the server. On a non-success status it shows the code,
    /// such as Failed (409)., and leaves the form open.
    /// </summary>
    private async Task SaveForm()
    {
        if (string.IsNullOrWhiteSpace(_formName)) { _formError = "Name is required."; return; }
        // Prod is required only when creating. While editing, an empty Prod passes this check and
        // is sent as an empty string.
        if (string.IsNullOrWhiteSpace(_formValueProd) && _editingId is null)
        {
            _formError = "Prod value is required for new assets.";
            return;
        }

        // _busy is set before the first await so the render for this click already disables Save.
        // The finally block resets it on every path.
        _busy = true;
        _formError = null;
        try
        {
            // Name and group are trimmed and uppercased, so " api_key " becomes API_KEY, and a
            // blank group becomes GLOBAL. Values and description are sent untrimmed.
            var payload = new
            {
                Name = _formName.Trim().ToUpperInvariant(),
                Group = string.IsNullOrWhiteSpace(_formGroup) ? "GLOBAL" : _formGroup.Trim().ToUpperInvariant(),
                IsCredential = _formIsCredential,
                ValueProd = _formValueProd,
                ValueStaging = _formValueStaging,
                ValueDev = _formValueDev,
                Description = _formDescription
            };

            HttpResponseMessage resp;
            if (_editingId is null)
                resp = await Http.PostAsJsonAsync("api/assets", payload);
            else
                resp = await Http.PutAsJsonAsync($"api/assets/{_editingId}", payload);

            if (resp.IsSuccessStatusCode)
            {
                _formVisible = false;
                // The form is hidden before the reload, so the loading render no longer shows it.
                await LoadAsync();
            }
            else
            {
                _formError = $"Failed ({(int)resp.StatusCode}).";
            }
        }
        catch (Exception ex) { _formError = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Asks for confirmation through window.confirm, then deletes by Id. On success it removes the
    /// row from the local list and rebuilds the groups instead of reloading, so an emptied group
    /// keeps its entry with count 0. A failure status is shown through the page-level _loadError.
    /// </summary>
    private async Task DeleteAsset(string id, string name)
    {
        // Closes the menu first, so it is gone even if the user cancels the dialog.
        _openMenuId = null;
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete asset \"{name}\"?")) return;
        _busy = true;
        try
        {
            var resp = await Http.DeleteAsync($"api/assets/{id}");
            if (!resp.IsSuccessStatusCode) { _loadError = $"Failed ({(int)resp.StatusCode})."; return; }
            // Updates the list locally without a refetch. RebuildGroups then recomputes the counts
            // and the selection.
            _assets?.RemoveAll(a => a.Id == id);
            RebuildGroups();
        }
        catch { }
        finally { _busy = false; }
    }

    /// <summary>
    /// Clicking the gear of the row whose menu is open closes it. Clicking another row's gear moves
    /// the menu to that row.
    /// </summary>
    private void ToggleMenu(string id) =>
        _openMenuId = _openMenuId == id ? null : id;

    /// <summary>
    /// GLOBAL always gets the same color. Any other name picks one of five colors from its string
    /// hash modulo 5. string.GetHashCode is randomized per process in .NET, so a group keeps its
    /// color during a session but may get a different one after a restart.
    /// </summary>
    private static string GroupColor(string name)
    {
        if (name == "GLOBAL") return "#22d3ee";
        string[] colors = ["#f59e0b","#3fb950","#a371f7","#f85149","#4493f8"];
        return colors[Math.Abs(name.GetHashCode()) % 5];
    }

    // ── Nested records ────────────────────────────────────────────────────────
    private record AssetItem(string Id, string Name, string Group, bool IsCredential,
        string ValueProd, string ValueStaging, string ValueDev, string Description,
        bool HasProdValue, bool HasStagingValue, bool HasDevValue,
        DateTime CreatedAt, DateTime UpdatedAt);

    /// <summary>
    /// This is a record, so the with expression in RebuildGroups copies an entry with a new Count,
    /// and equality compares both Name and Count.
    /// </summary>
    private record GroupEntry(string Name, int Count);
}
