/*
 * Renders a page where a user types an email address and asks for a password reset link, which is
 * sent through the injected reset service. BuildRenderTree draws the form from four fields: Model,
 * IsBusy, IsError and Message. The button handlers change those fields, so each render shows the
 * result of the last action. SendResetAsync checks the address, calls the service with the app's
 * base address, and stores either the service's reply or the exception text as the message.
 * GoToLogin returns to the login route.
 */
using System.ComponentModel.DataAnnotations;
using EvdeLia.Components.Layout;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace EvdeLia.Components.Pages
{
    /// <summary>
    /// AllowAnonymous takes precedence over Authorize, so the page can be reached without signing
    /// in.
    /// </summary>
    [Authorize]
    [AllowAnonymous]
    [Layout(typeof(LoginLayout))]
    [Route("/forgot-password")]
    public class ForgotPassword : ComponentBase
    {
        /// <summary>
        /// Added as an empty attribute to every element built below; the same literal is written
        /// inside the raw markup strings, so changing it means changing those too.
        /// </summary>
        private const string ScopeAttribute = "b-ix7do7xttj";

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private IPasswordResetService PasswordResetService { get; set; } = default!;

        /// <summary>
        /// Backs the email input; the instance is never replaced, only its Email property changes.
        /// </summary>
        private ForgotPasswordInputModel Model = new();

        private bool IsBusy;
        private bool IsError;
        private string Message = string.Empty;

        private sealed class ForgotPasswordInputModel
        {
            public string Email { get; set; } = string.Empty;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Forgot Password")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "forgot-page");
            builder.AddAttribute(6, ScopeAttribute);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "forgot-card");
            builder.AddAttribute(9, ScopeAttribute);
            builder.AddMarkupContent(10,
                "<div class=\"forgot-header\" b-ix7do7xttj><div class=\"forgot-icon\" b-ix7do7xttj>ESP</div>\r\n" +
                "            <h1 b-ix7do7xttj>Forgot Password</h1>\r\n" +
                "            <p b-ix7do7xttj>Enter your email address and we’ll send you a password reset link.</p></div>");

            // The message block is emitted only when there is text, and IsError picks the error or
            // success class for it.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "forgot-message " + (IsError ? "error-message" : "success-message"));
                builder.AddAttribute(13, ScopeAttribute);
                builder.AddContent(14, Message);
                builder.CloseElement();
            }

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "form-group");
            builder.AddAttribute(17, ScopeAttribute);
            builder.AddMarkupContent(18, "<label for=\"email\" b-ix7do7xttj>Email Address</label>\r\n            ");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "id", "email");
            builder.AddAttribute(21, "class", "form-input");
            builder.AddAttribute(22, "autocomplete", "email");
            // Two-way binding: value shows Model.Email and each oninput event writes the typed
            // string back, so SendResetAsync reads the latest keystrokes rather than waiting for a
            // change event.
            builder.AddAttribute(23, "value", BindConverter.FormatValue(Model.Email));
            builder.AddAttribute(24, "oninput",
                EventCallback.Factory.CreateBinder(this, value => Model.Email = value, Model.Email));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(25, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n\r\n        ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "action-row");
            builder.AddAttribute(29, ScopeAttribute);

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "send-btn");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendResetAsync));
            // Both buttons are disabled while a send is running, so a second click cannot start
            // another request or leave mid-send.
            builder.AddAttribute(34, "disabled", IsBusy);
            builder.AddAttribute(35, ScopeAttribute);
            builder.AddContent(36, IsBusy ? "SENDING..." : "SEND RESET LINK");
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n\r\n            ");

            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "back-btn");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLogin));
            builder.AddAttribute(42, "disabled", IsBusy);
            builder.AddAttribute(43, ScopeAttribute);
            builder.AddMarkupContent(44, "\r\n                Back to Login\r\n            ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private async Task SendResetAsync()
        {
            // Clearing first means a validation failure replaces an earlier result instead of
            // leaving a stale success message beside it.
            Message = string.Empty;
            IsError = false;

            if (string.IsNullOrWhiteSpace(Model.Email))
            {
                Message = "Enter your email address.";
                IsError = true;
                return;
            }

            if (!new EmailAddressAttribute().IsValid(Model.Email.Trim()))
            {
                Message = "Enter a valid email address.";
                IsError = true;
                return;
            }

            IsBusy = true;

            try
            {
                // A base address ending in a slash is passed without it.
                var baseUrl = Nav.BaseUri.TrimEnd('/');

                var (ok, result) = await PasswordResetService.SendResetEmailAsync(
                    Model.Email.Trim(),
                    baseUrl);

                // The service's text is shown whether or not it succeeded; ok only decides the
                // styling.
                Message = result;
                IsError = !ok;
            }
            catch (Exception ex)
            {
                // Any exception becomes a displayed error instead of escaping the click handler.
                Message = "Failed to send reset email: " + ex.Message;
                IsError = true;
            }
            finally
            {
                // Runs after success, failure and exception alike, so the buttons are always
                // re-enabled; StateHasChanged through InvokeAsync then re-renders with the final
                // message.
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private void GoToLogin()
        {
            // Navigates within the app to the login route without forcing a full page reload.
            Nav.NavigateTo("/login");
        }
    }
}
