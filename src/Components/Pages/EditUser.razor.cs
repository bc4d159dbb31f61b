/*
 * Renders and handles the edit-user form in code. On initialization it reads the signed-in user's
 * id from the NameIdentifier claim, then loads the target user into an editable model and an
 * untouched copy. Two rules follow. The account named admin, in either copy and ignoring case,
 * keeps its name. That account and the signed-in user's own account cannot be deactivated: the
 * status select is disabled, the rules panel says why and the save path forces them active. Save
 * validates again, checks uniqueness against other users and changes the password only when one is
 * typed.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Security.Claims;

namespace EvdeLia.Components.Pages;

[Authorize]
[Route("/settings/user-management/edit/{UserId:int}")]
[InteractiveServerRenderMode]
public class EditUser : ComponentBase
{
    [Parameter]
    public int UserId { get; set; }

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Null when no authentication-state cascade is present; no current user is then known, and
    /// IsCurrentUser is always false.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    private EditUserInputModel Model = new();
    /// <summary>
    /// Snapshot from load, used by ResetForm and by IsProtectedAdmin, so renaming the admin in the
    /// form does not lift the protection.
    /// </summary>
    private EditUserInputModel OriginalModel = new();

    private bool IsLoading = true;
    private bool IsSaving = false;
    /// <summary>
    /// False while loading, when the id matches no user, and after a load error.
    /// </summary>
    private bool UserFound = false;

    private string CurrentUsername = string.Empty;
    private string? Message;

    /// <summary>
    /// Parsed from the NameIdentifier claim; stays null if that claim is missing or not an integer.
    /// </summary>
    private int? CurrentUserId;

    private const string ProtectedAdminUsername = "admin";

    /// <summary>
    /// Added as an attribute without a value to every element and markup fragment this page
    /// produces.
    /// </summary>
    private const string Scope = "b-ar4pohjrz6";

    /// <summary>
    /// Checks both copies. Typing "admin" into another user's name makes the form treat that user
    /// as protected, and the original admin stays protected whatever is typed. "Admin" matches as
    /// well.
    /// </summary>
    private bool IsProtectedAdmin =>
        string.Equals(Model.Username, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase)
        ||
        string.Equals(OriginalModel.Username, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase);

    private bool IsCurrentUser =>
        CurrentUserId.HasValue && CurrentUserId.Value == Model.UserId;

    /// <summary>
    /// Disables the status select; load, reset and save also force IsActive to true while it holds.
    /// </summary>
    private bool StatusLocked =>
        IsProtectedAdmin || IsCurrentUser;

    /// <summary>
    /// When both cases apply, the protected admin case is checked first and gives the admin
    /// message.
    /// </summary>
    private string StatusLockedReason
    {
        get
        {
            if (IsProtectedAdmin)
                return "The default admin account must remain active.";

            if (IsCurrentUser)
                return "You cannot deactivate the account you are currently signed in with.";

            return string.Empty;
        }
    }

    /// <summary>
    /// Below the header and message there are three states: loading text, a not-found notice, or
    /// the form. Each branch has its own sequence numbers, so the diff never mixes them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Edit User")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "edit-user-page");
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "edit-user-card");
        builder.AddAttribute(8, Scope);

        RenderHeader(builder, 9);

        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "message");
            builder.AddAttribute(12, Scope);
            builder.AddContent(13, Message);
            builder.CloseElement();
        }

        if (IsLoading)
        {
            builder.AddMarkupContent(14, $"<div class=\"message\" {Scope}>Loading user...</div>");
        }
        else if (!UserFound)
        {
            builder.AddMarkupContent(15, $"<div class=\"validation-summary\" {Scope}>User not found.</div>");
        }
        else
        {
            builder.OpenComponent<EditForm>(16);
            builder.AddComponentParameter(17, "Model", Model);
            builder.AddComponentParameter(18, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
            // The child content ignores the EditContext and returns RenderFormContent as the
            // fragment.
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment<EditContext>)(_ => RenderFormContent));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region gives this helper its own sequence numbers starting at 0, independent of the
    /// caller's.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "header");
        builder.AddAttribute(2, Scope);

        builder.AddMarkupContent(3,
            $"<div {Scope}>" +
            $"<div class=\"breadcrumb\" {Scope}>" +
            $"<a href=\"/\" {Scope}>Home</a> " +
            $"<span class=\"sep\" {Scope}>›</span> " +
            $"<a href=\"/settings\" {Scope}>Settings</a> " +
            $"<span class=\"sep\" {Scope}>›</span> " +
            $"<a href=\"/settings/user-management\" {Scope}>User Management</a> " +
            $"<span class=\"sep\" {Scope}>›</span> " +
            $"<span {Scope}>Edit User</span>" +
            "</div>" +
            $"<h1 {Scope}>Edit User</h1>" +
            $"<p class=\"subtitle\" {Scope}>Update user details, status, and password.</p>" +
            "</div>");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "back-btn");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddAttribute(8, Scope);
        builder.AddContent(9, "Back to User Management");
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Numbers 17 to 23 go to helpers that each open a region, so their inner numbers can repeat
    /// without clashing.
    /// </summary>
    private void RenderFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<ValidationSummary>(1);
        builder.AddComponentParameter(2, "class", "validation-summary");
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "details-grid");
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "detail-box");
        builder.AddAttribute(8, Scope);
        builder.AddMarkupContent(9, $"<label for=\"userId\" {Scope}>User ID</label>");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "id", "userId");
        builder.AddAttribute(12, "class", "form-input");
        // Read-only display of the id; it is not bound back to the model.
        builder.AddAttribute(13, "value", Model.UserId);
        builder.AddAttribute(14, "readonly");
        builder.AddAttribute(15, Scope);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(16,
            $"<div class=\"detail-box\" {Scope}>" +
            $"<label for=\"role\" {Scope}>Role</label>" +
            $"<input id=\"role\" class=\"form-input\" value=\"Admin\" readonly {Scope}>" +
            "</div>");

        // The username input is read-only while IsProtectedAdmin holds. Email and the passwords
        // pass null, so they get no readonly parameter.
        RenderTextField(builder, 17, "username", "Username", null, IsProtectedAdmin,
            Model.Username, value => Model.Username = value, () => Model.Username, null);

        RenderTextField(builder, 18, "email", "Email", null, null,
            Model.Email, value => Model.Email = value, () => Model.Email, null);

        RenderTextField(builder, 19, "password", "New Password", "password", null,
            Model.Password, value => Model.Password = value, () => Model.Password,
            "Leave blank to keep the current password.");

        RenderTextField(builder, 20, "confirmPassword", "Confirm New Password", "password", null,
            Model.ConfirmPassword, value => Model.ConfirmPassword = value, () => Model.ConfirmPassword, null);

        RenderStatusField(builder, 21);

        RenderRulesPanel(builder, 22);

        builder.CloseElement();

        RenderActions(builder, 23);
    }

    /// <summary>
    /// Renders a label, an InputText, a validation message and an optional hint. The label and hint
    /// go into raw markup without HTML encoding, so callers pass literal text.
    /// </summary>
    private void RenderTextField(
        RenderTreeBuilder builder,
        int sequence,
        string id,
        string label,
        string? inputType,
        bool? readOnly,
        string value,
        Action<string> setValue,
        Expression<Func<string>> valueExpression,
        string? hint)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-box");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, $"<label for=\"{id}\" {Scope}>{label}</label>");

        builder.OpenComponent<InputText>(4);
        builder.AddComponentParameter(5, "id", id);
        if (inputType is not null)
            builder.AddComponentParameter(6, "type", inputType);
        builder.AddComponentParameter(7, "class", "form-input");
        // A false value still adds the parameter; Blazor leaves out boolean attributes whose value
        // is false, so the input stays editable.
        if (readOnly.HasValue)
            builder.AddComponentParameter(8, "readonly", readOnly.Value);
        builder.AddComponentParameter(9, "Value", value);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(11, "ValueExpression", valueExpression);
        builder.CloseComponent();

        builder.OpenComponent<ValidationMessage<string>>(12);
        builder.AddComponentParameter(13, "For", valueExpression);
        builder.CloseComponent();

        if (hint is not null)
            builder.AddMarkupContent(14, $"<div class=\"field-hint\" {Scope}>{hint}</div>");

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// The select carries disabled when StatusLocked, with the reason below it; HandleValidSubmit
    /// forces the stored value regardless.
    /// </summary>
    private void RenderStatusField(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-box");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, $"<label for=\"isActive\" {Scope}>Status</label>");

        builder.OpenComponent<InputSelect<bool>>(4);
        builder.AddComponentParameter(5, "id", "isActive");
        builder.AddComponentParameter(6, "class", "form-select");
        builder.AddComponentParameter(7, "disabled", StatusLocked);
        builder.AddComponentParameter(8, "Value", Model.IsActive);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Model.IsActive = value));
        builder.AddComponentParameter(10, "ValueExpression", (Expression<Func<bool>>)(() => Model.IsActive));
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(options =>
            options.AddMarkupContent(0,
                $"<option value=\"true\" {Scope}>Active</option>" +
                $"<option value=\"false\" {Scope}>Inactive</option>")));
        builder.CloseComponent();

        if (StatusLocked)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "field-hint");
            builder.AddAttribute(14, Scope);
            builder.AddContent(15, StatusLockedReason);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Shows one of three fixed rule sets, checked in this order: protected admin, current user,
    /// standard account.
    /// </summary>
    private void RenderRulesPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-box");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, $"<label {Scope}>Protected Rules</label>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "info-panel");
        builder.AddAttribute(6, Scope);

        if (IsProtectedAdmin)
        {
            builder.AddMarkupContent(7,
                $"<div {Scope}>Default admin username cannot be changed.</div>" +
                $"<div {Scope}>Default admin account cannot be deactivated.</div>");
        }
        else if (IsCurrentUser)
        {
            builder.AddMarkupContent(8,
                $"<div {Scope}>You are editing the account currently signed in.</div>" +
                $"<div {Scope}>You cannot deactivate your own account while logged in.</div>");
        }
        else
        {
            builder.AddMarkupContent(9,
                $"<div {Scope}>Standard user account.</div>" +
                $"<div {Scope}>Username, email, status, and password can be updated.</div>");
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Both buttons are disabled while saving. Reset is a plain button, so it does not submit the
    /// form.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "action-row");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "submit");
        builder.AddAttribute(5, "class", "save-btn");
        builder.AddAttribute(6, "disabled", IsSaving);
        builder.AddAttribute(7, Scope);
        builder.AddContent(8, IsSaving ? "Saving Changes..." : "Save Changes");
        builder.CloseElement();

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "delete-cancel-btn");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
        builder.AddAttribute(13, "disabled", IsSaving);
        builder.AddAttribute(14, Scope);
        builder.AddContent(15, "Reset");
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// The current user is resolved first, so IsCurrentUser is already correct when LoadUserAsync
    /// forces the status.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadCurrentUserAsync();
        await LoadUserAsync();
    }

    /// <summary>
    /// If any piece is missing (no cascade, no authentication, a missing or non-numeric claim),
    /// CurrentUserId stays null.
    /// </summary>
    private async Task LoadCurrentUserAsync()
    {
        if (AuthenticationStateTask is null)
            return;

        var authState = await AuthenticationStateTask;
        var user = authState.User;

        if (user.Identity?.IsAuthenticated != true)
            return;

        CurrentUsername = user.Identity.Name ?? string.Empty;

        var nameIdentifier = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        if (int.TryParse(nameIdentifier, out var userId))
        {
            CurrentUserId = userId;
        }
    }

    /// <summary>
    /// Reads without tracking. Model and OriginalModel are separate instances, so form edits never
    /// change the snapshot; the password fields start empty.
    /// </summary>
    private async Task LoadUserAsync()
    {
        IsLoading = true;
        Message = null;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var user = await db.AppUsers
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.UserId == UserId);

            if (user is null)
            {
                UserFound = false;
                return;
            }

            UserFound = true;

            Model = new EditUserInputModel
            {
                UserId = user.UserId,
                Username = user.Username,
                Email = user.Email,
                IsActive = user.IsActive
            };

            OriginalModel = new EditUserInputModel
            {
                UserId = user.UserId,
                Username = user.Username,
                Email = user.Email,
                IsActive = user.IsActive
            };

            // A protected account or the user's own account always loads as active, even when the
            // stored row is inactive.
            if (IsProtectedAdmin || IsCurrentUser)
            {
                Model.IsActive = true;
                OriginalModel.IsActive = true;
            }
        }
        catch (Exception ex)
        {
            Message = $"Failed to load user: {ex.Message}";
            UserFound = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The password fields are checked only if either has text: then both must be filled and equal,
    /// and both blank means no password change. Next the row is reloaded, the trimmed username and
    /// email must not be empty, renaming the admin is refused, and uniqueness is checked against
    /// every other user before writing.
    /// </summary>
    private async Task HandleValidSubmit()
    {
        Message = null;

        if (!string.IsNullOrWhiteSpace(Model.Password) ||
            !string.IsNullOrWhiteSpace(Model.ConfirmPassword))
        {
            if (string.IsNullOrWhiteSpace(Model.Password))
            {
                Message = "Enter the new password.";
                return;
            }

            if (string.IsNullOrWhiteSpace(Model.ConfirmPassword))
            {
                Message = "Confirm the new password.";
                return;
            }

            if (Model.Password != Model.ConfirmPassword)
            {
                Message = "New Password and Confirm New Password do not match.";
                return;
            }
        }

        IsSaving = true;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var user = await db.AppUsers
                .FirstOrDefaultAsync(x => x.UserId == UserId);

            if (user is null)
            {
                Message = "User not found.";
                return;
            }

            var newUsername = (Model.Username ?? string.Empty).Trim();
            var newEmail = (Model.Email ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(newUsername))
            {
                Message = "Username is required.";
                return;
            }

            if (string.IsNullOrWhiteSpace(newEmail))
            {
                Message = "Email is required.";
                return;
            }

            // Compared ignoring case, so renaming the admin to "ADMIN" is allowed while "root" is
            // refused.
            if (IsProtectedAdmin &&
                !string.Equals(newUsername, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase))
            {
                Message = "The default admin username cannot be changed.";
                return;
            }

            // The user's own row is excluded, so saving an unchanged name does not count as a
            // duplicate.
            var usernameTaken = await db.AppUsers
                .AnyAsync(x => x.UserId != UserId && x.Username == newUsername);

            if (usernameTaken)
            {
                Message = "That username already exists.";
                return;
            }

            var emailTaken = await db.AppUsers
                .AnyAsync(x => x.UserId != UserId && x.Email == newEmail);

            if (emailTaken)
            {
                Message = "That email address already exists.";
                return;
            }

            user.Username = newUsername;
            user.Email = newEmail;

            // Enforces the lock on the server, whatever state the disabled select was in.
            if (IsProtectedAdmin || IsCurrentUser)
            {
                user.IsActive = true;
            }
            else
            {
                user.IsActive = Model.IsActive;
            }

            // A whitespace-only password counts as blank and leaves the stored hash unchanged.
            if (!string.IsNullOrWhiteSpace(Model.Password))
            {
                user.PasswordHash = PasswordService.HashPassword(Model.Password);
            }

            await db.SaveChangesAsync();

            Nav.NavigateTo("/settings/user-management");
        }
        catch (Exception ex)
        {
            Message = $"Failed to update user: {ex.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Rebuilds the model from the snapshot with empty password fields rather than reusing the
    /// snapshot instance, so later edits cannot alter the snapshot.
    /// </summary>
    private void ResetForm()
    {
        Message = null;

        Model = new EditUserInputModel
        {
            UserId = OriginalModel.UserId,
            Username = OriginalModel.Username,
            Email = OriginalModel.Email,
            IsActive = OriginalModel.IsActive,
            Password = string.Empty,
            ConfirmPassword = string.Empty
        };

        if (IsProtectedAdmin || IsCurrentUser)
        {
            Model.IsActive = true;
        }
    }

    private void GoBack()
    {
        Nav.NavigateTo("/settings/user-management");
    }

    /// <summary>
    /// Username 1 to 100 characters; email a valid address of up to 200. ConfirmPassword has no
    /// attribute; HandleValidSubmit checks it.
    /// </summary>
    private sealed class EditUserInputModel
    {
        public int UserId { get; set; }

        [Required(ErrorMessage = "Username is required.")]
        [StringLength(100, ErrorMessage = "Username must be 100 characters or less.")]
        public string Username { get; set; } = string.Empty;

        [Required(ErrorMessage = "Email is required.")]
        [EmailAddress(ErrorMessage = "Enter a valid email address.")]
        [StringLength(200, ErrorMessage = "Email must be 200 characters or less.")]
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// Blank passes here because RegularExpression skips empty strings, so the length of 6 to
        /// 100 applies only when a password is typed.
        /// </summary>
        [RegularExpression("^.{6,100}$", ErrorMessage = "New password must be at least 6 characters.")]
        public string Password { get; set; } = string.Empty;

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
