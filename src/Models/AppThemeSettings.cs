/*
 * Holds a stored scheme name and the UTC time it was last updated.
 */
namespace EvdeLia.Models;

public class AppThemeSettings
{
    public int AppThemeSettingsId { get; set; }
    public string Scheme { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}
