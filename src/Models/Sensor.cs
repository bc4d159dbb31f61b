/*
 * A sensor of a board. It stores its type, pin configuration, polling and retention settings, and
 * reading times, and owns its channels and optional derived config.
 */
namespace EvdeLia.Models;

/// <summary>
/// A physical sensor wired to a board; LocalSensorNo is unique per board.
/// </summary>
public class Sensor
{
    public int SensorId { get; set; }

    public int BoardId { get; set; }
    public BoardDevice? Board { get; set; }

    public int SensorTypeId { get; set; }
    public SensorType? SensorType { get; set; }

    /// <summary>
    /// The firmware build loads the enabled sensors of a board ordered by this number.
    /// </summary>
    public int LocalSensorNo { get; set; }
    public string AliasName { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// PinConfigJson is non-nullable with an empty default, while the matching request members are
    /// nullable.
    /// </summary>
    public string PinConfigJson { get; set; } = string.Empty;
    public int PollIntervalSeconds { get; set; }
    public int RetentionDays { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime? LastReadingAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public List<SensorChannel> Channels { get; set; } = new List<SensorChannel>();
    public SensorDerivedConfig? DerivedConfig { get; set; }
}
