/*
 * One condition of an output trigger rule. It compares a sensor channel with an operator and a
 * numeric, second numeric, boolean or text value.
 */
namespace EvdeLia.Models;

public class OutputSensorTriggerCondition
{
    public int OutputSensorTriggerConditionId { get; set; }

    public int OutputSensorTriggerRuleId { get; set; }
    public OutputSensorTriggerRule? Rule { get; set; }

    public int SensorChannelId { get; set; }
    public SensorChannel? SensorChannel { get; set; }

    public string Operator { get; set; } = string.Empty;
    public double? NumericValue { get; set; }
    public double? SecondNumericValue { get; set; }
    public bool? BooleanValue { get; set; }
    public string? TextValue { get; set; }
    /// <summary>
    /// SortOrder orders the conditions within their rule.
    /// </summary>
    public int SortOrder { get; set; }
}
