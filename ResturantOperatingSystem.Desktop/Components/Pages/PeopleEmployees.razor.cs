/*
 * Maps /people/employees to the shared ModuleUnderConstruction placeholder, filling its title,
 * message and icon from literal strings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ResturantOperatingSystem.Desktop.Components.Shared;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Employees page for desktop People module.
/// </summary>
[Route("/people/employees")]
public class PeopleEmployees : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModuleUnderConstruction>(0);
        // Parameter names are matched as strings when rendering, so a name the child component
        // lacks throws at runtime rather than failing to compile.
        builder.AddComponentParameter(1, "Title", "Employees");
        builder.AddComponentParameter(2, "Message", "Employee profiles and records are under construction for desktop.");
        builder.AddComponentParameter(3, "IconClass", "bi bi-person-badge");
        builder.CloseComponent();
    }
}
