/*
 * Serves /people/leave as a placeholder by handing three literal parameters to
 * ModuleUnderConstruction.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ResturantOperatingSystem.Desktop.Components.Shared;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Leave page.
/// </summary>
[Route("/people/leave")]
public class PeopleLeave : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModuleUnderConstruction>(0);
        builder.AddComponentParameter(1, "Title", "Leave");
        builder.AddComponentParameter(2, "Message", "Leave requests and approvals are under construction for desktop.");
        builder.AddComponentParameter(3, "IconClass", "bi bi-calendar-minus");
        // Ends the frame opened above; every parameter must be added between the open and close
        // calls, or the render tree is left unbalanced.
        builder.CloseComponent();
    }
}
