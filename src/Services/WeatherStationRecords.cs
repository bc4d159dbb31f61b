namespace EvdeLia.Services;

/// <summary>
/// One entry in <see cref="WeatherStationService.GetEligibleSensorsAsync"/>'s output -
/// an enabled sensor with at least one enabled channel that the weather station can use.
/// </summary>
/// <param name="SensorId">The sensor's DB id.</param>
/// <param name="AliasName">The sensor's human-readable alias.</param>
/// <param name="SensorTypeName">The sensor's type name.</param>
/// <param name="RoleName">The name of the role whose board the sensor is on, or empty when there is none.</param>
/// <param name="MatchingChannelKeys">
/// The sensor's enabled channel keys that are among
/// <see cref="SensorDerivedTelemetryService.WeatherRelevantChannelKeys"/>.
/// </param>
/// <param name="FeedsWeatherStation">Whether <c>FeedsWeatherStation</c> is currently true for this sensor.</param>
public sealed record WeatherEligibleSensor(
    int SensorId,
    string AliasName,
    string SensorTypeName,
    string? RoleName,
    string[] MatchingChannelKeys,
    bool FeedsWeatherStation);

/// <summary>
/// How close the weather station's pressure history is to having enough points
/// for <see cref="WeatherPredictionWorker"/> to make a forecast.
/// </summary>
/// <param name="PointsCollected">Hourly pressure points (UTC) in the station's forecast history.</param>
/// <param name="PointsNeeded"><see cref="WeatherStationService.MinForecastHistoryPoints"/>.</param>
/// <param name="OldestPointUtc">Earliest row in the window, or <c>null</c> when empty.</param>
/// <param name="LatestPointUtc">Latest row in the window, or <c>null</c> when empty.</param>
public sealed record WeatherForecastReadiness(
    int PointsCollected,
    int PointsNeeded,
    DateTime? OldestPointUtc,
    DateTime? LatestPointUtc)
{
    /// <summary>
    /// Collected / needed, capped at 1; 1 when nothing is needed.
    /// </summary>
    public double FractionComplete =>
        PointsNeeded != 0 ? Math.Min(1d, (double)PointsCollected / PointsNeeded) : 1d;

    /// <summary>True when <c>PointsCollected >= PointsNeeded</c>.</summary>
    public bool IsReady => PointsCollected >= PointsNeeded;
}
