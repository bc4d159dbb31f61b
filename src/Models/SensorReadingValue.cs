namespace EvdeLia.Models;

/// <summary>
/// One channel's value within a reading packet; which value field is set depends on the channel's DataType.
/// </summary>
public class SensorReadingValue
{
    public int SensorReadingValueId { get; set; }

    public int SensorReadingPacketId { get; set; }
    public SensorReadingPacket? SensorReadingPacket { get; set; }

    public int SensorChannelId { get; set; }
    public SensorChannel? SensorChannel { get; set; }

    public double? NumericValue { get; set; }
    public bool? BooleanValue { get; set; }
    public string TextValue { get; set; } = string.Empty;
    public DateTime CapturedAtUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
}
