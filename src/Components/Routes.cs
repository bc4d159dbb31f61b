/*
 * Routes requests against the application assembly. A matched route renders LicenseGate with the
 * route data, followed by FocusOnNavigate; an unmatched path renders the NotFound page.
 */
using EvdeLia.Components.Pages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace EvdeLia.Components;

[Authorize]
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Program).Assembly);
        builder.AddComponentParameter(2, nameof(Router.NotFoundPage), typeof(NotFound));
        builder.AddComponentParameter(3, nameof(Router.Found), (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => found =>
        {
            // Every matched page passes through the license gate, which applies authorization and
            // the default layout.
            found.OpenComponent<LicenseGate>(4);
            found.AddComponentParameter(5, nameof(LicenseGate.RouteData), routeData);
            found.CloseComponent();
            found.AddMarkupContent(6, "\r\n        ");
            found.OpenComponent<FocusOnNavigate>(7);
            found.AddComponentParameter(8, nameof(FocusOnNavigate.RouteData), routeData);
            // After each navigation, focus moves to the page's first h1.
            found.AddComponentParameter(9, nameof(FocusOnNavigate.Selector), "h1");
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
