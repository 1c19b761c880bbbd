/*
 * Renders a fixed HTML card for the /people route straight into the render tree, with no
 * parameters or state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// People landing page.
/// </summary>
[Route("/people")]
public class People : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The string is inserted as raw, unescaped HTML, so any edit must keep it well-formed
        // markup.
        builder.AddMarkupContent(0,
            "<div class=\"desktop-module-card\"><h4 class=\"mb-1\">People</h4>\n    " +
            "<p class=\"desktop-muted\">People module navigation is aligned with web header. " +
            "Detailed HR pages will open here as desktop modules are added.</p></div>");
    }
}
