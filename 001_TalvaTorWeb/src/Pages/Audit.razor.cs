/*
 * Renders an authorized page at /audit that lists audit log entries from the api/audit endpoint,
 * 25 at a time, with a text search, entity-type and action selects, and a from/to date range.
 * Every filter change calls LoadAsync with a page reset. Prev, Next and the refresh button reload
 * at the shifted or current offset. LoadAsync builds the query from the shared filter fields,
 * reads the total from an X-Total-Count header, and retries a name search as a user email search
 * when it finds nothing. A version counter lets only the newest load write results, error and the
 * loading flag, so overlapping requests from typing cannot overwrite newer data.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TalvaTor.Web.Pages;


[Authorize]
[Route("/audit")]
public class Audit : ComponentBase
{
    [Inject] HttpClient Http { get; set; } = default!;

    /// <summary>
    /// PageSize is the request limit, the step for each page change and the width of the range
    /// label, so changing it affects all three together.
    /// </summary>
    private const int PageSize = 25;

    /// <summary>
    /// Each Value is sent as the entityType query parameter unless it is "All", which LoadAsync
    /// treats as no filter. Each Label is the text shown in the select.
    /// </summary>
    private static readonly (string Value, string Label)[] EntityTypeOptions =
    [
        ("All", "All"), ("Bot", "Bot"), ("Workflow", "Workflow"), ("Queue", "Queue"),
        ("Trigger", "Trigger"), ("Asset", "Asset"), ("Runner", "Runner"),
    ];

    /// <summary>
    /// Values such as "SCRIPT_SAVE" are sent to the API as written, while the Label gives the
    /// friendlier text. "All" again means the parameter is left out.
    /// </summary>
    private static readonly (string Value, string Label)[] ActionOptions =
    [
        ("All", "All"), ("CREATE", "Create"), ("UPDATE", "Update"), ("DELETE", "Delete"),
        ("RUN", "Run"), ("SCRIPT_SAVE", "Script Save"),
    ];

    private List<AuditLogEntry> _items  = [];
    private int                 _totalCount;
    /// <summary>
    /// Zero-based index of the first entry on the page. It moves only in PageSize steps or is reset
    /// to 0, so it stays a multiple of PageSize.
    /// </summary>
    private int                 _offset;
    /// <summary>
    /// Starts true so the first render shows the loading text before OnInitializedAsync finishes
    /// its first fetch.
    /// </summary>
    private bool                _loading = true;
    private string?             _error;
    private string              _search        = "";
    private string              _entityType    = "All";
    private string              _action        = "All";
    private DateTime?           _fromDate;
    private DateTime?           _toDate;
    /// <summary>
    /// Incremented by every load. A load keeps its own copy and may write state only while that
    /// copy still equals this field.
    /// </summary>
    private int                 _loadVersion;

    /// <summary>
    /// The render tree is built by hand, so the sequence numbers must stay fixed constants for the
    /// diffing to match elements between renders. The header and filters are always emitted. The
    /// list and pager appear only when not loading and there is no error.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Audit Trail — TalvaTor")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-header");
        builder.AddMarkupContent(5, "<div><h2>Audit Trail</h2>\n        <p class=\"page-subtitle\">Change history per user — who did what, and when.</p></div>\n    ");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "btn");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync()));
        builder.AddAttribute(9, "disabled", _loading);
        builder.AddAttribute(10, "title", "Refresh");
        builder.AddMarkupContent(11, "↻");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "class", "history-search");
        builder.AddAttribute(14, "type", "text");
        builder.AddAttribute(15, "placeholder", "Search by entity name or user…");
        builder.AddAttribute(16, "value", BindConverter.FormatValue(_search));
        // Each keystroke stores the text and starts a new load from the first page. Fast typing
        // therefore starts several overlapping requests, and _loadVersion decides which one wins.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this,
            (string value) => { _search = value; return LoadAsync(true); }, _search));
        // Marks value as the attribute the event updates, so the renderer keeps the input's DOM
        // value in step with _search.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "history-filters");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "hf-group");
        builder.AddMarkupContent(22, "<span class=\"hf-label\">Entity Type:</span>\n        ");
        builder.OpenElement(23, "select");
        builder.AddAttribute(24, "class", "filter-select");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_entityType));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this,
            (string value) => { _entityType = value; return LoadAsync(true); }, _entityType));
        builder.SetUpdatesAttributeName("value");
        // The region gives AddOptions its own sequence-number space, so its reused numbers 0 to 2
        // cannot clash with the outer ones.
        builder.OpenRegion(27);
        AddOptions(builder, EntityTypeOptions);
        builder.CloseRegion();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "hf-group");
        builder.AddMarkupContent(30, "<span class=\"hf-label\">Action:</span>\n        ");
        builder.OpenElement(31, "select");
        builder.AddAttribute(32, "class", "filter-select");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(_action));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this,
            (string value) => { _action = value; return LoadAsync(true); }, _action));
        builder.SetUpdatesAttributeName("value");
        builder.OpenRegion(35);
        AddOptions(builder, ActionOptions);
        builder.CloseRegion();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "hf-group");
        builder.AddMarkupContent(38, "<span class=\"hf-label\">From:</span>\n        ");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "type", "date");
        builder.AddAttribute(41, "class", "filter-select");
        // The date is formatted as yyyy-MM-dd with the invariant culture, which is the format an
        // HTML date input uses. A null field renders an empty input.
        builder.AddAttribute(42, "value", BindConverter.FormatValue(_fromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Clearing the date input binds null, which drops the fromDate bound from the next query.
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime? value) => { _fromDate = value; return LoadAsync(true); }, _fromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "hf-group");
        builder.AddMarkupContent(46, "<span class=\"hf-label\">To:</span>\n        ");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "type", "date");
        builder.AddAttribute(49, "class", "filter-select");
        builder.AddAttribute(50, "value", BindConverter.FormatValue(_toDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime? value) => { _toDate = value; return LoadAsync(true); }, _toDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Returning early hides the list and pager while a request is in flight. Only the header
        // and the filters stay on screen.
        if (_loading)
        {
            builder.AddMarkupContent(52, "<p class=\"loading\">Loading…</p>");
            return;
        }

        if (_error != null)
        {
            builder.OpenElement(53, "p");
            builder.AddAttribute(54, "class", "error-msg");
            builder.AddContent(55, _error);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "history-list");
        if (_items.Count == 0)
        {
            builder.AddMarkupContent(58, "<p class=\"loading\">No audit entries found.</p>");
        }
        else
        {
            // Every entry reuses sequence numbers 59 to 86. The renderer matches the rows by their
            // position in the list.
            foreach (var entry in _items)
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "history-item");

                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "badge badge-blue");
                builder.AddContent(63, entry.Action);
                builder.CloseElement();

                builder.OpenElement(64, "span");
                builder.AddAttribute(65, "class", "badge hitem-src-badge badge-gray");
                builder.AddContent(66, entry.EntityType);
                builder.CloseElement();

                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "hitem-body");
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "hitem-name");
                builder.AddContent(71, entry.EntityName);
                builder.CloseElement();
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "hitem-count text-muted");
                builder.AddContent(74, entry.UserEmail);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "hitem-right");
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "text-muted hitem-date");
                // ToLocalTime treats a CreatedAt of Utc or Unspecified kind as UTC and shifts it
                // into the local zone before formatting.
                builder.AddContent(79, entry.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // The Details row is emitted only when the entry has non-empty details, so most
                // rows stay a single line.
                if (!string.IsNullOrEmpty(entry.Details))
                {
                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "history-detail");
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "hd-row");
                    builder.AddMarkupContent(84, "<span class=\"hd-label\">Details</span>\n                            ");
                    builder.OpenElement(85, "span");
                    builder.AddContent(86, entry.Details);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        builder.CloseElement();

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "hf-group");
        builder.AddAttribute(89, "style", "justify-content:space-between;margin-top:12px");
        builder.OpenElement(90, "span");
        builder.AddAttribute(91, "class", "text-muted");
        builder.AddAttribute(92, "style", "font-size:12px");
        // This is the one-based range shown on the page. For example, with offset 25 and a total
        // of 40, the label reads "26–40 of 40". A total of 0 reads "0 of 0".
        builder.AddContent(93, _totalCount == 0 ? "0" : $"{_offset + 1}–{Math.Min(_offset + PageSize, _totalCount)}");
        builder.AddContent(94, " of ");
        builder.AddContent(95, _totalCount);
        builder.CloseElement();

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "style", "display:flex;gap:8px");
        builder.OpenElement(98, "button");
        builder.AddAttribute(99, "class", "btn");
        // Prev is disabled on the first page, where the offset is 0.
        builder.AddAttribute(100, "disabled", _offset <= 0);
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(-1)));
        builder.AddMarkupContent(102, "← Prev");
        builder.CloseElement();
        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "class", "btn");
        // Next is disabled once the page end reaches the total. For example, with offset 25 and a
        // total of 40, 25 + 25 = 50 ≥ 40 disables it.
        builder.AddAttribute(105, "disabled", _offset + PageSize >= _totalCount);
        builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(1)));
        builder.AddMarkupContent(107, "Next →");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes one option element per tuple. Sequence numbers 0 to 2 repeat for each option, which
    /// the enclosing region permits.
    /// </summary>
    private static void AddOptions(RenderTreeBuilder builder, (string Value, string Label)[] options)
    {
        foreach (var (value, label) in options)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", value);
            builder.AddContent(2, label);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The first load runs with every filter at its default, so the first request carries only
    /// limit and offset.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task ChangePage(int direction)
    {
        // Math.Max stops the offset from going below 0. The upper end relies on the Next button
        // being disabled.
        _offset = Math.Max(0, _offset + direction * PageSize);
        await LoadAsync();
    }

    /// <summary>
    /// Passing resetPage is how the filter handlers go back to the first page. An exception from
    /// either request sets _error to its message, but only for the current version. The finally
    /// block clears _loading only for the current version, so an older load that finishes late
    /// cannot hide the indicator of a newer one.
    /// </summary>
    private async Task LoadAsync(bool resetPage = false)
    {
        if (resetPage) _offset = 0;
        _loading = true;
        // The version is captured before any await, so the checks after each await can tell
        // whether a newer load has started since.
        var version = ++_loadVersion;
        _error   = null;
        try
        {
            var query = $"api/audit?limit={PageSize}&offset={_offset}";
            if (_entityType != "All") query += $"&entityType={Uri.EscapeDataString(_entityType)}";
            if (_action     != "All") query += $"&action={Uri.EscapeDataString(_action)}";
            if (!string.IsNullOrWhiteSpace(_search)) query += $"&entityName={Uri.EscapeDataString(_search)}";
            // The from date is sent as midnight UTC and the to date as 23:59:59 UTC. Choosing the
            // same day for both therefore covers that whole UTC day.
            if (_fromDate is { } from) query += $"&fromDate={from:yyyy-MM-dd}T00:00:00Z";
            if (_toDate   is { } to)   query += $"&toDate={to:yyyy-MM-dd}T23:59:59Z";

            using var resp = await Http.GetAsync(query);
            resp.EnsureSuccessStatusCode();
            // A null JSON body becomes an empty list, so the empty-state message is shown instead
            // of an error.
            List<AuditLogEntry> items = await resp.Content.ReadFromJsonAsync<List<AuditLogEntry>>() ?? [];
            // If a newer load began during the await, this result is discarded, and the newer load
            // still owns the _loading flag.
            if (version != _loadVersion) return;
            _items       = items;
            // A missing or unparsable header falls back to the number of items on this page. That
            // keeps the range label consistent and disables Next.
            _totalCount  = resp.Headers.TryGetValues("X-Total-Count", out var vals)
                && int.TryParse(vals.FirstOrDefault(), out var tc) ? tc : _items.Count;

            // If entityName search returned nothing, also try userEmail filter (user search)
            if (_items.Count == 0 && !string.IsNullOrWhiteSpace(_search))
            {
                // Swapping only the entityName parameter keeps the other filters and the offset.
                // The search text is escaped the same way, so the replaced substring matches
                // exactly.
                var userQuery = query.Replace(
                    $"&entityName={Uri.EscapeDataString(_search)}",
                    $"&userEmail={Uri.EscapeDataString(_search)}");
                using var userResp = await Http.GetAsync(userQuery);
                userResp.EnsureSuccessStatusCode();
                List<AuditLogEntry> userItems = await userResp.Content.ReadFromJsonAsync<List<AuditLogEntry>>() ?? [];
                // A second await means a second chance for a newer load to have started, so the
                // staleness check is repeated here.
                if (version != _loadVersion) return;
                _items      = userItems;
                _totalCount = userResp.Headers.TryGetValues("X-Total-Count", out var userVals)
                    && int.TryParse(userVals.FirstOrDefault(), out var userTotal) ? userTotal : _items.Count;
            }
        }
        catch (Exception ex) { if (version == _loadVersion) _error = ex.Message; }
        finally { if (version == _loadVersion) _loading = false; }
    }

    /// <summary>
    /// The response JSON is mapped onto this record. ReadFromJsonAsync uses the web serializer
    /// defaults, which match property names case-insensitively.
    /// </summary>
    private record AuditLogEntry(
        string   Id,
        string   UserEmail,
        string   Action,
        string   EntityType,
        string   EntityId,
        string   EntityName,
        string?  Details,
        DateTime CreatedAt);
}
