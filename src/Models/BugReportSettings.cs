/*
 * Holds an enabled flag and the UTC time it was last updated.
 */
namespace EvdeLia.Models;

public class BugReportSettings
{
    public int BugReportSettingsId { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
