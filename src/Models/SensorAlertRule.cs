namespace EvdeLia.Models;

/// <summary>
/// An e-mail alert raised when its sensor conditions hold, optionally limited to a schedule window.
/// </summary>
public class SensorAlertRule
{
    public int SensorAlertRuleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    /// <summary>"All" or "Any" of the conditions.</summary>
    public string MatchMode { get; set; } = string.Empty;
    /// <summary>"Email".</summary>
    public string AlertType { get; set; } = string.Empty;
    public string EmailTo { get; set; } = string.Empty;
    public string EmailSubject { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int CooldownSeconds { get; set; }
    public int WarmUpSeconds { get; set; }

    /// <summary>Comma-separated day names; null for every day.</summary>
    public string? RestrictDaysOfWeek { get; set; }
    public int? RestrictDayOfMonthStart { get; set; }
    public int? RestrictDayOfMonthEnd { get; set; }
    public int? RestrictMonthStart { get; set; }
    public int? RestrictMonthEnd { get; set; }
    /// <summary>Times of day as sent by the browser's time input ("HH:mm").</summary>
    public string? RestrictTimeStart { get; set; }
    public string? RestrictTimeEnd { get; set; }

    public bool IsCurrentlyActive { get; set; }
    public DateTime? LastConditionChangedAtUtc { get; set; }
    public DateTime? LastTriggeredAtUtc { get; set; }
    public string LastSendResult { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }

    public List<SensorAlertCondition> Conditions { get; set; } = new List<SensorAlertCondition>();
}
