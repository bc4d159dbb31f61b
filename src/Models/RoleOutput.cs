using System.ComponentModel.DataAnnotations;

namespace EvdeLia.Models;

/// <summary>
/// A GPIO output (relay, PWM, ...) of a role's board; LocalOutputNo is unique per role.
/// </summary>
public class RoleOutput
{
    [Key]
    public int OutputId { get; set; }

    public int RoleId { get; set; }
    public Role? Role { get; set; }

    public int LocalOutputNo { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>"Relay", "PWM" or "Sensor". The add-output page shows "Relay" first and saves an untouched type as is.</summary>
    public string Type { get; set; } = "Relay";
    public int GpioPin { get; set; }
    /// <summary>On (true) or off.</summary>
    public bool Status { get; set; }
    public bool IsActiveLow { get; set; }
    public DateTime LastStatusWrittenAt { get; set; }
}
