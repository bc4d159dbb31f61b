/*
 * A board row tied to a role. It stores network state, Wi-Fi static IP settings, the display flag
 * and firmware build state, and links optionally to a board variant and to its display and sensor
 * configs.
 */
using System.ComponentModel.DataAnnotations;

namespace EvdeLia.Models;

/// <summary>
/// The ESP32 board of a role (at most one per role).
/// </summary>
public class BoardDevice
{
    [Key]
    public int BoardId { get; set; }

    public int RoleId { get; set; }
    public Role? Role { get; set; }

    public string DeviceName { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public bool IsOnline { get; set; }
    public DateTime LastSeen { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? FirmwareVersion { get; set; }

    public int? BoardVariantId { get; set; }
    public BoardVariant? BoardVariant { get; set; }

    /// <summary>
    /// The default of 1000 applies to new rows created in code.
    /// </summary>
    public int OutputPollMs { get; set; } = 1000;

    public bool WifiStaticIpEnabled { get; set; }
    public string? WifiStaticIp { get; set; }
    public string? WifiGateway { get; set; }
    public string? WifiSubnet { get; set; }

    public bool LcdEnabled { get; set; }

    /// <summary>
    /// Set when a firmware build is queued and recomputed from the board's unfinished builds after
    /// each build run or cancel.
    /// </summary>
    public bool PendingFirmwareBuild { get; set; }
    /// <summary>
    /// Set to the build id after a successful push. It stays 0 until a build succeeds.
    /// </summary>
    public int LastSuccessfulBuildId { get; set; }

    public BoardLcdConfig? LcdConfig { get; set; }
    public BoardSensorConfig? SensorConfig { get; set; }
}
