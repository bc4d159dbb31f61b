using System.Globalization;

namespace EvdeLia.Services;

/// <summary>
/// The time rules of a sensor alert: its optional day, month and time-of-day window, and its
/// warm-up after the conditions start to hold.
/// </summary>
public static class SensorRuleScheduleGate
{
    /// <summary>
    /// Every filter that is set must match local now; a filter with a blank part is not set.
    /// Days of week are full day names ("Monday,Friday"). Day-of-month and month ranges are
    /// inclusive and wrap when Start is after End (25–5, Nov–Feb). The time window includes its
    /// start and excludes its end, wraps past midnight when Start is after End ("22:00"–"06:00"),
    /// and covers the whole day when both are equal.
    /// </summary>
    public static bool IsWithinScheduleWindow(
        string? daysOfWeekCsv,
        int? dayOfMonthStart,
        int? dayOfMonthEnd,
        int? monthStart,
        int? monthEnd,
        string? timeStart,
        string? timeEnd,
        DateTime nowLocal)
    {
        if (!string.IsNullOrWhiteSpace(daysOfWeekCsv))
        {
            var days = daysOfWeekCsv
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(d => Enum.TryParse<DayOfWeek>(d, true, out var day) ? day : (DayOfWeek?)null);
            if (!days.Contains(nowLocal.DayOfWeek))
            {
                return false;
            }
        }

        if (dayOfMonthStart != null && dayOfMonthEnd != null
            && !IsInWrappingRange(nowLocal.Day, dayOfMonthStart.Value, dayOfMonthEnd.Value))
        {
            return false;
        }

        if (monthStart != null && monthEnd != null
            && !IsInWrappingRange(nowLocal.Month, monthStart.Value, monthEnd.Value))
        {
            return false;
        }

        if (TimeOnly.TryParse(timeStart, CultureInfo.InvariantCulture, out var start)
            && TimeOnly.TryParse(timeEnd, CultureInfo.InvariantCulture, out var end)
            && start != end)
        {
            var now = TimeOnly.FromDateTime(nowLocal);
            var inWindow = start < end
                ? now >= start && now < end
                : now >= start || now < end;
            if (!inWindow)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An inactive rule never passes. With no warm-up, or no recorded change time, an active rule
    /// passes at once; otherwise once WarmUpSeconds have run since it became active.
    /// </summary>
    public static bool IsWarmupElapsed(bool isActive, DateTime? conditionChangedAtUtc, int warmUpSeconds, DateTime nowUtc)
    {
        if (!isActive)
        {
            return false;
        }

        if (warmUpSeconds <= 0 || conditionChangedAtUtc == null)
        {
            return true;
        }

        return conditionChangedAtUtc.Value.AddSeconds(warmUpSeconds) <= nowUtc;
    }

    private static bool IsInWrappingRange(int value, int start, int end)
    {
        return start <= end
            ? value >= start && value <= end
            : value >= start || value <= end;
    }
}
