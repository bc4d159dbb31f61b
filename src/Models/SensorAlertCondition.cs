/*
 * One condition of a sensor alert rule. Apart from the rule link, its members match
 * OutputSensorTriggerCondition.
 */
namespace EvdeLia.Models;

public class SensorAlertCondition
{
    public int SensorAlertConditionId { get; set; }

    public int SensorAlertRuleId { get; set; }
    public SensorAlertRule? Rule { get; set; }

    public int SensorChannelId { get; set; }
    public SensorChannel? SensorChannel { get; set; }

    public string Operator { get; set; } = string.Empty;
    public double? NumericValue { get; set; }
    public double? SecondNumericValue { get; set; }
    public bool? BooleanValue { get; set; }
    public string? TextValue { get; set; }
    public int SortOrder { get; set; }
}
