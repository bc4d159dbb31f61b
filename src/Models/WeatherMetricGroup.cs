namespace EvdeLia.Models;

/// <summary>
/// One weather metric with the sensor channels that report it (not stored).
/// </summary>
public class WeatherMetricGroup
{
    public WeatherMetric Metric { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public List<WeatherMetricSource> Sources { get; set; } = new List<WeatherMetricSource>();

    /// <summary>
    /// The average of the sources' current numeric values; null when no source has one.
    /// </summary>
    public double? AverageValue
    {
        get
        {
            var values = Sources.Where(s => s.CurrentValue.HasValue).Select(s => s.CurrentValue!.Value).ToList();
            return values.Count == 0 ? null : values.Average();
        }
    }
}
