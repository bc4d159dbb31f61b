namespace EvdeLia.Models;

/// <summary>
/// Tracks the install of one package on one board.
/// </summary>
public class BoardPackageInstall
{
    public int BoardPackageInstallId { get; set; }

    public int EspPackageId { get; set; }
    public EspPackage Package { get; set; } = null!;

    public int BoardId { get; set; }
    public BoardDevice? Board { get; set; }

    /// <summary>"Pending", then "Pushed", then "Acknowledged".</summary>
    public string Status { get; set; } = string.Empty;
    public DateTime PushedAtUtc { get; set; }
    public DateTime AcknowledgedAtUtc { get; set; }
}
