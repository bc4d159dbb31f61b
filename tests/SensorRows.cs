using Bunit;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvdeLia.Tests;

/// <summary>
/// Writes the rows a sensor page needs: a role with its board and a library BME280 sensor with the
/// type's channels, and reading packets; renders pages with the program's own services.
/// </summary>
public static class SensorRows
{
    public static async Task<Sensor> AddBme280Async(AppFactory factory, string alias)
    {
        await using var db = factory.CreateDb();
        var type = await db.SensorTypes.Include(t => t.Channels).SingleAsync(t => t.Name == "BME280");
        var board = new BoardDevice
        {
            Role = new Role { Name = alias + " role", Status = "Online" },
            DeviceName = alias + " board",
            CreatedAt = DateTime.UtcNow,
            LastSeen = DateTime.UtcNow
        };
        var sensor = new Sensor
        {
            Board = board,
            SensorTypeId = type.SensorTypeId,
            LocalSensorNo = 1,
            AliasName = alias,
            PinConfigJson = "{}",
            IsEnabled = true,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
            Channels = type.Channels.Select(c => new SensorChannel
            {
                SensorTypeChannelId = c.SensorTypeChannelId,
                ChannelKey = c.ChannelKey,
                DisplayName = c.DisplayName,
                DataType = c.DataType,
                Unit = c.Unit,
                DecimalPlaces = c.DecimalPlaces,
                IsEnabled = c.IsDefaultEnabled,
                IsTriggerable = c.IsTriggerable,
                SortOrder = c.SortOrder
            }).ToList()
        };
        db.Sensors.Add(sensor);
        await db.SaveChangesAsync();
        return sensor;
    }

    /// <summary>One packet per reading of the channel keyed <paramref name="channelKey"/>.</summary>
    public static async Task AddReadingsAsync(AppFactory factory, Sensor sensor, string channelKey,
        params (DateTime CapturedAtUtc, double Value)[] readings)
    {
        await using var db = factory.CreateDb();
        var channel = await db.SensorChannels.SingleAsync(c => c.SensorId == sensor.SensorId && c.ChannelKey == channelKey);
        foreach (var (at, value) in readings)
        {
            db.SensorReadingPackets.Add(new SensorReadingPacket
            {
                BoardId = sensor.BoardId,
                SensorId = sensor.SensorId,
                CapturedAtUtc = at,
                ReceivedAtUtc = DateTime.UtcNow,
                RawPayloadJson = "{}",
                Values = { new SensorReadingValue { SensorChannelId = channel.SensorChannelId, NumericValue = value, CapturedAtUtc = at, ReceivedAtUtc = DateTime.UtcNow } }
            });
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// A bUnit context whose services come from a scope of the running program; JS calls not set up
    /// answer their default.
    /// </summary>
    public static BunitContext PageContext(AppFactory factory)
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(factory.Services.CreateScope().ServiceProvider);
        return context;
    }
}
