/*
 * Layout that places the page body inside a single div with the login-layout-shell class and adds
 * nothing else around it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace EvdeLia.Components.Layout;

[Authorize]
public class LoginLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-layout-shell");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
