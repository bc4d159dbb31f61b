/*
 * Describes a board model: its build target, GPIO range, reserved pins, default I2C pins,
 * capabilities, note and display order.
 */
namespace EvdeLia.Models;

/// <summary>
/// An ESP32 board model the firmware can be built for.
/// </summary>
public class BoardVariant
{
    public int BoardVariantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Fqbn { get; set; } = string.Empty;
    public int GpioMin { get; set; }
    public int GpioMax { get; set; }
    /// <summary>
    /// Comma-separated pin numbers, such as "6,7,8,9,10,11" for the seeded ESP32 Dev Module.
    /// </summary>
    public string ReservedGpiosCsv { get; set; } = string.Empty;
    public int DefaultSdaPin { get; set; }
    public int DefaultSclPin { get; set; }
    public bool HasWifi { get; set; }
    public bool HasBluetooth { get; set; }
    public bool HasCamera { get; set; }
    public bool HasPsram { get; set; }
    public bool WifiIncompatible { get; set; }
    public string CompatibilityNote { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public int SortOrder { get; set; }
}
