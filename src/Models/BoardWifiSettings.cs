namespace EvdeLia.Models;

/// <summary>
/// The WiFi credentials written into generated board firmware.
/// </summary>
public class BoardWifiSettings
{
    public int BoardWifiSettingsId { get; set; }
    public string Ssid { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}
