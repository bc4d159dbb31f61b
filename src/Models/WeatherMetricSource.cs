namespace EvdeLia.Models;

/// <summary>
/// One sensor channel's latest value for a weather metric, with its changes over time (not stored).
/// </summary>
public class WeatherMetricSource
{
    public int SensorId { get; set; }
    public int SensorChannelId { get; set; }
    public string SensorName { get; set; } = string.Empty;
    public string ChannelKey { get; set; } = string.Empty;

    public double? CurrentValue { get; set; }
    public string? CurrentTextValue { get; set; }
    public DateTime? CurrentAtUtc { get; set; }

    /// <summary>Change since 24 hours, 3 days, 7 days and 30 days ago; null when no reading that old exists.</summary>
    public double? Delta24h { get; set; }
    public double? Delta3d { get; set; }
    public double? Delta7d { get; set; }
    public double? Delta1mo { get; set; }
}
