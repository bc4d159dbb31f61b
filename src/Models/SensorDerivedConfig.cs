namespace EvdeLia.Models;

/// <summary>
/// How the server interprets a sensor's raw values (1:1 with Sensor).
/// </summary>
public class SensorDerivedConfig
{
    public int SensorDerivedConfigId { get; set; }

    public int SensorId { get; set; }
    public Sensor? Sensor { get; set; }

    /// <summary>"RawOnly", "WaterTank" or "BarometricStation".</summary>
    public string Purpose { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public double? EmptyDistanceCm { get; set; }
    public double? FullDistanceCm { get; set; }
    public bool FeedsWeatherStation { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
