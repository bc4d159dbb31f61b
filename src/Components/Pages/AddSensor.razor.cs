using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using System.ComponentModel.DataAnnotations;

namespace EvdeLia.Components.Pages;

[Authorize(Policy = PermissionConstants.PagePolicyPrefix + "/sensors")]
public partial class AddSensor : ComponentBase
{
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    private InputForm inputForm = new();
    private EditContext? editContext;
    private string _errorMessage = "";
    private string _displayLevel = "0.00 m";
    private string _displayLevelRAW = "0.00 m";
    private string _displayDistance = "0.00 m";
    private string _displayDistanceRAW = "0.00 m";
    private bool _triggerReset = false;
    private string _currentClient;
    private string _selectClientGroup;
    private bool _hasAdminClientRole;

    protected override async Task OnInitializedAsync()
    {
        // Hard-coded basics are set first. The defaults service runs afterwards, so any field it
        // also sets takes its value.
        inputForm.Type = "Weedman HRW Level Sensor";
        inputForm.Client = string.Empty;
        inputForm.Interface = "RS485";
        inputForm.Baud = 9600;
        inputForm.COM = string.Empty;
        inputForm.ScaleFactor = 0.0254M;
        inputForm.Depth = "m";
        // The context wraps the same object, so values written later by the defaults service are
        // visible to it.
        editContext = new EditContext(inputForm);

        // Apply sensible defaults for all calibration, averaging, and web settings
        await _sensorDefaults.ApplyDefaultsAsync(inputForm);

        // Read auth & client claim for filtering
        var authState = await AuthenticationStateTask!;
        var principal = authState.User;
        _hasAdminClientRole = PermissionAccessRules.HasPagePermission(principal, "/edit-sensor");
        // Only /edit-sensor holders get the last-added client preselected. For others
        // _selectClientGroup stays null.
        if (_hasAdminClientRole)
        {
            _selectClientGroup = _deviceManagementService.GetLastAddedSensorClient();
        }
        // A missing Client claim falls back to "default".
        _currentClient = principal.Claims.FirstOrDefault(c => c.Type == "Client")?.Value ?? "default";

        // Populate initial values
        await RebuildPreviewsAsync();
    }

    private async Task RebuildPreviewsAsync()
    {
        await _deviceConfigWorkflow.RecalculatePreviewsAsync(
            inputForm.Interface,
            inputForm.IP,
            inputForm.COM,
            inputForm.Client,
            inputForm.OffsetLevel,
            inputForm.OffsetDistance,
            distance =>
            {
                _displayDistance = distance.Formatted;
                _displayDistanceRAW = distance.Raw;
            },
            level =>
            {
                _displayLevel = level.Formatted;
                _displayLevelRAW = level.Raw;
            });
    }

    private async Task NavigateToTest()
    {
        try
        {
            // Passes false where EditSensor passes true. On save the callbacks update previews and
            // the client and set _triggerReset so the form resets.
            var result = await _deviceConfigWorkflow.SaveAsync(
                inputForm,
                false,
                _hasAdminClientRole,
                (distance, level) =>
                {
                    _displayDistance = distance.Formatted;
                    _displayDistanceRAW = distance.Raw;
                    _displayLevel = level.Formatted;
                    _displayLevelRAW = level.Raw;
                },
                updatedDevice =>
                {
                    _currentClient = updatedDevice.Client;
                    _selectClientGroup = updatedDevice.Client;
                    _triggerReset = true;
                });

            if (!result.Success)
            {
                _errorMessage = result.ErrorMessage ?? "Failed to save selected sensor. Please try again.";
                Console.WriteLine("Save device failed");
                StateHasChanged();
                return;
            }

            // Navigates only after a successful save; failures stay on the page with the message.
            Navigation.NavigateTo("/Sensor-details");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AddSensor] Exception: {ex.Message}");
            _errorMessage = $"Error: {ex.Message}";
            StateHasChanged();
        }
    }

    private void ResetFormHandled()
    {
        // Clears the flag once the reset is handled, so one save causes one reset.
        _triggerReset = false;
        StateHasChanged();
    }

    private async Task HandleInterfaceChanged(ChangeEventArgs e)
    {
        // A null event value throws here, unlike EditSensor, which keeps the current interface.
        inputForm.Interface = e.Value!.ToString()!;
        await RebuildPreviewsAsync();
    }

    private async Task HandleSensorTypeChanged(ChangeEventArgs e)
    {
        var selected = e.Value!.ToString()!;
        await _deviceConfigWorkflow.ReapplySensorTypeDefaultsAsync(
            selected,
            () =>
            {
                inputForm.Type = selected;
                inputForm.SensorLength = _sensorDefaults.Defaults.SensorLength;
                inputForm.TapeOffset = _sensorDefaults.Defaults.TapeOffset;
                inputForm.StableGap = _sensorDefaults.Defaults.StableGap;
                inputForm.StableRiver = _sensorDefaults.Defaults.StableRiver;
                inputForm.Analog1At4mA = _sensorDefaults.Defaults.Analog1At4mA;
                inputForm.Analog1At20mA = _sensorDefaults.Defaults.Analog1At20mA;
                inputForm.Analog2At4mA = _sensorDefaults.Defaults.Analog2At4mA;
                inputForm.Analog2At20mA = _sensorDefaults.Defaults.Analog2At20mA;
                inputForm.OffsetLevel = _sensorDefaults.Defaults.OffsetLevel;
                inputForm.OffsetDistance = _sensorDefaults.Defaults.OffsetDistance;
                inputForm.AveSec = _sensorDefaults.Defaults.AveSec;
                inputForm.SendToSiteDB = _sensorDefaults.Defaults.SendToSiteDB;
                inputForm.SendToWeb = _sensorDefaults.Defaults.SendToWeb;
                inputForm.ConversionFactor = _sensorDefaults.Defaults.ConversionFactor;

                // Calibration defaults apply to everyone. Users with /devices/enableservice keep
                // their COM, scale factor and depth.
                if (PermissionAccessRules.HasPagePermission(AuthenticationStateTask?.Result?.User
                    ?? throw new InvalidOperationException("Authentication state not available."), "/devices/enableservice"))
                {
                    return;
                }

                inputForm.COM = _sensorDefaults.Defaults.COMs;
                inputForm.ScaleFactor = _sensorDefaults.Defaults.ScaleFactor;
                inputForm.Depth = _sensorDefaults.Defaults.Depth;
            });

        // Rebuilt every time, since the form always exists here; EditSensor rebuilds only when a
        // device is loaded.
        await RebuildPreviewsAsync();
    }
}
