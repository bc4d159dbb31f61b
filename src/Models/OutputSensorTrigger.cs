namespace EvdeLia.Models;

/// <summary>
/// Legacy single-condition output trigger, superseded by OutputSensorTriggerRule; the table is
/// kept for rules that still point at their legacy row.
/// </summary>
public class OutputSensorTrigger
{
    public int OutputSensorTriggerId { get; set; }
}
