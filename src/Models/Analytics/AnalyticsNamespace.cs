namespace EvdeLia.Models.Analytics;

/// <summary>
/// Gives the EvdeLia.Models.Analytics namespace, which Services/IWeatherForecastService.cs names
/// in a using directive, a type to exist by. It holds nothing.
/// </summary>
internal static class AnalyticsNamespace
{
}
