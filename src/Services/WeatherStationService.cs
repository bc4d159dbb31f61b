/*
 * Builds the weather-station dashboard from enabled sensors whose derived config has
 * FeedsWeatherStation set, picking one channel per metric per sensor by the priority order in
 * MetricDefs. GetSnapshotAsync returns each chosen channel's latest value and its change over four
 * windows. GetMetricHistoryAsync and GetPressureHistoryAsync return hourly-averaged series, and
 * GetForecastReadinessAsync counts the hourly points from GetPressureHistoryAsync against
 * MinForecastHistoryPoints. GetEligibleSensorsAsync and SetFeedsWeatherStationAsync list candidate
 * sensors and toggle the opt-in flag. Every public method opens its own scoped database context,
 * so calls share only the static tables and constants.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

/// <summary>
/// Builds weather-station dashboard snapshots.
/// Reuses <see cref="SensorDerivedTelemetryService"/> and existing
/// Sensor/Channel/ReadingValue entities directly — no parallel model.
/// </summary>
public class WeatherStationService
{
    /// <summary>
    /// Minimum number of hourly pressure points needed before the forecast is considered ready.
    /// </summary>
    public const int MinForecastHistoryPoints = 48;

    /// <summary>
    /// Lookback used when gathering pressure history for forecast readiness.
    /// </summary>
    public static readonly TimeSpan ForecastHistoryLookback = TimeSpan.FromDays(14);

    /// <summary>
    /// Each public method creates a fresh scoped AppDbContext from this factory and disposes it at
    /// the end, so no context outlives a single call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public WeatherStationService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Static mapping of the dashboard's weather metrics →
    /// SensorDerivedTelemetryService channel keys, in priority order within each metric.
    /// </summary>
    private static readonly (string ChannelKey, WeatherMetric Metric, string GroupDisplayName, string Unit)[] MetricDefs =
    {
        ("sea_level_pressure", WeatherMetric.Pressure, "Pressure", "hPa"),
        ("pressure", WeatherMetric.Pressure, "Pressure", "hPa"),
        ("temperature", WeatherMetric.Temperature, "Temperature", "°C"),
        ("humidity", WeatherMetric.Humidity, "Humidity", "%"),
        ("wind_speed_kmh", WeatherMetric.WindSpeedKmh, "Wind Speed", "km/h"),
        ("wind_direction_compass", WeatherMetric.WindDirection, "Wind Direction", ""),
        ("wind_direction_deg", WeatherMetric.WindDirection, "Wind Direction", "°"),
        ("precipitation_mm", WeatherMetric.PrecipitationMm, "Precipitation (Total)", "mm"),
        ("rain_rate_mm_hr", WeatherMetric.RainRateMmHr, "Rain Rate", "mm/h"),
    };

    public async Task<WeatherStationSnapshot> GetSnapshotAsync()
    {
        await using var scoped = await ScopedAppDbContext.CreateAsync(_scopeFactory);
        var db = scoped.Db;

        // Only the first settings row is read; when the table is empty, KnownAltitudeMetres stays
        // null.
        var settings = await db.WeatherStationSettings.AsNoTracking().FirstOrDefaultAsync();

        var sensors = await db.Sensors
            .Include(s => s.SensorType)
            .Include(s => s.Channels)
            .Include(s => s.DerivedConfig)
            .Where(s => s.IsEnabled && s.DerivedConfig != null && s.DerivedConfig.FeedsWeatherStation)
            .ToListAsync();

        // With no qualifying sensors, HasAnySensors is false and both lists end up empty. Sensors
        // without a type name are dropped from ConfiguredSensorTypeNames rather than listed as
        // blanks.
        var snapshot = new WeatherStationSnapshot
        {
            KnownAltitudeMetres = settings?.KnownAltitudeMetres,
            HasAnySensors = sensors.Any(),
            ConfiguredSensorTypeNames = sensors
                .Select(s => s.SensorType?.Name ?? string.Empty)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList(),
        };

        var metricGroups = new Dictionary<WeatherMetric, WeatherMetricGroup>();

        foreach (var sensor in sensors)
        {
            // A sensor can add one source to every metric it has a matching enabled channel for,
            // so one sensor may appear in several groups.
            foreach (var metric in Enum.GetValues<WeatherMetric>())
            {
                // Sea-level pressure wins over raw pressure within a single sensor's channel set.
                var def = MetricDefs
                    .Where(d => d.Metric == metric)
                    .FirstOrDefault(d => sensor.Channels.Any(c => c.IsEnabled &&
                        string.Equals(c.ChannelKey, d.ChannelKey, StringComparison.OrdinalIgnoreCase)));
                // FirstOrDefault on a value tuple yields the default tuple, whose ChannelKey is
                // null, when no enabled channel matches any key for this metric.
                if (def.ChannelKey == null) continue;

                // This cannot throw, because def was chosen by the same enabled and
                // case-insensitive key test against this sensor's channels.
                var channel = sensor.Channels.First(c => c.IsEnabled &&
                    string.Equals(c.ChannelKey, def.ChannelKey, StringComparison.OrdinalIgnoreCase));

                // Most recent readable value for this channel.
                var latest = await db.SensorReadingValues
                    .AsNoTracking()
                    .Where(v => v.SensorChannelId == channel.SensorChannelId)
                    .OrderByDescending(v => v.CapturedAtUtc)
                    .FirstOrDefaultAsync();

                // When the channel has no readings, latest is null and all current fields stay
                // null. The source is still added, so the dashboard shows the sensor with no
                // value.
                var source = new WeatherMetricSource
                {
                    SensorId = sensor.SensorId,
                    SensorChannelId = channel.SensorChannelId,
                    SensorName = sensor.AliasName,
                    ChannelKey = channel.ChannelKey,
                    CurrentValue = latest?.NumericValue,
                    CurrentTextValue = latest?.TextValue,
                    CurrentAtUtc = latest?.CapturedAtUtc,
                };

                // Deltas need a numeric current value. A text-only reading, such as a compass
                // direction, keeps all four deltas null.
                if (latest != null && latest.NumericValue.HasValue)
                {
                    var current = latest.NumericValue.Value;
                    // Each window is a separate database query, so one sensor-metric pair costs
                    // five queries, counting the latest-value lookup.
                    source.Delta24h = await GetDeltaAsync(db, channel.SensorChannelId, current, TimeSpan.FromHours(24));
                    source.Delta3d = await GetDeltaAsync(db, channel.SensorChannelId, current, TimeSpan.FromDays(3));
                    source.Delta7d = await GetDeltaAsync(db, channel.SensorChannelId, current, TimeSpan.FromDays(7));
                    source.Delta1mo = await GetDeltaAsync(db, channel.SensorChannelId, current, TimeSpan.FromDays(30));
                }

                // The group's display name and unit come from the first sensor that reaches it. If
                // that sensor used wind_direction_compass, the unit stays empty even when a later
                // sensor reports degrees.
                if (!metricGroups.TryGetValue(metric, out var group))
                {
                    group = new WeatherMetricGroup { Metric = metric, DisplayName = def.GroupDisplayName, Unit = def.Unit };
                    metricGroups[metric] = group;
                }

                group.Sources.Add(source);
            }
        }

        // Groups are ordered by the WeatherMetric enum's underlying value, not by the order of
        // MetricDefs.
        snapshot.MetricGroups = metricGroups.Values.OrderBy(g => g.Metric).ToList();
        return snapshot;
    }

    /// <summary>
    /// Returns the hourly-averaged time series behind a single metric, sensor by sensor,
    /// using one aggregate query per sensor.
    /// </summary>
    public async Task<List<WeatherSeriesHistory>> GetMetricHistoryAsync(WeatherMetric metric, TimeSpan lookback)
    {
        await using var scoped = await ScopedAppDbContext.CreateAsync(_scopeFactory);
        var db = scoped.Db;

        var sensors = await db.Sensors
            .Include(s => s.Channels)
            .Include(s => s.DerivedConfig)
            .Where(s => s.IsEnabled && s.DerivedConfig != null && s.DerivedConfig.FeedsWeatherStation)
            .ToListAsync();

        var results = new List<WeatherSeriesHistory>();
        // The cutoff is taken from the current UTC time, so the same lookback covers a different
        // window on every call.
        var cutoff = DateTime.UtcNow - lookback;

        foreach (var sensor in sensors)
        {
            // Channel choice uses the same MetricDefs priority as the snapshot, so a sensor with
            // both pressure keys is charted from sea_level_pressure.
            var def = MetricDefs.FirstOrDefault(d => d.Metric == metric &&
                sensor.Channels.Any(c => c.IsEnabled && string.Equals(c.ChannelKey, d.ChannelKey, StringComparison.OrdinalIgnoreCase)));
            if (def.ChannelKey == null) continue; // sensor doesn't feed this metric at all

            var channel = sensor.Channels.First(c => c.IsEnabled &&
                string.Equals(c.ChannelKey, def.ChannelKey, StringComparison.OrdinalIgnoreCase));

            // Readings are grouped by the calendar hour of CapturedAtUtc and averaged in the
            // query. For example, readings at 10:05 and 10:55 of 1012 and 1014 become one 10:00
            // point of 1013.
            var rows = await db.SensorReadingValues
                .AsNoTracking()
                .Where(v => v.SensorChannelId == channel.SensorChannelId && v.NumericValue.HasValue && v.CapturedAtUtc >= cutoff)
                .GroupBy(v => new
                {
                    Year = v.CapturedAtUtc.Year,
                    v.CapturedAtUtc.Month,
                    v.CapturedAtUtc.Day,
                    v.CapturedAtUtc.Hour,
                })
                .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, Avg = g.Average(v => v.NumericValue!.Value) })
                .ToListAsync();

            // The grouped rows come back in no set order, so timestamps are rebuilt as UTC hour
            // starts and sorted ascending here.
            var points = rows
                .Select(b => (Timestamp: new DateTime(b.Year, b.Month, b.Day, b.Hour, 0, 0, DateTimeKind.Utc), Value: b.Avg))
                .OrderBy(b => b.Timestamp)
                .ToList();

            // A sensor with a matching channel but no readings in the window still gets an entry,
            // with an empty Points list.
            results.Add(new WeatherSeriesHistory
            {
                SensorChannelId = channel.SensorChannelId,
                SensorName = sensor.AliasName,
                Points = points,
            });
        }

        return results;
    }

    public async Task<List<WeatherEligibleSensor>> GetEligibleSensorsAsync()
    {
        await using var scoped = await ScopedAppDbContext.CreateAsync(_scopeFactory);
        var db = scoped.Db;

        var sensors = await db.Sensors
            .Include(s => s.SensorType)
            .Include(s => s.Board).ThenInclude(b => b.Role)
            .Include(s => s.Channels)
            .Include(s => s.DerivedConfig)
            .Where(s => s.IsEnabled)
            .ToListAsync();

        // Filtering happens in memory after loading every enabled sensor, so sensors are listed
        // whether or not they already feed the station. Missing type, board or role names become
        // empty strings, and a missing derived config reports false.
        return sensors
            .Select(s => new
            {
                Sensor = s,
                MatchingKeys = s.Channels
                    .Where(c => c.IsEnabled)
                    .Select(c => c.ChannelKey)
                    .Where(k => SensorDerivedTelemetryService.WeatherRelevantChannelKeys.Contains(k, StringComparer.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
            })
            .Where(x => x.MatchingKeys.Length > 0)
            .OrderBy(x => x.Sensor.AliasName)
            .Select(x => new WeatherEligibleSensor(
                x.Sensor.SensorId,
                x.Sensor.AliasName,
                x.Sensor.SensorType?.Name ?? string.Empty,
                x.Sensor.Board?.Role?.Name ?? string.Empty,
                x.MatchingKeys,
                x.Sensor.DerivedConfig?.FeedsWeatherStation ?? false))
            .ToList();
    }

    public async Task SetFeedsWeatherStationAsync(int sensorId, bool feeds)
    {
        await using var scoped = await ScopedAppDbContext.CreateAsync(_scopeFactory);
        var db = scoped.Db;

        var sensor = await db.Sensors
            .Include(s => s.DerivedConfig)
            .Include(s => s.Channels)
            .FirstOrDefaultAsync(s => s.SensorId == sensorId);
        // An unknown sensor id returns without saving anything.
        if (sensor == null) return;

        if (sensor.DerivedConfig == null)
        {
            // A sensor with no derived config gets a new RawOnly config, so the flag always has
            // somewhere to be stored.
            sensor.DerivedConfig = new SensorDerivedConfig
            {
                SensorId = sensorId,
                Purpose = "RawOnly",
                IsEnabled = true,
                CreatedAtUtc = DateTime.UtcNow,
            };
            db.SensorDerivedConfigs.Add(sensor.DerivedConfig);
        }

        // Turning the flag off only clears it; a purpose that was promoted earlier is left
        // unchanged.
        sensor.DerivedConfig.FeedsWeatherStation = feeds;
        sensor.DerivedConfig.UpdatedAtUtc = DateTime.UtcNow;

        // Opting into the Weather Station promotes a RawOnly sensor to
        // BarometricStation when it has an enabled pressure channel.
        if (feeds && string.Equals(sensor.DerivedConfig.Purpose,
                "RawOnly", StringComparison.OrdinalIgnoreCase))
        {
            // Promotion checks only the raw pressure key, so a sensor whose only pressure channel
            // is sea_level_pressure stays RawOnly.
            var hasPressure = sensor.Channels.Any(c => c.IsEnabled &&
                string.Equals(c.ChannelKey, "pressure", StringComparison.OrdinalIgnoreCase));
            if (hasPressure)
            {
                // The purpose is set before EnsureDerivedChannels runs, because that call receives
                // the config with its updated purpose.
                sensor.DerivedConfig.Purpose = "BarometricStation";
                SensorDerivedTelemetryService.EnsureDerivedChannels(db, sensor, sensor.DerivedConfig);
            }
        }

        // One save writes the new or updated config together with any changes
        // EnsureDerivedChannels made through the same context.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Hourly-averaged pressure history for the first enabled sea_level_pressure
    /// (or else pressure) channel on a sensor feeding this station; empty if none exists.
    /// </summary>
    public async Task<List<(DateTime Timestamp, double Value)>> GetPressureHistoryAsync(TimeSpan lookback)
    {
        await using var scoped = await ScopedAppDbContext.CreateAsync(_scopeFactory);
        var db = scoped.Db;

        // These key comparisons are plain equality inside the query, unlike the case-insensitive
        // matching used elsewhere in this class.
        var channels = await db.Sensors
            .Include(s => s.Channels)
            .Include(s => s.DerivedConfig)
            .Where(s => s.IsEnabled && s.DerivedConfig != null && s.DerivedConfig.FeedsWeatherStation)
            .SelectMany(s => s.Channels)
            .Where(c => c.IsEnabled && (c.ChannelKey == "sea_level_pressure" || c.ChannelKey == "pressure"))
            .ToListAsync();

        // Sea-level pressure from any feeding sensor beats raw pressure from every sensor. When
        // several channels share a key, the one the query returned first wins, because no ordering
        // is applied.
        var pressureChannel = channels.FirstOrDefault(c => c.ChannelKey == "sea_level_pressure") ??
                              channels.FirstOrDefault(c => c.ChannelKey == "pressure");
        // With no matching channel, an empty list is returned, and readiness then reports zero
        // points and null timestamps.
        if (pressureChannel == null) return [];

        var cutoff = DateTime.UtcNow - lookback;
        var rows = await db.SensorReadingValues
            .AsNoTracking()
            .Where(v => v.SensorChannelId == pressureChannel.SensorChannelId && v.NumericValue.HasValue && v.CapturedAtUtc >= cutoff)
            .GroupBy(v => new { v.CapturedAtUtc.Year, v.CapturedAtUtc.Month, v.CapturedAtUtc.Day, v.CapturedAtUtc.Hour })
            .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, Avg = g.Average(v => v.NumericValue!.Value) })
            .ToListAsync();

        return rows
            .Select(b => (new DateTime(b.Year, b.Month, b.Day, b.Hour, 0, 0, DateTimeKind.Utc), b.Avg))
            .OrderBy(b => b.Item1)
            .ToList();
    }

    /// <summary>
    /// Snapshot of forecast-readiness state.
    /// </summary>
    public async Task<WeatherForecastReadiness> GetForecastReadinessAsync()
    {
        // The history is sorted ascending, so the first and last elements give the oldest and
        // newest hour. A full 14 days of hourly data holds about 336 points, well over the 48
        // required.
        var history = await GetPressureHistoryAsync(ForecastHistoryLookback);
        return new WeatherForecastReadiness(
            history.Count,
            MinForecastHistoryPoints,
            history.Count > 0 ? history[0].Timestamp : null,
            history.Count > 0 ? history[^1].Timestamp : null);
    }

    /// <summary>
    /// Change in the channel's value between <paramref name="ago"/> ago and now,
    /// or null when no reading that far back exists on record.
    /// </summary>
    private static async Task<double?> GetDeltaAsync(AppDbContext db, int channelId, double currentValue, TimeSpan ago)
    {
        // The comparison uses the newest numeric reading at or before the target time. After a gap
        // in the data, that reading can be much older than the window suggests.
        var target = DateTime.UtcNow - ago;
        var earlier = await db.SensorReadingValues
            .AsNoTracking()
            .Where(v => v.SensorChannelId == channelId && v.NumericValue.HasValue && v.CapturedAtUtc <= target)
            .OrderByDescending(v => v.CapturedAtUtc)
            .FirstOrDefaultAsync();
        // A positive result means the value rose. For example, a current value of 1013.25 against
        // an earlier 1010.5 gives 2.75, rounded to two decimals.
        return earlier?.NumericValue == null ? null : Math.Round(currentValue - earlier.NumericValue!.Value, 2);
    }
}
