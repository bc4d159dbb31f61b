namespace EvdeLia.Models;

/// <summary>
/// Records that a schedule fired at a given time, so the same fire is not repeated. The key
/// (ScheduleId, TriggerTime, TriggerType) is configured in AppDbContext.
/// </summary>
public class FiredTrigger
{
    public int ScheduleId { get; set; }
    /// <summary>The scheduled fire time (UTC).</summary>
    public DateTime TriggerTime { get; set; }
    /// <summary>The switching direction, "On" or "Off".</summary>
    public string TriggerType { get; set; } = string.Empty;
    /// <summary>When the fire was recorded (UTC).</summary>
    public DateTime FiredAt { get; set; }
}
