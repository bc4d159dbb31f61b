using System.Globalization;
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

/// <summary>
/// Switches outputs on and off as their enabled schedules say. A schedule's times are the
/// server's local time; each start ("On") and stop ("Off") is recorded in FiredTriggers by its
/// UTC time, so it happens once, also across a restart. A pass runs at every whole minute and
/// when a page signals a change; passes never overlap.
/// </summary>
public class ScheduleRunner : BackgroundService, IScheduleWakeup
{
    /// <summary>Runs that started on this many past days are still looked at.</summary>
    private const int LookbackDays = 2;

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly SensorConditionEvaluator _conditionEvaluator;
    private readonly MqttBrokerService _mqttBroker;
    private readonly TimeProvider _time;
    private readonly ILogger<ScheduleRunner> _logger;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly SemaphoreSlim _passLock = new(1, 1);

    public ScheduleRunner(
        IDbContextFactory<AppDbContext> dbFactory,
        SensorConditionEvaluator conditionEvaluator,
        MqttBrokerService mqttBroker,
        TimeProvider time,
        ILogger<ScheduleRunner> logger)
    {
        _dbFactory = dbFactory;
        _conditionEvaluator = conditionEvaluator;
        _mqttBroker = mqttBroker;
        _time = time;
        _logger = logger;
    }

    public void Signal()
    {
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake-up is already pending.
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Taken before the pass: a timer that wakes a little early runs a pass just before
                // the minute, and the next one must still come at the minute.
                var now = _time.GetUtcNow();
                var nextMinute = now.AddTicks(TimeSpan.TicksPerMinute - now.Ticks % TimeSpan.TicksPerMinute);
                try
                {
                    await RunDueSchedulesAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Running the output schedules failed.");
                }

                var untilNextMinute = nextMinute - _time.GetUtcNow();
                if (untilNextMinute > TimeSpan.Zero)
                {
                    await _wake.WaitAsync(untilNextMinute, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// One pass at the clock's now. A run that has started and not ended switches its output on
    /// once its schedule's sensor conditions hold, as long as ScheduleEndsAt has not come; until
    /// then its start stays pending. A run whose start fired switches the output off when it ends,
    /// without a condition check, unless another started run of the schedule is still on. Changed
    /// roles get their outputs published.
    /// </summary>
    public async Task RunDueSchedulesAsync(CancellationToken cancellationToken = default)
    {
        await _passLock.WaitAsync(cancellationToken);
        try
        {
            var nowUtc = _time.GetUtcNow().UtcDateTime;
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            var schedules = await db.OutputSchedules
                .Include(s => s.Output)
                .Where(s => s.IsEnabled && s.Output != null)
                .OrderBy(s => s.ScheduleId)
                .ToListAsync(cancellationToken);

            var scheduleIds = schedules.Select(s => s.ScheduleId).ToList();
            var since = nowUtc.AddDays(-(LookbackDays + 2));
            var fired = (await db.FiredTriggers
                    .AsNoTracking()
                    .Where(f => scheduleIds.Contains(f.ScheduleId) && f.TriggerTime >= since)
                    .ToListAsync(cancellationToken))
                .Select(f => (f.ScheduleId, f.TriggerTime, f.TriggerType))
                .ToHashSet();
            var changedRoleIds = new HashSet<int>();

            foreach (var schedule in schedules)
            {
                bool IsFired(DateTime time, string type) => fired.Contains((schedule.ScheduleId, time, type));

                var runs = GetRuns(schedule, nowUtc, _time.LocalTimeZone);
                var canStart = schedule.ScheduleEndsAt == null || nowUtc < schedule.ScheduleEndsAt.Value.ToUniversalTime();
                var starts = runs
                    .Where(r => canStart && r.StartUtc <= nowUtc && nowUtc < r.EndUtc && !IsFired(r.StartUtc, "On"))
                    .ToList();
                var stops = runs
                    .Where(r => r.EndUtc <= nowUtc && IsFired(r.StartUtc, "On") && !IsFired(r.EndUtc, "Off"))
                    .ToList();

                if (starts.Count > 0 && !await _conditionEvaluator.AreScheduleConditionsMetAsync(schedule.ScheduleId))
                {
                    starts.Clear();
                }

                // Distinct: two local times of a clock change can fall on one UTC time.
                foreach (var (time, type) in starts.Select(r => (r.StartUtc, "On")).Concat(stops.Select(r => (r.EndUtc, "Off"))).Distinct())
                {
                    db.FiredTriggers.Add(new FiredTrigger { ScheduleId = schedule.ScheduleId, TriggerTime = time, TriggerType = type, FiredAt = nowUtc });
                    fired.Add((schedule.ScheduleId, time, type));
                }

                bool? targetStatus = starts.Count > 0 ? true
                    : stops.Count > 0 && !runs.Any(r => r.StartUtc <= nowUtc && nowUtc < r.EndUtc && IsFired(r.StartUtc, "On")) ? false
                    : null;

                var output = schedule.Output!;
                if (targetStatus != null && targetStatus != output.Status)
                {
                    output.Status = targetStatus.Value;
                    output.LastStatusWrittenAt = nowUtc;
                    changedRoleIds.Add(output.RoleId);
                    _logger.LogInformation(
                        "Schedule {ScheduleId} switched output {OutputId} {State}.",
                        schedule.ScheduleId,
                        output.OutputId,
                        output.Status ? "on" : "off");
                }
            }

            if (db.ChangeTracker.HasChanges())
            {
                await db.SaveChangesAsync(cancellationToken);
            }

            foreach (var roleId in changedRoleIds)
            {
                await _mqttBroker.PublishOutputsForBoardAsync(roleId);
            }
        }
        finally
        {
            _passLock.Release();
        }
    }

    /// <summary>
    /// The runs (start and end in UTC) that started on the local days from LookbackDays ago to
    /// today, for the days the recurrence names. A Window run goes from StartTime to EndTime, on
    /// the next day when EndTime is not after StartTime. Interval runs start at AnchorStartTime and
    /// then every IntervalMinutes within the day, each lasting RunDurationMinutes. Missing or
    /// unusable values give no runs.
    /// </summary>
    private static List<(DateTime StartUtc, DateTime EndUtc)> GetRuns(OutputSchedule schedule, DateTime nowUtc, TimeZoneInfo zone)
    {
        var runs = new List<(DateTime StartUtc, DateTime EndUtc)>();
        var today = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone).Date, DateTimeKind.Unspecified);

        for (var day = today.AddDays(-LookbackDays); day <= today; day = day.AddDays(1))
        {
            if (!IsRecurrenceDay(schedule, day, zone))
            {
                continue;
            }

            if (schedule.ScheduleMode == "Window")
            {
                if (TryParseTime(schedule.StartTime, out var start) && TryParseTime(schedule.EndTime, out var end))
                {
                    var startLocal = day + start;
                    var endLocal = end > start ? day + end : day.AddDays(1) + end;
                    runs.Add((ToUtc(startLocal, zone), ToUtc(endLocal, zone)));
                }
            }
            else if (schedule.ScheduleMode == "Interval")
            {
                if (TryParseTime(schedule.AnchorStartTime, out var anchor)
                    && schedule.IntervalMinutes > 0
                    && schedule.RunDurationMinutes > 0)
                {
                    for (var startLocal = day + anchor; startLocal < day.AddDays(1); startLocal = startLocal.AddMinutes(schedule.IntervalMinutes.Value))
                    {
                        runs.Add((ToUtc(startLocal, zone), ToUtc(startLocal.AddMinutes(schedule.RunDurationMinutes.Value), zone)));
                    }
                }
            }
        }

        return runs;
    }

    /// <summary>
    /// Day names are the pages' "Mon".."Sun"; a Monthly or Yearly day that the month lacks never
    /// comes. The one-time date is the local date of the stored value.
    /// </summary>
    private static bool IsRecurrenceDay(OutputSchedule schedule, DateTime day, TimeZoneInfo zone)
    {
        switch (schedule.RecurrenceType)
        {
            case "Daily":
                return true;
            case "OneTime":
                return schedule.OneTimeDate != null
                    && TimeZoneInfo.ConvertTimeFromUtc(schedule.OneTimeDate.Value.ToUniversalTime(), zone).Date == day;
            case "SelectedWeekdays":
            case "Weekly":
                var dayName = day.DayOfWeek.ToString()[..3];
                return (schedule.DaysOfWeek ?? string.Empty)
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Contains(dayName, StringComparer.OrdinalIgnoreCase);
            case "Monthly":
                return schedule.DayOfMonth == day.Day;
            case "Yearly":
                return schedule.MonthOfYear == day.Month && schedule.DayOfMonth == day.Day;
            default:
                return false;
        }
    }

    private static bool TryParseTime(string? value, out TimeSpan time)
    {
        var parsed = TimeOnly.TryParse(value, CultureInfo.InvariantCulture, out var timeOfDay);
        time = timeOfDay.ToTimeSpan();
        return parsed;
    }

    /// <summary>
    /// A local time that a clock change skips or repeats is taken at the zone's standard offset.
    /// </summary>
    private static DateTime ToUtc(DateTime local, TimeZoneInfo zone) =>
        new DateTimeOffset(local, zone.GetUtcOffset(local)).UtcDateTime;
}
