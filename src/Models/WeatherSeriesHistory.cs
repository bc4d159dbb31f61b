namespace EvdeLia.Models;

/// <summary>
/// The hourly-averaged history of one sensor channel for a weather metric (not stored).
/// </summary>
public class WeatherSeriesHistory
{
    public int SensorChannelId { get; set; }
    public string SensorName { get; set; } = string.Empty;
    /// <summary>Hourly averages in time order; Timestamp is the UTC start of the hour.</summary>
    public List<(DateTime Timestamp, double Value)> Points { get; set; } = new List<(DateTime Timestamp, double Value)>();
}
