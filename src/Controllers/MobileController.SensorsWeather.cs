/*
 * Serves the mobile API's sensor endpoints (list, detail, create, update, delete) and its
 * weather-station read endpoints. Each sensor handler opens its own DbContext from the factory and
 * disposes it when the request ends. Read handlers load sensors with their board, role, type and
 * channels, then reshape them through MapSensorsAsync so all sensor responses share one shape.
 * Weather handlers pass the work to _weatherStation and turn its results into anonymous JSON
 * objects. Only the paged sensor list is cached, and every handler that changes data requires the
 * Admin role.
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
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EvdeLia.Controllers
{
    public partial class MobileController : ControllerBase
    {
        /// <summary>
        /// Returns one page of sensors, cached per page. The cache key is built from the normalized
        /// skip and take, so it matches the rows that are actually queried.
        /// </summary>
        [HttpGet("sensors")]
        public async Task<IActionResult> GetSensors([FromQuery] int skip = 0, [FromQuery] int take = 100)
        {
            (skip, take) = NormalizePaging(skip, take, 200);
            var cacheKey = $"mobile:sensors:{skip}:{take}";
            // On a cache hit the stored, already mapped list is returned without opening a
            // database context.
            if (_cache.TryGetValue(cacheKey, out List<object>? cached)) return Ok(cached);
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Sorting by BoardId and then LocalSensorNo gives Skip/Take a fixed order, so
            // consecutive pages neither overlap nor drop rows.
            var sensors = await db.Sensors
                .AsNoTracking()
                .Include(s => s.Board)
                    .ThenInclude(b => b.Role)
                .Include(s => s.SensorType)
                .Include(s => s.Channels)
                .OrderBy(s => s.BoardId)
                .ThenBy(s => s.LocalSensorNo)
                .Skip(skip)
                .Take(take)
                .ToListAsync();
            // Mapping runs before Set, so the cache holds the final response shape and later hits
            // skip mapping entirely.
            var mapped = await MapSensorsAsync(db, sensors);
            _cache.Set(cacheKey, mapped, ListCacheDuration);
            return Ok(mapped);
        }

        /// <summary>
        /// Loads one sensor with the same includes as the list and is not cached. It reuses the
        /// list mapper by wrapping the sensor in a one-element array and returning the first mapped
        /// entry.
        /// </summary>
        [HttpGet("sensors/{id:int}")]
        public async Task<IActionResult> GetSensor(int id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors
                .AsNoTracking()
                .Include(s => s.Board)
                    .ThenInclude(b => b.Role)
                .Include(s => s.SensorType)
                .Include(s => s.Channels)
                .FirstOrDefaultAsync(s => s.SensorId == id);
            if (sensor == null) return NotFound(new { error = "Sensor not found." });
            var mapped = await MapSensorsAsync(db, new[] { sensor });
            return Ok(mapped.First());
        }

        /// <summary>
        /// Loads the sensor as a tracked entity so that Remove and SaveChangesAsync can delete it;
        /// an unknown id gets a 404 instead.
        /// </summary>
        [HttpDelete("sensors/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteSensor(int id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors.FirstOrDefaultAsync(x => x.SensorId == id);
            if (sensor == null) return NotFound(new { error = "Sensor not found." });
            db.Sensors.Remove(sensor);
            await db.SaveChangesAsync();
            return Ok();
        }

        /// <summary>
        /// Creates a sensor on a board and seeds its channels from the sensor type. Saves happen in
        /// steps because the board, the sensor and the channels each need keys that the database
        /// generates in the step before.
        /// </summary>
        [HttpPost("boards/{boardId:int}/sensors")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> CreateSensor(int boardId, [FromBody] CreateSensorRequest req)
        {
            // The alias is checked before any database work; a blank or whitespace-only alias is
            // rejected.
            if (string.IsNullOrWhiteSpace(req.AliasName)) return BadRequest(new { error = "Sensor alias name is required." });
            await using var db = await _dbFactory.CreateDbContextAsync();
            var board = await db.BoardDevices.FirstOrDefaultAsync(b => b.BoardId == boardId);
            // If no board has this id, the route value is treated as a RoleId. Example: route 5,
            // no board 5, role 5 exists with no board, so a new offline board named after role 5
            // is created.
            if (board == null)
            {
                // Compatibility mode: some clients stack-select using RoleId in the BoardId route.
                var role = await db.Roles.FirstOrDefaultAsync(r => r.RoleId == boardId);
                if (role == null) return NotFound(new { error = "Board/role not found." });
                // This lookup has no ordering, so if a role has several boards the query does not
                // fix which one is chosen.
                board = await db.BoardDevices.FirstOrDefaultAsync(b => b.RoleId == role.RoleId);
                if (board == null)
                {
                    board = new BoardDevice
                    {
                        RoleId = role.RoleId,
                        DeviceName = role.Name,
                        CreatedAt = DateTime.UtcNow,
                        LastSeen = DateTime.UtcNow,
                        IsOnline = false
                    };
                    db.BoardDevices.Add(board);
                    // Saving here assigns the new board its BoardId, which the sensor below needs
                    // as its foreign key.
                    await db.SaveChangesAsync();
                }
            }
            var sensorType = await db.SensorTypes
                .Include(st => st.Channels)
                .FirstOrDefaultAsync(st => st.SensorTypeId == req.SensorTypeId);
            // A board auto-created by the fallback above is already saved and stays in place even
            // when this check rejects the request.
            if (sensorType == null) return BadRequest(new { error = "Sensor type not found." });
            // The cast to int? makes MaxAsync return null for a board with no sensors, which
            // becomes 0, so the first sensor gets number 1. With existing numbers 1, 2 and 5, the
            // new sensor gets 6, and gaps are not reused.
            var maxLocalNo = (await db.Sensors.Where(s => s.BoardId == board.BoardId).Select(s => (int?)s.LocalSensorNo).MaxAsync()) ?? 0;
            var sensor = new Sensor
            {
                BoardId = board.BoardId,
                SensorTypeId = req.SensorTypeId,
                AliasName = req.AliasName.Trim(),
                Description = req.Description?.Trim() ?? string.Empty,
                PinConfigJson = req.PinConfigJson ?? string.Empty,
                PollIntervalSeconds = req.PollIntervalSeconds,
                RetentionDays = req.RetentionDays,
                IsEnabled = req.IsEnabled,
                LocalSensorNo = maxLocalNo + 1,
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow
            };
            db.Sensors.Add(sensor);
            // The sensor must be saved before its channels are built, because they copy
            // sensor.SensorId, which the database generates on insert.
            await db.SaveChangesAsync();

            // Seed SensorChannels from SensorTypeChannels so the new sensor has
            // at least the default-enabled channels ready to receive readings.
            var defaultChannels = sensorType.Channels
                .Where(stc => stc.IsDefaultEnabled)
                .Select(stc => new SensorChannel
                {
                    SensorId = sensor.SensorId,
                    SensorTypeChannelId = stc.SensorTypeChannelId,
                    ChannelKey = stc.ChannelKey,
                    DisplayName = stc.DisplayName,
                    DataType = stc.DataType,
                    Unit = stc.Unit,
                    DecimalPlaces = stc.DecimalPlaces,
                    IsEnabled = stc.IsDefaultEnabled,
                    IsTriggerable = stc.IsTriggerable,
                    IsServerDerived = false,
                    DerivedFromChannelKey = string.Empty,
                    SortOrder = stc.SortOrder
                })
                .ToList();
            // The second save runs only when the type has default-enabled channels. The filter
            // also means IsEnabled is always true on these seeded rows.
            if (defaultChannels.Any())
            {
                db.SensorChannels.AddRange(defaultChannels);
                await db.SaveChangesAsync();
            }

            return Ok(new { sensorId = sensor.SensorId, message = "Sensor created successfully." });
        }

        /// <summary>
        /// Applies a partial update where absent fields leave the stored values unchanged. A
        /// whitespace alias is ignored rather than cleared, an empty Description clears the field,
        /// and PinConfigJson is stored untrimmed.
        /// </summary>
        [HttpPut("sensors/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> UpdateSensor(int id, [FromBody] UpdateSensorRequest req)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors.FirstOrDefaultAsync(x => x.SensorId == id);
            if (sensor == null) return NotFound(new { error = "Sensor not found." });

            if (!string.IsNullOrWhiteSpace(req.AliasName)) sensor.AliasName = req.AliasName.Trim();
            if (req.Description != null) sensor.Description = req.Description.Trim();
            if (req.PinConfigJson != null) sensor.PinConfigJson = req.PinConfigJson;
            if (req.PollIntervalSeconds.HasValue) sensor.PollIntervalSeconds = req.PollIntervalSeconds.Value;
            if (req.RetentionDays.HasValue) sensor.RetentionDays = req.RetentionDays.Value;
            if (req.IsEnabled.HasValue) sensor.IsEnabled = req.IsEnabled.Value;

            // The timestamp is refreshed on every successful call, even when the request changed
            // no field.
            sensor.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();

            return Ok(new { message = "Sensor updated successfully." });
        }

        /// <summary>
        /// Lists all sensors of one board by its literal BoardId, with no RoleId fallback as in
        /// CreateSensor. The result is neither paged nor cached, and an unknown board returns an
        /// empty list.
        /// </summary>
        [HttpGet("boards/{boardId:int}/sensors")]
        public async Task<IActionResult> GetBoardSensors(int boardId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var sensors = await db.Sensors
                .AsNoTracking()
                .Include(s => s.Board)
                    .ThenInclude(b => b.Role)
                .Include(s => s.SensorType)
                .Include(s => s.Channels)
                .Where(s => s.BoardId == boardId)
                .OrderBy(s => s.LocalSensorNo)
                .ToListAsync();
            return Ok(await MapSensorsAsync(db, sensors));
        }

        /// <summary>
        /// Reshapes the station snapshot into nested metric groups, each with its contributing
        /// sources. Metric is sent as the enum name, and currentAtUtc is sent as an ISO 8601
        /// round-trip string, or null when no reading time exists.
        /// </summary>
        [HttpGet("weather/snapshot")]
        public async Task<IActionResult> GetWeatherSnapshot()
        {
            var snap = await _weatherStation.GetSnapshotAsync();
            return Ok(new
            {
                hasAnySensors = snap.HasAnySensors,
                knownAltitudeMetres = snap.KnownAltitudeMetres,
                configuredSensorTypeNames = snap.ConfiguredSensorTypeNames,
                metricGroups = snap.MetricGroups.Select(g => new
                {
                    metric = g.Metric.ToString(),
                    displayName = g.DisplayName,
                    unit = g.Unit,
                    averageValue = g.AverageValue,
                    sources = g.Sources.Select(s => new
                    {
                        sensorId = s.SensorId,
                        sensorChannelId = s.SensorChannelId,
                        sensorName = s.SensorName,
                        channelKey = s.ChannelKey,
                        currentValue = s.CurrentValue,
                        currentTextValue = s.CurrentTextValue,
                        currentAtUtc = s.CurrentAtUtc?.ToString("o"),
                        delta24h = s.Delta24h,
                        delta3d = s.Delta3d,
                        delta7d = s.Delta7d,
                        delta1mo = s.Delta1mo
                    })
                })
            });
        }

        /// <summary>
        /// Returns only the most recent forecast row, chosen by GeneratedAtUtc. When the table is
        /// empty the response is 204 No Content instead of an empty object.
        /// </summary>
        [HttpGet("weather/forecast")]
        public async Task<IActionResult> GetWeatherForecast()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var latest = await db.WeatherForecasts.AsNoTracking()
                .OrderByDescending(f => f.GeneratedAtUtc)
                .FirstOrDefaultAsync();
            if (latest == null) return NoContent();
            return Ok(new
            {
                generatedAtUtc = latest.GeneratedAtUtc.ToString("o"),
                predictedPressureTrendHpa = latest.PredictedPressureTrendHpa,
                forecastHorizonHours = latest.ForecastHorizonHours,
                outlookText = latest.OutlookText,
                confidenceScore = latest.ConfidenceScore,
                modelSource = latest.ModelSource
            });
        }

        [HttpGet("weather/history")]
        public async Task<IActionResult> GetWeatherHistory([FromQuery] string metric, [FromQuery] int hours = 168)
        {
            // The metric is parsed case-insensitively against WeatherMetric. A missing or unknown
            // value fails the parse and returns 400 with the text that was sent.
            if (!Enum.TryParse<WeatherMetric>(metric, ignoreCase: true, out var parsed))
                return BadRequest(new { error = $"Unknown metric '{metric}'." });
            // The window is limited to between 1 hour and 90 days (2160 hours). For example, 0
            // becomes 1, 5000 becomes 2160, and the default 168 is seven days.
            var clampedHours = Math.Clamp(hours, 1, 24 * 90);
            var series = await _weatherStation.GetMetricHistoryAsync(parsed, TimeSpan.FromHours(clampedHours));
            return Ok(series.Select(s => new
            {
                sensorChannelId = s.SensorChannelId,
                sensorName = s.SensorName,
                points = s.Points.Select(p => new { timestampUtc = p.Timestamp.ToString("o"), value = p.Value })
            }));
        }

        /// <summary>
        /// Lists the sensors the weather station service reports as eligible, including whether
        /// each one currently feeds the station and which of its channel keys match.
        /// </summary>
        [HttpGet("weather/eligible-sensors")]
        public async Task<IActionResult> GetWeatherEligibleSensors()
        {
            var list = await _weatherStation.GetEligibleSensorsAsync();
            return Ok(list.Select(s => new
            {
                sensorId = s.SensorId,
                aliasName = s.AliasName,
                sensorTypeName = s.SensorTypeName,
                roleName = s.RoleName,
                matchingChannelKeys = s.MatchingChannelKeys,
                feedsWeatherStation = s.FeedsWeatherStation
            }));
        }

        /// <summary>
        /// Turns a sensor's contribution to the weather station on or off from req.Feeds. The work
        /// happens inside the service, and this handler returns 200 whenever that call completes.
        /// </summary>
        [HttpPost("weather/sensors/{sensorId:int}/feed")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> SetWeatherSensorFeed(int sensorId, [FromBody] WeatherFeedRequest req)
        {
            await _weatherStation.SetFeedsWeatherStationAsync(sensorId, req.Feeds);
            return Ok();
        }
    }
}
