/*
 * Renders a placeholder card whose heading has an icon element before the title, followed by a
 * muted message, all taken from the three parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ResturantOperatingSystem.Desktop.Components.Shared;

/// <summary>
/// Card shown by modules that have no desktop screen yet: icon, title and a muted message.
/// </summary>
public class ModuleUnderConstruction : ComponentBase
{
    [Parameter]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public string Message { get; set; } = string.Empty;

    [Parameter]
    public string IconClass { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.OpenElement(2, "h4");
        builder.AddAttribute(3, "class", "mb-1");
        builder.OpenElement(4, "i");
        // The icon element is always rendered; with an empty IconClass its class is just " me-2",
        // so the title still keeps its spacing.
        builder.AddAttribute(5, "class", IconClass + " me-2");
        builder.CloseElement();
        builder.AddContent(6, Title);
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "desktop-muted mb-0");
        builder.AddContent(9, Message);
        builder.CloseElement();
        builder.CloseElement();
    }
}
