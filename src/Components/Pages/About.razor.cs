/*
 * Builds the About page's markup in order: page title, header, an application information grid, a
 * license panel with a key field and action buttons, and a website panel. Each dynamic cell reads
 * the partial class's fields and helpers on every render. That way the grid, the status headline
 * and the message area follow the latest licenseStatus and activationMessage. The buttons call the
 * async activate, release and refresh handlers, and the key field is two-way bound to
 * licenseKeyInput. The page is routed at /about and requires an authorized user.
 */
using EvdeLia.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace EvdeLia.Components.Pages
{
    partial class About
    {
        /// <summary>
        /// Each numeric argument is a fixed sequence number tied to its place in this method; the
        /// renderer diffs on them. The conditional blocks below therefore keep their own numbers,
        /// and showing or hiding one does not disturb the others.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // PageTitle sets the browser title to "About" through its child content.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "About");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n\n");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "about-page");
            __builder.AddAttribute(6, "b-9rd797flt0");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "about-card");
            __builder.AddAttribute(9, "b-9rd797flt0");
            // Header, breadcrumb and subtitle hold no bound values, so they are emitted as one
            // literal block.
            __builder.AddMarkupContent(10, "<div class=\"about-header\" b-9rd797flt0><div b-9rd797flt0><div class=\"breadcrumb\" b-9rd797flt0><a href=\"/\" b-9rd797flt0>Home</a>\n                    <span class=\"sep\" b-9rd797flt0>›</span>\n                    <span b-9rd797flt0>About</span></div>\n\n                <h1 b-9rd797flt0>About</h1>\n                <p class=\"subtitle\" b-9rd797flt0>\n                    View application information, trial status, license installation, and software website details.\n                </p></div></div>\n\n        ");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "about-sections");
            __builder.AddAttribute(13, "b-9rd797flt0");
            __builder.OpenElement(14, "section");
            __builder.AddAttribute(15, "class", "info-panel");
            __builder.AddAttribute(16, "b-9rd797flt0");
            __builder.AddMarkupContent(17, "<h2 b-9rd797flt0>Application Information</h2>\n\n                ");
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "info-grid");
            __builder.AddAttribute(20, "b-9rd797flt0");
            __builder.AddMarkupContent(21, "<div class=\"info-box\" b-9rd797flt0><label b-9rd797flt0>Application</label>\n                        <div class=\"info-value\" b-9rd797flt0>A-HAP</div></div>\n\n                    ");
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "info-box");
            __builder.AddAttribute(24, "b-9rd797flt0");
            __builder.AddMarkupContent(25, "<label b-9rd797flt0>Version</label>\n                        ");
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "info-value version-value");
            __builder.AddAttribute(28, "b-9rd797flt0");
            // Filled by the field initializer, so a version shows on the first render even while
            // the status is still loading.
            __builder.AddContent(29, 
                                       applicationVersion
            );
            // Each pair of closes ends the value div and then its surrounding info-box.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\n\n                    ");
            __builder.AddMarkupContent(31, "<div class=\"info-box\" b-9rd797flt0><label b-9rd797flt0>Platform Type</label>\n                        <div class=\"info-value\" b-9rd797flt0>Role-based automation dashboard</div></div>\n\n                    ");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "info-box");
            __builder.AddAttribute(34, "b-9rd797flt0");
            __builder.AddMarkupContent(35, "<label b-9rd797flt0>License Status</label>\n                        ");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "info-value");
            __builder.AddAttribute(38, "b-9rd797flt0");
            // Shows "Loading..." until the status arrives, then the service's status text.
            __builder.AddContent(39, 
                                      GetLicenseStatusText()
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n\n                    ");
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "info-box");
            __builder.AddAttribute(43, "b-9rd797flt0");
            __builder.AddMarkupContent(44, "<label b-9rd797flt0>Trial Days Remaining</label>\n                        ");
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "info-value");
            __builder.AddAttribute(47, "b-9rd797flt0");
            // Shows "Loading...", "Activated", "Not started" or the remaining day count, in that
            // order of precedence.
            __builder.AddContent(48, 
                                      GetTrialDaysText()
            );
            __builder.CloseElement();
            __builder.CloseElement();

            // The trial start and expiry boxes appear whenever the page is not activated,
            // including while the status is still null. In that case null dates reach the
            // formatter together with their fallback text.
            if (licenseStatus?.IsActivated != true)
            {

                __builder.OpenElement(49, "div");
                __builder.AddAttribute(50, "class", "info-box");
                __builder.AddAttribute(51, "b-9rd797flt0");
                __builder.AddMarkupContent(52, "<label b-9rd797flt0>Trial Started</label>\n                            ");
                __builder.OpenElement(53, "div");
                __builder.AddAttribute(54, "class", "info-value");
                __builder.AddAttribute(55, "b-9rd797flt0");
                // Uses "Not started" as the fallback text, unlike the expiry cell's "Not
                // available".
                __builder.AddContent(56, 
                                          TimeFormat.Format(licenseStatus?.TrialStartedAtUtc, "dd MMM yyyy h:mm tt", "Not started")
                );
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "info-box");
                __builder.AddAttribute(59, "b-9rd797flt0");
                __builder.AddMarkupContent(60, "<label b-9rd797flt0>Trial Expires</label>\n                            ");
                __builder.OpenElement(61, "div");
                __builder.AddAttribute(62, "class", "info-value");
                __builder.AddAttribute(63, "b-9rd797flt0");
                __builder.AddContent(64, 
                                          TimeFormat.Format(licenseStatus?.TrialExpiresAtUtc, "dd MMM yyyy h:mm tt", "Not available")
                );
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(65, "div");
            __builder.AddAttribute(66, "class", "info-box");
            __builder.AddAttribute(67, "b-9rd797flt0");
            __builder.AddMarkupContent(68, "<label b-9rd797flt0>Installation ID</label>\n                        ");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "info-value");
            __builder.AddAttribute(71, "b-9rd797flt0");
            // Stays "Loading..." while the status is null or its id is blank.
            __builder.AddContent(72, 
                                      GetInstallationIdText()
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(73, "\n\n                    ");
            // The link opens a new tab, and rel="noopener noreferrer" keeps that tab from reaching
            // this window through window.opener.
            __builder.AddMarkupContent(74, "<div class=\"info-box\" b-9rd797flt0><label b-9rd797flt0>Website</label>\n                        <div class=\"info-value\" b-9rd797flt0><a class=\"inline-link\" href=\"https://www.jallavan.example\" target=\"_blank\" rel=\"noopener noreferrer\" b-9rd797flt0>\n                                www.jallavan.example\n                            </a></div></div>");
            // Closes the info grid and then the application information section.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\n\n            ");
            __builder.OpenElement(76, "section");
            __builder.AddAttribute(77, "class", "license-panel");
            __builder.AddAttribute(78, "b-9rd797flt0");
            __builder.AddMarkupContent(79, "<div class=\"panel-header\" b-9rd797flt0><div b-9rd797flt0><h2 b-9rd797flt0>License Installation</h2>\n                        <p b-9rd797flt0>\n                            This section will be used to activate the software after purchase.\n                        </p></div></div>\n\n                ");
            __builder.OpenElement(80, "div");
            __builder.AddAttribute(81, "class", "license-placeholder");
            __builder.AddAttribute(82, "b-9rd797flt0");
            __builder.AddMarkupContent(83, "<div class=\"placeholder-icon\" b-9rd797flt0>🔑</div>\n                    ");
            __builder.OpenElement(84, "div");
            __builder.AddAttribute(85, "class", "placeholder-content");
            __builder.AddAttribute(86, "b-9rd797flt0");
            __builder.OpenElement(87, "h3");
            __builder.AddAttribute(88, "b-9rd797flt0");
            // Repeats the status text from the grid as the panel's headline.
            __builder.AddContent(89, 
                                  GetLicenseStatusText()
            );
            __builder.CloseElement();

            // A null status shows a fixed loading line; otherwise the service's message is shown,
            // even when it is empty.
            if (licenseStatus == null)
            {

                __builder.AddMarkupContent(90, "<p b-9rd797flt0>Loading license information...</p>");

            }
            else
            {

                __builder.OpenElement(91, "p");
                __builder.AddAttribute(92, "b-9rd797flt0");
                __builder.AddContent(93, 
                                licenseStatus.Message
                );
                __builder.CloseElement();

            }

            __builder.CloseElement();
            // Closes the placeholder content and then the placeholder box around the icon.
            __builder.CloseElement();
            __builder.AddMarkupContent(94, "\n\n                ");

            __builder.OpenElement(95, "div");
            __builder.AddAttribute(96, "class", "activation-form");
            __builder.AddAttribute(97, "b-9rd797flt0");
            __builder.AddMarkupContent(98, "<label for=\"licenseKeyInput\" b-9rd797flt0>License Key</label>\n\n                    ");
            __builder.OpenElement(99, "input");
            __builder.AddAttribute(100, "id", "licenseKeyInput");
            __builder.AddAttribute(101, "class", "license-input");
            __builder.AddAttribute(102, "type", "text");
            __builder.AddAttribute(103, "placeholder", "Enter your license key");
            // The field's value is always formatted from licenseKeyInput, so clearing that field
            // after a release also empties the input.
            __builder.AddAttribute(104, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
                                                                                                          licenseKeyInput
            ));
            // The binder writes the field's text back to licenseKeyInput on every keystroke, so
            // the handlers read the current text without waiting for a change event.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(105, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, 
                                                                                                                              __value => licenseKeyInput = __value
            , 
                                                                                                                              licenseKeyInput
            ));
            // Marks value as the attribute this handler updates, which lets the renderer keep the
            // field and licenseKeyInput in step without overwriting what the user is typing.
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(106, "b-9rd797flt0");
            __builder.CloseElement();
            __builder.AddMarkupContent(107, "\n\n                    ");
            __builder.OpenElement(108, "div");
            __builder.AddAttribute(109, "class", "license-actions");
            __builder.AddAttribute(110, "b-9rd797flt0");
            __builder.OpenElement(111, "button");
            __builder.AddAttribute(112, "type", "button");
            __builder.AddAttribute(113, "class", "primary-action-btn");
            // Activate is always offered; ActivateLicenseOnlineAsync itself rejects a blank key.
            __builder.AddAttribute(114, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                ActivateLicenseOnlineAsync
            ));
            __builder.AddAttribute(115, "b-9rd797flt0");
            __builder.AddMarkupContent(116, "\n                            Activate License\n                        ");
            __builder.CloseElement();

            // Shown only for an activated status; "?? false" treats null as not activated, the
            // same as the "!= true" checks elsewhere. The release handler repeats this check and
            // also requires a key.
            if (licenseStatus?.IsActivated ?? false)
            {

                __builder.OpenElement(117, "button");
                __builder.AddAttribute(118, "type", "button");
                __builder.AddAttribute(119, "class", "danger-action-btn");
                __builder.AddAttribute(120, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                    ReleaseLicenseOnlineAsync
                ));
                __builder.AddAttribute(121, "b-9rd797flt0");
                __builder.AddMarkupContent(122, "\n                                Release License From This Machine\n                            ");
                __builder.CloseElement();

            }

            __builder.OpenElement(123, "button");
            __builder.AddAttribute(124, "type", "button");
            __builder.AddAttribute(125, "class", "secondary-action-btn");
            // Refresh is always available and reloads the status without needing a key.
            __builder.AddAttribute(126, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                RefreshLicenseStatusAsync
            ));
            __builder.AddAttribute(127, "b-9rd797flt0");
            __builder.AddMarkupContent(128, "\n                            Refresh License Status\n                        ");
            __builder.CloseElement();
            __builder.CloseElement();

            // The message area is left out entirely while activationMessage is blank, which is its
            // initial state.
            if (!string.IsNullOrWhiteSpace(activationMessage))
            {

                __builder.OpenElement(129, "div");
                // The class is recomputed on each render from the message's leading words.
                __builder.AddAttribute(130, "class", 
                                           activationMessageCssClass
                );
                __builder.AddAttribute(131, "b-9rd797flt0");
                __builder.AddContent(132, 
                                                                       activationMessage
                );
                __builder.CloseElement();

            }

            // Closes the activation form; the next close ends the license panel section.
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.AddMarkupContent(133, "\n\n            ");
            __builder.OpenElement(134, "section");
            __builder.AddAttribute(135, "class", "website-panel");
            __builder.AddAttribute(136, "b-9rd797flt0");
            __builder.AddMarkupContent(137, "<div class=\"panel-header\" b-9rd797flt0><div b-9rd797flt0><h2 b-9rd797flt0>Jallavan</h2>\n                        <p b-9rd797flt0>\n                            A-HAP is developed and maintained by Jallavan as a commercial home and small-business automation platform.\n                        </p></div></div>\n\n                ");
            __builder.AddMarkupContent(138, "<div class=\"website-link-card\" b-9rd797flt0><div class=\"website-link-label\" b-9rd797flt0>Product Website</div>\n                    <div class=\"website-link-value\" b-9rd797flt0><a class=\"inline-link\" href=\"https://www.jallavan.example\" target=\"_blank\" rel=\"noopener noreferrer\" b-9rd797flt0>\n                            www.jallavan.example\n                        </a></div></div>\n\n                ");
            __builder.OpenElement(139, "div");
            __builder.AddAttribute(140, "class", "company-description");
            __builder.AddAttribute(141, "b-9rd797flt0");
            __builder.AddMarkupContent(142, "<p b-9rd797flt0>\n                        A-HAP, short for Avenmoor Home Automation Platform, is designed to provide centralized,\n                        role-based control for ESP32-powered automation systems, scheduling, output management,\n                        and local server-based control.\n                    </p>\n\n                    ");
            __builder.OpenElement(143, "p");
            __builder.AddAttribute(144, "class", "copyright-text");
            __builder.AddAttribute(145, "b-9rd797flt0");
            __builder.AddMarkupContent(146, "\n                        © ");
            // The year comes from the local clock of the machine rendering the page, read at every
            // render.
            __builder.AddContent(147, 
                            DateTime.Now.Year
            );
            __builder.AddMarkupContent(148, " Jallavan. All rights reserved.\n                    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(149, "\n\n                    ");
            __builder.AddMarkupContent(150, "<p class=\"legal-text\" b-9rd797flt0>\n                        A-HAP and Jallavan are trademarks or product names of Jallavan.\n                        Unauthorized copying, redistribution, resale, reverse engineering, or modification of this software\n                        is prohibited except where expressly permitted by the applicable license agreement.\n                    </p>");
            __builder.CloseElement();
            __builder.AddMarkupContent(151, "\n\n                ");
            __builder.AddMarkupContent(152, "<div class=\"website-actions\" b-9rd797flt0><a class=\"website-btn\" href=\"https://www.jallavan.example\" target=\"_blank\" rel=\"noopener noreferrer\" b-9rd797flt0>\n                        Open Website\n                    </a></div>");
            // These closes end, in order, the website panel, the sections container, the card and
            // the page wrapper.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}

namespace EvdeLia.Components.Pages
{
    #pragma warning disable 1591

    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute]
    [Microsoft.AspNetCore.Components.RouteAttribute("/about")]
    public partial class About : Microsoft.AspNetCore.Components.ComponentBase
    {
    }
}
#pragma warning restore 1591
