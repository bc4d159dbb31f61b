/*
 * Plain request-body shapes for settings, dashboard widget and weather calls; they only hold
 * values and run no logic.
 */
namespace EvdeLia.Controllers;

public class TestEmailRequest
{
    public string? To { get; set; }
}
public class ThemeRequest
{
    public string? Scheme { get; set; }
}
public class BugReportRequest
{
    public bool Enabled { get; set; }
}

public class CreateDashboardWidgetRequest
{
    /// <summary>
    /// The null! only silences the nullability warning, so this stays null when a body omits it.
    /// </summary>
    public string WidgetType { get; set; } = null!;
    public int SensorId { get; set; }
    public int SensorChannelId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Initializers apply when a field is omitted: a widget then covers 24 hours and treats higher
    /// values as worse.
    /// </summary>
    public int Hours { get; set; } = 24;
    public int SortOrder { get; set; }
    public string? AccentColor { get; set; }
    public double? WarnThreshold { get; set; }
    public double? CriticalThreshold { get; set; }
    public bool HigherIsWorse { get; set; } = true;
}

public class WeatherFeedRequest
{
    public bool Feeds { get; set; }
}

public class WeatherSettingsRequest
{
    public double? KnownAltitudeMetres { get; set; }
}

/// <summary>
/// Every field is nullable, so a field left out of the body reads as null and can be told apart
/// from one that was sent.
/// </summary>
public class UpdateDashboardWidgetRequest
{
    public string? WidgetType { get; set; }
    public int? SensorId { get; set; }
    public int? SensorChannelId { get; set; }
    public string? Title { get; set; }
    public int? Hours { get; set; }
    public int? SortOrder { get; set; }
    public string? AccentColor { get; set; }
    public double? WarnThreshold { get; set; }
    public double? CriticalThreshold { get; set; }
    public bool? HigherIsWorse { get; set; }
}
