/*
 * Renders a sign-in page as a plain HTML form that posts to /login, so the component itself never
 * handles the submission. OnInitialized runs before the first render: it gets an antiforgery
 * request token from the current HTTP context and turns an "error=invalid" query value into a
 * message. BuildRenderTree then writes that token, the returnUrl query value and any message into
 * the markup. The nested LoginModel class marks username and password as required and adds a
 * remember-me flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using EvdeLia.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages
{
    /// <summary>
    /// AllowAnonymous takes precedence over Authorize, so users who are not signed in can still
    /// open this page.
    /// </summary>
    [Authorize]
    [AllowAnonymous]
    [Route("/login")]
    [Layout(typeof(EvdeLia.Components.Layout.LoginLayout))]
    public class Login : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute on each built element so scoped CSS rules match them; it
        /// must equal the attribute written inside the literal markup strings below.
        /// </summary>
        private const string CssScope = "b-8746s21q2f";

        /// <summary>
        /// Sets both the submit button's disabled state and its label; while false, the button is
        /// enabled and reads "SIGN IN".
        /// </summary>
        private bool IsSigningIn;

        [SupplyParameterFromQuery(Name = "returnUrl")]
        private string? ReturnUrl { get; set; }

        [SupplyParameterFromQuery(Name = "error")]
        private string? Error { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor's diffing can match frames between
        /// renders; each must stay unique and keep its place in source order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Page title
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Login")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            // Page container and card
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "login-page");
            // The two-argument AddAttribute adds an attribute with no value, which is how the
            // scope marker appears in the HTML.
            builder.AddAttribute(6, CssScope);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "login-card");
            builder.AddAttribute(9, CssScope);
            builder.AddMarkupContent(10, "<div class=\"login-header\" b-8746s21q2f><img src=\"images/jallavan-logo.png\" alt=\"JallaVan\" class=\"login-logo\" b-8746s21q2f>\r\n            <h1 class=\"product-title\" b-8746s21q2f>Home Automation Platform</h1>\r\n            <p class=\"product-subtitle\" b-8746s21q2f>\r\n                Sign in to manage your automation system and monitor status\r\n            </p></div>\r\n\r\n        ");

            // Native form post handled by the /login endpoint
            builder.OpenElement(11, "form");
            builder.AddAttribute(12, "method", "post");
            builder.AddAttribute(13, "action", "/login");
            builder.AddAttribute(14, CssScope);

            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "type", "hidden");
            builder.AddAttribute(17, "name", "ReturnUrl");
            // Carries the returnUrl query value through the post so the /login endpoint receives
            // it as a form field.
            builder.AddAttribute(18, "value", ReturnUrl);
            builder.AddAttribute(19, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n            ");

            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "type", "hidden");
            // This is the default form field name the antiforgery service checks; its value is set
            // in OnInitialized and stays empty if no HTTP context was available.
            builder.AddAttribute(23, "name", "__RequestVerificationToken");
            builder.AddAttribute(24, "value", AntiforgeryToken);
            builder.AddAttribute(25, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n\r\n            ");

            // Username field
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "form-group");
            builder.AddAttribute(29, CssScope);
            builder.AddMarkupContent(30, "<label for=\"username\" b-8746s21q2f>Username or Email</label>\r\n                ");
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "id", "username");
            builder.AddAttribute(33, "name", "Username");
            builder.AddAttribute(34, "class", "form-input");
            builder.AddAttribute(35, "autocomplete", "username");
            // The password input, written as literal markup below, has no value attribute, so a
            // password is never written back into the page.
            builder.AddAttribute(36, "value", loginModel.Username);
            builder.AddAttribute(37, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n\r\n            ");

            // Password field, remember me and forgot password link
            builder.AddMarkupContent(39, "<div class=\"form-group\" b-8746s21q2f><label for=\"password\" b-8746s21q2f>Password</label>\r\n                <input id=\"password\" name=\"Password\" type=\"password\" class=\"form-input\" autocomplete=\"current-password\" b-8746s21q2f></div>\r\n\r\n            ");
            builder.AddMarkupContent(40, "<div class=\"form-options\" b-8746s21q2f><label class=\"remember-me\" b-8746s21q2f><input type=\"checkbox\" name=\"RememberMe\" value=\"true\" b-8746s21q2f>\r\n                    <span b-8746s21q2f>Remember me</span></label>\r\n\r\n                <a href=\"/forgot-password\" class=\"forgot-link\" b-8746s21q2f>Forgot password?</a></div>\r\n\r\n            ");

            // Submit button
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "submit");
            builder.AddAttribute(43, "class", "login-btn");
            // Blazor writes a boolean attribute only when it is true, so the button is disabled
            // only while IsSigningIn is set.
            builder.AddAttribute(44, "disabled", IsSigningIn);
            builder.AddAttribute(45, CssScope);
            builder.AddContent(46, IsSigningIn ? "SIGNING IN..." : "SIGN IN");
            builder.CloseElement();
            builder.CloseElement();

            // The block is rendered only when the message has visible text, for example after
            // OnInitialized sets it for error=invalid.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "login-message");
                builder.AddAttribute(49, CssScope);
                builder.AddContent(50, Message);
                builder.CloseElement();
            }

            // These close the login-card div and then the outer login-page div, in the reverse
            // order they were opened.
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // HttpContext can be null when no HTTP request is in scope; in that case no token is
            // fetched and the hidden field stays empty.
            var httpContext = HttpContextAccessor.HttpContext;
            if (httpContext != null)
            {
                // Ensure the antiforgery cookie and hidden request token are set
                var tokens = Antiforgery.GetAndStoreTokens(httpContext);
                // GetAndStoreTokens also writes the cookie token to the response, so the embedded
                // request token pairs with it when the form is posted.
                AntiforgeryToken = tokens.RequestToken ?? string.Empty;
            }

            // The comparison ignores case, so "INVALID" matches too; a null or any other value
            // leaves Message empty.
            if (string.Equals(Error, "invalid", StringComparison.OrdinalIgnoreCase))
            {
                Message = "Incorrect username/email or password.";
            }
        }
        
        [Inject]
        private IDbContextFactory<AppDbContext>? DbFactory { get; set; }

        [Inject]
        private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;

        [Inject]
        private NavigationManager Nav { get; set; } = null!;

        [Inject]
        private IAntiforgery Antiforgery { get; set; } = null!;

        private LoginModel loginModel = new();

        private string Message = string.Empty;
        private string AntiforgeryToken = string.Empty;

        /// <summary>
        /// Property names match the form field names Username, Password and RememberMe used in the
        /// markup.
        /// </summary>
        public class LoginModel
        {
            [Required]
            public string Username { get; set; } = string.Empty;

            [Required]
            public string Password { get; set; } = string.Empty;

            public bool RememberMe { get; set; }
        }
    }
}
