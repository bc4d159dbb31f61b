using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace EvdeLia.Components.Pages;

[Authorize(Policy = PermissionConstants.PagePolicyPrefix + "/dashboard")]
public partial class Dashboard : ComponentBase, IDisposable
{
    [CascadingParameter]
    private Task<AuthenticationState> ?AuthenticationStateTask { get; set; }

    private List<DeviceInfo>? _devices;
    private bool _isAdmin;
    private bool _showDebugPanel; // True when admin AND debug panel setting is enabled
    private string _currentUserClient = string.Empty;
    private System.Threading.Timer? _uiTimer;
    private DateTime _lastUiRefresh = DateTime.MinValue;

    // Device name sanitization (mirrors MainLayout for consistency in URL generation)
    private static string SanitizeDeviceName(string? name)
    {
        // Null or empty gives "Unknown"; any other name is returned unchanged.
        if (string.IsNullOrEmpty(name)) return "Unknown";
        return name;
    }

    // Display name for container label only (apply same replacements as URLs)
    private static string GetDisplayDeviceName(string? name)
    {
        var safe = SanitizeDeviceName(name);
        // Example: "Tank A" gives "Tank_A", and null gives "Unknown".
        return safe.Replace(" ", "_").Replace(" - ", "-");
    }

    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthenticationStateTask!;
        // Admin here means the /imported-data page permission.
        _isAdmin = PermissionAccessRules.HasPagePermission(authState.User, "/imported-data");
        // Shown only to admins when HideApiDebugPanel is true.
        _showDebugPanel = _isAdmin && _siteConfigurationService.Configuration.HideApiDebugPanel;

        // Start MQTT connectivity test in background
        _ = _connectionTestService.TestMqttConnectionAsync();

        // Load devices for both admins and regular users
        LoadDevices();

        // The timer only re-renders; devices are loaded once at start.
        _uiTimer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            _lastUiRefresh = DateTime.Now;
            StateHasChanged();
        }), null, 0, 1000);
    }

    private void LoadDevices()
    {
        Console.WriteLine($"LoadDevices called: _isAdmin={_isAdmin}, _currentUserClient={_currentUserClient}");
        if (_isAdmin)
        {
            _devices = DeviceDataService.GetActiveDevices();
            _currentUserClient = string.Empty;
            Console.WriteLine($"Admin: Loaded {_devices?.Count ?? 0} devices");
        }
        else
        {
            // Only null falls back to "default"; an empty string is passed as it is.
            var client = _currentUserClient ?? "default";
            _devices = DeviceDataService.GetDevicesByClient(client);
            Console.WriteLine($"Non-admin: Filtering devices for client '{client}', found {_devices?.Count ?? 0} devices");
        }
    }

    public void Dispose()
    {
        _uiTimer?.Dispose();
    }
}
