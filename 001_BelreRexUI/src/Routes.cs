/*
 * Renders a Router that finds the routable components in this assembly. It shows the matched page
 * through RouteView, or an alert message when no route matches.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace BelreRex.UI;

/// <summary>The router over this assembly's pages.</summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);
        // Found is a fragment that receives the match's RouteData, which RouteView uses to render
        // the page with its route parameters.
        builder.AddComponentParameter(2, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(3);
            found.AddComponentParameter(4, "RouteData", routeData);
            found.CloseComponent();
        }));
        builder.AddComponentParameter(5, "NotFound", (RenderFragment)(notFound =>
            notFound.AddMarkupContent(6, "<p role=\"alert\">Sorry, there's nothing at this address.</p>")));
        builder.CloseComponent();
    }
}
