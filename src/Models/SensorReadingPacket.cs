namespace EvdeLia.Models;

/// <summary>
/// One telemetry message of a sensor, holding its values.
/// </summary>
public class SensorReadingPacket
{
    public int SensorReadingPacketId { get; set; }
    public int BoardId { get; set; }
    public int SensorId { get; set; }
    public DateTime CapturedAtUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    public string RawPayloadJson { get; set; } = string.Empty;

    public List<SensorReadingValue> Values { get; set; } = new List<SensorReadingValue>();
}
