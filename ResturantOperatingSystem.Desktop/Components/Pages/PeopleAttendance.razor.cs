/*
 * Serves /people/attendance by rendering the shared ModuleUnderConstruction component with a fixed
 * title, message and icon class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ResturantOperatingSystem.Desktop.Components.Shared;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Attendance page.
/// </summary>
[Route("/people/attendance")]
public class PeopleAttendance : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are hard-coded literals so Blazor's diff can match these frames across
        // renders; keep them constant and unique.
        builder.OpenComponent<ModuleUnderConstruction>(0);
        builder.AddComponentParameter(1, "Title", "Attendance");
        builder.AddComponentParameter(2, "Message", "Shift attendance tracking is under construction for desktop.");
        builder.AddComponentParameter(3, "IconClass", "bi bi-calendar-check");
        builder.CloseComponent();
    }
}
