using EvdeLia.Models.Analytics;

namespace EvdeLia.Services;

/// <summary>
/// One entry in <see cref="IWeatherForecastService.InspectSensors"/>'s output -
/// a caught-up sensor classified by what role (if any) it currently plays for
/// the Weather Forecast feature.
/// </summary>
/// <param name="SensorId">The sensor's DB id.</param>
/// <param name="AliasName">The sensor's human-readable alias.</param>
/// <param name="SensorTypeName">The sensor's channel-layout type name (matches <see cref="SensorTrainingChannels"/>'s keys).</param>
/// <param name="RoleName">
/// The sensor's persisted Weather Forecast role, or <c>null</c> when no role
/// is currently assigned (unset, or over the stricter fresh-start bar from a
/// pre-existing assignment inherited across an upgrade).
/// </param>
/// <param name="MatchingChannelKeys">
/// The <c>SensorTypeName</c> itself, plus every coarser-fallback alias bucket
/// whose key-set this sensor's type falls inside - i.e. every bucket that can
/// actually train this sensor's current data.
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
/// How close one (sensor, proposed-role) pair is to having enough collected
/// history to train a model good enough to be worth fanning out.
/// </summary>
/// <param name="PointsCollected">Rows currently in <c>PressureReadings</c> (UTC) for this sensor.</param>
/// <param name="PointsNeeded">
/// The freshness bar the caller asked about - the role's training profile's
/// own <c>RequiredPoints</c> (for per-sensor-type models), or the learner's
/// adaptive <c>MinimumHistoryRequiredPoints()</c> (for pooled/global models).
/// </param>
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
