using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using System.ComponentModel.DataAnnotations;

namespace EvdeLia.Components.Pages;

[Authorize(Policy = PermissionConstants.PagePolicyPrefix + "/sensors")]
public partial class EditSensor : ComponentBase
{
	[CascadingParameter]
	private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

	[Parameter]
	public int Id { get; set; }

	private EditFormInput _input = new();
	private EditContext? _editContext;
	private bool _isSaving;
	private string _errorMessage = string.Empty;
	private DeviceInfo? _device;
	private string _autoKeyName = string.Empty;
	private string _resolvedClient = string.Empty;
	private string _selectClientGroup = string.Empty;
	private bool _hasAdminClientEditRole;
	private string _calibrationDebugInfo = string.Empty;
	private string _levelFormattedPreview = "0.00 m";
	private string _levelRawPreview = "0.00 m";
	private string _distanceFormattedPreview = "0.00 m";
	private string _distanceRawPreview = "0.00 m";

	// Ideal units are metres, but if existing config is in feet, give a heads-up
	private bool DistanceUnitIsFeet =>
		string.Equals(_device?.SensorCalibration.DistUnit, "ft", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Same check as above for the level unit. When no device is loaded the result is false.
	/// </summary>
	private bool LevelUnitIsFeet =>
		string.Equals(_device?.SensorCalibration.LevelUnit, "ft", StringComparison.OrdinalIgnoreCase);

	protected override async Task OnInitializedAsync()
	{
		await LoadDeviceAsync();
	}

	private async Task LoadDeviceAsync()
	{
		_errorMessage = string.Empty;
		var authState = await AuthenticationStateTask!;
		// This flag comes from the /edit-sensor page permission, not from a role claim.
		_hasAdminClientEditRole = PermissionAccessRules.HasPagePermission(authState.User, "/edit-sensor");
		// A missing Client claim falls back to "default".
		var currentClient = authState.User.Claims.FirstOrDefault(c => c.Type == "Client")?.Value ?? "default";

		DeviceInfo? device;
		// Holders of /add-sensor may open any device by id. Others get only their own client's
		// devices, so a foreign id comes back null.
		if (PermissionAccessRules.HasPagePermission(authState.User, "/add-sensor"))
		{
			device = DeviceService.GetDeviceById(Id);
		}
		else
		{
			device = DeviceService.GetDeviceByIdForClient(Id, currentClient);
		}

		// On a miss, previews show a dash instead of a zero reading and the form context is
		// cleared.
		if (device == null)
		{
			_device = null;
			_editContext = null;
			_levelFormattedPreview = "—";
			_levelRawPreview = "—";
			_distanceFormattedPreview = "—";
			_distanceRawPreview = "—";
			_errorMessage = "Sensor not found or access denied.";
			return;
		}

		_device = device;
		_autoKeyName = device.KeyName;
		_resolvedClient = device.Client;
		_selectClientGroup = device.Client;
		_calibrationDebugInfo = $"Loaded calibration: SensorLength={device.SensorCalibration.SensorLength}, TapeOffset={device.SensorCalibration.TapeOffset}, StableGap={device.SensorCalibration.StableGap}, StableRiver={device.SensorCalibration.StableRiver}, AveSec={device.SensorCalibration.AveSec}";

		// The display unit is used only when the stored level unit is feet and a display unit is
		// set. Otherwise Depth is used, defaulting to "m". Example: LevelUnit "FT" with
		// DisplayLevelUnit "ft" gives "ft". LevelUnit "m" with Depth null gives "m".
		var depthUnit = (string.Equals(device.SensorCalibration.LevelUnit, "ft", StringComparison.OrdinalIgnoreCase)
			&& !string.IsNullOrWhiteSpace(device.DisplayLevelUnit))
			? device.DisplayLevelUnit
			: (device.Depth ?? "m");

		_input = new EditFormInput
		{
			ID = device.ID,
			Type = device.Type ?? string.Empty,
			DeviceName = device.DeviceName ?? string.Empty,
			Interface = device.Interface ?? "TCP",
			IP = device.IP ?? string.Empty,
			Port = device.Port,
			COM = device.COM ?? string.Empty,
			Baud = device.Baud,
			SlaveID = device.SlaveID,
			Register = device.Register,
			Address = device.Address,
			DataSize = device.DataSize,
			ScaleFactor = device.ScaleFactor,
			Depth = depthUnit,
			OffsetLevel = device.SensorCalibration.OffsetLevel,
			OffsetDistance = device.SensorCalibration.OffsetDistance,
			SensorLength = device.SensorCalibration.SensorLength,
			TapeOffset = device.SensorCalibration.TapeOffset,
			StableGap = device.SensorCalibration.StableGap,
			StableRiver = device.SensorCalibration.StableRiver,
			Analog1At4mA = device.SensorCalibration.Analog1At4mA,
			Analog2At4mA = device.SensorCalibration.Analog2At4mA,
			Analog1At20mA = device.SensorCalibration.Analog1At20mA,
			Analog2At20mA = device.SensorCalibration.Analog2At20mA,
			AveSec = device.SensorCalibration.AveSec,
			SendToSiteDB = device.SensorCalibration.SendToSiteDB,
			SendToWeb = device.SensorCalibration.SendToWeb,
			WebName = device.SensorCalibration.WebName,
			DisplayMultiplier = device.SensorCalibration.DisplayMultiplier,
			DisplayLevelUnit = device.DisplayLevelUnit ?? "m",
			ConversionFactor = device.ConversionFactor,
			Client = device.Client,
			IPPublic = device.IPPublic ?? string.Empty,
			PortPublic = device.PortPublic
		};

		// Previews are built from the freshly filled _input before the EditContext wraps it.
		await RebuildPreviewsAsync();
		_editContext = new EditContext(_input);
	}

	/// <summary>
	/// Recomputes the distance and level previews from interface, addresses, client and offsets.
	/// The callbacks store the formatted and raw text.
	/// </summary>
	private async Task RebuildPreviewsAsync()
	{
		await _deviceConfigWorkflow.RecalculatePreviewsAsync(
			_input.Interface,
			_input.IP,
			_input.COM,
			_input.Client,
			_input.OffsetLevel,
			_input.OffsetDistance,
			distance =>
			{
				_distanceFormattedPreview = distance.Formatted;
				_distanceRawPreview = distance.Raw;
			},
			level =>
			{
				_levelFormattedPreview = level.Formatted;
				_levelRawPreview = level.Raw;
			});
	}

	private async Task HandleInterfaceChanged(ChangeEventArgs e)
	{
		// A null event value keeps the current interface.
		_input.Interface = e.Value?.ToString() ?? _input.Interface;
		await RebuildPreviewsAsync();
	}

	private async Task HandleSensorTypeChanged(ChangeEventArgs e)
	{
		var selected = e.Value?.ToString() ?? string.Empty;
		await _deviceConfigWorkflow.ReapplySensorTypeDefaultsAsync(
			selected,
			() =>
			{
				_input.Type = selected;

				// Users with /devices/enableservice get fixed calibration values and keep COM,
				// scale factor and depth. Others get the port list, scale factor and metres, with
				// calibration untouched. Result does not block because the auth task was awaited
				// during load. It throws if no state cascades.
				if (PermissionAccessRules.HasPagePermission(AuthenticationStateTask?.Result?.User
					?? throw new InvalidOperationException("Authentication state not available."), "/devices/enableservice"))
				{
					_input.SensorLength = 12;
					_input.TapeOffset = 50;
					_input.StableGap = 100;
					_input.StableRiver = 300;
					_input.Analog1At4mA = 0;
					_input.Analog2At4mA = 0;
					_input.Analog1At20mA = 12;
					_input.Analog2At20mA = 12;
					_input.OffsetLevel = 0;
					_input.OffsetDistance = 0;
					_input.AveSec = 120;
					return;
				}

				_input.COM = _deviceDataService.GetPortNames();
				_input.ScaleFactor = 0.0254M;
				_input.Depth = "m";
			});

		// Previews are rebuilt only when a device is loaded.
		if (_device != null)
		{
			await RebuildPreviewsAsync();
		}
	}

	private async Task SaveAsync()
	{
		// Set before the null check, so that early return resets it itself; finally is not reached
		// from there.
		_isSaving = true;
		_errorMessage = string.Empty;

		if (_device == null)
		{
			_errorMessage = "No sensor to save.";
			_isSaving = false;
			return;
		}

		try
		{
			var authState = await AuthenticationStateTask!;
			// The second argument is true here and false in AddSensor. The callbacks refresh
			// previews and the key name and client shown from the saved device.
			var result = await _deviceConfigWorkflow.SaveAsync(
				_input,
				true,
				PermissionAccessRules.HasPagePermission(authState.User, "/edit-sensor"),
				(distance, level) =>
				{
					_distanceFormattedPreview = distance.Formatted;
					_distanceRawPreview = distance.Raw;
					_levelFormattedPreview = level.Formatted;
					_levelRawPreview = level.Raw;
				},
				updatedDevice =>
				{
					_autoKeyName = updatedDevice.KeyName;
					_resolvedClient = updatedDevice.Client;
				});

			if (!result.Success)
			{
				// On failure the page stays with the message; it navigates only on success.
				_errorMessage = result.ErrorMessage ?? "Save failed";
				return;
			}

			Navigation.NavigateTo("/sensor-details");
		}
		catch (Exception ex)
		{
			_errorMessage = $"Save failed: {ex.Message}";
		}
		finally
		{
			_isSaving = false;
		}
	}

	private sealed class ClientCaptureItem
	{
		public string Id { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string? Triggered { get; set; }
		public string? Status { get; set; }
	}

	// Simple form model that maps to DeviceInfo fields
	private class EditFormInput
	{
		public int ID { get; set; }

		public string Type { get; set; } = string.Empty;

		public string? DeviceName { get; set; }

		public string Interface { get; set; } = "TCP";

		public string? IP { get; set; }

		public int Port { get; set; }

		public string? COM { get; set; }

		public int Baud { get; set; }

		public int SlaveID { get; set; }

		public int Register { get; set; }

		public int Address { get; set; }

		public int DataSize { get; set; }

		public decimal ScaleFactor { get; set; }

		public string Depth { get; set; } = "m";

		// Std_opt fields
		public double OffsetLevel { get; set; }

		public double OffsetDistance { get; set; }

		// Calibration
		public double SensorLength { get; set; }

		public double TapeOffset { get; set; }

		public double StableGap { get; set; }

		public double StableRiver { get; set; }

		public double Analog1At4mA { get; set; }

		public double Analog2At4mA { get; set; }

		public double Analog1At20mA { get; set; }

		public double Analog2At20mA { get; set; }

		// Averaging & flags
		public int AveSec { get; set; }

		public bool SendToSiteDB { get; set; }

		public bool SendToWeb { get; set; }

		// Web display
		public string WebName { get; set; } = string.Empty;

		public double DisplayMultiplier { get; set; }

		// Display & conversion
		public string DisplayLevelUnit { get; set; } = "m";

		public decimal ConversionFactor { get; set; }

		// Client & Public Access
		public string? Client { get; set; }

		public string? IPPublic { get; set; }

		public int PortPublic { get; set; }
	}
}
