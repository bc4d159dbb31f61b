using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace EvdeLia.Components.Pages;

[Authorize(Policy = PermissionConstants.PagePolicyPrefix + "/my-security")]
public partial class MySecurity : ComponentBase
{
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    private readonly PasswordChangeInput _passwordInput = new();
    private string _currentPasswordError = string.Empty;
    private string _passwordSuccess = string.Empty;
    private string _passwordError = string.Empty;
    private bool _passwordSaving;
    private bool _showCurrentPassword;
    private bool _showNewPassword;
    private bool _showConfirmPassword;

    protected override void OnInitialized()
    {
        _passwordInput.CurrentPassword = string.Empty;
        _passwordInput.NewPassword = string.Empty;
        _passwordInput.ConfirmPassword = string.Empty;
        _currentPasswordError = string.Empty;
        _passwordSuccess = string.Empty;
        _passwordError = string.Empty;
    }

    private async Task SubmitPasswordChangeAsync()
    {
        // Clear all messages first so a failed attempt never leaves an earlier success showing.
        _passwordSuccess = string.Empty;
        _passwordError = string.Empty;
        _currentPasswordError = string.Empty;
        _passwordSaving = true;

        var editContext = new EditContext(_passwordInput);
        if (!editContext.Validate())
        {
            // The flag is reset here because this return is outside the try and its finally.
            _passwordSaving = false;
            return;
        }

        try
        {
            var clientIp = await GetClientIpAddressAsync();
            var ok = await SecureUserService.UpdateMyPasswordAsync(
                _passwordInput.CurrentPassword,
                _passwordInput.NewPassword,
                clientIp);

            if (!ok)
            {
                // InvalidOperation is shown beside the current-password field, and any other
                // failure as the general error. The fallback text applies when the service gives
                // no message.
                if (SecureUserService.LastOperationStatus == SecureUserOperationStatus.InvalidOperation)
                {
                    _currentPasswordError = SecureUserService.LastOperationMessage ?? "Current password is incorrect.";
                }
                else
                {
                    _passwordError = SecureUserService.LastOperationMessage ?? "Unable to update your password.";
                }
                return;
            }

            // Fields are cleared only on success, so after a failure the input stays for
            // correction.
            _passwordInput.CurrentPassword = string.Empty;
            _passwordInput.NewPassword = string.Empty;
            _passwordInput.ConfirmPassword = string.Empty;
            _passwordSuccess = "Your password has been updated.";
        }
        catch (Exception ex)
        {
            _passwordError = $"Unexpected error: {ex.Message}";
        }
        finally
        {
            _passwordSaving = false;
        }
    }

    /// <summary>
    /// Returns null when the Sid claim is missing, blank or "unknown". The service then gets either
    /// a value or nothing. Throws if no authentication state cascades.
    /// </summary>
    private async Task<string?> GetClientIpAddressAsync()
    {
        var authState = await AuthenticationStateTask!;
        var ipClaimRaw = authState?.User?.Claims?
            .FirstOrDefault(c => c.Type == ClaimTypes.Sid)
            ?.Value;
        if (!string.IsNullOrWhiteSpace(ipClaimRaw) && ipClaimRaw != "unknown")
        {
            return ipClaimRaw;
        }
        return null;
    }

    private class PasswordChangeInput
    {
        public string CurrentPassword { get; set; } = string.Empty;
        public string NewPassword { get; set; } = string.Empty;
        public string ConfirmPassword { get; set; } = string.Empty;
    }
}
