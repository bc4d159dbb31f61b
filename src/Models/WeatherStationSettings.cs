namespace EvdeLia.Models;

public class WeatherStationSettings
{
    public int WeatherStationSettingsId { get; set; }
    /// <summary>Station altitude used to reduce pressure to sea level; null when unknown.</summary>
    public double? KnownAltitudeMetres { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
