/*
 * Builds the app's router in code instead of markup. It discovers routable pages in this assembly
 * and renders a matched page through RouteView with MainLayout as the default layout. Each matched
 * page is wrapped in an ErrorBoundary. If rendering throws, the boundary shows a fixed failure
 * notice plus the exception message, still inside MainLayout. Unmatched addresses render a short
 * "Page not found" message in that same layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ResturantOperatingSystem.Desktop.Components.Layout;

namespace ResturantOperatingSystem.Desktop;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals, one for each position in this tree, and must
        // not be computed or reused, because Blazor's diffing matches frames between renders by
        // them.
        builder.OpenComponent<Router>(0);
        // Routable pages are discovered in the assembly that contains Routes.
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);
        // The outer lambda receives the matched RouteData, and the inner one writes the content
        // for that match into the supplied builder.
        builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<ErrorBoundary>(3);
            found.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RouteView>(5);
                content.AddComponentParameter(6, "RouteData", routeData);
                content.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
                content.CloseComponent();
            }));
            // ErrorContent receives the exception the boundary caught and renders it in place of
            // the failed page.
            found.AddAttribute(8, "ErrorContent", (RenderFragment<Exception>)(ex => error =>
            {
                error.OpenComponent<LayoutView>(9);
                error.AddComponentParameter(10, "Layout", typeof(MainLayout));
                error.AddAttribute(11, "ChildContent", (RenderFragment)(message =>
                {
                    message.AddMarkupContent(12, "<div class=\"alert alert-danger mt-3 mb-2\">\n                        Desktop UI failed to render this page.\n                    </div>\n                    ");
                    message.OpenElement(13, "div");
                    message.AddAttribute(14, "class", "alert alert-warning");
                    // AddContent writes the exception message as encoded text, unlike the fixed
                    // markup added just above.
                    message.AddContent(15, ex.Message);
                    message.CloseElement();
                }));
                error.CloseComponent();
            }));
            // Keying on the page type makes navigation to a different page type create a fresh
            // ErrorBoundary, which clears a shown error. Moving between two routes handled by the
            // same page type keeps the existing boundary and any error it is showing.
            found.SetKey(routeData.PageType);
            found.CloseComponent();
        }));
        // NotFound is rendered only when no route in the assembly matches the address.
        builder.AddAttribute(16, "NotFound", (RenderFragment)(notFound =>
        {
            notFound.OpenComponent<LayoutView>(17);
            notFound.AddComponentParameter(18, "Layout", typeof(MainLayout));
            notFound.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(20, "<p>Page not found.</p>");
            }));
            notFound.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
