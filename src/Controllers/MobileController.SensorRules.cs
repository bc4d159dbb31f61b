/*
 * Serves the HTTP endpoints for the weather-station altitude setting, sensor alert rules, and
 * sensor-driven output trigger rules. Each action opens its own DbContext from _dbFactory, and the
 * context is disposed when the action returns. Read actions load rules together with their
 * conditions and condition channels, then project them into anonymous JSON objects. Write actions
 * check the request, confirm that each referenced sensor channel id exists, and only then save.
 * The create actions save the rule first and its conditions in a second save, and each condition
 * operator passes through NormalizeOperator.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using EvdeLia.Data;
using EvdeLia.Models;

namespace EvdeLia.Controllers;

public partial class MobileController : ControllerBase
{
    /// <summary>
    /// Treats WeatherStationSettings as a single-row table: it updates the first row found, or
    /// inserts one when the table is empty. Only the altitude and the update timestamp are written.
    /// </summary>
    [HttpPut("weather/settings")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> SaveWeatherSettings([FromBody] WeatherSettingsRequest req)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The query has no ordering, so if several rows exist, the one updated is whichever the
        // database returns first.
        var config = await db.WeatherStationSettings.FirstOrDefaultAsync();
        if (config is null)
        {
            config = new WeatherStationSettings();
            db.WeatherStationSettings.Add(config);
        }
        config.KnownAltitudeMetres  = req.KnownAltitudeMetres;
        config.UpdatedAtUtc         = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// This action has no role restriction of its own, unlike the write actions below. Rules are
    /// listed newest first.
    /// </summary>
    [HttpGet("sensor-alerts")]
    public async Task<IActionResult> GetSensorAlerts()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // AsNoTracking suits this read-only path, and the Include/ThenInclude chain loads each
        // condition's channel so the projection can read its key, name and unit.
        var rules = await db.SensorAlertRules
            .AsNoTracking()
            .Include(r => r.Conditions)
                .ThenInclude(c => c.SensorChannel)
            .OrderByDescending(r => r.CreatedAtUtc)
            .ToListAsync();

        // lastTriggeredAtUtc uses the "o" round-trip ISO 8601 format and stays null when the rule
        // has never fired. Conditions keep their loaded order and expose only the numeric
        // threshold. A missing channel yields empty strings rather than null.
        return Ok(rules.Select(r => new
        {
            sensorAlertRuleId  = r.SensorAlertRuleId,
            name               = r.Name,
            matchMode          = r.MatchMode,
            message            = r.Message,
            alertType          = r.AlertType,
            emailTo            = r.EmailTo,
            emailSubject       = r.EmailSubject,
            cooldownSeconds    = r.CooldownSeconds,
            lastTriggeredAtUtc = r.LastTriggeredAtUtc?.ToString("o"),
            lastSendResult     = r.LastSendResult,
            isEnabled          = r.IsEnabled,
            conditions         = r.Conditions.Select(c => new
            {
                sensorAlertConditionId = c.SensorAlertConditionId,
                sensorChannelId        = c.SensorChannelId,
                channelKey             = c.SensorChannel?.ChannelKey ?? string.Empty,
                displayName            = c.SensorChannel?.DisplayName ?? string.Empty,
                unit                   = c.SensorChannel?.Unit ?? string.Empty,
                @operator              = c.Operator,
                numericValue           = c.NumericValue,
            }),
        }));
    }

    /// <summary>
    /// Returns 404 with a message when no rule has this id; otherwise it removes the rule in one
    /// save.
    /// </summary>
    [HttpDelete("sensor-alerts/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteSensorAlert(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rule = await db.SensorAlertRules.FirstOrDefaultAsync(r => r.SensorAlertRuleId == id);
        if (rule is null)
            return NotFound(new { message = "Alert rule not found." });
        db.SensorAlertRules.Remove(rule);
        await db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// Validation runs before any database work. A blank or whitespace name or an empty condition
    /// list gives 400 without opening a context.
    /// </summary>
    [HttpPost("sensor-alerts")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CreateSensorAlertRule([FromBody] CreateSensorAlertRuleRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { message = "Alert rule name is required." });
        if (!req.Conditions.Any())
            return BadRequest(new { message = "At least one condition is required." });

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Duplicate channel ids are collapsed so one query can check them all. For example,
        // request ids 3, 5, 5 with only channel 3 stored give channelIds [3, 5], validChannels
        // [3], missing [5], and the reply "Sensor channels not found: 5".
        var channelIds = req.Conditions.Select(c => c.SensorChannelId).Distinct().ToList();
        var validChannels = await db.SensorChannels
            .Where(c => channelIds.Contains(c.SensorChannelId))
            .Select(c => c.SensorChannelId)
            .ToListAsync();
        var missing = channelIds.Except(validChannels).ToList();
        if (missing.Any())
            return BadRequest(new { message = "Sensor channels not found: " + string.Join(", ", missing) });

        // Absent optional fields fall back to defaults: match mode "All", alert type "Email", a
        // fixed subject, and empty recipient and message. The name and text fields are trimmed,
        // but MatchMode and AlertType are stored as sent.
        var rule = new SensorAlertRule
        {
            Name               = req.Name.Trim(),
            MatchMode          = req.MatchMode ?? "All",
            AlertType          = req.AlertType ?? "Email",
            EmailTo            = req.EmailTo?.Trim() ?? string.Empty,
            EmailSubject       = req.EmailSubject?.Trim() ?? "A-HAP Sensor Alert",
            Message            = req.Message?.Trim() ?? string.Empty,
            CooldownSeconds    = req.CooldownSeconds,
            IsEnabled          = req.IsEnabled,
            CreatedAtUtc       = DateTime.UtcNow,
        };
        db.SensorAlertRules.Add(rule);
        // This first save lets the database assign SensorAlertRuleId, which the conditions below
        // need as their foreign key.
        await db.SaveChangesAsync();

        // SortOrder is copied from the request, not derived from the condition's position in the
        // list.
        var conditions = req.Conditions.Select((c, idx) => new SensorAlertCondition
        {
            SensorAlertRuleId = rule.SensorAlertRuleId,
            SensorChannelId   = c.SensorChannelId,
            Operator          = NormalizeOperator(c.Operator),
            NumericValue      = c.NumericValue,
            SecondNumericValue = c.SecondNumericValue,
            BooleanValue      = c.BooleanValue,
            TextValue         = c.TextValue,
            SortOrder         = c.SortOrder,
        }).ToList();
        db.SensorAlertConditions.AddRange(conditions);
        await db.SaveChangesAsync();

        return Ok(new { sensorAlertRuleId = rule.SensorAlertRuleId, message = "Alert rule created successfully." });
    }

    /// <summary>
    /// Partial update: a null field leaves the stored value unchanged. A blank name is ignored, so
    /// the name can't be cleared, while an empty EmailTo, subject or message is stored as empty.
    /// </summary>
    [HttpPut("sensor-alerts/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateSensorAlertRule(int id, [FromBody] UpdateSensorAlertRuleRequest req)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The rule is tracked and its conditions are included so RemoveRange below can delete
        // exactly the conditions now stored.
        var rule = await db.SensorAlertRules
            .Include(r => r.Conditions)
            .FirstOrDefaultAsync(r => r.SensorAlertRuleId == id);
        if (rule is null)
            return NotFound(new { message = "Alert rule not found." });

        if (!string.IsNullOrWhiteSpace(req.Name))        rule.Name            = req.Name.Trim();
        if (req.MatchMode != null)                       rule.MatchMode        = req.MatchMode;
        if (req.AlertType != null)                       rule.AlertType        = req.AlertType;
        if (req.EmailTo != null)                         rule.EmailTo          = req.EmailTo.Trim();
        if (req.EmailSubject != null)                    rule.EmailSubject     = req.EmailSubject.Trim();
        if (req.Message != null)                         rule.Message          = req.Message.Trim();
        if (req.CooldownSeconds.HasValue)                rule.CooldownSeconds  = req.CooldownSeconds.Value;
        if (req.IsEnabled.HasValue)                      rule.IsEnabled        = req.IsEnabled.Value;

        // A null or empty condition list keeps the existing conditions. A non-empty list replaces
        // all of them.
        if (req.Conditions != null && req.Conditions.Any())
        {
            var channelIds    = req.Conditions.Select(c => c.SensorChannelId).Distinct().ToList();
            var validChannels = await db.SensorChannels
                .Where(c => channelIds.Contains(c.SensorChannelId))
                .Select(c => c.SensorChannelId)
                .ToListAsync();
            var missing = channelIds.Except(validChannels).ToList();
            // Returning here skips SaveChangesAsync, and the context is disposed, so the scalar
            // edits applied above are not persisted.
            if (missing.Any())
                return BadRequest(new { message = "Sensor channels not found: " + string.Join(", ", missing) });

            db.SensorAlertConditions.RemoveRange(rule.Conditions);
            var conditions = req.Conditions.Select((c, idx) => new SensorAlertCondition
            {
                SensorAlertRuleId  = rule.SensorAlertRuleId,
                SensorChannelId    = c.SensorChannelId,
                Operator           = NormalizeOperator(c.Operator),
                NumericValue       = c.NumericValue,
                SecondNumericValue = c.SecondNumericValue,
                BooleanValue       = c.BooleanValue,
                TextValue          = c.TextValue,
                SortOrder          = c.SortOrder,
            }).ToList();
            db.SensorAlertConditions.AddRange(conditions);
        }

        // One save commits the field edits, the condition removals and the new conditions
        // together.
        await db.SaveChangesAsync();
        return Ok(new { message = "Alert rule updated successfully." });
    }

    // ── Output Trigger Rules ──────────────────────────────────────────────────

    [HttpGet("outputs/{outputId:int}/trigger-rules")]
    public async Task<IActionResult> GetOutputTriggerRules(int outputId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Only rules for this output are returned. An unknown outputId gives an empty list rather
        // than 404.
        var rules = await db.OutputSensorTriggerRules
            .AsNoTracking()
            .Where(r => r.OutputId == outputId)
            .Include(r => r.Conditions)
                .ThenInclude(c => c.SensorChannel)
            .OrderByDescending(r => r.CreatedAtUtc)
            .ToListAsync();

        // Unlike the alert list, conditions here are sorted by SortOrder and include every
        // comparison value. A missing channel's name shows as "Unknown".
        return Ok(rules.Select(r => new
        {
            outputSensorTriggerRuleId = r.OutputSensorTriggerRuleId,
            outputId                  = r.OutputId,
            name                      = r.Name,
            matchMode                 = r.MatchMode,
            action                    = r.Action,
            triggerMode               = r.TriggerMode,
            cooldownSeconds           = r.CooldownSeconds,
            isEnabled                 = r.IsEnabled,
            isCurrentlyActive         = r.IsCurrentlyActive,
            conditions = r.Conditions.OrderBy(c => c.SortOrder).Select(c => new
            {
                outputSensorTriggerConditionId = c.OutputSensorTriggerConditionId,
                sensorChannelId                = c.SensorChannelId,
                displayName                    = c.SensorChannel?.DisplayName ?? "Unknown",
                @operator                      = c.Operator,
                numericValue                   = c.NumericValue,
                secondNumericValue             = c.SecondNumericValue,
                booleanValue                   = c.BooleanValue,
                textValue                      = c.TextValue,
            }),
        }));
    }

    /// <summary>
    /// Same flow as alert-rule creation, with one extra check that the target output exists in
    /// RoleOutputs. That check comes before channel validation, so an unknown output gives 404 even
    /// when the channels are also invalid.
    /// </summary>
    [HttpPost("outputs/{outputId:int}/trigger-rules")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CreateOutputTriggerRule(int outputId, [FromBody] CreateOutputTriggerRuleRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { message = "Rule name is required." });
        if (!req.Conditions.Any())
            return BadRequest(new { message = "At least one condition is required." });

        await using var db = await _dbFactory.CreateDbContextAsync();

        var output = await db.RoleOutputs.FirstOrDefaultAsync(o => o.OutputId == outputId);
        if (output == null)
            return NotFound(new { message = "Output not found." });

        var channelIds = req.Conditions.Select(c => c.SensorChannelId).Distinct().ToList();
        var validChannels = await db.SensorChannels
            .Where(c => channelIds.Contains(c.SensorChannelId))
            .Select(c => c.SensorChannelId)
            .ToListAsync();
        var missing = channelIds.Except(validChannels).ToList();
        if (missing.Any())
            return BadRequest(new { message = "Sensor channels not found: " + string.Join(", ", missing) });

        // Defaults apply when fields are absent: match mode "All", action "TurnOn", trigger mode
        // "LiveCondition". IsCurrentlyActive is not set here and keeps the model's initial value.
        var rule = new OutputSensorTriggerRule
        {
            OutputId        = outputId,
            Name            = req.Name.Trim(),
            MatchMode       = req.MatchMode ?? "All",
            Action          = req.Action ?? "TurnOn",
            TriggerMode     = req.TriggerMode ?? "LiveCondition",
            CooldownSeconds = req.CooldownSeconds,
            IsEnabled       = req.IsEnabled,
            CreatedAtUtc    = DateTime.UtcNow,
        };
        db.OutputSensorTriggerRules.Add(rule);
        // This save assigns OutputSensorTriggerRuleId, which the conditions need before they are
        // added in the second save.
        await db.SaveChangesAsync();

        var conditions = req.Conditions.Select((c, idx) => new OutputSensorTriggerCondition
        {
            OutputSensorTriggerRuleId = rule.OutputSensorTriggerRuleId,
            SensorChannelId           = c.SensorChannelId,
            Operator                  = NormalizeOperator(c.Operator),
            NumericValue              = c.NumericValue,
            SecondNumericValue        = c.SecondNumericValue,
            BooleanValue              = c.BooleanValue,
            TextValue                 = c.TextValue,
            SortOrder                 = c.SortOrder,
        }).ToList();
        db.OutputSensorTriggerConditions.AddRange(conditions);
        await db.SaveChangesAsync();

        return Ok(new { outputSensorTriggerRuleId = rule.OutputSensorTriggerRuleId, message = "Trigger rule created successfully." });
    }
}
