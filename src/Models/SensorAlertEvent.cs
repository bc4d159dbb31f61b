namespace EvdeLia.Models;

/// <summary>
/// A record of one alert that fired.
/// </summary>
public class SensorAlertEvent
{
    public int SensorAlertEventId { get; set; }

    public int SensorAlertRuleId { get; set; }
    public SensorAlertRule? Rule { get; set; }

    public DateTime TriggeredAtUtc { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool WasEmailSent { get; set; }
    public string EmailResult { get; set; } = string.Empty;
}
