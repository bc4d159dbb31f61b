/*
 * Lets the signed-in user change their own password. The user id comes from the NameIdentifier
 * claim, and the account's name and email are loaded for display. Submit first checks the new
 * password against its confirmation and the current password. It then loads the row, refuses
 * inactive accounts, verifies the current password against the stored hash and stores a new hash.
 * Message and IsErrorMessage carry each outcome.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using EvdeLia.Data;
using EvdeLia.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages
{
    public partial class MySecurity : ComponentBase
    {
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        private ChangePasswordInputModel Model = new();

        private bool IsLoading = true;
        private bool IsSaving;
        private bool UserFound;
        /// <summary>
        /// True when Message reports a failure; false for success and when there is no message.
        /// </summary>
        private bool IsErrorMessage;

        private string AccountUsername = string.Empty;
        private string AccountEmail = string.Empty;
        private string? Message;
        /// <summary>
        /// Null when the cascade, authentication or a numeric NameIdentifier claim is missing;
        /// LoadAccountAsync and HandleValidSubmit then stop early.
        /// </summary>
        private int? CurrentUserId;

        protected override async Task OnInitializedAsync()
        {
            await LoadCurrentUserAsync();
            // The order matters: the account load needs the CurrentUserId set by the first call.
            await LoadAccountAsync();
        }

        private async Task LoadCurrentUserAsync()
        {
            if (AuthenticationStateTask is null)
                return;

            var authState = await AuthenticationStateTask;
            var user = authState.User;

            if (user.Identity?.IsAuthenticated != true)
                return;

            var userIdClaim = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

            if (int.TryParse(userIdClaim, out var parsedUserId))
            {
                CurrentUserId = parsedUserId;
            }
        }

        private async Task LoadAccountAsync()
        {
            IsLoading = true;
            Message = null;
            IsErrorMessage = false;

            try
            {
                if (!CurrentUserId.HasValue)
                {
                    UserFound = false;
                    return;
                }

                await using var db = await DbFactory.CreateDbContextAsync();

                var user = await db.AppUsers
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.UserId == CurrentUserId.Value);

                if (user is null)
                {
                    UserFound = false;
                    return;
                }

                UserFound = true;
                AccountUsername = user.Username;
                AccountEmail = user.Email;
            }
            catch (Exception ex)
            {
                UserFound = false;
                Message = $"Failed to load account: {ex.Message}";
                IsErrorMessage = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// The cheap checks run first, without touching the database: a missing user id, a
        /// confirmation mismatch, and a new password equal to the current one. Only then is the row
        /// loaded and the current password verified.
        /// </summary>
        private async Task HandleValidSubmit()
        {
            Message = null;
            IsErrorMessage = false;

            if (!CurrentUserId.HasValue)
            {
                Message = "Unable to identify the signed-in user.";
                IsErrorMessage = true;
                return;
            }

            if (Model.NewPassword != Model.ConfirmPassword)
            {
                Message = "New Password and Confirm New Password do not match.";
                IsErrorMessage = true;
                return;
            }

            // Plain string comparison, so a change of letter case alone counts as a different
            // password.
            if (Model.CurrentPassword == Model.NewPassword)
            {
                Message = "Your new password must be different from your current password.";
                IsErrorMessage = true;
                return;
            }

            IsSaving = true;

            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();

                var user = await db.AppUsers
                    .FirstOrDefaultAsync(x => x.UserId == CurrentUserId.Value);

                if (user is null)
                {
                    Message = "The signed-in user account could not be found.";
                    IsErrorMessage = true;
                    return;
                }

                // An inactive account is refused before its password is checked.
                if (!user.IsActive)
                {
                    Message = "This account is inactive and cannot change password.";
                    IsErrorMessage = true;
                    return;
                }

                var isCurrentPasswordValid = PasswordService.VerifyPassword(
                    Model.CurrentPassword,
                    user.PasswordHash);

                if (!isCurrentPasswordValid)
                {
                    Message = "The current password is incorrect.";
                    IsErrorMessage = true;
                    return;
                }

                user.PasswordHash = PasswordService.HashPassword(Model.NewPassword);

                await db.SaveChangesAsync();

                // A fresh model clears all three password fields after success.
                Model = new();
                Message = "Your password was updated successfully.";
                IsErrorMessage = false;
            }
            catch (Exception ex)
            {
                Message = $"Failed to update password: {ex.Message}";
                IsErrorMessage = true;
            }
            finally
            {
                IsSaving = false;
            }
        }

        private void ResetForm()
        {
            Message = null;
            IsErrorMessage = false;
            Model = new();
        }

        private void GoBack()
        {
            Nav.NavigateTo("/settings");
        }

        /// <summary>
        /// The data annotations require all three fields and 6 to 100 characters for the new
        /// password. HandleValidSubmit checks that the confirmation matches and that the new
        /// password differs from the current one.
        /// </summary>
        private sealed class ChangePasswordInputModel
        {
            [Required(ErrorMessage = "Current Password is required.")]
            public string CurrentPassword { get; set; } = string.Empty;

            [Required(ErrorMessage = "New Password is required.")]
            [StringLength(100, MinimumLength = 6, ErrorMessage = "New Password must be at least 6 characters.")]
            public string NewPassword { get; set; } = string.Empty;

            [Required(ErrorMessage = "Confirm New Password is required.")]
            public string ConfirmPassword { get; set; } = string.Empty;
        }
    }
}
