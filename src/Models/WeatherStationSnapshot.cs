namespace EvdeLia.Models;

/// <summary>
/// The weather station dashboard's current state, built by WeatherStationService (not stored).
/// </summary>
public class WeatherStationSnapshot
{
    public double? KnownAltitudeMetres { get; set; }
    /// <summary>Whether any enabled sensor feeds the weather station.</summary>
    public bool HasAnySensors { get; set; }
    public List<string> ConfiguredSensorTypeNames { get; set; } = new List<string>();
    /// <summary>One group per metric that has at least one source, in <see cref="WeatherMetric"/> order.</summary>
    public List<WeatherMetricGroup> MetricGroups { get; set; } = new List<WeatherMetricGroup>();
}
