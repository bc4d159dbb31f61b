/*
 * Turns one device payload of JSON key/value pairs into a reading packet for a sensor. Each key is
 * matched to an enabled, non-derived channel and parsed according to that channel's data type, and
 * successfully parsed numbers are collected for derived calculations. For sensors whose derived
 * config purpose is "BarometricStation", it also adds a three-hour pressure trend and reads a
 * known altitude before asking SensorDerivedTelemetryService for computed values. The packet is
 * only added to the context, not saved, and the returned list holds the ids of channels that
 * received values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EvdeLia.Models;
using EvdeLia.Data;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

public static class SensorTelemetrySaver
{
    /// <summary>
    /// Accepts JSON numbers and numeric strings; any other kind, such as null or an object, fails
    /// with v left at 0.
    /// </summary>
    private static bool TryGetNumber(JsonElement e, out double v)
    {
        v = 0;
        if (e.ValueKind == JsonValueKind.Number) return e.TryGetDouble(out v);
        // Strings are parsed with the invariant culture's number format (a decimal point), as devices send them.
        if (e.ValueKind == JsonValueKind.String) return double.TryParse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture, out v);
        return false;
    }

    /// <summary>
    /// Accepts true/false, integer numbers where non-zero means true, and strings holding a boolean
    /// word or an integer; "0" gives false, while 1.5 fails because TryGetInt32 rejects fractions.
    /// </summary>
    private static bool TryGetBoolean(JsonElement e, out bool v)
    {
        v = false;
        if (e.ValueKind == JsonValueKind.True) { v = true; return true; }
        if (e.ValueKind == JsonValueKind.False) { v = false; return true; }
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n))
        {
            v = n != 0; return true;
        }
        if (e.ValueKind == JsonValueKind.String)
        {
            var s = e.GetString();
            if (bool.TryParse(s, out v)) return true;
            if (int.TryParse(s, out var n2)) { v = n2 != 0; return true; }
        }
        return false;
    }

    /// <summary>
    /// Normalises any DateTime to UTC. Kind.Local and Kind.Unspecified are
    /// converted / stamped appropriately so Npgsql never rejects the value
    /// with "Cannot use Kind.Local … timestamp with time zone columns".
    /// </summary>
    public static System.DateTime EnsureUtcKind(System.DateTime value)
    {
        // Unspecified values keep their clock reading unshifted, so a local time with no kind is
        // stored as if it were already UTC.
        return value.Kind switch
        {
            DateTimeKind.Utc   => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _                  => System.DateTime.SpecifyKind(value, DateTimeKind.Utc)   // Unspecified → stamp as UTC
        };
    }

    /// <summary>
    /// Reads sensor.Channels in memory, so the channels must already be loaded; capturedAtUtc is
    /// stored as given, without passing through EnsureUtcKind here.
    /// </summary>
    public static async System.Threading.Tasks.Task<List<int>> SaveAsync(
        AppDbContext db,
        Sensor sensor,
        Dictionary<string, JsonElement> values,
        System.DateTime capturedAtUtc,
        string rawPayloadJson)
    {
        var touched = new List<int>();
        var packet = new SensorReadingPacket
        {
            BoardId = sensor.BoardId,
            SensorId = sensor.SensorId,
            CapturedAtUtc = capturedAtUtc,
            ReceivedAtUtc = System.DateTime.UtcNow,
            RawPayloadJson = rawPayloadJson
        };

        // Case-insensitive so the later lookup of "pressure" finds the value whatever case the
        // channel key uses.
        var numericValues = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var kv in values)
        {
            // Keys with no matching channel are skipped silently; payload keys that differ only by
            // case resolve to the same channel and each add a value.
            var channel = sensor.Channels.FirstOrDefault(c => c.IsEnabled && !c.IsServerDerived && string.Equals(c.ChannelKey, kv.Key, System.StringComparison.OrdinalIgnoreCase));
            if (channel == null) continue;

            var rv = new SensorReadingValue
            {
                SensorChannelId = channel.SensorChannelId,
                SensorChannel = channel,
                CapturedAtUtc = packet.CapturedAtUtc,
                ReceivedAtUtc = packet.ReceivedAtUtc
            };

            if (channel.DataType.Equals("Number", System.StringComparison.OrdinalIgnoreCase))
            {
                // An unparseable value drops only this key; the channel is not reported as
                // touched.
                if (!TryGetNumber(kv.Value, out var n)) continue;
                rv.NumericValue = n;
                numericValues[channel.ChannelKey] = n;
            }
            else if (channel.DataType.Equals("Boolean", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!TryGetBoolean(kv.Value, out var b)) continue;
                rv.BooleanValue = b;
            }
            else
            {
                // Any other data type keeps text: a JSON string yields its content without quotes,
                // other kinds their raw JSON text.
                rv.TextValue = kv.Value.ToString();
            }

            packet.Values.Add(rv);
            touched.Add(channel.SensorChannelId);
        }

        // With no surviving values, nothing is queried or added, the sensor timestamps stay
        // unchanged, and an empty list is returned.
        if (packet.Values.Any())
        {
            var derivedConfig = await db.SensorDerivedConfigs.FirstOrDefaultAsync(c => c.SensorId == sensor.SensorId);
            if (derivedConfig != null && string.Equals(derivedConfig.Purpose, "BarometricStation", System.StringComparison.OrdinalIgnoreCase))
            {
                // Calculate simple 3-hour trend (compare with the oldest sensor_reading_values pressure of the last three hours)
                if (numericValues.TryGetValue("pressure", out var currentPressure))
                {
                    // The window is measured from the server clock, not from the packet's capture
                    // time.
                    var threeHoursAgo = System.DateTime.UtcNow.AddHours(-3);
                    var pressureChannelId = sensor.Channels.FirstOrDefault(c => string.Equals(c.ChannelKey, "pressure", System.StringComparison.OrdinalIgnoreCase) && !c.IsServerDerived)?.SensorChannelId;
                    if (pressureChannelId != null)
                    {
                        // The current packet is not saved yet, so this finds the oldest earlier
                        // reading in the window; e.g. current 1012.4 against oldest 1010.1 gives a
                        // trend of 2.3.
                        var oldPressureReading = await db.SensorReadingValues
                            .Include(v => v.SensorReadingPacket)
                            .Where(v => v.SensorChannelId == pressureChannelId.Value && v.SensorReadingPacket != null && v.SensorReadingPacket.CapturedAtUtc >= threeHoursAgo)
                            .OrderBy(v => v.SensorReadingPacket!.CapturedAtUtc)
                            .FirstOrDefaultAsync();

                        if (oldPressureReading?.NumericValue != null)
                        {
                            // The trend is only added to the inputs passed to Calculate, under the
                            // key "pressure_trend_3h".
                            numericValues["pressure_trend_3h"] = System.Math.Round(currentPressure - oldPressureReading.NumericValue.Value, 2);
                        }
                    }
                }
            }

            double? knownAltitude = null;
            if (derivedConfig != null && string.Equals(derivedConfig.Purpose, "BarometricStation", System.StringComparison.OrdinalIgnoreCase))
            {
                // Takes the first settings row without ordering; with no row, altitude stays null.
                var weatherSettings = await db.WeatherStationSettings.AsNoTracking().FirstOrDefaultAsync();
                knownAltitude = weatherSettings?.KnownAltitudeMetres;
            }

            foreach (var calc in SensorDerivedTelemetryService.Calculate(derivedConfig, numericValues, knownAltitude))
            {
                var derivedChannel = SensorDerivedTelemetryService.EnsureDerivedChannel(db, sensor, calc.ChannelKey, calc.DisplayName, calc.DataType, calc.Unit, calc.DecimalPlaces, calc.DerivedFromChannelKey, calc.SortOrder);
                packet.Values.Add(new SensorReadingValue
                {
                    SensorChannelId   = derivedChannel.SensorChannelId,
                    SensorChannel     = derivedChannel,
                    NumericValue      = calc.NumericValue,
                    // Reuse the packet's already-UTC timestamps.
                    CapturedAtUtc     = packet.CapturedAtUtc,
                    ReceivedAtUtc     = packet.ReceivedAtUtc
                });
                // A derived channel whose id is not yet positive is left out of the list, though
                // its value still links through the SensorChannel navigation.
                if (derivedChannel.SensorChannelId > 0) touched.Add(derivedChannel.SensorChannelId);
            }

            // Last reading time is the server receipt time, not the device capture time.
            sensor.LastReadingAtUtc = packet.ReceivedAtUtc;
            sensor.UpdatedAtUtc = System.DateTime.UtcNow;
            db.SensorReadingPackets.Add(packet);
        }

        return touched;
    }
}
