namespace EvdeLia.Models;

/// <summary>
/// Switches an output when its sensor conditions hold.
/// </summary>
public class OutputSensorTriggerRule
{
    public int OutputSensorTriggerRuleId { get; set; }

    public int OutputId { get; set; }
    public RoleOutput? Output { get; set; }

    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    /// <summary>"All" or "Any" of the conditions.</summary>
    public string MatchMode { get; set; } = string.Empty;
    /// <summary>For example "TurnOn".</summary>
    public string Action { get; set; } = string.Empty;
    /// <summary>For example "LiveCondition".</summary>
    public string TriggerMode { get; set; } = string.Empty;
    public int CooldownSeconds { get; set; }
    public bool IsCurrentlyActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>The legacy OutputSensorTrigger row this rule was migrated from, if any.</summary>
    public int? LegacyOutputSensorTriggerId { get; set; }

    public List<OutputSensorTriggerCondition> Conditions { get; set; } = new List<OutputSensorTriggerCondition>();
}
