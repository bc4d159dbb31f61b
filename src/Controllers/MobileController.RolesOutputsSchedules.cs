/*
 * Serves JSON endpoints for roles, the outputs under each role, and the schedules under each
 * output. Every action opens its own short-lived DbContext from _dbFactory, reads or changes rows,
 * and replies with an anonymous object whose property names become the JSON field names. Only the
 * paged role list is held in _cache. After saving, a toggled output is published for its board
 * through _mqttBroker, and every schedule write calls IScheduleWakeup.Signal. Create, update and
 * delete actions require the Admin role, while the reads and the two toggle actions carry no role
 * attribute in this class part.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.Linq;
using System;
using System.Threading.Tasks;
using EvdeLia.Services;

namespace EvdeLia.Controllers
{
    public partial class MobileController : ControllerBase
    {
        // ==================== ROLES ====================

        [HttpGet("roles")]
        public async Task<IActionResult> GetRoles([FromQuery] int skip = 0, [FromQuery] int take = 100)
        {
            (skip, take) = NormalizePaging(skip, take, 200);

            // The key uses the skip and take values after NormalizePaging, so skip 0 and take 100
            // give "mobile:roles:0:100". Each page is cached on its own. CreateRole, UpdateRole
            // and DeleteRole do not touch the cache, so a cached page keeps its old contents until
            // ListCacheDuration runs out.
            var cacheKey = $"mobile:roles:{skip}:{take}";
            // A hit returns the list built further down exactly as it was stored, without opening
            // a database context.
            if (_cache.TryGetValue(cacheKey, out object? cached))
                return Ok(cached);

            // await using disposes the context when the action returns, so no tracked entity or
            // connection outlives the request.
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Ordering by RoleId before Skip and Take keeps the pages stable between calls.
            // Include loads Outputs so that outputCount below is counted in memory.
            var roles = await db.Roles
                .AsNoTracking()
                .Include(r => r.Outputs)
                .OrderBy(r => r.RoleId)
                .Skip(skip)
                .Take(take)
                .ToListAsync();

            // One query fetches the boards for the whole page rather than one query per role. When
            // the page is empty, ids is empty and no boards match.
            var ids = roles.Select(r => r.RoleId).ToList();
            var boards = await db.BoardDevices.AsNoTracking().Where(b => ids.Contains(b.RoleId)).ToListAsync();

            var result = roles.Select(r =>
            {
                // When several boards share a RoleId, the first one in the returned list wins.
                // When a role has no board, isOnline is false and pairedIpAddress is null.
                var board = boards.FirstOrDefault(b => b.RoleId == r.RoleId);
                return new
                {
                    roleId = r.RoleId,
                    name = r.Name,
                    description = r.Description ?? string.Empty,
                    status = r.Status,
                    emailNotificationsEnabled = r.EmailNotificationsEnabled,
                    isOnline = board?.IsOnline ?? false,
                    outputCount = r.Outputs.Count,
                    pairedIpAddress = board?.IpAddress
                };
            }).ToList();

            // The materialized list is stored rather than a query, so a cache hit never touches
            // the disposed context.
            _cache.Set(cacheKey, result, ListCacheDuration);
            return Ok(result);
        }

        /// <summary>
        /// Gives the same shape as one item of GetRoles, but it is read fresh each time and never
        /// cached.
        /// </summary>
        [HttpGet("roles/{id:int}")]
        public async Task<IActionResult> GetRole(int id)
        {
            // Unlike the list, this looks up the board with its own query, filtered by the single
            // role id.
            await using var db = await _dbFactory.CreateDbContextAsync();
            var role = await db.Roles
                .AsNoTracking()
                .Include(r => r.Outputs)
                .FirstOrDefaultAsync(r => r.RoleId == id);

            if (role == null)
                return NotFound(new { error = "Role not found." });

            var board = await db.BoardDevices.AsNoTracking().FirstOrDefaultAsync(b => b.RoleId == id);
            return Ok(new
            {
                roleId = role.RoleId,
                name = role.Name,
                description = role.Description ?? string.Empty,
                status = role.Status,
                emailNotificationsEnabled = role.EmailNotificationsEnabled,
                isOnline = board?.IsOnline ?? false,
                outputCount = role.Outputs.Count,
                pairedIpAddress = board?.IpAddress
            });
        }

        [HttpPost("roles")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> CreateRole([FromBody] CreateRoleRequest req)
        {
            // Null, empty and whitespace-only names are rejected before any database work.
            if (string.IsNullOrWhiteSpace(req.Name))
                return BadRequest(new { error = "Name is required." });

            await using var db = await _dbFactory.CreateDbContextAsync();
            // Status and EmailNotificationsEnabled are not set here, so they keep whatever
            // defaults Role gives them.
            var role = new Role
            {
                Name = req.Name.Trim(),
                Description = req.Description?.Trim() ?? string.Empty
            };
            db.Roles.Add(role);

            // RoleId is read after SaveChangesAsync, because that is when EF Core writes a
            // store-generated key back onto the entity.
            await db.SaveChangesAsync();
            return Ok(new { roleId = role.RoleId });
        }

        [HttpPut("roles/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> UpdateRole(int id, [FromBody] UpdateRoleRequest req)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var role = await db.Roles.FirstOrDefaultAsync(r => r.RoleId == id);
            if (role == null) return NotFound(new { error = "Role not found." });

            // A null Name keeps the old value. A whitespace string such as " " trims to "" and
            // does replace it.
            role.Name = req.Name?.Trim() ?? role.Name;
            role.Description = req.Description?.Trim() ?? role.Description;
            // Unlike the two lines above, this is assigned without a check, so the request's value
            // always replaces the stored one.
            role.EmailNotificationsEnabled = req.EmailNotificationsEnabled;
            await db.SaveChangesAsync();
            return Ok();
        }

        [HttpDelete("roles/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteRole(int id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var role = await db.Roles.FirstOrDefaultAsync(r => r.RoleId == id);
            if (role == null) return NotFound(new { error = "Role not found." });

            db.Roles.Remove(role);
            await db.SaveChangesAsync();
            return Ok();
        }

        // ==================== OUTPUTS ====================

        [HttpGet("roles/{roleId:int}/outputs")]
        public async Task<IActionResult> GetOutputs(int roleId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // An unknown roleId gives an empty list rather than NotFound.
            var outputs = await db.RoleOutputs.AsNoTracking()
                .Where(o => o.RoleId == roleId)
                .OrderBy(o => o.LocalOutputNo)
                .ToListAsync();

            return Ok(outputs.Select(o => new
            {
                outputId = o.OutputId,
                roleId = o.RoleId,
                localOutputNo = o.LocalOutputNo,
                name = o.Name,
                gpioPin = o.GpioPin,
                type = o.Type,
                status = o.Status,
                isActiveLow = o.IsActiveLow
            }));
        }

        [HttpGet("outputs/{id:int}")]
        public async Task<IActionResult> GetOutput(int id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // This is a read-only lookup, so AsNoTracking skips change tracking for the returned
            // row.
            var o = await db.RoleOutputs.AsNoTracking().FirstOrDefaultAsync(x => x.OutputId == id);
            if (o == null) return NotFound(new { error = "Output not found." });
            return Ok(new
            {
                outputId = o.OutputId,
                roleId = o.RoleId,
                localOutputNo = o.LocalOutputNo,
                name = o.Name,
                gpioPin = o.GpioPin,
                type = o.Type,
                status = o.Status,
                isActiveLow = o.IsActiveLow
            });
        }

        [HttpPost("roles/{roleId:int}/outputs")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> CreateOutput(int roleId, [FromBody] CreateOutputRequest req)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Casting to int? lets MaxAsync return null on a role with no outputs, which becomes
            // 0, so the first output gets LocalOutputNo 1. With existing numbers 1, 2 and 5 the
            // new output gets 6. Numbers freed by a delete are not reused.
            var maxNo = await db.RoleOutputs.Where(o => o.RoleId == roleId).MaxAsync(o => (int?)o.LocalOutputNo) ?? 0;
            // New outputs start off, with Status false, and Type defaults to "Relay" when none is
            // sent. This action does not check that roleId names an existing role.
            var output = new RoleOutput
            {
                RoleId = roleId,
                Name = req.Name?.Trim() ?? string.Empty,
                GpioPin = req.GpioPin,
                Type = req.Type?.Trim() ?? "Relay",
                IsActiveLow = req.IsActiveLow,
                Status = false,
                LocalOutputNo = maxNo + 1
            };
            db.RoleOutputs.Add(output);

            await db.SaveChangesAsync();
            return Ok(new { outputId = output.OutputId });
        }

        [HttpPut("outputs/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> UpdateOutput(int id, [FromBody] UpdateOutputRequest req)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var output = await db.RoleOutputs.FirstOrDefaultAsync(x => x.OutputId == id);
            if (output == null) return NotFound(new { error = "Output not found." });

            output.Name = req.Name?.Trim() ?? output.Name;
            // Only a pin above zero replaces the stored one. Sending 0 or a negative value keeps
            // the old pin, so pin 0 cannot be set through this action.
            output.GpioPin = req.GpioPin > 0 ? req.GpioPin : output.GpioPin;
            output.Type = req.Type?.Trim() ?? output.Type;
            // The nullable flag separates an omitted value from an explicit false.
            if (req.IsActiveLow.HasValue) output.IsActiveLow = req.IsActiveLow.Value;

            await db.SaveChangesAsync();
            return Ok();
        }

        [HttpPost("outputs/{id:int}/toggle")]
        public async Task<IActionResult> ToggleOutput(int id, [FromBody] ToggleRequest req)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var o = await db.RoleOutputs.FirstOrDefaultAsync(x => x.OutputId == id);
            if (o == null) return NotFound(new { error = "Output not found." });

            o.Status = req.Status;
            // The stored UTC time records when the status was last written.
            o.LastStatusWrittenAt = DateTime.UtcNow;
            await db.SaveChangesAsync();

            // Publishing starts only after the save, so it reads the committed status. The task is
            // not awaited: the reply does not wait for it, and any exception it throws is not
            // observed here.
            _ = _mqttBroker.PublishOutputsForBoardAsync(o.RoleId);

            return Ok(new { status = o.Status });
        }

        [HttpDelete("outputs/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteOutput(int id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var output = await db.RoleOutputs.FirstOrDefaultAsync(x => x.OutputId == id);
            if (output == null) return NotFound(new { error = "Output not found." });

            db.RoleOutputs.Remove(output);
            await db.SaveChangesAsync();
            return Ok();
        }

        // ==================== SCHEDULES ====================

        [HttpGet("outputs/{outputId:int}/schedules")]
        public async Task<IActionResult> GetSchedules(int outputId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // There is no OrderBy, so the order of schedules is whatever the database returns.
            var schedules = await db.OutputSchedules.AsNoTracking()
                .Where(s => s.OutputId == outputId)
                .ToListAsync();

            // The "o" format writes round-trip ISO 8601 text, and null dates stay null in the
            // JSON.
            return Ok(schedules.Select(s => new
            {
                scheduleId = s.ScheduleId,
                outputId = s.OutputId,
                name = s.Name,
                isEnabled = s.IsEnabled,
                scheduleMode = s.ScheduleMode,
                recurrenceType = s.RecurrenceType,
                startTime = s.StartTime,
                endTime = s.EndTime,
                anchorStartTime = s.AnchorStartTime,
                intervalMinutes = s.IntervalMinutes,
                runDurationMinutes = s.RunDurationMinutes,
                scheduleEndsAt = s.ScheduleEndsAt?.ToString("o"),
                daysOfWeek = s.DaysOfWeek,
                oneTimeDate = s.OneTimeDate?.ToString("o"),
                dayOfMonth = s.DayOfMonth,
                monthOfYear = s.MonthOfYear
            }));
        }

        [HttpPost("schedules/{id:int}/toggle")]
        public async Task<IActionResult> ToggleSchedule(int id, [FromBody] ToggleScheduleRequest req, [FromServices] IScheduleWakeup scheduleWakeup)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // This is a tracked query, so changing IsEnabled and then calling SaveChangesAsync
            // writes only that column.
            var schedule = await db.OutputSchedules.FirstOrDefaultAsync(x => x.ScheduleId == id);
            if (schedule == null) return NotFound(new { error = "Schedule not found." });

            schedule.IsEnabled = req.IsEnabled;
            await db.SaveChangesAsync();
            // Signal runs after the save, so the runner reads the new state rather than the old
            // row.
            scheduleWakeup.Signal();
            return Ok();
        }

        [HttpDelete("schedules/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteSchedule(int id, [FromServices] IScheduleWakeup scheduleWakeup)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var schedule = await db.OutputSchedules.FirstOrDefaultAsync(x => x.ScheduleId == id);
            if (schedule == null) return NotFound(new { error = "Schedule not found." });

            db.OutputSchedules.Remove(schedule);
            await db.SaveChangesAsync();
            // Signaling after the delete lets the runner drop the removed schedule without waiting
            // for its next pass.
            scheduleWakeup.Signal();
            return Ok();
        }

        [HttpPost("outputs/{outputId:int}/schedules")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> CreateSchedule(int outputId, [FromBody] CreateScheduleRequest req, [FromServices] IScheduleWakeup scheduleWakeup)
        {
            // The name is checked before the output lookup, so a blank name returns BadRequest
            // even when the output does not exist.
            if (string.IsNullOrWhiteSpace(req.Name))
                return BadRequest(new { error = "Schedule name is required." });

            await using var db = await _dbFactory.CreateDbContextAsync();
            // The output must exist, otherwise NotFound is returned before anything is added.
            var output = await db.RoleOutputs.FirstOrDefaultAsync(o => o.OutputId == outputId);
            if (output == null) return NotFound(new { error = "Output not found." });

            // ScheduleMode and RecurrenceType fall back to "Window" and "Daily". The time,
            // interval and date fields are copied as sent, with no checks here on whether they
            // suit the chosen mode.
            var schedule = new OutputSchedule
            {
                OutputId = outputId,
                Name = req.Name.Trim(),
                ScheduleMode = req.ScheduleMode ?? "Window",
                RecurrenceType = req.RecurrenceType ?? "Daily",
                IsEnabled = req.IsEnabled,
                StartTime = req.StartTime,
                EndTime = req.EndTime,
                AnchorStartTime = req.AnchorStartTime,
                IntervalMinutes = req.IntervalMinutes,
                RunDurationMinutes = req.RunDurationMinutes,
                ScheduleEndsAt = req.ScheduleEndsAt,
                OneTimeDate = req.OneTimeDate,
                DaysOfWeek = req.DaysOfWeek,
                DayOfMonth = req.DayOfMonth,
                MonthOfYear = req.MonthOfYear
            };

            db.OutputSchedules.Add(schedule);
            await db.SaveChangesAsync();
            // As on the schedule pages, the runner reads the change at once instead of at its next minute.
            scheduleWakeup.Signal();

            return Ok(new { scheduleId = schedule.ScheduleId, message = "Schedule created successfully." });
        }

        [HttpPut("schedules/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> UpdateSchedule(int id, [FromBody] UpdateScheduleRequest req, [FromServices] IScheduleWakeup scheduleWakeup)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var schedule = await db.OutputSchedules.FirstOrDefaultAsync(x => x.ScheduleId == id);
            if (schedule == null) return NotFound(new { error = "Schedule not found." });

            // Only update fields that are explicitly provided in the request DTO
            if (!string.IsNullOrWhiteSpace(req.Name)) schedule.Name = req.Name.Trim();
            // Each field changes only when the request carries a non-null value. Because of this,
            // a field cannot be cleared through this action: sending null for ScheduleEndsAt
            // leaves the stored end date in place.
            if (req.ScheduleMode != null) schedule.ScheduleMode = req.ScheduleMode;
            if (req.RecurrenceType != null) schedule.RecurrenceType = req.RecurrenceType;
            if (req.IsEnabled.HasValue) schedule.IsEnabled = req.IsEnabled.Value;
            if (req.StartTime != null) schedule.StartTime = req.StartTime;
            if (req.EndTime != null) schedule.EndTime = req.EndTime;
            if (req.AnchorStartTime != null) schedule.AnchorStartTime = req.AnchorStartTime;
            if (req.IntervalMinutes.HasValue) schedule.IntervalMinutes = req.IntervalMinutes;
            if (req.RunDurationMinutes.HasValue) schedule.RunDurationMinutes = req.RunDurationMinutes;
            if (req.ScheduleEndsAt.HasValue) schedule.ScheduleEndsAt = req.ScheduleEndsAt;
            if (req.OneTimeDate.HasValue) schedule.OneTimeDate = req.OneTimeDate;
            if (req.DaysOfWeek != null) schedule.DaysOfWeek = req.DaysOfWeek;
            if (req.DayOfMonth.HasValue) schedule.DayOfMonth = req.DayOfMonth;
            if (req.MonthOfYear.HasValue) schedule.MonthOfYear = req.MonthOfYear;

            // All changed fields are saved in one SaveChangesAsync call, so the runner woken below
            // sees them together.
            await db.SaveChangesAsync();
            scheduleWakeup.Signal();
            return Ok(new { message = "Schedule updated successfully." });
        }
    }
}
