using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ResturantOperatingSystem.Desktop;

public class _Imports : ComponentBase
{
    /// <summary>
    /// Renders nothing, because the override adds no frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
    }
}
