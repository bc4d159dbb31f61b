/*
 * Backs the add-sensor page. It loads roles and enabled sensor types and turns a type's JSON pin
 * schema into form fields with defaults. It checks chosen GPIO numbers against the board variant
 * of the role, and on save writes a sensor with its channels and derived config. The role's board
 * is looked up before the type is processed, so pin defaults can come from the board. After a
 * successful save it queues a firmware build for the board and polls the build record on a timer
 * until it reaches a final status; Dispose stops that timer.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace EvdeLia.Components.Pages;

public partial class AddSensor : IDisposable
{
    /// <summary>
    /// Query-string values that preselect a sensor type and a role when they are greater than zero;
    /// zero leaves the choice empty.
    /// </summary>
    [SupplyParameterFromQuery] public int SensorTypeId { get; set; }
    [SupplyParameterFromQuery] public int RoleId { get; set; }

    private List<Role> roles = new();
    private List<SensorType> sensorTypes = new();
    /// <summary>
    /// Filled from the selected type's RequiredLibrariesJson and cleared whenever the type changes.
    /// </summary>
    private List<string> requiredLibraries = new();
    private List<GpioPinField> gpioPinFields = new();

    private bool isLoading = true;
    private string errorMessage = string.Empty;
    private string buildLog = string.Empty;
    private string buildStatus = string.Empty;
    /// <summary>
    /// Identifier returned by the build queue and read by each poll; zero until a save succeeds.
    /// </summary>
    private int buildId = 0;
    private System.Threading.Timer? pollTimer;

    private AddSensorForm formModel = new();

    private SensorType? selectedSensorType;
    /// <summary>
    /// The board already tied to the chosen role, loaded with its variant. It is null when the role
    /// has no board yet; pin checks then return nothing and I2C defaults fall back to fixed
    /// numbers.
    /// </summary>
    private BoardDevice? selectedBoard;

    private bool isSaving;

    /// <summary>
    /// One input generated from one property of the type's pin schema; Options holds the values
    /// from the schema's options array when it has one.
    /// </summary>
    private sealed class GpioPinField
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<string>? Options { get; set; }
    }

    private sealed class AddSensorForm
    {
        public int RoleId { get; set; }
        public int SensorTypeId { get; set; }
        public string AliasName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Defaults used until a type is chosen. Choosing a type overwrites the poll interval with
        /// the type's default but leaves retention alone.
        /// </summary>
        public int PollIntervalSeconds { get; set; } = 60;
        public int RetentionDays { get; set; } = 30;
        /// <summary>
        /// Keyed by schema property name. Values stay as text while the inputs edit them; numeric
        /// text is stored as numbers at save time.
        /// </summary>
        public Dictionary<string, string> GpioPins { get; set; } = new();

        // Derived-value settings (water tanks)
        public string DerivedPurpose { get; set; } = "RawOnly";
        /// <summary>
        /// Used only when DerivedPurpose is WaterTank; save then requires both distances and
        /// requires EMPTY to be greater than FULL.
        /// </summary>
        public double? EmptyDistanceCm { get; set; }
        public double? FullDistanceCm { get; set; }
    }

    /// <summary>
    /// True only when the selected type has a channel whose key matches the distance key, ignoring
    /// case; false while no type is selected.
    /// </summary>
    private bool SelectedSensorSupportsWaterTank =>
        selectedSensorType?.Channels.Any(c => string.Equals(c.ChannelKey, Services.SensorDerivedTelemetryService.DistanceCmKey, StringComparison.OrdinalIgnoreCase)) == true;

    private bool SelectedSensorSupportsWeatherStation =>
        selectedSensorType is not null &&
        Services.SensorDerivedTelemetryService.SupportsWeatherStation(
            selectedSensorType.Channels.Select(c => c.ChannelKey));

    /// <summary>
    /// Roles load, and RoleChanged is awaited, before SensorTypeChanged runs, so pin defaults built
    /// for a preselected type already see the preselected role's board.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        roles = await db.Roles
            .OrderBy(r => r.Name)
            .ToListAsync();

        sensorTypes = await db.SensorTypes
            .Include(s => s.Channels)
            .Where(s => s.IsEnabled)
            .OrderBy(s => s.Category)
            .ThenBy(s => s.Name)
            .ToListAsync();

        isLoading = false;

        if (RoleId > 0)
        {
            formModel.RoleId = RoleId;
            await RoleChanged();
        }

        if (SensorTypeId > 0)
        {
            formModel.SensorTypeId = SensorTypeId;
            SensorTypeChanged();
        }
    }

    public void Dispose() => pollTimer?.Dispose();

    /// <summary>
    /// Clears the board first, so an unselected role or a role without a board leaves no stale
    /// variant behind for pin validation. Pin fields that already exist are not rebuilt here; they
    /// keep their earlier defaults until the type is chosen again.
    /// </summary>
    private async Task RoleChanged()
    {
        selectedBoard = null;

        if (formModel.RoleId <= 0)
            return;

        await using var db = await DbFactory.CreateDbContextAsync();

        selectedBoard = await db.BoardDevices
            .Include(b => b.BoardVariant)
            .FirstOrDefaultAsync(b => b.RoleId == formModel.RoleId);
    }

    /// <summary>
    /// Every type change discards the earlier pin values and libraries, so pins from one schema are
    /// never carried into another.
    /// </summary>
    private void SensorTypeChanged()
    {
        selectedSensorType = sensorTypes.FirstOrDefault(s => s.SensorTypeId == formModel.SensorTypeId);
        requiredLibraries.Clear();
        gpioPinFields.Clear();
        formModel.GpioPins.Clear();

        if (selectedSensorType == null)
            return;

        formModel.PollIntervalSeconds = selectedSensorType.DefaultPollSeconds;

        // Only a blank alias is filled in, so a name the user typed survives a type change.
        if (string.IsNullOrWhiteSpace(formModel.AliasName))
            formModel.AliasName = selectedSensorType.Name;

        try
        {
            // A null result and malformed JSON both end up as an empty list.
            requiredLibraries = JsonSerializer.Deserialize<List<string>>(selectedSensorType.RequiredLibrariesJson) ?? new();
        }
        catch
        {
            requiredLibraries = new();
        }

        BuildGpioPinFields(selectedSensorType.GpioPinSchemaJson);

        // A type without a distance channel cannot keep water-tank settings, so they are reset to
        // raw only.
        if (!SelectedSensorSupportsWaterTank)
        {
            formModel.DerivedPurpose = "RawOnly";
            formModel.EmptyDistanceCm = null;
            formModel.FullDistanceCm = null;
        }
    }

    /// <summary>
    /// Expects a JSON object whose properties are pin keys and whose values may carry label,
    /// description, options and default. Example: {"dataPin":{"label":"Data","default":4}} yields a
    /// field with key dataPin, label Data and pin value "4". Any JSON error stops the loop, and the
    /// fields added so far stay.
    /// </summary>
    private void BuildGpioPinFields(string schemaJson)
    {
        if (string.IsNullOrWhiteSpace(schemaJson) || schemaJson == "{}")
            return;

        try
        {
            using var doc = JsonDocument.Parse(schemaJson);

            // Used for the sdaPin and sclPin keys when the board variant gives no value or no
            // board is known.
            int boardDefaultSda = selectedBoard?.BoardVariant?.DefaultSdaPin ?? 21;
            int boardDefaultScl = selectedBoard?.BoardVariant?.DefaultSclPin ?? 22;

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var field = new GpioPinField { Key = prop.Name };

                // If the label is absent, Label stays empty; the key is used only when the label
                // is present but JSON null.
                if (prop.Value.TryGetProperty("label", out var labelEl))
                    field.Label = labelEl.GetString() ?? prop.Name;

                if (prop.Value.TryGetProperty("description", out var descEl))
                    field.Description = descEl.GetString() ?? string.Empty;

                if (prop.Value.TryGetProperty("options", out var optionsEl))
                    field.Options = optionsEl.EnumerateArray()
                        .Select(o => o.GetString() ?? string.Empty).ToList();

                string defaultValue = "0";
                if (prop.Value.TryGetProperty("default", out var defEl))
                    defaultValue = defEl.ValueKind == JsonValueKind.Number
                        ? defEl.GetInt32().ToString()
                        : (defEl.GetString() ?? "0");

                // Board defaults replace any schema default for these two keys.
                if (prop.Name == "sdaPin") defaultValue = boardDefaultSda.ToString();
                if (prop.Name == "sclPin") defaultValue = boardDefaultScl.ToString();

                formModel.GpioPins[prop.Name] = defaultValue;
                gpioPinFields.Add(field);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the CSS class for a pin input. It is blank when the value is missing or not an
    /// integer, or when no variant is known. It is "is-invalid" when the pin is outside
    /// GpioMin..GpioMax or listed as reserved. Example: with range 0..39 and reserved "6, 7,x",
    /// pins 7 and 40 are invalid and pin 5 is not; "x" parses to -1 and so never matches.
    /// </summary>
    private string GetGpioValidationClass(string key)
    {
        if (!formModel.GpioPins.TryGetValue(key, out var val))
            return string.Empty;

        if (!int.TryParse(val, out var pin))
            return string.Empty;

        if (selectedBoard?.BoardVariant == null)
            return string.Empty;

        var variant = selectedBoard.BoardVariant;

        if (pin < variant.GpioMin || pin > variant.GpioMax)
            return "is-invalid";

        var reserved = variant.ReservedGpiosCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var r) ? r : -1)
            .ToHashSet();

        return reserved.Contains(pin) ? "is-invalid" : string.Empty;
    }

    /// <summary>
    /// Runs the same checks in the same order as GetGpioValidationClass, but returns the text shown
    /// beside the input instead of a class.
    /// </summary>
    private string GetGpioWarning(string key)
    {
        if (!formModel.GpioPins.TryGetValue(key, out var val))
            return string.Empty;

        if (!int.TryParse(val, out var pin))
            return string.Empty;

        if (selectedBoard?.BoardVariant == null)
            return string.Empty;

        var variant = selectedBoard.BoardVariant;

        if (pin < variant.GpioMin || pin > variant.GpioMax)
            return $"GPIO {pin} is outside the valid range ({variant.GpioMin}–{variant.GpioMax}) for {variant.Name}.";

        var reserved = variant.ReservedGpiosCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var r) ? r : -1)
            .ToHashSet();

        if (reserved.Contains(pin))
            return $"GPIO {pin} is reserved on {variant.Name} (flash/boot pin). Choose a different pin.";

        return string.Empty;
    }

    /// <summary>
    /// The input checks run before any database work and return with errorMessage set; the finally
    /// block still clears isSaving on those early returns.
    /// </summary>
    private async Task SaveSensor()
    {
        errorMessage = string.Empty;
        isSaving = true;

        try
        {
            if (formModel.RoleId <= 0)
            {
                errorMessage = "Please select an automation role.";
                return;
            }

            if (formModel.SensorTypeId <= 0)
            {
                errorMessage = "Please select a sensor type.";
                return;
            }

            if (string.IsNullOrWhiteSpace(formModel.AliasName))
            {
                errorMessage = "Please enter a sensor alias name.";
                return;
            }

            if (formModel.DerivedPurpose == "WaterTank")
            {
                if (formModel.EmptyDistanceCm is null || formModel.FullDistanceCm is null)
                {
                    errorMessage = "Enter both EMPTY and FULL tank distances.";
                    return;
                }

                if (formModel.EmptyDistanceCm.Value <= formModel.FullDistanceCm.Value)
                {
                    errorMessage = "EMPTY distance must be greater than FULL distance.";
                    return;
                }
            }

            await using var db = await DbFactory.CreateDbContextAsync();

            var role = await db.Roles
                .FirstOrDefaultAsync(r => r.RoleId == formModel.RoleId);

            if (role == null)
            {
                errorMessage = "Selected role not found.";
                return;
            }

            var board = await db.BoardDevices
                .FirstOrDefaultAsync(b => b.RoleId == formModel.RoleId);

            // A role without a board gets one here. It is saved at once so that its generated
            // BoardId exists before sensor numbers are counted and the sensor is linked.
            if (board == null)
            {
                board = new BoardDevice
                {
                    RoleId = role.RoleId,
                    DeviceName = role.Name,
                    IpAddress = null,
                    CreatedAt = DateTime.UtcNow,
                    LastSeen = DateTime.UtcNow,
                    IsOnline = false
                };

                db.BoardDevices.Add(board);
                await db.SaveChangesAsync();
            }

            var sensorType = await db.SensorTypes
                .Include(s => s.Channels)
                .FirstOrDefaultAsync(s => s.SensorTypeId == formModel.SensorTypeId);

            if (sensorType == null)
            {
                errorMessage = "Sensor type not found.";
                return;
            }

            // Numbering is per board: existing numbers 1, 2 and 5 give 6. A board with no sensors
            // gets null from MaxAsync, which becomes 0 and then 1.
            var nextLocalSensorNo = await db.Sensors
                .Where(s => s.BoardId == board.BoardId)
                .MaxAsync(s => (int?)s.LocalSensorNo) ?? 0;

            nextLocalSensorNo += 1;

            // Numeric pin text is written as JSON numbers and anything else as strings, so
            // {"dataPin":"4","mode":"a"} becomes {"dataPin":4,"mode":"a"}.
            var pinConfigJson = JsonSerializer.Serialize(
                formModel.GpioPins.ToDictionary(
                    k => k.Key,
                    v => int.TryParse(v.Value, out var n) ? (object)n : v.Value));

            // Poll interval and retention are clamped to at least 1, so 0 or negative input is
            // stored as 1.
            var sensor = new Sensor
            {
                BoardId           = board.BoardId,
                LocalSensorNo     = nextLocalSensorNo,
                SensorTypeId      = formModel.SensorTypeId,
                AliasName         = formModel.AliasName.Trim(),
                Description       = formModel.Description?.Trim() ?? string.Empty,
                PinConfigJson     = pinConfigJson,
                PollIntervalSeconds = Math.Max(1, formModel.PollIntervalSeconds),
                RetentionDays     = Math.Max(1, formModel.RetentionDays),
                IsEnabled         = true,
                CreatedAtUtc      = DateTime.UtcNow,
                UpdatedAtUtc      = DateTime.UtcNow
            };

            // Channels are copied from the type's template in SortOrder. Each is enabled according
            // to its template's default, and all start as raw, not server-derived.
            foreach (var channel in sensorType.Channels.OrderBy(c => c.SortOrder))
            {
                sensor.Channels.Add(new SensorChannel
                {
                    SensorTypeChannelId = channel.SensorTypeChannelId,
                    ChannelKey          = channel.ChannelKey,
                    DisplayName         = channel.DisplayName,
                    DataType            = channel.DataType,
                    Unit                = channel.Unit,
                    DecimalPlaces       = channel.DecimalPlaces,
                    IsEnabled           = channel.IsDefaultEnabled,
                    IsTriggerable       = channel.IsTriggerable,
                    IsServerDerived     = false,
                    DerivedFromChannelKey = string.Empty,
                    SortOrder           = channel.SortOrder
                });
            }

            var derivedPurpose = "RawOnly";
            // A WaterTank choice is honoured only when the type has a distance channel; otherwise
            // RawOnly is stored with no distances.
            if (SelectedSensorSupportsWaterTank && formModel.DerivedPurpose == "WaterTank")
                derivedPurpose = "WaterTank";

            var derived = new SensorDerivedConfig
            {
                Purpose             = derivedPurpose,
                IsEnabled           = true,
                EmptyDistanceCm     = derivedPurpose == "WaterTank" ? formModel.EmptyDistanceCm : null,
                FullDistanceCm      = derivedPurpose == "WaterTank" ? formModel.FullDistanceCm  : null,
                FeedsWeatherStation = false,
                CreatedAtUtc        = DateTime.UtcNow,
                UpdatedAtUtc        = DateTime.UtcNow
            };

            sensor.DerivedConfig = derived;

            // Called before the sensor is added and saved, so any derived channels it attaches are
            // written in the same SaveChanges.
            Services.SensorDerivedTelemetryService.EnsureDerivedChannels(db, sensor, derived);
            db.Sensors.Add(sensor);
            await db.SaveChangesAsync();

            // The sensor is already stored when the build is queued; an exception here still
            // reaches the catch block and sets errorMessage.
            buildId = await FirmwareBuildSvc.QueueBuildAsync(
                board.BoardId,
                "SensorAdded",
                $"Sensor added: {sensor.AliasName} ({sensorType.Name})");
            buildStatus = "Queued";
            buildLog = string.Empty;

            // The timer callback runs on a thread-pool thread, so PollBuildLog marshals the
            // re-render through InvokeAsync. The first poll comes after 1 s and later polls every
            // 1.5 s. A second successful save disposes the earlier timer before replacing it.
            pollTimer?.Dispose();
            pollTimer = new System.Threading.Timer(async _ => await PollBuildLog(), null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1.5));
        }
        catch (Exception ex)
        {
            errorMessage = "An error occurred: " + ex.Message;
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// Runs on the timer thread and creates its own context on each call. The final statuses
    /// Success, Failed and Cancelled stop the timer. Any exception is ignored, and the next tick
    /// tries again.
    /// </summary>
    private async Task PollBuildLog()
    {
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var build = await db.EspFirmwareBuilds
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.EspFirmwareBuildId == buildId);

            if (build != null)
            {
                buildLog = build.BuildLog;
                buildStatus = build.Status;

                await InvokeAsync(StateHasChanged);

                if (build.Status is "Success" or "Failed" or "Cancelled")
                {
                    pollTimer?.Dispose();
                    pollTimer = null;
                }
            }
        }
        catch
        {
            // non-fatal
        }
    }

    /// <summary>
    /// Maps a build status to a badge class; unknown and empty statuses share the Queued style.
    /// </summary>
    private static string GetBuildStatusBadge(string status) => status switch
    {
        "Queued" => "bg-secondary",
        "Building" => "bg-primary",
        "Pushing" => "bg-info text-dark",
        "Success" => "bg-success",
        "Failed" => "bg-danger",
        _ => "bg-secondary"
    };
}
