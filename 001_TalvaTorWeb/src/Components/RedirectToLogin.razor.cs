/*
 * Sends the user to /login, passing the current absolute URL percent-encoded as the returnUrl
 * query value.
 */
using Microsoft.AspNetCore.Components;

namespace TalvaTor.Web.Components;

public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    protected override void OnInitialized()
    {
        var returnUrl = Uri.EscapeDataString(Nav.Uri);
        Nav.NavigateTo($"/login?returnUrl={returnUrl}", forceLoad: false);
    }
}
