/*
 * Sits between the router and each matched page and decides from license status whether the page
 * may show. On every parameter change it normalizes the current URL path. Paths in a fixed list
 * skip the check; for the others it asks the license service. While the check runs it shows a
 * waiting message. If the license or trial is inactive, it shows a notice and navigates to the
 * about page after render. Otherwise it renders the page through an authorizing route view, whose
 * unauthorized branch sends the browser to login.
 */
using EvdeLia.Components.Layout;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace EvdeLia.Components;

[Authorize]
public class LicenseGate : ComponentBase
{
    /// <summary>
    /// Compared against the output of GetCurrentPath, so each entry must be lowercase, start with a
    /// slash and have no trailing slash.
    /// </summary>
    private static readonly string[] PathsAllowedWhenLicenseExpired =
    {
        "/about",
        "/login",
        "/forgot-password",
        "/reset-password",
        "/error",
        "/not-found"
    };

    /// <summary>
    /// Starts true, so the first render shows the waiting message and never the page before the
    /// check has run.
    /// </summary>
    private bool isChecking = true;
    private bool shouldRedirectToAbout;

    [Parameter]
    public Microsoft.AspNetCore.Components.RouteData RouteData { get; set; } = default!;

    [Inject]
    private ILicenseService LicenseService { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (isChecking)
        {
            builder.OpenComponent<LayoutView>(0);
            builder.AddComponentParameter(1, nameof(LayoutView.Layout), typeof(MainLayout));
            builder.AddComponentParameter(2, nameof(LayoutView.ChildContent), (RenderFragment)(content =>
                content.AddMarkupContent(3, "<div class=\"container py-4\"><p>Checking license status...</p></div>")));
            builder.CloseComponent();
            return;
        }

        if (shouldRedirectToAbout)
        {
            builder.OpenComponent<LayoutView>(4);
            builder.AddComponentParameter(5, nameof(LayoutView.Layout), typeof(MainLayout));
            builder.AddComponentParameter(6, nameof(LayoutView.ChildContent), (RenderFragment)(content =>
                content.AddMarkupContent(7,
                    "<div class=\"container py-4\"><h1>License required</h1>\r\n" +
                    "            <p>Your trial has expired. Please activate A-HAP to continue using the system.</p>\r\n" +
                    "            <a class=\"btn btn-primary\" href=\"/about\">Go to Licensing / About</a></div>")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<AuthorizeRouteView>(8);
        builder.AddComponentParameter(9, nameof(AuthorizeRouteView.RouteData), RouteData);
        builder.AddComponentParameter(10, nameof(AuthorizeRouteView.DefaultLayout), typeof(MainLayout));
        builder.AddComponentParameter(11, nameof(AuthorizeRouteView.NotAuthorized),
            (RenderFragment<AuthenticationState>)(_ => notAuthorized =>
            {
                notAuthorized.OpenComponent<RedirectToLogin>(12);
                notAuthorized.CloseComponent();
            }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The flags are reset first because the component is reused across navigations; a redirect
    /// flag from the previous route must not carry over to a new one.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        isChecking = true;
        shouldRedirectToAbout = false;

        if (IsAllowedWhenLicenseExpired(GetCurrentPath()))
        {
            isChecking = false;
            return;
        }

        if (!await LicenseService.IsLicensedOrTrialActiveAsync())
        {
            shouldRedirectToAbout = true;
        }

        isChecking = false;
    }

    /// <summary>
    /// Runs after each render while the flag is set, so the notice is drawn first and then
    /// replaced. replace:true swaps the history entry, so Back does not return to the blocked page.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (shouldRedirectToAbout)
        {
            Navigation.NavigateTo("/about", forceLoad: false, replace: true);
        }
    }

    /// <summary>
    /// Example: a URI of base plus "Settings/Users/?tab=2#top" becomes "Settings/Users/" once the
    /// query and fragment are stripped, then "/settings/users". The base URI itself yields "/".
    /// </summary>
    private string GetCurrentPath()
    {
        var path = Navigation.ToBaseRelativePath(Navigation.Uri);

        var queryIndex = path.IndexOf('?');
        if (queryIndex >= 0)
        {
            path = path.Substring(0, queryIndex);
        }

        var fragmentIndex = path.IndexOf('#');
        if (fragmentIndex >= 0)
        {
            path = path.Substring(0, fragmentIndex);
        }

        return "/" + path.Trim('/').ToLowerInvariant();
    }

    private static bool IsAllowedWhenLicenseExpired(string path)
    {
        return PathsAllowedWhenLicenseExpired.Contains(path);
    }

    /// <summary>
    /// Navigates only on its first render. forceLoad makes a full page load, and the return URL is
    /// the escaped path and query of the current address, so "/sensors?x=1" becomes
    /// "%2Fsensors%3Fx%3D1".
    /// </summary>
    private sealed class RedirectToLogin : ComponentBase
    {
        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        protected override void OnAfterRender(bool firstRender)
        {
            if (!firstRender)
            {
                return;
            }

            var returnUrl = Uri.EscapeDataString(new Uri(Navigation.Uri).PathAndQuery);
            Navigation.NavigateTo("/login?returnUrl=" + returnUrl, true);
        }
    }
}
