namespace EvdeLia.Models;

/// <summary>
/// A sensor condition that must hold for a schedule to switch its output.
/// </summary>
public class ScheduleSensorCondition
{
    public int ScheduleSensorConditionId { get; set; }

    public int ScheduleId { get; set; }

    public int SensorChannelId { get; set; }
    public SensorChannel? SensorChannel { get; set; }

    public string Operator { get; set; } = string.Empty;
    public double? NumericValue { get; set; }
    public double? SecondNumericValue { get; set; }
    public bool? BooleanValue { get; set; }
    public string? TextValue { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
