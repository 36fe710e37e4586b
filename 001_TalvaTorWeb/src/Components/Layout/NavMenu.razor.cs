/*
 * Renders the side navigation as a "ul" of eleven "li" items. Each item holds a NavLink with an
 * href, the "nav-item" class, and child markup made of a coloured icon span followed by a label.
 * NavLink adds its active class when the current address matches its href. Dashboard uses
 * NavLinkMatch.All, so "/" is highlighted only at the exact root. Every other link uses the
 * default prefix match, so for example "/bots/5" still highlights Bots. Each Open call is paired
 * with a Close call in nesting order. Each frame carries a fixed literal sequence number that the
 * renderer uses to match frames between renders, so any new item needs numbers that are unique and
 * keep source order.
 */
namespace TalvaTor.Web.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;


public class NavMenu : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The outer list opened here stays open until the final CloseElement at the end of the
        // method.
        __builder.OpenElement(0, "ul");
        __builder.AddAttribute(1, "class", "nav-list");
        __builder.OpenElement(2, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(3);
        __builder.AddComponentParameter(4, "href", "/");
        // Exact matching stops "/" from being a prefix of every other route, which would keep
        // Dashboard highlighted on all pages.
        __builder.AddComponentParameter(5, "Match", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
        __builder.AddComponentParameter(6, "class", "nav-item");
        // ChildContent is passed as a RenderFragment. The lambda writes into its own builder, so
        // its sequence numbers continue the shared numbering without clashing.
        __builder.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // Markup content is inserted as raw HTML and is not escaped. The icon glyph and the
            // inline colour therefore reach the page exactly as written.
            __builder2.AddMarkupContent(8, "<span class=\"nav-ic\" style=\"color:#4493f8\">●</span>\n            Dashboard\n        ");
        }
        ));
        // The component must be closed before its enclosing "li" element. Reversing these two
        // calls would break the frame nesting.
        __builder.CloseComponent();
        __builder.CloseElement();
        // Whitespace text between items keeps the rendered spacing the same as the hand-written
        // list layout.
        __builder.AddMarkupContent(9, "\n    ");
        __builder.OpenElement(10, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(11);
        // With no Match parameter, the link uses prefix matching, so sub-pages under "/bots" keep
        // this item active.
        __builder.AddComponentParameter(12, "href", "/bots");
        __builder.AddComponentParameter(13, "class", "nav-item");
        __builder.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(15, "<span class=\"nav-ic\" style=\"color:#a371f7\">■</span>\n            Bots\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\n    ");
        __builder.OpenElement(17, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(18);
        __builder.AddComponentParameter(19, "href", "/assets");
        __builder.AddComponentParameter(20, "class", "nav-item");
        __builder.AddAttribute(21, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(22, "<span class=\"nav-ic\" style=\"color:#f59e0b\">⚙</span>\n            Assets\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n    ");
        __builder.OpenElement(24, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(25);
        __builder.AddComponentParameter(26, "href", "/triggers");
        __builder.AddComponentParameter(27, "class", "nav-item");
        __builder.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(29, "<span class=\"nav-ic\" style=\"color:#d29922\">⚡</span>\n            Triggers\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\n    ");
        __builder.OpenElement(31, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(32);
        __builder.AddComponentParameter(33, "href", "/queues");
        __builder.AddComponentParameter(34, "class", "nav-item");
        __builder.AddAttribute(35, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(36, "<span class=\"nav-ic\" style=\"color:#818cf8\">≡</span>\n            Queues\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(37, "\n    ");
        __builder.OpenElement(38, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(39);
        __builder.AddComponentParameter(40, "href", "/workflows");
        __builder.AddComponentParameter(41, "class", "nav-item");
        __builder.AddAttribute(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(43, "<span class=\"nav-ic\" style=\"color:#f472b6\">⬡</span>\n            Workflows\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\n    ");
        __builder.OpenElement(45, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(46);
        __builder.AddComponentParameter(47, "href", "/history");
        __builder.AddComponentParameter(48, "class", "nav-item");
        __builder.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(50, "<span class=\"nav-ic\" style=\"color:#3fb950\">◉</span>\n            History\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\n    ");
        __builder.OpenElement(52, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(53);
        // Prefix matching requires a separator after the href, so "/runner-groups" does not also
        // highlight Runners.
        __builder.AddComponentParameter(54, "href", "/runners");
        __builder.AddComponentParameter(55, "class", "nav-item");
        __builder.AddAttribute(56, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(57, "<span class=\"nav-ic\" style=\"color:#22d3ee\">▶</span>\n            Runners\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\n    ");
        __builder.OpenElement(59, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(60);
        // This is a separate route from "/runners", and it gets its own active state.
        __builder.AddComponentParameter(61, "href", "/runner-groups");
        __builder.AddComponentParameter(62, "class", "nav-item");
        __builder.AddAttribute(63, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(64, "<span class=\"nav-ic\" style=\"color:#2dd4bf\">▣</span>\n            Runner Groups\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\n    ");
        __builder.OpenElement(66, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(67);
        __builder.AddComponentParameter(68, "href", "/libraries");
        __builder.AddComponentParameter(69, "class", "nav-item");
        __builder.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // The emoji icons here and under Audit are plain text inside the span. They take the
            // inline colour only where the font honours it.
            __builder2.AddMarkupContent(71, "<span class=\"nav-ic\" style=\"color:#38bdf8\">📦</span>\n            Libraries\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(72, "\n    ");
        __builder.OpenElement(73, "li");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(74);
        __builder.AddComponentParameter(75, "href", "/audit");
        __builder.AddComponentParameter(76, "class", "nav-item");
        __builder.AddAttribute(77, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(78, "<span class=\"nav-ic\" style=\"color:#94a3b8\">📋</span>\n            Audit\n        ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        // This closes the "ul" opened at the top. Every OpenElement or OpenComponent above now has
        // its matching close.
        __builder.CloseElement();
    }
}
