namespace EvdeLia.Models;

/// <summary>
/// A generated weather outlook.
/// </summary>
public class WeatherForecast
{
    public int WeatherForecastId { get; set; }
    public DateTime GeneratedAtUtc { get; set; }
    public int ForecastHorizonHours { get; set; }
    public string OutlookText { get; set; } = string.Empty;
    public double? PredictedPressureTrendHpa { get; set; }
    /// <summary>Fraction from 0 to 1.</summary>
    public double? ConfidenceScore { get; set; }
    /// <summary>Which model produced the forecast.</summary>
    public string ModelSource { get; set; } = string.Empty;
}
