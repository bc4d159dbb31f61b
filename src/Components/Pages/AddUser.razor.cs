/*
 * Renders and handles the add-user form in code: a header with breadcrumb and back button, then an
 * edit form with data-annotation validation. The form covers username, email, password and its
 * confirmation, a fixed Admin role display and an active/inactive select. Submit checks that the
 * two passwords match and rejects a username or email that already exists. It then hashes the
 * password and stores the user with the Admin role before returning to user management. The page
 * renders interactively on the server.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages;

[Authorize]
[Route("/settings/user-management/add")]
[AddUser.InteractiveServerRenderModeAttribute]
public partial class AddUser : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// True while HandleValidSubmit is talking to the database; it disables both buttons and
    /// changes the submit label.
    /// </summary>
    private bool IsSaving;
    /// <summary>
    /// One line of text for mismatch, duplicate and failure notices; cleared at the start of each
    /// submit and on reset.
    /// </summary>
    private string? Message;

    /// <summary>
    /// Replaced rather than changed on reset; the form then re-renders against the new instance.
    /// </summary>
    private AddUserInputModel Model = new();

    /// <summary>
    /// Sequence numbers are static per call site. The breadcrumb header is one markup block, so it
    /// is a single frame in the tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Add New User")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "add-user-page");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "add-user-card");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "header");
        builder.AddMarkupContent(9,
            "<div>" +
            "<div class=\"breadcrumb\">" +
            "<a href=\"/\">Home</a> <span class=\"sep\">›</span> " +
            "<a href=\"/settings\">Settings</a> <span class=\"sep\">›</span> " +
            "<a href=\"/settings/user-management\">User Management</a> <span class=\"sep\">›</span> " +
            "<span>Add New User</span>" +
            "</div>" +
            "<h1>Add New User</h1>" +
            "<p class=\"subtitle\">Create a new application user. All users are administrators in this version.</p>" +
            "</div>");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "back-btn");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddContent(14, "Back to User Management");
        builder.CloseElement();

        builder.CloseElement();

        // Shown above the form only when the message has text.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "message");
            builder.AddContent(17, Message);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(18);
        builder.AddComponentParameter(19, "Model", Model);
        builder.AddComponentParameter(20, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
        // The form's child content ignores the EditContext argument and builds the fields through
        // BuildFormContent on the form's own builder.
        builder.AddAttribute(21, "ChildContent", (RenderFragment<EditContext>)(context => form => BuildFormContent(form)));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers restart at 0 here because this runs inside the form's child content, which
    /// is a separate render fragment.
    /// </summary>
    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<ValidationSummary>(1);
        builder.AddComponentParameter(2, "class", "validation-summary");
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "details-grid");

        // Each field gets its own sequence number, and AddTextField wraps it in a region, so the
        // fields never clash on their inner numbers.
        AddTextField(builder, 5, "username", "Username", null, Model.Username, value => Model.Username = value, () => Model.Username);
        AddTextField(builder, 6, "email", "Email", null, Model.Email, value => Model.Email = value, () => Model.Email);
        // The two password fields pass "password" as the input type; username and email pass null
        // and keep the default text input.
        AddTextField(builder, 7, "password", "Password", "password", Model.Password, value => Model.Password = value, () => Model.Password);
        AddTextField(builder, 8, "confirmPassword", "Confirm Password", "password", Model.ConfirmPassword, value => Model.ConfirmPassword = value, () => Model.ConfirmPassword);

        builder.AddMarkupContent(9,
            "<div class=\"detail-box\">" +
            "<label for=\"role\">Role</label>" +
            "<input id=\"role\" class=\"form-input\" value=\"Admin\" readonly>" +
            "</div>");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "detail-box");
        builder.AddMarkupContent(12, "<label for=\"isActive\">Status</label>");
        // The booleans bind through the option values "true" and "false", which the select parses
        // back to bool.
        builder.OpenComponent<InputSelect<bool>>(13);
        builder.AddComponentParameter(14, "id", "isActive");
        builder.AddComponentParameter(15, "class", "form-select");
        builder.AddComponentParameter(16, "Value", Model.IsActive);
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Model.IsActive = value));
        builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<bool>>)(() => Model.IsActive));
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(options =>
        {
            options.AddMarkupContent(0, "<option value=\"true\">Active</option>");
            options.AddMarkupContent(1, "<option value=\"false\">Inactive</option>");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "action-row");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "submit");
        builder.AddAttribute(24, "class", "save-btn");
        builder.AddAttribute(25, "disabled", IsSaving);
        builder.AddContent(26, IsSaving ? "Creating User..." : "Create User");
        builder.CloseElement();

        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "delete-cancel-btn");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
        builder.AddAttribute(31, "disabled", IsSaving);
        builder.AddContent(32, "Reset");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a label, an InputText and a per-field validation message inside one detail box.
    /// ValueExpression names the model property that validation uses, and InputText throws without
    /// it. The region keeps the numbers 0 to 13 local, so several calls in one parent do not
    /// collide.
    /// </summary>
    private void AddTextField(
        RenderTreeBuilder builder,
        int sequence,
        string id,
        string label,
        string? inputType,
        string value,
        Action<string> setValue,
        Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-box");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();

        builder.OpenComponent<InputText>(5);
        builder.AddComponentParameter(6, "id", id);

        // Leaving the parameter out keeps the default type of InputText.
        if (inputType != null)
        {
            builder.AddComponentParameter(7, "type", inputType);
        }

        builder.AddComponentParameter(8, "class", "form-input");
        builder.AddComponentParameter(9, "Value", value);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(11, "ValueExpression", valueExpression);
        builder.CloseComponent();

        builder.OpenComponent<ValidationMessage<string>>(12);
        builder.AddComponentParameter(13, "For", valueExpression);
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Runs only after the data annotations pass. Username and email are trimmed before the
    /// duplicate checks and before storage, so " bob " is checked and saved as "bob". Mismatched
    /// passwords return before IsSaving is set and before any database work. The duplicate checks
    /// use plain equality in the query, so case handling follows the database's comparison.
    /// </summary>
    private async Task HandleValidSubmit()
    {
        Message = null;

        if (Model.Password != Model.ConfirmPassword)
        {
            Message = "Password and Confirm Password do not match.";
            return;
        }

        IsSaving = true;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var username = Model.Username.Trim();
            var email = Model.Email.Trim();

            var usernameExists = await db.AppUsers.AnyAsync(x => x.Username == username);

            if (usernameExists)
            {
                Message = "That username already exists.";
                return;
            }

            var emailExists = await db.AppUsers.AnyAsync(x => x.Email == email);

            if (emailExists)
            {
                Message = "That email address already exists.";
                return;
            }

            var user = new AppUser
            {
                Username = username,
                Email = email,
                PasswordHash = PasswordService.HashPassword(Model.Password),
                Role = "Admin",
                IsActive = Model.IsActive,
                CreatedAt = DateTime.UtcNow
            };

            db.AppUsers.Add(user);

            await db.SaveChangesAsync();

            // Navigates only after a successful save; errors stay on the page with the exception
            // text.
            Nav.NavigateTo("/settings/user-management");
        }
        catch (Exception ex)
        {
            Message = "Failed to create user: " + ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Clears the message and swaps in a fresh model, so IsActive goes back to true and every text
    /// field is empty.
    /// </summary>
    private void ResetForm()
    {
        Message = null;
        Model = new AddUserInputModel();
    }

    private void GoBack()
    {
        Nav.NavigateTo("/settings/user-management");
    }

    /// <summary>
    /// Limits: username up to 100 characters, email a valid address of up to 200, password 6 to
    /// 100. ConfirmPassword is only required here; HandleValidSubmit checks that it matches.
    /// </summary>
    private sealed class AddUserInputModel
    {
        [Required(ErrorMessage = "Username is required.")]
        [StringLength(100, ErrorMessage = "Username must be 100 characters or less.")]
        public string Username { get; set; } = string.Empty;

        [Required(ErrorMessage = "Email is required.")]
        [EmailAddress(ErrorMessage = "Enter a valid email address.")]
        [StringLength(200, ErrorMessage = "Email must be 200 characters or less.")]
        public string Email { get; set; } = string.Empty;

        [Required(ErrorMessage = "Password is required.")]
        [StringLength(100, MinimumLength = 6, ErrorMessage = "Password must be at least 6 characters.")]
        public string Password { get; set; } = string.Empty;

        [Required(ErrorMessage = "Confirm Password is required.")]
        public string ConfirmPassword { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Supplies InteractiveServer as the render mode for components that carry this attribute.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
