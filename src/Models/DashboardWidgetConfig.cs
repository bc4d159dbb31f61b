namespace EvdeLia.Models;

/// <summary>
/// A dashboard widget showing one sensor channel.
/// </summary>
public class DashboardWidgetConfig
{
    public int DashboardWidgetConfigId { get; set; }

    public int SensorId { get; set; }
    public Sensor? Sensor { get; set; }

    public int SensorChannelId { get; set; }
    public SensorChannel? Channel { get; set; }

    /// <summary>One of the <see cref="Models.WidgetType"/> constants.</summary>
    public string WidgetType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>History window of chart widgets.</summary>
    public int Hours { get; set; }
    public int SortOrder { get; set; }
    public string AccentColor { get; set; } = string.Empty;
    public double? WarnThreshold { get; set; }
    public double? CriticalThreshold { get; set; }
    public bool HigherIsWorse { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
