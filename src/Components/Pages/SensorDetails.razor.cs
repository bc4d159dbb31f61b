using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;

namespace EvdeLia.Components.Pages;

[Authorize(Policy = PermissionConstants.PagePolicyPrefix + "/sensor-details")]
public partial class SensorDetails : ComponentBase, IDisposable
{
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    private string selectClientGroup = string.Empty;
    private List<DeviceInfo>? _devices;
    private bool _isAdmin;
    private bool _isLocalhost;
    private string _currentUserClient = string.Empty;
    private bool readMySQL;
    private System.Threading.Timer? _uiTimer;
    private DateTime _lastUiRefresh = DateTime.MinValue;
    private bool _hasPointsForSelectedSensor;

    // Modal state
    public bool ShowModal { get; set; } = false;
    public int ItemIdToDelete { get; set; }
    public string ItemNameToDelete { get; set; } = string.Empty;

    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthenticationStateTask!;
        // Which permission marks an admin depends on HideApiDebugPanel: /weather-station when it
        // is true, /imported-data when it is false.
        _isAdmin = PermissionAccessRules.HasPagePermission(authState.User, _siteConfigurationService.Configuration.HideApiDebugPanel ? "/weather-station" : "/imported-data");

        var loggedClaim = authState.User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Country)?.Value;
        // A failed parse yields false, so a missing or non-boolean claim counts as false. The same
        // applies to ReportServices below.
        bool.TryParse(loggedClaim, out var loggedIn);

        var reportClaim = authState.User.Claims.FirstOrDefault(c => c.Type == "ReportServices")?.Value;
        bool.TryParse(reportClaim, out var hasReportServices);

        // The MySQL branch needs /devices/enableservice, a true ReportServices claim and loggedIn
        // false. Every other combination takes the loopback check.
        if (!(PermissionAccessRules.HasPagePermission(authState.User, "/devices/enableservice") && hasReportServices) || loggedIn)
        {
            // Local or non-service accounts
            try
            {
                var httpContext = HttpContextAccessor?.HttpContext;
                var connectionIp = httpContext?.Connection.RemoteIpAddress;
                // True only when an HTTP context exists and its remote address is loopback.
                // Without a context it stays false.
                _isLocalhost = connectionIp != null && System.Net.IPAddress.IsLoopback(connectionIp);
            }
            catch
            {
                _isLocalhost = false;
            }
        }
        else
        {
            // Load devices from MySQL for SPS users
            var user = await SecureUserService.ValidateUserAsync(
                authState.User.Identity?.Name ?? "admin", "");
            // Devices load only when the user is found. readMySQL then makes RefreshGridAsync read
            // from MySQL too.
            if (user != null)
            {
                _devices = MySQLDeviceService.LoadDevicesByClient(user.Client);
                readMySQL = true;
            }
        }

        // Each tick refreshes the timestamp and the points flag, then re-renders on the
        // dispatcher.
        _uiTimer = new System.Threading.Timer(async _ => await InvokeAsync(async () =>
        {
            _lastUiRefresh = DateTime.Now;
            await RefreshPointsFlagForSelectedSensorAsync();
            StateHasChanged();
        }), null, 0, 1000);
    }

    private async Task DeleteDevice()
    {
        var success = _deviceManagementService.DeleteDevice(ItemIdToDelete);
        if (success)
        {
            try
            {
                // The send-section sync is best-effort: its errors are ignored and the grid still
                // refreshes. The modal closes whether or not the delete succeeded.
                var config = DeviceDataService.ReadSendSection();
                await _sendSectionWorkflow.SyncAsync(config, DeviceDataService.GetActiveDevices(), "delete");
            }
            catch { }
            await RefreshGridAsync();
        }
        else
        {
            Console.WriteLine($"Failed to delete device {ItemIdToDelete}");
        }
        ShowModal = false;
    }

    private async Task RefreshGridAsync()
    {
        // Admin or loopback comes first and shows all active devices. Next comes MySQL when the
        // user was loaded that way, and otherwise the Client claim, defaulting to "default".
        if (_isAdmin || _isLocalhost)
        {
            _devices = DeviceDataService.GetActiveDevices();
            _currentUserClient = string.Empty;
        }
        else if (readMySQL)
        {
            var authState = await AuthenticationStateTask!;
            var user = await SecureUserService.ValidateUserAsync(
                authState.User.Identity?.Name ?? "admin", "");
            if (user != null)
            {
                _devices = MySQLDeviceService.LoadDevicesByClient(user.Client);
                _currentUserClient = user.Client ?? string.Empty;
            }
        }
        else
        {
            var authState = await AuthenticationStateTask!;
            var currentClient = authState.User.Claims.FirstOrDefault(c => c.Type == "Client")?.Value ?? "default";
            _devices = DeviceDataService.GetDevicesByClient(currentClient);
            _currentUserClient = currentClient;
        }

        await RefreshPointsFlagForSelectedSensorAsync();
    }

    private void ConfirmDelete(int id, string name)
    {
        // Ids of zero or less never open the delete modal.
        if (id <= 0)
        {
            return; // guard against invalid rows
        }

        ItemIdToDelete = id;
        ItemNameToDelete = name;
        ShowModal = true;
    }

    private void EditSensor(DeviceInfo device)
    {
        if (device == null)
        {
            return;
        }

        // A full page load, not client-side routing.
        Navigation.NavigateTo($"/edit-sensor/{device.ID}", true);
    }

    private void CancelDelete()
    {
        ShowModal = false;
    }

    private async Task RefreshPointsFlagForSelectedSensorAsync()
    {
        var selected = selectClientGroup;
        // No selection means no points.
        if (string.IsNullOrWhiteSpace(selected))
        {
            _hasPointsForSelectedSensor = false;
            return;
        }

        // Determine if there are any historical points for the selected sensor/device key.
        var rows = await _plotDataService.LoadHistoricalDataAsync(1, selected);
        // True when the history query for the selected key returns any row.
        _hasPointsForSelectedSensor = rows != null && rows.Count > 0;
    }

    public void Dispose()
    {
        _uiTimer?.Dispose();
    }
}
