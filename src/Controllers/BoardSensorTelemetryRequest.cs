using System.Text.Json;

namespace EvdeLia.Controllers;

/// <summary>
/// Telemetry a board sends: per-sensor values in <see cref="Sensors"/>, or board-level values keyed by channel.
/// The board is named by any of Board, RoleId or BoardId (all the role id).
/// </summary>
public class BoardSensorTelemetryRequest
{
    public int Board { get; set; }
    public int RoleId { get; set; }
    public int BoardId { get; set; }
    public DateTime? CapturedAtUtc { get; set; }
    public List<BoardSensorTelemetryItem>? Sensors { get; set; }
    public Dictionary<string, JsonElement>? Values { get; set; }
}

public class BoardSensorTelemetryItem
{
    public int LocalSensorNo { get; set; }
    public int SensorNo { get; set; }
    public Dictionary<string, JsonElement>? Values { get; set; }
}
