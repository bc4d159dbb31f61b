using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace EvdeLia.Components.Pages;

[Authorize(Policy = PermissionConstants.PagePolicyPrefix + "/edit-user")]
public partial class EditUser : ComponentBase
{
	[Parameter]
	public int Id { get; set; }

	[CascadingParameter]
	private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

	private EditFormInput _input = new();
	private EditContext? _editContext;
	private bool _isSaving;
	private string _errorMessage = string.Empty;
	private SecureUserEditRecord? _user;
	private IReadOnlyList<string> _clients = Array.Empty<string>();
	private bool _showPassword;
	private bool _passwordResetSent;
	private string _passwordResetMessage = string.Empty;

	protected override async Task OnInitializedAsync()
	{
		await LoadAsync();
	}

	/// <summary>
	/// Messages are reset before loading. When the user is not found, _user is cleared and
	/// _editContext keeps its previous value, which is null on first load.
	/// </summary>
	private async Task LoadAsync()
	{
		_errorMessage = string.Empty;
		_passwordResetSent = false;
		_passwordResetMessage = string.Empty;
		var user = await SecureUserService.GetUserByIdAsync(Id);
		if (user == null)
		{
			_user = null;
			_errorMessage = SecureUserService.LastOperationMessage ?? "User not found.";
			return;
		}

		_user = user;
		// A null client list becomes empty.
		_clients = user.Clients?.ToList() ?? new List<string>();
		// The service-provider flag wins over admin when both are set. SaveAsync maps these
		// strings back, so the three values must match there.
		_input = new EditFormInput
		{
			Username = user.Username,
			FullName = user.FullName,
			Email = user.Email,
			Timezone = user.Timezone,
			PhoneNumber = user.PhoneNumber,
			LicenseDate = user.LicenseDate,
			Service = user.Service,
			Level = user.Level,
			IsActive = user.IsActive,
			Password = string.Empty,
			AccountType = user.IsServiceProvider
				? "serviceprovider"
				: user.IsAdmin
					? "admin"
					: "user",
			SelectedServiceProviderGroupId = user.ServiceProviderGroupId
		};
		_editContext = new EditContext(_input);
	}

	private async Task SaveAsync()
	{
		if (_editContext is null)
		{
			_errorMessage = "Edit form is not ready yet.";
			return;
		}

		_errorMessage = string.Empty;
		_passwordResetSent = false;
		_passwordResetMessage = string.Empty;
		_isSaving = true;

		// Validation runs before any service call. The flag is reset here because this return is
		// outside the try.
		if (!_editContext.Validate())
		{
			_isSaving = false;
			return;
		}

		var authState = await AuthenticationStateTask!;
		var ipClaimRaw = authState?.User?.Claims?
			.FirstOrDefault(c => c.Type == ClaimTypes.Sid)
			?.Value;

		string? clientIp = null;
		// Only a missing claim or "unknown" is dropped; an empty value is passed on.
		if (ipClaimRaw != null && ipClaimRaw != "unknown")
		{
			clientIp = ipClaimRaw; // SignalR writes IP into ClaimTypes.Sid
		}

		// A blank password field is sent as null rather than an empty string.
		var update = new SecureUserUpdate
		{
			Username = _input.Username,
			Password = string.IsNullOrWhiteSpace(_input.Password) ? null : _input.Password,
			FullName = _input.FullName,
			Email = _input.Email,
			Timezone = _input.Timezone,
			PhoneNumber = _input.PhoneNumber,
			LicenseDate = _input.LicenseDate,
			IsAdmin = string.Equals(_input.AccountType, "admin", StringComparison.OrdinalIgnoreCase),
			IsServiceProvider = string.Equals(_input.AccountType, "serviceprovider", StringComparison.OrdinalIgnoreCase),
			Service = _input.Service,
			Level = _input.Level,
			IsActive = _input.IsActive,
			ServiceProviderGroupId = _input.SelectedServiceProviderGroupId,
			ClientIp = clientIp
		};

		try
		{
			var ok = await SecureUserService.UpdateUserAsync(Id, update);
			if (ok)
			{
				// Reads the reset-email outcome the service recorded for this update. The 1.5 s
				// delay keeps the message visible before leaving the page.
				_passwordResetSent = SecureUserService.LastPasswordResetEmailAttempted;
				_passwordResetMessage = SecureUserService.LastPasswordResetEmailMessage ?? string.Empty;
				if (_passwordResetSent)
				{
					await Task.Delay(TimeSpan.FromSeconds(1.5));
				}
				Navigation.NavigateTo("/secureuser");
			}
			else
			{
				// If nothing changed, still treat as success and go back to list
				if (SecureUserService.LastOperationStatus == SecureUserOperationStatus.NoChanges)
				{
					Navigation.NavigateTo("/secureuser");
				}
				else
				{
					_errorMessage = SecureUserService.LastOperationMessage ?? "Unable to update user.";
				}
			}
		}
		catch (Exception ex)
		{
			_errorMessage = $"Unexpected error: {ex.Message}";
		}
		finally
		{
			_isSaving = false;
		}
	}

	private void Cancel()
	{
		Navigation.NavigateTo("/secureuser");
	}

	private sealed class EditFormInput
	{
		public string Username { get; set; } = string.Empty;

		public string FullName { get; set; } = string.Empty;

		public string Email { get; set; } = string.Empty;

		public string Timezone { get; set; } = "Australia/Brisbane";

		public string PhoneNumber { get; set; } = string.Empty;

		public DateTime? LicenseDate { get; set; }

		public string Service { get; set; } = string.Empty;

		public string Level { get; set; } = string.Empty;

		public string Password { get; set; } = string.Empty;

		public bool IsActive { get; set; } = true;

		public string AccountType { get; set; } = "user";

		public int SelectedServiceProviderGroupId { get; set; }
	}
}
