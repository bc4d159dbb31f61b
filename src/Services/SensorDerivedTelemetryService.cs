/*
 * Turns raw sensor readings into server-computed channels for two purposes, water tank level and
 * barometric station, and keeps a sensor's channel list in step with that choice. Calculate picks
 * a calculator from the config's Purpose, which reads raw values by key and returns results.
 * EnsureDerivedChannels creates or re-enables the derived SensorChannel rows for that purpose and
 * disables those of the other. Both paths share the key constants, sort orders 901/902 and source
 * keys, so computed values line up with stored channels. Purpose is compared ignoring case
 * everywhere except GetPurposeLabel.
 */
using EvdeLia.Data;
using EvdeLia.Models;

namespace EvdeLia.Services;

public static class SensorDerivedTelemetryService
{
    /// <summary>
    /// Raw keys whose presence marks a sensor as weather-capable, matched ignoring case by
    /// SupportsWeatherStation.
    /// </summary>
    public static readonly string[] WeatherRelevantChannelKeys = new[]
    {
        "pressure",
        "temperature",
        "humidity",
        "wind_speed_kmh",
        "wind_direction_deg",
        "wind_direction_compass",
        "precipitation_mm",
        "rain_rate_mm_hr"
    };

    public const string DistanceCmKey = "distance_cm";
    public const string WaterLevelCmKey = "water_level_cm";
    public const string WaterLevelPercentKey = "water_level_percent";
    public const string PressureKey = "pressure";
    public const string AltitudeEstimateKey = "altitude_estimate";
    public const string SeaLevelPressureKey = "sea_level_pressure";
    public const string PressureTrend3hKey = "pressure_trend_3h";

    public static bool SupportsWeatherStation(IEnumerable<string> channelKeys)
    {
        // True as soon as one key matches an entry; an empty sequence gives false.
        return channelKeys.Any(k => WeatherRelevantChannelKeys.Contains(k, StringComparer.OrdinalIgnoreCase));
    }

    public static bool SupportsWaterTank(IEnumerable<SensorChannel> channels)
    {
        // Only device-reported channels count, so a derived channel with this key cannot make a
        // sensor look like it has a distance input.
        return channels.Any(c => string.Equals(c.ChannelKey, DistanceCmKey, StringComparison.OrdinalIgnoreCase)
                                 && !c.IsServerDerived);
    }

    public static bool SupportsBarometric(IEnumerable<SensorChannel> channels)
    {
        return channels.Any(c => string.Equals(c.ChannelKey, PressureKey, StringComparison.OrdinalIgnoreCase)
                                 && !c.IsServerDerived);
    }

    public static string GetPurposeLabel(string? purpose)
    {
        // Unlike the other purpose checks, this match is exact and case-sensitive, so "watertank"
        // or null falls to the default label.
        return purpose switch
        {
            "WaterTank" => "Water tank level",
            "BarometricStation" => "Barometric weather station",
            _ => "Raw ESP values only"
        };
    }

    public static string GetServerInterpretationLabel(Sensor sensor)
    {
        if (sensor == null)
            return "-";

        // A configured purpose wins over channel inspection, and DerivedConfig.IsEnabled is not
        // checked here.
        if (string.Equals(sensor.DerivedConfig?.Purpose, "WaterTank", StringComparison.OrdinalIgnoreCase))
            return "Water tank level";
        if (string.Equals(sensor.DerivedConfig?.Purpose, "BarometricStation", StringComparison.OrdinalIgnoreCase))
            return "Barometric weather station";

        // Only enabled raw channels are inspected, so derived channels never affect the guessed
        // label.
        var channels = sensor.Channels.Where(c => c.IsEnabled && !c.IsServerDerived).ToList();
        if (!channels.Any())
            return "Raw ESP values only";

        // Checks run in order: a raw distance_cm channel wins before the temperature/humidity and
        // motion checks.
        if (SupportsWaterTank(channels))
            return "Raw distance only";

        // Substring matches, so a key such as "temperature_c" counts; both a temperature and a
        // humidity key must be present.
        if (channels.Any(c => c.ChannelKey.Contains("temperature", StringComparison.OrdinalIgnoreCase))
            && channels.Any(c => c.ChannelKey.Contains("humidity", StringComparison.OrdinalIgnoreCase)))
            return "Temperature / humidity";

        if (channels.Any(c => c.ChannelKey.Contains("motion", StringComparison.OrdinalIgnoreCase)))
            return "Motion detected";

        // A single remaining channel is named by its DisplayName, e.g. one channel shown as
        // "Light" gives "Raw Light".
        if (channels.Count == 1)
            return $"Raw {channels[0].DisplayName}";

        return "Raw ESP values only";
    }

    public static List<DerivedTelemetryResult> Calculate(
        SensorDerivedConfig? config,
        IReadOnlyDictionary<string, double> rawNumericValues,
        double? globalKnownAltitudeMetres = null)
    {
        var results = new List<DerivedTelemetryResult>();
        // A missing or disabled config, like an unrecognised purpose, yields an empty list.
        if (config == null || !config.IsEnabled)
            return results;

        if (string.Equals(config.Purpose, "WaterTank", StringComparison.OrdinalIgnoreCase))
        {
            results.AddRange(CalculateWaterTank(config, rawNumericValues));
        }
        else if (string.Equals(config.Purpose, "BarometricStation", StringComparison.OrdinalIgnoreCase))
        {
            // The altitude comes from the caller, not from the config.
            results.AddRange(CalculateBarometric(globalKnownAltitudeMetres, rawNumericValues));
        }

        return results;
    }

    private static List<DerivedTelemetryResult> CalculateWaterTank(
        SensorDerivedConfig config,
        IReadOnlyDictionary<string, double> rawNumericValues)
    {
        var results = new List<DerivedTelemetryResult>();
        // The lookup uses the dictionary's own comparer, so key casing depends on how the caller
        // built it.
        if (!rawNumericValues.TryGetValue(DistanceCmKey, out var distanceCm))
            return results;

        if (!config.EmptyDistanceCm.HasValue || !config.FullDistanceCm.HasValue)
            return results;

        var empty = config.EmptyDistanceCm.Value;
        var full = config.FullDistanceCm.Value;
        // Empty distance must exceed full distance, since the reading is sensor-to-surface; equal
        // or reversed calibration produces nothing.
        var range = empty - full;
        if (range <= 0)
            return results;

        // Example: empty 200, full 20, range 180; a reading of 110 gives 90 cm and 50%. A reading
        // above 200 clamps to 0 cm, one below 20 clamps to 180 cm and 100%.
        var waterLevelCm = empty - distanceCm;
        waterLevelCm = Math.Clamp(waterLevelCm, 0, range);
        var percent = (waterLevelCm / range * 100.0);
        percent = Math.Clamp(percent, 0, 100);

        results.Add(new DerivedTelemetryResult
        {
            ChannelKey = WaterLevelCmKey,
            DisplayName = "Water Level",
            DataType = "Number",
            Unit = "cm",
            DecimalPlaces = 1,
            NumericValue = Math.Round(waterLevelCm, 1),
            DerivedFromChannelKey = DistanceCmKey,
            SortOrder = 901
        });

        results.Add(new DerivedTelemetryResult
        {
            ChannelKey = WaterLevelPercentKey,
            DisplayName = "Water Level Percent",
            DataType = "Number",
            Unit = "%",
            DecimalPlaces = 1,
            NumericValue = Math.Round(percent, 1),
            DerivedFromChannelKey = DistanceCmKey,
            SortOrder = 902
        });

        return results;
    }

    private static List<DerivedTelemetryResult> CalculateBarometric(
        double? globalKnownAltitudeMetres,
        IReadOnlyDictionary<string, double> rawNumericValues)
    {
        var results = new List<DerivedTelemetryResult>();
        if (!rawNumericValues.TryGetValue(PressureKey, out var pressureHpa))
            return results;

        if (!globalKnownAltitudeMetres.HasValue)
            return results;

        var altitudeM = globalKnownAltitudeMetres.Value;
        // Standard-atmosphere reduction to sea level: station pressure times (1 −
        // h·2.25577e-5)^−5.25588. At 0 m the factor is 1; at 100 m it is about 1.01194, so 1000
        // hPa becomes about 1011.94 hPa.
        var seaLevelHpa = pressureHpa * Math.Pow(1.0 - (altitudeM * 2.25577e-5), -5.255880);
        seaLevelHpa = Math.Round(seaLevelHpa, 2);

        results.Add(new DerivedTelemetryResult
        {
            ChannelKey = SeaLevelPressureKey,
            DisplayName = "Sea Level Pressure",
            DataType = "Number",
            Unit = "hPa",
            DecimalPlaces = 2,
            NumericValue = seaLevelHpa,
            DerivedFromChannelKey = PressureKey,
            SortOrder = 901
        });

        // The trend is not computed here: a raw value under this key is passed through unchanged,
        // and without one no trend result is added.
        if (rawNumericValues.TryGetValue(PressureTrend3hKey, out var trend))
        {
            results.Add(new DerivedTelemetryResult
            {
                ChannelKey = PressureTrend3hKey,
                DisplayName = "Pressure Trend (3h)",
                DataType = "Number",
                Unit = "hPa",
                DecimalPlaces = 2,
                NumericValue = trend,
                DerivedFromChannelKey = PressureKey,
                SortOrder = 902
            });
        }

        return results;
    }

    public static void EnsureDerivedChannels(AppDbContext db, Sensor sensor, SensorDerivedConfig? config)
    {
        // Derived channels are only disabled, never removed, so their rows and history keys
        // survive a later re-enable.
        if (config == null || !config.IsEnabled)
        {
            DisableWaterTankDerivedChannels(sensor);
            DisableBarometricDerivedChannels(sensor);
            return;
        }

        if (string.Equals(config.Purpose, "WaterTank", StringComparison.OrdinalIgnoreCase))
        {
            // The other purpose's channels are disabled first, leaving at most one purpose's set
            // enabled.
            DisableBarometricDerivedChannels(sensor);
            EnsureDerivedChannel(db, sensor, WaterLevelCmKey, "Water Level", "Number", "cm", 1, DistanceCmKey, 901);
            EnsureDerivedChannel(db, sensor, WaterLevelPercentKey, "Water Level Percent", "Number", "%", 1, DistanceCmKey, 902);
            return;
        }

        if (string.Equals(config.Purpose, "BarometricStation", StringComparison.OrdinalIgnoreCase))
        {
            DisableWaterTankDerivedChannels(sensor);
            EnsureDerivedChannel(db, sensor, SeaLevelPressureKey, "Sea Level Pressure", "Number", "hPa", 2, PressureKey, 901);
            EnsureDerivedChannel(db, sensor, PressureTrend3hKey, "Pressure Trend (3h)", "Number", "hPa", 2, PressureKey, 902);
            return;
        }

        // An unrecognised purpose disables both sets, matching Calculate, which produces nothing
        // for it.
        DisableWaterTankDerivedChannels(sensor);
        DisableBarometricDerivedChannels(sensor);
    }

    /// <summary>
    /// Upserts by key, ignoring case: any channel already holding that key, even a device-reported
    /// one, is overwritten and marked as server-derived and enabled. Nothing is saved here; the
    /// caller must save the context.
    /// </summary>
    public static SensorChannel EnsureDerivedChannel(
        AppDbContext db,
        Sensor sensor,
        string channelKey,
        string displayName,
        string dataType,
        string? unit,
        int? decimalPlaces,
        string derivedFromChannelKey,
        int sortOrder)
    {
        var existing = sensor.Channels.FirstOrDefault(c => string.Equals(c.ChannelKey, channelKey, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            existing = new SensorChannel
            {
                SensorId = sensor.SensorId,
                ChannelKey = channelKey,
                DisplayName = displayName,
                DataType = dataType,
                Unit = unit,
                DecimalPlaces = decimalPlaces,
                IsEnabled = true,
                IsTriggerable = true,
                IsServerDerived = true,
                DerivedFromChannelKey = derivedFromChannelKey,
                SortOrder = sortOrder
            };
            sensor.Channels.Add(existing);
            // A sensor with SensorId 0 only gets the channel through its Channels collection, so
            // the SensorId copied above is 0; with a positive id the channel is also added to
            // db.SensorChannels.
            if (sensor.SensorId > 0)
                db.SensorChannels.Add(existing);
        }
        else
        {
            existing.DisplayName = displayName;
            existing.DataType = dataType;
            existing.Unit = unit;
            existing.DecimalPlaces = decimalPlaces;
            existing.IsEnabled = true;
            existing.IsTriggerable = true;
            existing.IsServerDerived = true;
            existing.DerivedFromChannelKey = derivedFromChannelKey;
            existing.SortOrder = sortOrder;
        }

        return existing;
    }

    private static void DisableWaterTankDerivedChannels(Sensor sensor)
    {
        // Matching rows keep their place but are switched off and non-triggerable, with their
        // derived flag and source key set again.
        foreach (var ch in sensor.Channels.Where(c => string.Equals(c.ChannelKey, WaterLevelCmKey, StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(c.ChannelKey, WaterLevelPercentKey, StringComparison.OrdinalIgnoreCase)))
        {
            ch.IsEnabled = false;
            ch.IsTriggerable = false;
            ch.IsServerDerived = true;
            ch.DerivedFromChannelKey = DistanceCmKey;
        }
    }

    private static void DisableBarometricDerivedChannels(Sensor sensor)
    {
        // Same as the water tank case, with pressure as the source key.
        foreach (var ch in sensor.Channels.Where(c => string.Equals(c.ChannelKey, SeaLevelPressureKey, StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(c.ChannelKey, PressureTrend3hKey, StringComparison.OrdinalIgnoreCase)))
        {
            ch.IsEnabled = false;
            ch.IsTriggerable = false;
            ch.IsServerDerived = true;
            ch.DerivedFromChannelKey = PressureKey;
        }
    }
}
