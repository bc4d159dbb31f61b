namespace EvdeLia.Models;

/// <summary>
/// One server-side firmware build of a board.
/// </summary>
public class EspFirmwareBuild
{
    public int EspFirmwareBuildId { get; set; }

    public int BoardId { get; set; }
    public BoardDevice? Board { get; set; }

    /// <summary>For example "Queued", "Success", "Failed" or "Cancelled".</summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>What caused the build, for example "ManualSync".</summary>
    public string Trigger { get; set; } = string.Empty;
    public string TriggerDescription { get; set; } = string.Empty;
    public string BuildLog { get; set; } = string.Empty;

    public DateTime QueuedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public double TotalSeconds { get; set; }

    public long CompiledBinBytes { get; set; }
    public string PushedToIpAddress { get; set; } = string.Empty;
}
