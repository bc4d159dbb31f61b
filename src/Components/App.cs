/*
 * Produces the whole HTML document for the application. The head holds fixed stylesheet and icon
 * markup, an import map and a head outlet. The body places the routed content inside a cascading
 * authentication state, then a reconnect modal, then the script tags. Both the head outlet and the
 * routes run in interactive server mode, so page titles and routed pages update over the live
 * server connection.
 */
using EvdeLia.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace EvdeLia.Components;

[Authorize]
public class App : ComponentBase
{
    private const string HeadMarkup =
        "<meta charset=\"utf-8\">\n    " +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    " +
        "<base href=\"/\">\n    " +
        "<link rel=\"stylesheet\" href=\"lib/bootstrap/dist/css/bootstrap.min.css\">\n    " +
        "<link rel=\"stylesheet\" href=\"lib/bootstrap-icons/font/bootstrap-icons.min.css\">\n    " +
        "<link rel=\"stylesheet\" href=\"A-HAPv3.styles.css\">\n    " +
        "<link rel=\"stylesheet\" href=\"app.css\">\n    ";

    private const string IconMarkup = "\n    <link rel=\"icon\" type=\"image/png\" href=\"favicon.png?v=2\">\n    ";

    private const string ScriptMarkup =
        "\n    <script src=\"_framework/blazor.web.js\"></script>\n    " +
        "<script src=\"lib/chart.js/dist/chart.umd.js\"></script>\n    " +
        "<script src=\"js/ahap-dashboard.js\"></script>";

    /// <summary>
    /// Sequence numbers are fixed per call site and only increase within the method. The renderer's
    /// diff relies on them, so a new call needs a new number rather than a renumbering of the rest.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, HeadMarkup);
        builder.OpenComponent<ImportMap>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, IconMarkup);
        builder.OpenComponent<HeadOutlet>(7);
        // Without this mode, the head outlet would not pick up titles that interactive pages set
        // after the first render.
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(8, "\n\n");

        builder.OpenElement(9, "body");
        // Wraps routing so that every page and route view below can receive the current
        // authentication state as a cascading parameter.
        builder.OpenComponent<CascadingAuthenticationState>(10);
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Routes>(12);
            content.AddComponentRenderMode(RenderMode.InteractiveServer);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n\n    ");
        builder.OpenComponent<ReconnectModal>(14);
        builder.CloseComponent();
        // Placed at the end of the body, after the routed content and the reconnect modal. The
        // framework script comes first, then the charting library, then the dashboard script.
        builder.AddMarkupContent(15, ScriptMarkup);
        builder.CloseElement();

        builder.CloseElement();
    }
}
