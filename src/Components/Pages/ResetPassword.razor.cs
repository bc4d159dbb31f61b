/*
 * Renders a password-reset page that reads a token from the "token" query string and either shows
 * a notice that the link is invalid or a new-password form, whose submission goes through
 * IPasswordResetService. OnParametersSet marks the token invalid when it is null or whitespace,
 * and BuildRenderTree picks between the two views by that flag. Each keystroke is copied into a
 * private input model. ResetPasswordAsync checks the token and both fields in order, stops at the
 * first failure with an error message, and otherwise calls the service and shows the message it
 * returns. The handler and the render method share the Message, IsError, IsBusy and TokenInvalid
 * fields.
 */
using EvdeLia.Components.Layout;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace EvdeLia.Components.Pages;

/// <summary>
/// AllowAnonymous takes precedence over Authorize in ASP.NET Core, so visitors who are not signed
/// in can open the page from a reset link.
/// </summary>
[Authorize]
[AllowAnonymous]
[Layout(typeof(LoginLayout))]
[Route("/reset-password")]
public class ResetPassword:ComponentBase
{
    /// <summary>
    /// Added to every element this component emits so that styles isolated to this component match
    /// them. The same value is embedded in the literal markup strings below and must stay identical
    /// to it.
    /// </summary>
    private const string Scope = "b-xnzqnjnyhu";

    /// <summary>
    /// True only while the service call is in flight. It disables both buttons and switches the
    /// reset button's text.
    /// </summary>
    private bool IsBusy;
    private bool IsError;
    private bool IsComplete;
    private bool TokenInvalid;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IPasswordResetService PasswordResetService { get; set; } = null!;

    /// <summary>
    /// Filled from "?token=..." in the URL, and null when the parameter is absent.
    /// </summary>
    [SupplyParameterFromQuery(Name = "token")]
    public string? Token { get; set; }

    private ResetPasswordInputModel Model = new ResetPasswordInputModel();
    private string Message = string.Empty;

    /// <summary>
    /// Each sequence number is a fixed constant tied to its source position. The renderer diffs by
    /// these numbers, so they must stay unique and unchanged between renders, including across both
    /// branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Reset Password")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "reset-page");
        builder.AddAttribute(6, Scope);
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "reset-card");
        builder.AddAttribute(9, Scope);
        builder.AddMarkupContent(10, "<div class=\"reset-header\" b-xnzqnjnyhu><div class=\"reset-icon\" b-xnzqnjnyhu>ESP</div>\r\n            <h1 b-xnzqnjnyhu>Reset Password</h1>\r\n            <p b-xnzqnjnyhu>Enter your new password below to complete the reset.</p></div>");

        // The class chooses error or success styling from IsError.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "reset-message " + (IsError ? "error-message" : "success-message"));
            builder.AddAttribute(13, Scope);
            builder.AddContent(14, Message);
            builder.CloseElement();
        }

        // With an invalid token the form is not rendered at all, so the reset button cannot be
        // clicked in that state.
        if (TokenInvalid)
        {
            builder.AddMarkupContent(15, "<div class=\"token-invalid-box\" b-xnzqnjnyhu>\r\n                This reset link is missing or invalid.\r\n            </div>");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "action-row");
            builder.AddAttribute(18, Scope);
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "back-btn");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToForgotPassword));
            builder.AddAttribute(23, Scope);
            builder.AddMarkupContent(24, "\r\n                    Request New Reset Link\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-group");
            builder.AddAttribute(27, Scope);
            builder.AddMarkupContent(28, "<label for=\"password\" b-xnzqnjnyhu>New Password</label>\r\n                ");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "id", "password");
            builder.AddAttribute(31, "type", "password");
            builder.AddAttribute(32, "class", "form-input");
            builder.AddAttribute(33, "autocomplete", "new-password");
            builder.AddAttribute(34, "value", BindConverter.FormatValue(Model.NewPassword));
            // Writes each input event's value into the model. Null becomes empty, so the Length
            // check later never sees null.
            builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, value => Model.NewPassword = value ?? string.Empty, Model.NewPassword));
            // Tells the renderer this binder updates "value", which keeps the DOM value and the
            // model in step.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(36, Scope);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "form-group");
            builder.AddAttribute(39, Scope);
            builder.AddMarkupContent(40, "<label for=\"confirmPassword\" b-xnzqnjnyhu>Confirm New Password</label>\r\n                ");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "id", "confirmPassword");
            builder.AddAttribute(43, "type", "password");
            builder.AddAttribute(44, "class", "form-input");
            builder.AddAttribute(45, "autocomplete", "new-password");
            builder.AddAttribute(46, "value", BindConverter.FormatValue(Model.ConfirmPassword));
            builder.AddAttribute(47, "oninput", EventCallback.Factory.CreateBinder(this, value => Model.ConfirmPassword = value ?? string.Empty, Model.ConfirmPassword));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(48, Scope);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(49, "<div class=\"password-hint\" b-xnzqnjnyhu>\r\n                Use at least 8 characters.\r\n            </div>");

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "action-row");
            builder.AddAttribute(52, Scope);
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "reset-btn");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPasswordAsync));
            // When false, Blazor leaves the disabled attribute out entirely.
            builder.AddAttribute(57, "disabled", IsBusy);
            builder.AddAttribute(58, Scope);
            builder.AddContent(59, IsBusy ? "RESETTING..." : "RESET PASSWORD");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n\r\n                ");
            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "type", "button");
            builder.AddAttribute(63, "class", "back-btn");
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLogin));
            builder.AddAttribute(65, "disabled", IsBusy);
            builder.AddAttribute(66, Scope);
            builder.AddMarkupContent(67, "\r\n                    Back to Login\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // For example, "?token=%20" arrives as a single space and is treated as invalid.
        TokenInvalid = string.IsNullOrWhiteSpace(Token);
    }

    private async Task ResetPasswordAsync()
    {
        // Clears the previous result so that stale text does not survive a new attempt.
        Message = string.Empty;
        IsError = false;

        if (string.IsNullOrWhiteSpace(Token))
        {
            Message = "This reset link is invalid.";
            IsError = true;
            TokenInvalid = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(Model.NewPassword))
        {
            Message = "Enter a new password.";
            IsError = true;
            return;
        }

        // The checks run in order and the first failure wins. For example, "abcdefg" (7
        // characters) fails here, while eight spaces already fail the whitespace check above.
        if (Model.NewPassword.Length < 8)
        {
            Message = "Password must be at least 8 characters long.";
            IsError = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(Model.ConfirmPassword))
        {
            Message = "Confirm your new password.";
            IsError = true;
            return;
        }

        // The comparison is ordinal, so "Secret12" and "secret12" count as a mismatch.
        if (!string.Equals(Model.NewPassword, Model.ConfirmPassword, StringComparison.Ordinal))
        {
            Message = "Passwords do not match.";
            IsError = true;
            return;
        }

        // The validation returns above leave IsBusy false. Their messages still appear because an
        // EventCallback bound to this component re-renders it after the handler finishes.
        IsBusy = true;
        try
        {
            // The service returns a success flag and a message. The message is shown as is, and
            // the flag selects error or success styling.
            var (success, message) = await PasswordResetService.ResetPasswordAsync(Token, Model.NewPassword);
            Message = message;
            IsError = !success;
            IsComplete = success;
        }
        catch (Exception ex)
        {
            // Any exception from the service is reported with its own message, and IsComplete is
            // left as it was.
            Message = "Password reset failed: " + ex.Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
            // Runs StateHasChanged through the component's dispatcher so the cleared busy state
            // and the new message render after the await.
            await InvokeAsync(StateHasChanged);
        }
    }

    private void GoToLogin()
    {
        // Client-side navigation that does not force a reload and adds a history entry instead of
        // replacing the current one.
        Nav.NavigateTo("/login", false, false);
    }

    private void GoToForgotPassword()
    {
        Nav.NavigateTo("/forgot-password", false, false);
    }

    /// <summary>
    /// A single instance lives for the component's lifetime, so typed values persist across failed
    /// attempts.
    /// </summary>
    private sealed class ResetPasswordInputModel
    {
        public string NewPassword { get; set; } = string.Empty;
        public string ConfirmPassword { get; set; } = string.Empty;
    }
}
