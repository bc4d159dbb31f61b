using System.ComponentModel.DataAnnotations;

namespace EvdeLia.Models;

/// <summary>
/// A time schedule that switches one output on and off.
/// </summary>
public class OutputSchedule
{
    [Key]
    public int ScheduleId { get; set; }

    public int OutputId { get; set; }
    public RoleOutput? Output { get; set; }

    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }

    /// <summary>"Window" (start/end time) or "Interval" (anchor, interval, run duration).</summary>
    public string ScheduleMode { get; set; } = string.Empty;

    /// <summary>"Daily", "OneTime", "SelectedWeekdays", "Weekly", "Monthly" or "Yearly".</summary>
    public string RecurrenceType { get; set; } = string.Empty;

    /// <summary>Times of day as "HH:mm".</summary>
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public string? AnchorStartTime { get; set; }

    public int? IntervalMinutes { get; set; }
    public int? RunDurationMinutes { get; set; }

    public DateTime? OneTimeDate { get; set; }
    /// <summary>Comma-separated day names.</summary>
    public string? DaysOfWeek { get; set; }
    public int? DayOfMonth { get; set; }
    public int? MonthOfYear { get; set; }
    public DateTime? ScheduleEndsAt { get; set; }
}
