namespace EvdeLia.Models;

/// <summary>
/// The sensor configuration (sensor_config.json) pushed to a board over the air (1:1 with BoardDevice).
/// </summary>
public class BoardSensorConfig
{
    public int BoardSensorConfigId { get; set; }

    public int BoardId { get; set; }
    public BoardDevice? Board { get; set; }

    /// <summary>JSON array of the board's sensor configurations.</summary>
    public string ConfigJson { get; set; } = string.Empty;
    public int ConfigVersion { get; set; }
    public DateTime PushedAtUtc { get; set; }
    public DateTime? AcknowledgedAtUtc { get; set; }
    public string AcknowledgedFirmwareVersion { get; set; } = string.Empty;
}
