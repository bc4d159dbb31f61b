namespace EvdeLia.Models;

/// <summary>
/// An automation role: one board with its outputs, schedules and camera feeds.
/// </summary>
public class Role
{
    public int RoleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>"Online" or "Offline", set from board heartbeats.</summary>
    public string Status { get; set; } = string.Empty;
    public bool EmailNotificationsEnabled { get; set; }
    public string LastEmailAlertStatus { get; set; } = string.Empty;

    public List<RoleOutput> Outputs { get; set; } = new List<RoleOutput>();
}
