/*
 * Holds a display mode name and the UTC time it was last updated.
 */
namespace EvdeLia.Models;

public class TimeDisplaySettings
{
    public int TimeDisplaySettingsId { get; set; }
    public string Mode { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}
