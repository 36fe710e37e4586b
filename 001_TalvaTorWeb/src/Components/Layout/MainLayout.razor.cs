/*
 * Builds the page shell around each routed page, switching on the user's authentication state
 * through AuthorizeView. Signed-in users get a sidebar with three parts: a workspace bar built
 * from the "workspace_name" and "role" claims, the NavMenu, and a footer with their initials,
 * name, logout button and preferences link. Beside the sidebar is a main area that shows an
 * optional "usage_warning" claim above the page body. Anonymous users get the page body alone.
 * Logout goes through the injected cookie auth provider before the app navigates to the login
 * page.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace TalvaTor.Web.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private TalvaTor.Web.Auth.CookieAuthStateProvider Auth { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals, so Blazor's diff can match each element to the same
    /// spot between renders; computed or reordered numbers would make it rebuild or mismatch nodes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AuthorizeView>(0);
        // The fragment gets the current AuthenticationState as context, so every claim below is
        // read again on each render and follows sign-in changes.
        __builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => builder =>
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "layout");
            builder.OpenElement(4, "nav");
            builder.AddAttribute(5, "class", "sidebar");
            builder.AddMarkupContent(6, "<div class=\"sidebar-logo\"><a href=\"#\" class=\"nav-logo\"><img src=\"/images/kalangosozinho.png\" width=\"30\" height=\"30\" alt=\"Norderen\">\n                        Norderen<span class=\"logo-gradient\">RPA</span></a></div>");

            // FindFirst yields null when the claim is absent, so both values are null rather than
            // throwing when the cookie lacks them.
            var workspaceName = context.User.FindFirst("workspace_name")?.Value;
            var role          = context.User.FindFirst("role")?.Value;

            // Workspace bar
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ws-bar");
            builder.AddMarkupContent(9, "<span class=\"ws-bar-icon\">◈</span>\n                    ");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "ws-bar-name");
            // The tooltip falls back only on null, while the visible text also falls back on an
            // empty string; an empty claim therefore gives an empty tooltip next to the text
            // "Workspace".
            builder.AddAttribute(12, "title", workspaceName ?? "Workspace");
            builder.AddContent(13, string.IsNullOrEmpty(workspaceName) ? "Workspace" : workspaceName);
            builder.CloseElement();
            // The role badge is left out entirely when the claim is missing or empty, rather than
            // rendered blank.
            if (!string.IsNullOrEmpty(role))
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "ws-bar-role");
                builder.AddContent(16, role);
                builder.CloseElement();
            }
            builder.OpenComponent<NavLink>(17);
            builder.AddComponentParameter(18, "href", "/workspace");
            builder.AddComponentParameter(19, "class", "ws-bar-gear");
            builder.AddComponentParameter(20, "title", "Workspace settings");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(child => child.AddMarkupContent(22, "⚙")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n                ");

            // Navigation
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "nav-scroll");
            builder.OpenComponent<NavMenu>(26);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                ");

            // User footer
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "sidebar-footer");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "user-row");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "user-avatar");
            // The avatar shows initials built from the identity name, for example "Ana Silva"
            // becomes "AS".
            builder.AddContent(34, GetInitials(context.User.Identity?.Name));
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n                        ");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "user-col");
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "user-display-name");
            builder.AddContent(40, context.User.Identity?.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                        ");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "power-btn");
            // The EventCallback is bound to this component, so Blazor re-renders the layout once
            // the async logout task completes.
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogout));
            builder.AddAttribute(45, "title", "Logout");
            builder.AddMarkupContent(46, "⏻");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n                    ");
            builder.OpenComponent<NavLink>(48);
            builder.AddComponentParameter(49, "href", "/preferences");
            builder.AddComponentParameter(50, "class", "pref-sidebar-link");
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(child => child.AddMarkupContent(52, "<span style=\"font-size:13px;opacity:0.7\">⚙</span>\n                        Preferences\n                    ")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n            ");

            // Main content
            builder.OpenElement(54, "main");
            builder.AddAttribute(55, "class", "content");
            // The warning paragraph appears only when the claim has text, and AddContent encodes
            // that text rather than parsing it as markup.
            var usageWarning = context.User.FindFirst("usage_warning")?.Value;
            if (!string.IsNullOrEmpty(usageWarning))
            {
                builder.OpenElement(56, "p");
                builder.AddAttribute(57, "class", "warning-msg");
                builder.AddAttribute(58, "style", "margin:0 0 16px");
                builder.AddMarkupContent(59, "⚠ ");
                builder.AddContent(60, usageWarning);
                builder.CloseElement();
            }
            // Body is the routed page, placed inside the main element after any warning.
            builder.AddContent(61, Body);
            builder.CloseElement();
            builder.CloseElement();
        }));
        __builder.AddAttribute(62, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => builder =>
        {
            // Anonymous users get the page with no sidebar or chrome, so the login page and
            // RedirectToLogin render bare.
            builder.AddContent(63, Body);
        }));
        __builder.CloseComponent();
    }

    private async Task HandleLogout()
    {
        // The logout is awaited before navigating, so the auth state has changed by the time the
        // login route renders; forceLoad false keeps this a client-side navigation.
        await Auth.LogoutAsync();
        Nav.NavigateTo("/login", forceLoad: false);
    }

    /// <summary>
    /// Null or whitespace names yield "?". Otherwise the name is split on spaces only and the first
    /// letters of the first and last words are uppercased: "  ana maria silva " gives "AS" and
    /// "bob" gives "B". The whitespace check ensures parts[0] exists.
    /// </summary>
    private static string GetInitials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";

        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return char.ToUpper(parts[0][0]).ToString();

        return $"{char.ToUpper(parts[0][0])}{char.ToUpper(parts[^1][0])}";
    }
}
