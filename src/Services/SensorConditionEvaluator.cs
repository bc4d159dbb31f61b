/*
 * Decides whether all of a schedule's enabled sensor conditions hold right now. It uses the same
 * latest-value loader and condition matcher as alert rules. The first condition that fails returns
 * false.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

public class SensorConditionEvaluator
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public SensorConditionEvaluator(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<bool> AreScheduleConditionsMetAsync(int scheduleId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var conditions = await db.ScheduleSensorConditions
            .Include(c => c.SensorChannel)
            .Where(c => c.ScheduleId == scheduleId && c.IsEnabled)
            .ToListAsync();

        // A schedule with no enabled conditions is treated as met, so sensors never block it.
        if (!conditions.Any())
        {
            return true;
        }

        var latestValues = await SensorRuleConditionEvaluator.LoadLatestValuesAsync(
            db,
            conditions.Select(c => c.SensorChannelId));

        foreach (var condition in conditions)
        {
            // A condition whose channel did not load fails the whole schedule rather than being
            // skipped.
            if (condition.SensorChannel == null)
            {
                return false;
            }

            // A channel that has no reading yet also fails the schedule, so a new sensor blocks it
            // until its first value arrives.
            if (!latestValues.TryGetValue(condition.SensorChannelId, out var latestValue))
            {
                return false;
            }

            if (!SensorRuleConditionEvaluator.IsConditionMatched(
                    latestValue,
                    condition.SensorChannel,
                    condition.Operator,
                    condition.NumericValue,
                    condition.SecondNumericValue,
                    condition.BooleanValue,
                    condition.TextValue))
            {
                return false;
            }
        }

        return true;
    }
}
