/*
 * Decides which enabled sensor alert rules should fire, and sends an HTML email for each one that
 * does. EvaluateForSensorChannelsAsync handles rules whose conditions reference given channels.
 * EvaluatePendingRulesAsync handles rules with a warm-up or schedule restriction, which can change
 * outcome as the clock moves. Both load the full rules through LoadRulesByIdsAsync and pass them
 * to EvaluateRulesAsync. That method updates each rule's active state and applies the schedule,
 * warm-up and cooldown gates. It then sends mail or records the missing recipient, adds an event
 * row, and saves everything in one call at the end.
 */
using System.Net;
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

public class SensorAlertEvaluator
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IEmailService _emailService;
    private readonly ILogger<SensorAlertEvaluator> _logger;

    public SensorAlertEvaluator(
        IDbContextFactory<AppDbContext> dbFactory,
        IEmailService emailService,
        ILogger<SensorAlertEvaluator> logger)
    {
        _dbFactory = dbFactory;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task EvaluateForSensorChannelsAsync(IEnumerable<int> sensorChannelIds)
    {
        // Non-positive and duplicate ids are dropped; for example, [3, 0, 3, -1] becomes [3]. An
        // empty list returns before any database context is opened.
        var channelIds = sensorChannelIds.Where(id => id > 0).Distinct().ToList();
        if (channelIds.Count == 0)
        {
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        // This first query only finds which enabled rules are affected; the rules themselves are
        // loaded with their related data afterwards.
        var ruleIds = await db.SensorAlertConditions
            .Where(c => channelIds.Contains(c.SensorChannelId) && c.Rule != null && c.Rule.IsEnabled)
            .Select(c => c.SensorAlertRuleId)
            .Distinct()
            .ToListAsync();

        if (ruleIds.Count == 0)
        {
            return;
        }

        // LoadRulesByIdsAsync filters on IsEnabled again, so it can return fewer rules than
        // ruleIds lists.
        var rules = await LoadRulesByIdsAsync(db, ruleIds);
        if (rules.Count == 0)
        {
            return;
        }

        await EvaluateRulesAsync(db, rules);
    }

    public async Task EvaluatePendingRulesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The filter checks only the start fields of the day-of-month, month and time
        // restrictions, plus the day-of-week text and a positive warm-up.
        var ruleIds = await db.SensorAlertRules
            .Where(r => r.IsEnabled && (r.WarmUpSeconds > 0 ||
                                        !string.IsNullOrEmpty(r.RestrictDaysOfWeek) ||
                                        r.RestrictDayOfMonthStart != null ||
                                        r.RestrictMonthStart != null ||
                                        r.RestrictTimeStart != null))
            .Select(r => r.SensorAlertRuleId)
            .ToListAsync();

        if (ruleIds.Count == 0)
        {
            return;
        }

        var rules = await LoadRulesByIdsAsync(db, ruleIds);
        if (rules.Count == 0)
        {
            return;
        }

        await EvaluateRulesAsync(db, rules);
    }

    private async Task EvaluateRulesAsync(AppDbContext db, List<SensorAlertRule> rules)
    {
        // Every condition's channel across all rules goes into one list, duplicates included. The
        // latest readings are then loaded once and shared by the whole loop.
        var channelIds = rules
            .SelectMany(r => r.Conditions)
            .Select(c => c.SensorChannelId)
            .ToList();

        var latestValues = await SensorRuleConditionEvaluator.LoadLatestValuesAsync(db, channelIds);

        // Only the first EmailSettings row is read, and its NotificationEmail is the fallback
        // recipient. With no row, the fallback is empty.
        var emailSettings = await db.EmailSettings.AsNoTracking().FirstOrDefaultAsync();
        var defaultRecipient = emailSettings?.NotificationEmail ?? string.Empty;
        // Both clocks are read once, so every rule is judged at the same instant. UTC is used for
        // stored timestamps, warm-up and cooldown; local time is used for the schedule window.
        var nowUtc = DateTime.UtcNow;
        var nowLocal = DateTime.Now;

        foreach (var rule in rules)
        {
            var conditionsMet = SensorRuleConditionEvaluator.AreAlertConditionsMet(rule, latestValues);
            var scheduleMatches = SensorRuleScheduleGate.IsWithinScheduleWindow(
                rule.RestrictDaysOfWeek,
                rule.RestrictDayOfMonthStart,
                rule.RestrictDayOfMonthEnd,
                rule.RestrictMonthStart,
                rule.RestrictMonthEnd,
                rule.RestrictTimeStart,
                rule.RestrictTimeEnd,
                nowLocal);

            var shouldBeActive = conditionsMet && scheduleMatches;
            // Captured before the update below, so the email wording can tell a new activation
            // from a repeat.
            var wasAlreadyActive = rule.IsCurrentlyActive;

            // LastConditionChangedAtUtc moves only on a transition; it marks the point from which
            // warm-up is measured.
            if (rule.IsCurrentlyActive != shouldBeActive)
            {
                rule.IsCurrentlyActive = shouldBeActive;
                rule.LastConditionChangedAtUtc = nowUtc;
            }

            // A rule that just turned inactive still has its new state saved at the end, but
            // nothing is sent.
            if (!shouldBeActive)
            {
                continue;
            }

            // IsCurrentlyActive is already true at this point. For a rule that became active in
            // this pass, LastConditionChangedAtUtc equals nowUtc, so any warm-up starts counting
            // from now.
            if (!SensorRuleScheduleGate.IsWarmupElapsed(
                    rule.IsCurrentlyActive,
                    rule.LastConditionChangedAtUtc,
                    rule.WarmUpSeconds,
                    nowUtc))
            {
                continue;
            }

            if (!IsCooldownComplete(rule, nowUtc))
            {
                continue;
            }

            // A rule's own EmailTo, trimmed, overrides the default recipient.
            var recipient = string.IsNullOrWhiteSpace(rule.EmailTo)
                ? defaultRecipient
                : rule.EmailTo.Trim();

            // LastTriggeredAtUtc is still stamped here, so an alert with no recipient also starts
            // the cooldown and is not re-logged on every pass.
            if (string.IsNullOrWhiteSpace(recipient))
            {
                rule.LastTriggeredAtUtc = nowUtc;
                rule.LastSendResult = "Alert matched, but no recipient is configured.";
                db.SensorAlertEvents.Add(new SensorAlertEvent
                {
                    SensorAlertRuleId = rule.SensorAlertRuleId,
                    TriggeredAtUtc = nowUtc,
                    Message = rule.Message,
                    WasEmailSent = false,
                    EmailResult = rule.LastSendResult
                });
                continue;
            }

            var subject = string.IsNullOrWhiteSpace(rule.EmailSubject)
                ? $"A-HAP Sensor Alert: {rule.Name}"
                : rule.EmailSubject.Trim();

            var conditionSummary = BuildConditionSummary(rule, latestValues);
            var body = BuildEmailBody(rule, conditionSummary, wasAlreadyActive);
            // Mail is sent one rule at a time inside the loop. LastTriggeredAtUtc is set even when
            // sending fails, so a failed send also starts the cooldown.
            var result = await _emailService.SendEmailAsync(recipient, subject, body, isHtml: true);

            rule.LastTriggeredAtUtc = nowUtc;
            rule.LastSendResult = result.Message;
            db.SensorAlertEvents.Add(new SensorAlertEvent
            {
                SensorAlertRuleId = rule.SensorAlertRuleId,
                TriggeredAtUtc = nowUtc,
                Message = rule.Message,
                WasEmailSent = result.Success,
                EmailResult = result.Message
            });

            _logger.LogInformation(
                "Sensor alert rule {RuleId} matched. Email success: {Success}. Result: {Result}",
                rule.SensorAlertRuleId,
                result.Success,
                result.Message);
        }

        // One SaveChangesAsync call commits the state changes and events for all rules together;
        // it is skipped when nothing changed.
        if (db.ChangeTracker.HasChanges())
        {
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// No cooldown, or a rule that has never triggered, passes at once. Otherwise the boundary is
    /// inclusive: last triggered at 12:00:00 with CooldownSeconds 300 passes from 12:05:00 onward.
    /// </summary>
    private static bool IsCooldownComplete(SensorAlertRule rule, DateTime nowUtc)
    {
        if (rule.CooldownSeconds <= 0 || rule.LastTriggeredAtUtc == null)
        {
            return true;
        }

        return rule.LastTriggeredAtUtc.Value.AddSeconds(rule.CooldownSeconds) <= nowUtc;
    }

    /// <summary>
    /// Conditions are loaded with their channel and sensor for the summary text. Rules are ordered
    /// by id, so emails go out in a stable order.
    /// </summary>
    private static async Task<List<SensorAlertRule>> LoadRulesByIdsAsync(AppDbContext db, IEnumerable<int> ruleIds)
    {
        var idList = ruleIds.Distinct().ToList();
        return await db.SensorAlertRules
            .Include(r => r.Conditions)
            .ThenInclude(c => c.SensorChannel)
            .ThenInclude(c => c!.Sensor)
            .Where(r => idList.Contains(r.SensorAlertRuleId) && r.IsEnabled)
            .OrderBy(r => r.SensorAlertRuleId)
            .ToListAsync();
    }

    /// <summary>
    /// Rule text and the summary are HTML-encoded before insertion. Newlines become &lt;br /&gt;
    /// only after encoding, so those tags are not escaped.
    /// </summary>
    private static string BuildEmailBody(SensorAlertRule rule, string conditionSummary, bool wasAlreadyActive)
    {
        var name = WebUtility.HtmlEncode(rule.Name);
        var message = WebUtility.HtmlEncode(rule.Message);
        var summary = WebUtility.HtmlEncode(conditionSummary).Replace("\n", "<br />");
        var stateText = wasAlreadyActive
            ? "The alert condition is still active and the cooldown period has elapsed."
            : "The alert condition has just become active.";

        return $@"<div style=""font-family: Arial, sans-serif; line-height: 1.5;"">
    <h2>A-HAP Sensor Alert</h2>
    <p><strong>{name}</strong></p>
    <p>{message}</p>
    <p>{stateText}</p>
    <hr />
    <p><strong>Current readings / conditions:</strong></p>
    <p>{summary}</p>
    <p style=""color:#666; font-size: 12px;"">Generated by your A-HAP Server.</p>
</div>";
    }

    /// <summary>
    /// Conditions are listed in SortOrder. A condition without a loaded channel is left out, and a
    /// channel with no reading shows "No reading yet". An example line is "Sensor 4 &gt;
    /// Temperature: 21.5". If no lines remain, the result is "No conditions.".
    /// </summary>
    private static string BuildConditionSummary(SensorAlertRule rule, Dictionary<int, SensorReadingValue> latestValues)
    {
        var lines = new List<string>();
        foreach (var condition in rule.Conditions.OrderBy(c => c.SortOrder))
        {
            var channel = condition.SensorChannel;
            if (channel == null)
            {
                continue;
            }

            // Falls back to the numeric sensor id when no sensor or alias name is available.
            var sensorName = channel.Sensor?.AliasName ?? $"Sensor {channel.SensorId}";
            var current = latestValues.TryGetValue(condition.SensorChannelId, out var value)
                ? SensorRuleConditionEvaluator.FormatReadingValue(value)
                : "No reading yet";

            lines.Add($"{sensorName} > {channel.DisplayName}: {current}");
        }

        return lines.Count == 0 ? "No conditions." : string.Join("\n", lines);
    }
}
