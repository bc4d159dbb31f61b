/*
 * Serves three read-only mobile endpoints: a paged dashboard of roles, a thinned reading history
 * for one sensor channel, and every sensor channel with its newest value. The dashboard result is
 * kept in the memory cache per page, while the sensor endpoints query on every call. Each request
 * opens its own context from the factory and reads without change tracking.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;
using System.Security.Claims;

namespace EvdeLia.Controllers;

public partial class MobileController : ControllerBase
{
    [HttpGet("dashboard")]
    public async Task<IActionResult> GetDashboard(int skip = 0, int take = 50)
    {
        (skip, take) = NormalizePaging(skip, take, 200);
        // The key is built from the normalized skip and take, so requests whose raw paging values
        // normalize to the same page share one cache entry.
        var cacheKey = $"mobile:dashboard:{skip}:{take}";
        if (_cache.TryGetValue(cacheKey, out var cached))
            return Ok(cached);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var roles = await db.Roles.AsNoTracking()
            .Include(r => r.Outputs)
            .OrderBy(r => r.RoleId)
            .Skip(skip)
            .Take(take)
            .ToListAsync();

        var roleIds = roles.Select(r => r.RoleId).ToList();
        var boardDevices = await db.BoardDevices.AsNoTracking()
            .Where(b => roleIds.Contains(b.RoleId))
            .ToListAsync();

        // Joins the page's role outputs to enabled schedules and counts matches per role, so an
        // output with two enabled schedules adds two. Roles with none never appear in the map.
        var scheduleCounts = await db.RoleOutputs.AsNoTracking()
            .Where(o => roleIds.Contains(o.RoleId))
            .Join(db.OutputSchedules.Where(s => s.IsEnabled),
                o => o.OutputId, s => s.OutputId, (o, s) => o.RoleId)
            .GroupBy(roleId => roleId)
            .Select(g => new { RoleId = g.Key, Count = g.Count() })
            .ToListAsync();
        var scheduleCountMap = scheduleCounts.ToDictionary(x => x.RoleId, x => x.Count);

        // Roles missing from the schedule map report zero active schedules, and HasDevice is true
        // when any board device row carries the role's id.
        var result = roles.Select(r => new
        {
            r.RoleId,
            r.Name,
            r.Description,
            HasHardwareOutputs = r.Outputs?.Any() ?? false,
            HasDevice = boardDevices.Any(d => d.RoleId == r.RoleId),
            ActiveSchedules = scheduleCountMap.TryGetValue(r.RoleId, out var sCount) ? sCount : 0
        }).ToList();

        _cache.Set(cacheKey, result, ListCacheDuration);

        return Ok(result);
    }

    [HttpGet("sensors/{channelId:int}/history")]
    public async Task<IActionResult> GetSensorHistory(int channelId, [FromQuery] int days = 7, [FromQuery] int maxPoints = 200)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // The window is clamped to 1..90 days, so days=0 looks back one day and days=365 looks
        // back 90.
        var since = DateTime.UtcNow.AddDays(-Math.Max(1, Math.Min(days, 90)));

        // Every row in the window is loaded into memory before thinning, ordered oldest first.
        var raw = await db.SensorReadingValues
            .AsNoTracking()
            .Where(v => v.SensorChannelId == channelId && v.ReceivedAtUtc >= since)
            .OrderBy(v => v.ReceivedAtUtc)
            .Select(v => new
            {
                timestamp = v.ReceivedAtUtc,
                numericValue = v.NumericValue,
                booleanValue = v.BooleanValue,
                textValue = v.TextValue
            })
            .ToListAsync();

        // The point limit is clamped to 50..500, so maxPoints=10 becomes 50.
        var limit = Math.Max(50, Math.Min(maxPoints, 500));
        // Integer division can leave more points than the limit: 1,250 rows with limit 200 give
        // step 6, keeping indices 0, 6, …, 1248, which is 209 points.
        var step = raw.Count > limit ? raw.Count / limit : 1;
        var result = raw
            .Where((_, i) => i % step == 0)
            .Select(r => new
            {
                timestamp = r.timestamp.ToString("o"),
                numericValue = r.numericValue,
                booleanValue = r.booleanValue,
                textValue = r.textValue
            });
        return Ok(result);
    }

    [HttpGet("sensors/latest")]
    public async Task<IActionResult> GetSensorsWithLatestValues()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var channels = await db.SensorChannels.AsNoTracking().OrderBy(x => x.SensorChannelId).ToListAsync();
        var channelIds = channels.Select(c => c.SensorChannelId).ToList();

        // Each channel's latest packet is taken to be the highest packet id among its values, not
        // the newest receive time.
        var latestPacketByChannel = await db.SensorReadingValues.AsNoTracking()
            .Include(v => v.SensorReadingPacket)
            .Where(v => channelIds.Contains(v.SensorChannelId))
            .GroupBy(v => v.SensorChannelId)
            .Select(g => new
            {
                SensorChannelId = g.Key,
                LatestReadingPacketId = g.OrderByDescending(v => v.SensorReadingPacketId).First().SensorReadingPacketId
            })
            .ToListAsync();

        var latestPacketIds = latestPacketByChannel.Select(x => x.LatestReadingPacketId).ToList();

        // This pulls every value row in those packets, including rows for other channels.
        var latestValueRows = await db.SensorReadingValues.AsNoTracking()
            .Include(v => v.SensorReadingPacket)
            .Where(v => latestPacketIds.Contains(v.SensorReadingPacketId))
            .ToListAsync();

        // A latest packet may hold one channel twice, and another channel's latest packet may hold
        // an older value of this one, so each channel keeps its row of the newest packet.
        var latestValueByChannelId = latestValueRows.GroupBy(x => x.SensorChannelId)
            .ToDictionary(g => g.Key, g => g.MaxBy(x => (x.SensorReadingPacketId, x.SensorReadingValueId))!);

        var result = channels.Select(c =>
        {
            // A channel with no readings leaves value null, so its value fields, ValueText and
            // ReceivedAtUtc are all null.
            latestValueByChannelId.TryGetValue(c.SensorChannelId, out var value);
            return new
            {
                c.SensorChannelId,
                c.ChannelKey,
                c.DisplayName,
                c.Unit,
                c.DataType,
                c.IsEnabled,
                NumericValue = value?.NumericValue,
                BooleanValue = value?.BooleanValue,
                TextValue = value?.TextValue,
                ValueText = value is null ? null : SensorRuleConditionEvaluator.FormatReadingValue(value),
                ReceivedAtUtc = value?.SensorReadingPacket?.ReceivedAtUtc.ToString("o")
            };
        });

        // The projection is lazy and runs when the response is serialized, after all queries have
        // finished.
        return Ok(result);
    }
}
