namespace EvdeLia.Models;

/// <summary>
/// The weather station's metrics; the declaration order is the card order.
/// </summary>
public enum WeatherMetric
{
    Pressure,
    Temperature,
    Humidity,
    WindSpeedKmh,
    WindDirection,
    PrecipitationMm,
    RainRateMmHr
}
