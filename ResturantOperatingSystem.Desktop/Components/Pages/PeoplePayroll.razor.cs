/*
 * Renders the /people/payroll route as a ModuleUnderConstruction placeholder with a payroll title,
 * message and icon.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ResturantOperatingSystem.Desktop.Components.Shared;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Payroll page.
/// </summary>
[Route("/people/payroll")]
public class PeoplePayroll : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModuleUnderConstruction>(0);
        builder.AddComponentParameter(1, "Title", "Payroll");
        builder.AddComponentParameter(2, "Message", "Payroll runs and payment processing are under construction for desktop.");
        // The value follows the Bootstrap Icons class pattern: a base bi class plus one bi- class
        // that picks the glyph.
        builder.AddComponentParameter(3, "IconClass", "bi bi-cash-stack");
        builder.CloseComponent();
    }
}
