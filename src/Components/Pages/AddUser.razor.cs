using System.ComponentModel.DataAnnotations;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Options;

namespace EvdeLia.Components.Pages;

[Authorize(Policy = PermissionConstants.PagePolicyPrefix + "/add-user")]
public partial class AddUser : ComponentBase
{
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    private SecureUserInput _userInput = new();
    private EditContext? _editContext;
    private bool _isSaving;
    private string _errorMessage = string.Empty;
    private bool _showPassword;
    private bool _licenseLimitReached;
    private int _maxUsers;
    private int _currentUsers;
    private IReadOnlyList<string> _availableClients = Array.Empty<string>();
    private bool _isLoadingClients;
    private IReadOnlyList<ServiceProviderGroups> _serviceProviderGroups = Array.Empty<ServiceProviderGroups>();

    /// <summary>
    /// Throws if no authentication state cascades. Result blocks only while the task is still
    /// incomplete.
    /// </summary>
    private bool CanSelectAdminRole =>
        PermissionAccessRules.HasPagePermission(AuthenticationStateTask?.Result?.User
            ?? throw new InvalidOperationException("Authentication state not available."),
            "/rolemanager");

    /// <summary>
    /// Service-provider selection needs the permission mapped from the register command, not a page
    /// path.
    /// </summary>
    private bool CanSelectServiceProviderRole =>
        PermissionAccessRules.HasPagePermission(AuthenticationStateTask?.Result?.User
            ?? throw new InvalidOperationException("Authentication state not available."),
            PermissionConstants.MapCommandPolicy("/Account/RegisterServiceProviderUser"));

    protected override async Task OnInitializedAsync()
    {
        // The site configuration time zone replaces the class default.
        _userInput = new SecureUserInput
        {
            Timezone = SiteConfigurationAccessor.GetCurrentOrDefault().TimeZone,
            IsActive = true,
            AccountType = "user"
        };
        _editContext = new EditContext(_userInput);

        var (maxUsers, currentUsers) = await SecureUserService.GetUserCapacityAsync();
        _maxUsers = maxUsers;
        _currentUsers = currentUsers;
        // A maximum of zero or less means no limit. Example: max 5 with 5 in use is reached; max 0
        // with 40 in use is not.
        _licenseLimitReached = maxUsers > 0 && currentUsers >= maxUsers;

        _serviceProviderGroups = await SecureUserService.GetServiceProviderGroupsAsync();
        // Preselects the first group, or 0 when there are none.
        _userInput.SelectedServiceProviderGroupId = _serviceProviderGroups.FirstOrDefault()?.Id ?? 0;

        await LoadAvailableClientsAsync();
    }

    /// <summary>
    /// A failure to load clients leaves an empty list instead of failing the page.
    /// </summary>
    private async Task LoadAvailableClientsAsync()
    {
        try
        {
            _isLoadingClients = true;
            _availableClients = await SecureUserService.GetAvailableClientsAsync();
        }
        catch
        {
            _availableClients = Array.Empty<string>();
        }
        finally
        {
            _isLoadingClients = false;
        }
    }

    private async Task CreateUserAsync()
    {
        _errorMessage = string.Empty;
        _isSaving = true;

        // Counts come from page load, so users added since then are not included in this check.
        if (_licenseLimitReached)
        {
            _errorMessage = $"User limit reached. This license allows {_maxUsers} users and {_currentUsers} are already in use.";
            _isSaving = false;
            return;
        }

        // A missing context aborts the same way as a failed validation.
        if (_editContext is null || !_editContext.Validate())
        {
            _isSaving = false;
            return;
        }

        try
        {
            var authState = await AuthenticationStateTask!;
            var user = new SecureUser
            {
                Username = _userInput.Username,
                PasswordHash = _userInput.Password,
                FullName = _userInput.FullName,
                Email = _userInput.Email,
                Timezone = _userInput.Timezone,
                Client = _userInput.Client,
                PhoneNumber = _userInput.PhoneNumber,
                LicenseDate = _userInput.LicenseDate,
                IsAdmin = string.Equals(_userInput.AccountType, "admin", StringComparison.OrdinalIgnoreCase),
                IsServiceProvider = string.Equals(_userInput.AccountType, "serviceprovider", StringComparison.OrdinalIgnoreCase),
                Service = _userInput.Service,
                Level = _userInput.Level,
                IsActive = _userInput.IsActive,
                ServiceProviderGroupId = _userInput.SelectedServiceProviderGroupId
            };

            var ok = await SecureUserService.AddUserAsync(user);
            if (!ok)
            {
                _errorMessage = SecureUserService.LastOperationMessage ?? "Unable to create user.";
                return;
            }

            Navigation.NavigateTo("/SecureUser");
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

    public class SecureUserInput
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Timezone { get; set; } = "Australia/Brisbane";
        public string? Client { get; set; }
        public string PhoneNumber { get; set; } = string.Empty;
        public DateTime? LicenseDate { get; set; }
        public string Service { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public string AccountType { get; set; } = "user";
        public int SelectedServiceProviderGroupId { get; set; }
    }
}
