using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Where MainLayout sends a signed-in user who may not open the requested route and has no
/// default route to fall back to.
/// </summary>
[Route("/access-denied")]
public class AccessDenied : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.AddMarkupContent(2, "<h4 class=\"mb-1\"><i class=\"bi bi-shield-lock me-2\"></i>Access denied</h4>\n        <p class=\"desktop-muted mb-0\">You do not have permission to open this page. Ask a manager to grant access.</p>");
        builder.CloseElement();
    }
}
