/*
 * Renders the signed-in user's workspace settings page by building the Blazor render tree by hand,
 * and drives every action through calls to the api/auth endpoints. OnInitializedAsync loads the
 * current workspace, the list of workspaces and the current workspace's members. Each later action
 * (rename, create, invite, role change, remove, resend, switch, delete) sends one request, then
 * updates private fields that BuildRenderTree reads on the next render. Those fields are the only
 * shared state: busy flags disable buttons while a request runs, and nullable message fields
 * decide which error, warning or success lines appear. Switching and deleting end by navigating
 * away from the page.
 */
using System.Net.Http.Json;
using TalvaTor.Web.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TalvaTor.Web.Pages;

/// <summary>
/// Only users who pass the authorization check reach this page, which answers the /workspace route.
/// The whole view comes from the BuildRenderTree override below.
/// </summary>
[Authorize]
[Route("/workspace")]
public class Workspace : ComponentBase
{
    /// <summary>
    /// Used only after a successful switch, to refresh the auth state, and after a successful
    /// delete, to log out.
    /// </summary>
    [Inject] CookieAuthStateProvider Auth { get; set; } = null!;
    /// <summary>
    /// Leaves the page after a switch (a full reload of "/") or after a delete (to "/login").
    /// </summary>
    [Inject] NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Every call uses a relative "api/auth/..." path, which resolves against the client's base
    /// address.
    /// </summary>
    [Inject] HttpClient Http { get; set; } = null!;

    // ── State ──────────────────────────────────────────────────────────────────

    bool _loading = true;
    /// <summary>
    /// Id of the workspace the session is in, taken from api/auth/me. It is put into every
    /// workspace-scoped URL and marks the matching entry in the list as current. It stays empty if
    /// api/auth/me returns null.
    /// </summary>
    string _currentId = "";
    /// <summary>
    /// Role in the current workspace, compared as plain strings ("Owner", "Admin") to decide which
    /// buttons, options and sections appear.
    /// </summary>
    string _currentRole = "";
    /// <summary>
    /// Serves both as the shown workspace name and as the edit buffer bound to the rename input
    /// while _editingName is true.
    /// </summary>
    string _editName = "";
    /// <summary>
    /// Snapshot taken by StartRename so that CancelRename can undo typing in _editName.
    /// </summary>
    string _nameBeforeEdit = "";
    string _newName = "";
    string _inviteEmail = "";
    /// <summary>
    /// Default invite role. It matches the option marked selected in the invite modal, so the field
    /// and the dropdown agree before the user picks anything.
    /// </summary>
    string _inviteRole = "Dev";
    /// <summary>
    /// Entries are immutable records; renaming replaces an entry, and creating appends one.
    /// </summary>
    List<WorkspaceItem> _workspaces = new();
    /// <summary>
    /// Replaced wholesale by each LoadMembersAsync that succeeds.
    /// </summary>
    List<MemberDto> _members = new();

    /// <summary>
    /// Busy flags: each is true only while its request is in flight, and disables or relabels the
    /// button that started it.
    /// </summary>
    bool _renaming;
    bool _editingName;
    bool _creating;
    bool _switching;
    bool _deleting;
    /// <summary>
    /// Set by the first "Delete workspace" click, so deleting takes two clicks.
    /// </summary>
    bool _confirmDelete;
    bool _inviting;
    bool _membersLoading;
    /// <summary>
    /// Modal visibility. The Open methods reset each modal's fields before showing it; the Close
    /// methods only hide it.
    /// </summary>
    bool _showCreateModal;
    bool _showInviteModal;
    /// <summary>
    /// When set, the page shows only this message in place of the workspace sections.
    /// </summary>
    string? _loadError;
    string? _renameError;
    /// <summary>
    /// Success flags and messages stay visible until the next attempt or until the matching modal
    /// is reopened.
    /// </summary>
    bool _renameOk;
    string? _createError;
    bool _createOk;
    string? _switchError;
    string? _switchWarning;
    string? _switchTrialWarning;
    string? _deleteError;
    string? _inviteError;
    string? _inviteOk;
    /// <summary>
    /// One error line shared by role change, remove and resend. Each of these clears it before
    /// sending its request.
    /// </summary>
    string? _memberActionError;
    /// <summary>
    /// Email of the member whose resend request is in flight. Only the row with that exact email
    /// shows "…" and a disabled button.
    /// </summary>
    string? _resendingEmail;

    // ── Derived ───────────────────────────────────────────────────────────────

    bool IsAdminOrOwner => _currentRole is "Admin" or "Owner";
    /// <summary>
    /// Decides whether a member row gets a role dropdown and action buttons. Owners can never be
    /// managed. An Owner manages everyone else, including Admins. An Admin manages only non-Admins,
    /// e.g. a Dev or a Runner but not another Admin. Any other role manages no one.
    /// </summary>
    bool CanManageMember(MemberDto m)
    {
        // Checked first, so even an Owner viewing another Owner gets a read-only badge.
        if (m.Role == "Owner") return false;
        if (_currentRole == "Owner") return true;
        return _currentRole == "Admin" && m.Role != "Admin";
    }

    // ── Markup ────────────────────────────────────────────────────────────────

    const string CloseIconSmall = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><line x1=\"18\" y1=\"6\" x2=\"6\" y2=\"18\"></line><line x1=\"6\" y1=\"6\" x2=\"18\" y2=\"18\"></line></svg>";
    /// <summary>
    /// These SVG strings, like CloseIconSmall above, are passed to AddMarkupContent, which inserts
    /// them as raw markup; AddContent would escape them into visible text.
    /// </summary>
    const string CloseIconLarge = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><line x1=\"18\" y1=\"6\" x2=\"6\" y2=\"18\"></line><line x1=\"6\" y1=\"6\" x2=\"18\" y2=\"18\"></line></svg>";
    const string CheckIcon = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"20 6 9 17 4 12\"></polyline></svg>";
    const string PencilIcon = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M11 4H4a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2v-7\"></path><path d=\"M18.5 2.5a2.121 2.121 0 0 1 3 3L12 15l-4 1 1-4 9.5-9.5z\"></path></svg>";
    /// <summary>
    /// Shared by the Save and Cancel buttons beside the rename input, so both render as squares of
    /// the same size.
    /// </summary>
    const string IconButtonStyle = "padding:4px 8px;height:28px;min-width:32px;display:flex;align-items:center;justify-content:center";

    /// <summary>
    /// Any role other than "Owner", including an empty string, gets the gray badge.
    /// </summary>
    static string RoleBadgeClass(string role) => "badge " + (role == "Owner" ? "badge-blue" : "badge-gray");

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, and Blazor's diffing
    /// relies on them staying constant between renders. When adding content, use numbers not
    /// already taken instead of computing them. The loading and load-error states return early, so
    /// nothing below them renders in those states.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Workspace — TalvaTor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><div style=\"display:flex;align-items:center;gap:10px\"><span style=\"font-size:18px;color:var(--text-muted)\">◈</span>\n        <h2>Workspace</h2></div></div>");

        // While OnInitializedAsync runs, only the title, header and this placeholder appear.
        if (_loading)
        {
            builder.AddMarkupContent(5, "<p class=\"loading\">Loading…</p>");
            return;
        }
        // A failure during the initial load replaces the whole page body with the exception
        // message.
        if (_loadError is not null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "error-msg");
            builder.AddContent(8, _loadError);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "ws-page");
        RenderCurrentSection(builder);
        RenderWorkspaceList(builder);
        // The delete section is built only for Owners, so no other role ever sees the delete
        // button.
        if (_currentRole == "Owner") RenderDangerZone(builder);
        builder.CloseElement();

        // Modals are added after the ws-page container closes, so they are siblings of the page
        // content rather than children of it.
        if (_showCreateModal) RenderCreateModal(builder);
        if (_showInviteModal) RenderInviteModal(builder);
    }

    /// <summary>
    /// Builds the current-workspace card: header buttons, role badge, name display or rename
    /// editor, rename feedback, the member list, and the member-action error.
    /// </summary>
    void RenderCurrentSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "ws-section");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "ws-section-title");
        builder.AddAttribute(15, "style", "display:flex;align-items:center;justify-content:space-between");
        builder.AddMarkupContent(16, "<span>Current workspace</span>\n                ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "style", "display:flex;gap:8px");
        // The invite button is shown to Admins and Owners. "+ New Workspace" below is shown to
        // every role.
        if (IsAdminOrOwner)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "btn");
            builder.AddAttribute(21, "style", "padding:4px 10px;font-size:12px");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInviteModal));
            builder.AddContent(23, "+ Invite collaborator");
            builder.CloseElement();
        }
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn btn-primary");
        builder.AddAttribute(26, "style", "padding:4px 10px;font-size:12px");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
        builder.AddContent(28, "+ New Workspace");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(29, "\n            ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "ws-section-body");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "style", "display:flex;align-items:center;gap:8px");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", RoleBadgeClass(_currentRole));
        builder.AddContent(36, _currentRole);
        builder.CloseElement();
        // Edit mode swaps the name text for an input plus Save and Cancel buttons. StartRename and
        // CancelRename toggle it.
        if (_editingName)
        {
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "class", "pref-input");
            builder.AddAttribute(39, "placeholder", "Workspace name");
            builder.AddAttribute(40, "maxlength", "80");
            builder.AddAttribute(41, "style", "flex:1;margin-bottom:0;height:28px;padding:4px 8px;font-size:13px");
            // These three calls are what @bind produces: the value is formatted into the input,
            // onchange writes it back to _editName, and SetUpdatesAttributeName marks "value" as
            // changed by the browser so a re-render does not overwrite what was typed. The change
            // event fires when the field is committed, for example on blur.
            builder.AddAttribute(42, "value", BindConverter.FormatValue(_editName));
            builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, value => _editName = value, _editName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "class", "btn btn-primary");
            builder.AddAttribute(47, "style", IconButtonStyle);
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RenameAsync));
            // Disabling Save during the request prevents a second PUT. The check icon is swapped
            // for "…" at the same time.
            builder.AddAttribute(49, "disabled", _renaming);
            builder.AddAttribute(50, "title", "Save");
            if (_renaming)
                builder.AddMarkupContent(51, "<span style=\"font-size:11px\">…</span>");
            else
                builder.AddMarkupContent(52, CheckIcon);
            builder.CloseElement();

            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "btn");
            builder.AddAttribute(56, "style", IconButtonStyle);
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRename));
            builder.AddAttribute(58, "title", "Cancel");
            builder.AddMarkupContent(59, CloseIconSmall);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "style", "font-size:14px;font-weight:500;flex:1");
            builder.AddContent(62, _editName);
            builder.CloseElement();
            // Only the Owner gets the pencil button that enters rename mode.
            if (_currentRole == "Owner")
            {
                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "class", "btn");
                builder.AddAttribute(65, "style", "padding:4px 6px;height:28px;min-width:28px;display:flex;align-items:center;justify-content:center;background:transparent;border-color:transparent;color:var(--text-muted)");
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRename));
                builder.AddAttribute(67, "title", "Rename");
                builder.AddMarkupContent(68, PencilIcon);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Rename feedback sits under the name row; RenameAsync sets either the error or the ok
        // flag, not both.
        if (_renameError is not null)
        {
            builder.OpenElement(69, "p");
            builder.AddAttribute(70, "class", "error-msg");
            builder.AddAttribute(71, "style", "margin-top:8px;margin-bottom:0");
            builder.AddContent(72, _renameError);
            builder.CloseElement();
        }
        if (_renameOk)
            builder.AddMarkupContent(73, "<p style=\"color:var(--accent);font-size:13px;margin-top:8px;margin-bottom:0\">Name updated.</p>");

        // RenderMembers uses sequence numbers 74 to 126, which is why the member-action error
        // below starts at 127.
        RenderMembers(builder);

        if (_memberActionError is not null)
        {
            builder.OpenElement(127, "p");
            builder.AddAttribute(128, "class", "error-msg");
            builder.AddAttribute(129, "style", "margin-top:10px");
            builder.AddContent(130, _memberActionError);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the collaborator list from _members. A loading placeholder and an empty-list message
    /// each return early. Per row, CanManageMember decides between a read-only role badge and a
    /// role dropdown with Resend and Remove/Revoke buttons.
    /// </summary>
    void RenderMembers(RenderTreeBuilder builder)
    {
        if (_membersLoading)
        {
            builder.AddMarkupContent(74, "<p class=\"loading\" style=\"font-size:13px;margin-top:16px\">Loading members…</p>");
            return;
        }
        if (_members.Count == 0)
        {
            builder.AddMarkupContent(75, "<p class=\"text-muted\" style=\"font-size:13px;font-style:italic;margin-top:16px\">No members found.</p>");
            return;
        }

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "ws-member-list");
        builder.AddAttribute(78, "style", "margin-top:16px");
        builder.AddMarkupContent(79, "<span>Collaborators</span>");
        foreach (var m in _members)
        {
            // A member with no AcceptedAt has an invitation that has not been accepted yet; this
            // drives the "pending" badge, the Resend button and the "Revoke" label.
            var pending = m.AcceptedAt is null;

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "ws-member-item;margin-top:10px");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "style", "flex:1;min-width:0;display:flex;align-items:baseline;gap:6px;overflow:hidden;margin-top:7px");

            builder.OpenElement(84, "span");
            builder.AddAttribute(85, "style", "font-size:13px;font-weight:500;white-space:nowrap;overflow:hidden;text-overflow:ellipsis");
            // The display name is preferred. When it is null or blank, the email is the main label
            // and the secondary email span below is skipped, so the email never appears twice.
            builder.AddContent(86, string.IsNullOrWhiteSpace(m.DisplayName) ? m.Email : m.DisplayName);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(m.DisplayName))
            {
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "text-muted");
                builder.AddAttribute(89, "style", "font-size:11px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis");
                builder.AddContent(90, m.Email);
                builder.CloseElement();
            }
            if (pending)
                builder.AddMarkupContent(91, "<span class=\"badge badge-gray\" style=\"font-size:10px\">pending</span>");

            // Read-only path: the role is shown as a badge with no controls.
            if (m.Role == "Owner" || !CanManageMember(m))
            {
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "class", RoleBadgeClass(m.Role));
                builder.AddAttribute(94, "style", "font-size:10px");
                builder.AddContent(95, m.Role);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(96, "select");
                builder.AddAttribute(97, "class", "pref-input");
                builder.AddAttribute(98, "style", "padding:2px 6px;font-size:11px;width:100px");
                // Sets the dropdown's initial selection to the member's current role.
                builder.AddAttribute(99, "value", m.Role);
                // A role change is sent as soon as the selection changes; if the event carries no
                // value, the current role is sent. The lambda captures this iteration's m, so each
                // row reports its own email.
                builder.AddAttribute(100, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeRoleAsync(m.Email, e.Value?.ToString() ?? m.Role)));
                // AddOption uses sequence, sequence+1 and sequence+2, so calls must be spaced at
                // least three apart. For example, Dev at 109 uses 109–111, Admin at 112 uses
                // 112–114, and the Resend button starts at 115.
                AddOption(builder, 101, "Monitor");
                AddOption(builder, 105, "Runner");
                AddOption(builder, 109, "Dev");
                // Only an Owner can grant Admin, which matches CanManageMember refusing to let an
                // Admin manage another Admin.
                if (_currentRole == "Owner") AddOption(builder, 112, "Admin");
                builder.CloseElement();

                if (pending)
                {
                    // Compares against the email being resent, so only that row's button shows "…"
                    // and is disabled.
                    var resending = _resendingEmail == m.Email;
                    builder.OpenElement(115, "button");
                    builder.AddAttribute(116, "class", "btn");
                    builder.AddAttribute(117, "style", "padding:2px 8px;font-size:11px");
                    builder.AddAttribute(118, "disabled", resending);
                    builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResendInviteAsync(m.Email)));
                    builder.AddContent(120, resending ? "…" : "Resend");
                    builder.CloseElement();
                }

                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "class", "btn btn-danger");
                builder.AddAttribute(123, "style", "padding:2px 8px;font-size:11px");
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMemberAsync(m.Email)));
                // Revoke and Remove both call RemoveMemberAsync; only the label differs, depending
                // on whether the invitation was accepted.
                builder.AddContent(125, pending ? "Revoke" : "Remove");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n                                <div style=\"display:flex;align-items:center;gap:8px\"></div>");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one &lt;option&gt; whose value and text are the same string, using three consecutive
    /// sequence numbers starting at sequence.
    /// </summary>
    static void AddOption(RenderTreeBuilder builder, int sequence, string value)
    {
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, value);
        builder.CloseElement();
    }

    /// <summary>
    /// Lists every workspace from _workspaces with its role badge. The current one is marked, and
    /// every other one gets a Switch button. Switch errors and server warnings appear beneath the
    /// list.
    /// </summary>
    void RenderWorkspaceList(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(131, "\n\n        ");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "ws-section");
        builder.AddMarkupContent(134, "<div class=\"ws-section-title\">All workspaces</div>\n            ");
        builder.OpenElement(135, "div");
        builder.AddAttribute(136, "class", "ws-section-body");

        if (_workspaces.Count == 0)
        {
            builder.AddMarkupContent(137, "<p class=\"text-muted\" style=\"font-size:13px;font-style:italic\">No workspaces found.</p>");
        }
        else
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "ws-list");
            foreach (var w in _workspaces)
            {
                // Compared by id, so renaming the current workspace does not affect which entry is
                // marked current.
                var isCurrent = w.Id == _currentId;
                builder.OpenElement(140, "div");
                // Non-current items end up with a trailing space in their class string, which has
                // no effect on the CSS classes applied.
                builder.AddAttribute(141, "class", "ws-list-item " + (isCurrent ? "ws-list-item-active" : ""));
                builder.OpenElement(142, "span");
                builder.AddAttribute(143, "class", "ws-list-name");
                builder.AddContent(144, w.Name);
                builder.CloseElement();
                builder.AddMarkupContent(145, "\n                                ");
                builder.OpenElement(146, "span");
                builder.AddAttribute(147, "class", RoleBadgeClass(w.Role));
                builder.AddAttribute(148, "style", "font-size:10px");
                builder.AddContent(149, w.Role);
                builder.CloseElement();
                if (isCurrent)
                {
                    builder.AddMarkupContent(150, "<span class=\"ws-list-current\">current</span>");
                }
                else
                {
                    builder.OpenElement(151, "button");
                    builder.AddAttribute(152, "class", "btn");
                    builder.AddAttribute(153, "style", "padding:3px 10px;font-size:12px");
                    // Captures this iteration's w, so each button switches to its own workspace.
                    builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchAsync(w.Id)));
                    // One shared flag disables every Switch button while any switch is in
                    // progress.
                    builder.AddAttribute(155, "disabled", _switching);
                    builder.AddContent(156, "Switch");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The three lines below can appear together. The two warnings come from a successful
        // switch and show during the pause before the reload.
        if (_switchError is not null)
        {
            builder.OpenElement(157, "p");
            builder.AddAttribute(158, "class", "error-msg");
            builder.AddAttribute(159, "style", "margin-top:10px");
            builder.AddContent(160, _switchError);
            builder.CloseElement();
        }
        if (_switchWarning is not null)
        {
            builder.OpenElement(161, "p");
            builder.AddAttribute(162, "class", "warning-msg");
            builder.AddAttribute(163, "style", "margin-top:10px");
            builder.AddMarkupContent(164, "⚠ ");
            builder.AddContent(165, _switchWarning);
            builder.CloseElement();
        }
        if (_switchTrialWarning is not null)
        {
            builder.OpenElement(166, "p");
            builder.AddAttribute(167, "class", "warning-msg");
            builder.AddAttribute(168, "style", "margin-top:10px");
            builder.AddMarkupContent(169, "⚠ ");
            builder.AddContent(170, _switchTrialWarning);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Owner-only section. The first click reveals a confirmation block, and only "Yes, delete"
    /// calls DeleteAsync.
    /// </summary>
    void RenderDangerZone(RenderTreeBuilder builder)
    {
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "ws-section ws-danger-zone");
        builder.AddMarkupContent(173, "<div class=\"ws-section-title\" style=\"color:var(--danger)\">Danger zone</div>\n                ");
        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "ws-section-body");
        builder.AddMarkupContent(176, "<p style=\"font-size:13px;margin-bottom:16px;color:var(--text-muted)\">\n                        Permanently delete this workspace and all its configuration.\n                        This action cannot be undone.\n                    </p>");

        if (!_confirmDelete)
        {
            builder.OpenElement(177, "button");
            builder.AddAttribute(178, "class", "btn btn-danger");
            builder.AddAttribute(179, "style", "width:auto");
            // Only flips the flag; nothing is sent until the confirmation button is pressed.
            builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = true; }));
            builder.AddContent(181, "Delete workspace");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "ws-delete-confirm");
            builder.AddMarkupContent(184, "<p style=\"font-size:13px;font-weight:600;margin-bottom:12px;color:var(--danger)\">\n                                Are you sure? This workspace will be permanently deleted.\n                            </p>\n                            ");
            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "style", "display:flex;gap:8px");

            builder.OpenElement(187, "button");
            builder.AddAttribute(188, "class", "btn btn-danger");
            builder.AddAttribute(189, "style", "width:auto");
            builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
            builder.AddAttribute(191, "disabled", _deleting);
            builder.AddContent(192, _deleting ? "Deleting…" : "Yes, delete");
            builder.CloseElement();

            builder.AddMarkupContent(193, "\n                                ");
            builder.OpenElement(194, "button");
            builder.AddAttribute(195, "class", "btn");
            builder.AddAttribute(196, "style", "width:auto");
            // Cancelling also clears any earlier delete error, so the section returns to its
            // initial look.
            builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _confirmDelete = false;
                _deleteError = null;
            }));
            builder.AddContent(198, "Cancel");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Shown whether or not the confirmation block is open: a failed response closes the block,
        // while an exception leaves it open.
        if (_deleteError is not null)
        {
            builder.OpenElement(199, "p");
            builder.AddAttribute(200, "class", "error-msg");
            builder.AddAttribute(201, "style", "margin-top:10px");
            builder.AddContent(202, _deleteError);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Modal for creating a workspace. A click on the backdrop closes it, and the inner panel stops
    /// click propagation, so clicks inside the dialog never reach the backdrop handler.
    /// </summary>
    void RenderCreateModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "modal-backdrop");
        builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateModal));
        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "modal");
        // Without this, any click inside the dialog would bubble to the backdrop and close the
        // modal.
        builder.AddEventStopPropagationAttribute(208, "onclick", true);

        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "modal-hdr");
        builder.AddMarkupContent(211, "<span>New Workspace</span>\n                    ");
        builder.OpenElement(212, "button");
        builder.AddAttribute(213, "class", "modal-x");
        builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateModal));
        builder.AddMarkupContent(215, CloseIconLarge);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(216, "\n                ");
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "modal-bdy");
        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "pref-field");
        builder.AddMarkupContent(221, "<label class=\"pref-label\">Name</label>\n                        ");
        builder.OpenElement(222, "input");
        builder.AddAttribute(223, "class", "pref-input");
        builder.AddAttribute(224, "placeholder", "My new workspace");
        builder.AddAttribute(225, "maxlength", "80");
        // Same three-step binding as the rename input, writing into _newName.
        builder.AddAttribute(226, "value", BindConverter.FormatValue(_newName));
        builder.AddAttribute(227, "onchange", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        if (_createError is not null)
        {
            builder.OpenElement(228, "p");
            builder.AddAttribute(229, "class", "error-msg");
            builder.AddAttribute(230, "style", "margin-bottom:10px");
            builder.AddContent(231, _createError);
            builder.CloseElement();
        }
        if (_createOk)
            builder.AddMarkupContent(232, "<p style=\"color:var(--accent);font-size:13px;margin-bottom:10px\">Workspace created.</p>");
        builder.CloseElement();

        builder.AddMarkupContent(233, "\n                ");
        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "modal-ftr");
        builder.OpenElement(236, "button");
        builder.AddAttribute(237, "class", "btn");
        builder.AddAttribute(238, "style", "width:auto");
        builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateModal));
        builder.AddContent(240, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(241, "\n                    ");
        builder.OpenElement(242, "button");
        builder.AddAttribute(243, "class", "btn btn-primary");
        builder.AddAttribute(244, "style", "width:auto");
        builder.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        builder.AddAttribute(246, "disabled", _creating);
        // Disabled and relabelled while the POST runs, so a double click cannot create two
        // workspaces.
        builder.AddContent(247, _creating ? "Creating…" : "Create");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Modal for inviting a collaborator by email and role. It has the same backdrop and
    /// stop-propagation layout as the create modal.
    /// </summary>
    void RenderInviteModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(248, "div");
        builder.AddAttribute(249, "class", "modal-backdrop");
        builder.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseInviteModal));
        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "modal");
        builder.AddEventStopPropagationAttribute(253, "onclick", true);

        builder.OpenElement(254, "div");
        builder.AddAttribute(255, "class", "modal-hdr");
        builder.AddMarkupContent(256, "<span>Invite collaborator</span>\n                    ");
        builder.OpenElement(257, "button");
        builder.AddAttribute(258, "class", "modal-x");
        builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseInviteModal));
        builder.AddMarkupContent(260, CloseIconLarge);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(261, "\n                ");
        builder.OpenElement(262, "div");
        builder.AddAttribute(263, "class", "modal-bdy");

        builder.OpenElement(264, "div");
        builder.AddAttribute(265, "class", "pref-field");
        builder.AddMarkupContent(266, "<label class=\"pref-label\">Email</label>\n                        ");
        builder.OpenElement(267, "input");
        builder.AddAttribute(268, "class", "pref-input");
        builder.AddAttribute(269, "placeholder", "colleague@example.com");
        // Bound to _inviteEmail, which OpenInviteModal clears each time the modal opens.
        builder.AddAttribute(270, "value", BindConverter.FormatValue(_inviteEmail));
        builder.AddAttribute(271, "onchange", EventCallback.Factory.CreateBinder(this, value => _inviteEmail = value, _inviteEmail));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(272, "\n                    ");
        builder.OpenElement(273, "div");
        builder.AddAttribute(274, "class", "pref-field");
        builder.AddAttribute(275, "style", "margin-bottom:0");
        builder.AddMarkupContent(276, "<label class=\"pref-label\">Role</label>\n                        ");
        builder.OpenElement(277, "select");
        builder.AddAttribute(278, "class", "pref-input");
        // The select's value is bound to _inviteRole, so the chosen role is what InviteAsync
        // sends.
        builder.AddAttribute(279, "value", BindConverter.FormatValue(_inviteRole));
        builder.AddAttribute(280, "onchange", EventCallback.Factory.CreateBinder(this, value => _inviteRole = value, _inviteRole));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 281, "Monitor");
        AddOption(builder, 285, "Runner");
        builder.OpenElement(289, "option");
        builder.AddAttribute(290, "value", "Dev");
        // Marks Dev as the initially chosen option, matching the "Dev" default of _inviteRole.
        builder.AddAttribute(291, "selected");
        builder.AddContent(292, "Dev");
        builder.CloseElement();
        // Admin is offered only to Owners, so an Admin can invite at most Dev-level collaborators.
        if (_currentRole == "Owner") AddOption(builder, 293, "Admin");
        builder.CloseElement();
        builder.CloseElement();

        if (_inviteError is not null)
        {
            builder.OpenElement(296, "p");
            builder.AddAttribute(297, "class", "error-msg");
            builder.AddAttribute(298, "style", "margin-top:10px;margin-bottom:0");
            builder.AddContent(299, _inviteError);
            builder.CloseElement();
        }
        if (_inviteOk is not null)
        {
            builder.OpenElement(300, "p");
            builder.AddAttribute(301, "style", "color:var(--accent);font-size:13px;margin-top:10px;margin-bottom:0");
            builder.AddContent(302, _inviteOk);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(303, "\n                ");
        builder.OpenElement(304, "div");
        builder.AddAttribute(305, "class", "modal-ftr");
        builder.OpenElement(306, "button");
        builder.AddAttribute(307, "class", "btn");
        builder.AddAttribute(308, "style", "width:auto");
        builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseInviteModal));
        builder.AddContent(310, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(311, "\n                    ");
        builder.OpenElement(312, "button");
        builder.AddAttribute(313, "class", "btn btn-primary");
        builder.AddAttribute(314, "style", "width:auto");
        builder.AddAttribute(315, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InviteAsync));
        builder.AddAttribute(316, "disabled", _inviting);
        builder.AddContent(317, _inviting ? "Sending…" : "Send invite");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // ── Init ──────────────────────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        // Any exception from the me or workspaces request becomes _loadError. LoadMembersAsync
        // handles its own failures and never reaches this catch. The finally clears _loading in
        // every case, so the page always leaves the placeholder.
        try
        {
            // If the response body is null, the id, role and name keep their empty defaults.
            var me = await Http.GetFromJsonAsync<MeDto>("api/auth/me");
            if (me is not null) { _currentId = me.WorkspaceId; _currentRole = me.Role; _editName = me.WorkspaceName; }
            // A null list is turned into an empty one, so the render code never sees null.
            var workspaces = await Http.GetFromJsonAsync<List<WorkspaceItem>>("api/auth/workspaces");
            _workspaces = workspaces ?? new();
            // Must run after _currentId is set, because the members URL is built from it.
            await LoadMembersAsync();
        }
        catch (Exception ex) { _loadError = ex.Message; }
        finally { _loading = false; }
    }

    /// <summary>
    /// Fetches the members of _currentId. Any failure is swallowed and leaves the previous _members
    /// list as it was. Called at startup and after every invite, role change, removal and resend
    /// that succeeds.
    /// </summary>
    async Task LoadMembersAsync()
    {
        // Makes RenderMembers show its loading placeholder until the request finishes.
        _membersLoading = true;
        try
        {
            var members = await Http.GetFromJsonAsync<List<MemberDto>>($"api/auth/workspaces/{_currentId}/members");
            _members = members ?? new();
        }
        catch { }
        finally { _membersLoading = false; }
    }

    // ── Modals ────────────────────────────────────────────────────────────────

    void OpenCreateModal()
    {
        // Resets the name and feedback each time the modal opens, so a reopened modal never shows
        // the last result.
        _newName = "";
        _createError = null;
        _createOk = false;
        _showCreateModal = true;
    }

    /// <summary>
    /// Only hides the modal; any typed name stays until OpenCreateModal clears it.
    /// </summary>
    void CloseCreateModal() => _showCreateModal = false;

    void OpenInviteModal()
    {
        _inviteEmail = "";
        _inviteError = null;
        _inviteOk = null;
        _showInviteModal = true;
    }

    void CloseInviteModal() => _showInviteModal = false;

    // ── Invite member ─────────────────────────────────────────────────────────

    async Task InviteAsync()
    {
        // Checked before the busy flag is set, so an empty email shows an error without sending a
        // request.
        if (string.IsNullOrWhiteSpace(_inviteEmail))
        {
            _inviteError = "Email is required.";
            return;
        }

        _inviting = true;
        _inviteError = null;
        _inviteOk = null;
        try
        {
            // The email is trimmed before sending, while the role goes as selected.
            var resp = await Http.PostAsJsonAsync($"api/auth/workspaces/{_currentId}/members/invite", new { Email = _inviteEmail.Trim(), Role = _inviteRole });
            if (resp.IsSuccessStatusCode)
            {
                // The message is built from the trimmed email before the field is cleared on the
                // next line.
                _inviteOk = $"Invite sent to {_inviteEmail.Trim()}.";
                _inviteEmail = "";
                await LoadMembersAsync();
                // Close modal after a short delay so the user sees the success message.
                await Task.Delay(1200);
                // Reached only after success, so a failed invite keeps the modal open with its
                // error.
                _showInviteModal = false;
            }
            else
            {
                // Reads the server's { error } body. If the body is not JSON, the exception is
                // caught below and its message becomes the error.
                var err = await resp.Content.ReadFromJsonAsync<ErrorDto>();
                // Falls back to the status code, e.g. a 403 with no error text gives "Failed
                // (403).".
                _inviteError = err?.Error ?? $"Failed ({(int)resp.StatusCode}).";
            }
        }
        catch (Exception ex)
        {
            _inviteError = ex.Message;
        }
        finally
        {
            // Runs on every path, re-enabling the Send button.
            _inviting = false;
        }
    }

    /// <summary>
    /// Sends the new role for one member. A success reloads the member list from the server. A
    /// failure sets the shared member-action error and does not reload.
    /// </summary>
    async Task ChangeRoleAsync(string memberEmail, string newRole)
    {
        _memberActionError = null;
        try
        {
            var resp = await Http.PutAsJsonAsync($"api/auth/workspaces/{_currentId}/members/{Uri.EscapeDataString(memberEmail)}/role", new { Role = newRole });
            if (resp.IsSuccessStatusCode) { await LoadMembersAsync(); return; }
            var err = await resp.Content.ReadFromJsonAsync<ErrorDto>();
            _memberActionError = err?.Error ?? $"Failed ({(int)resp.StatusCode}).";
        }
        catch (Exception ex) { _memberActionError = ex.Message; }
    }

    /// <summary>
    /// Deletes a member or revokes a pending invitation with the same DELETE call, then reloads the
    /// list if it succeeds.
    /// </summary>
    async Task RemoveMemberAsync(string memberEmail)
    {
        _memberActionError = null;
        try
        {
            var resp = await Http.DeleteAsync($"api/auth/workspaces/{_currentId}/members/{Uri.EscapeDataString(memberEmail)}");
            if (resp.IsSuccessStatusCode) { await LoadMembersAsync(); return; }
            var err = await resp.Content.ReadFromJsonAsync<ErrorDto>();
            _memberActionError = err?.Error ?? $"Failed ({(int)resp.StatusCode}).";
        }
        catch (Exception ex) { _memberActionError = ex.Message; }
    }

    // ── Rename ────────────────────────────────────────────────────────────────

    void StartRename()
    {
        // Saves the name before editing so CancelRename can restore it.
        _nameBeforeEdit = _editName;
        _editingName = true;
        _renameError = null;
        _renameOk = false;
    }

    void CancelRename()
    {
        // Restores the saved name, discarding anything typed into _editName.
        _editName = _nameBeforeEdit;
        _editingName = false;
        _renameError = null;
        _renameOk = false;
    }

    /// <summary>
    /// Sends the trimmed name. On success it leaves edit mode and updates the matching list entry
    /// locally instead of reloading the workspace list.
    /// </summary>
    async Task RenameAsync()
    {
        // A blank name is rejected before the request, and the editor stays open.
        if (string.IsNullOrWhiteSpace(_editName))
        {
            _renameError = "Name is required.";
            return;
        }

        _renaming = true;
        _renameError = null;
        _renameOk = false;
        try
        {
            var resp = await Http.PutAsJsonAsync($"api/auth/workspaces/{_currentId}", new { Name = _editName.Trim() });
            if (resp.IsSuccessStatusCode)
            {
                _renameOk = true;
                _editingName = false;
                // Records are immutable, so the entry is replaced at its index with a copy built
                // by a with expression. If the current id is not in the list, nothing is replaced.
                var idx = _workspaces.FirstOrDefault(x => x.Id == _currentId);
                if (idx is not null) _workspaces[_workspaces.IndexOf(idx)] = idx with { Name = _editName.Trim() };
            }
            else
            {
                var err = await resp.Content.ReadFromJsonAsync<ErrorDto>();
                _renameError = err?.Error ?? $"Failed ({(int)resp.StatusCode}).";
            }
        }
        catch (Exception ex)
        {
            _renameError = ex.Message;
        }
        finally
        {
            _renaming = false;
        }
    }

    // ── Create ────────────────────────────────────────────────────────────────

    async Task CreateAsync()
    {
        // Same blank-name guard as RenameAsync, checked before the busy flag is set.
        if (string.IsNullOrWhiteSpace(_newName))
        {
            _createError = "Name is required.";
            return;
        }

        _creating = true;
        _createError = null;
        _createOk = false;
        try
        {
            var resp = await Http.PostAsJsonAsync("api/auth/workspaces", new { Name = _newName.Trim() });
            if (resp.IsSuccessStatusCode)
            {
                // The server's response body is the new entry. It is appended to the list without
                // a reload; a null body adds nothing but still counts as success.
                var item = await resp.Content.ReadFromJsonAsync<WorkspaceItem>();
                if (item is not null) _workspaces.Add(item);
                _newName = "";
                _createOk = true;
                // Keeps the modal open for 1.2 seconds after success before hiding it.
                await Task.Delay(1200);
                _showCreateModal = false;
            }
            else
            {
                var err = await resp.Content.ReadFromJsonAsync<ErrorDto>();
                _createError = err?.Error ?? $"Failed ({(int)resp.StatusCode}).";
            }
        }
        catch (Exception ex)
        {
            _createError = ex.Message;
        }
        finally
        {
            _creating = false;
        }
    }

    // ── Switch ────────────────────────────────────────────────────────────────

    async Task SwitchAsync(string workspaceId)
    {
        // Asks the server to move the session to another workspace. On success, any warnings are
        // shown for four seconds and then the app fully reloads at "/". On failure, the error
        // appears under the list.
        _switching = true;
        _switchError = null;
        _switchWarning = null;
        _switchTrialWarning = null;
        try
        {
            // The server response carries the new cookie, which is why a full reload follows
            // instead of updating local state.
            var resp = await Http.PostAsJsonAsync("api/auth/web-select-workspace", new { WorkspaceId = workspaceId });
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<SwitchResult>();
                // Refresh auth state with the new cookie before navigating.
                Auth.RefreshAsync();

                // Blank or whitespace warnings count as absent. A null result leaves both warnings
                // null, so the reload happens at once.
                _switchWarning = string.IsNullOrWhiteSpace(result?.CollaboratorWarning) ? null : result!.CollaboratorWarning;
                _switchTrialWarning = string.IsNullOrWhiteSpace(result?.TrialWarning) ? null : result!.TrialWarning;

                if (_switchWarning is not null || _switchTrialWarning is not null)
                {
                    // Forces a render so the warnings appear before the four-second pause, since
                    // no other render happens mid-handler.
                    StateHasChanged();
                    await Task.Delay(4_000);
                }

                // Hard navigate to home — new cookie is in place.
                Nav.NavigateTo("/", forceLoad: true);
            }
            else
            {
                // A failed switch keeps the user on this page with the error shown.
                var err = await resp.Content.ReadFromJsonAsync<ErrorDto>();
                _switchError = err?.Error ?? $"Failed ({(int)resp.StatusCode}).";
            }
        }
        catch (Exception ex)
        {
            _switchError = ex.Message;
        }
        finally
        {
            // Runs even after NavigateTo, re-enabling the Switch buttons.
            _switching = false;
        }
    }

    // ── Delete ────────────────────────────────────────────────────────────────

    async Task DeleteAsync()
    {
        // Deletes the current workspace. On success it logs out before going to /login; a failed
        // response shows the error and closes the confirmation block.
        _deleting = true;
        _deleteError = null;
        try
        {
            var resp = await Http.DeleteAsync($"api/auth/workspaces/{_currentId}");
            if (resp.IsSuccessStatusCode)
            {
                // Logout is awaited before navigating, so the login page does not see the old
                // session.
                await Auth.LogoutAsync();
                Nav.NavigateTo("/login", forceLoad: false, replace: false);
            }
            else
            {
                var err = await resp.Content.ReadFromJsonAsync<ErrorDto>();
                _deleteError = err?.Error ?? $"Failed ({(int)resp.StatusCode}).";
                // Closes the confirmation, so another attempt needs both clicks again.
                _confirmDelete = false;
            }
        }
        catch (Exception ex)
        {
            _deleteError = ex.Message;
        }
        finally
        {
            _deleting = false;
        }
    }

    /// <summary>
    /// Asks the server to resend a pending invitation and reloads the members if it succeeds. The
    /// row's button is disabled while the request runs.
    /// </summary>
    async Task ResendInviteAsync(string memberEmail)
    {
        _memberActionError = null;
        // Set before the request so the matching row renders "…" and a disabled button; the
        // finally clears it on every path.
        _resendingEmail = memberEmail;
        try
        {
            var resp = await Http.PostAsync($"api/auth/workspaces/{_currentId}/members/{Uri.EscapeDataString(memberEmail)}/resend-invite", null);
            if (resp.IsSuccessStatusCode)
            {
                await LoadMembersAsync();
            }
            else
            {
                // Unlike the other handlers, a body that is not JSON still yields a status-code
                // message here instead of an exception message.
                _memberActionError = await SafeReadErrorAsync(resp);
            }
        }
        catch (Exception ex)
        {
            _memberActionError = ex.Message;
        }
        finally
        {
            _resendingEmail = null;
        }
    }

    /// <summary>
    /// Never throws while reading the error: a missing or unparseable body gives "Failed (status)."
    /// e.g. "Failed (500).".
    /// </summary>
    async Task<string> SafeReadErrorAsync(HttpResponseMessage resp)
    {
        try { return (await resp.Content.ReadFromJsonAsync<ErrorDto>())?.Error ?? $"Failed ({(int)resp.StatusCode})."; }
        catch { return $"Failed ({(int)resp.StatusCode})."; }
    }

    // ── DTOs ──────────────────────────────────────────────────────────────────

    record MeDto(string Email, string? DisplayName, string WorkspaceId, string WorkspaceName, string Role);
    /// <summary>
    /// An entry in the workspace list, with the user's role in that workspace; Id is what
    /// SwitchAsync sends and what marks the current entry.
    /// </summary>
    record WorkspaceItem(string Id, string Name, string Role);
    /// <summary>
    /// A null AcceptedAt means the invitation is still pending.
    /// </summary>
    record MemberDto(string Email, string? DisplayName, string Role, DateTime InvitedAt, DateTime? AcceptedAt);
    /// <summary>
    /// Body of the error responses read in the failure branches; a missing or null Error falls back
    /// to the status-code message.
    /// </summary>
    record ErrorDto(string? Error);
    /// <summary>
    /// Only the two warning fields are read by SwitchAsync; the other fields are deserialized but
    /// not used.
    /// </summary>
    record SwitchResult(string WorkspaceId, string WorkspaceName, string Role, string? CollaboratorWarning, string? TrialWarning);
}
