namespace EvdeLia.Models;

/// <summary>
/// A channel template of a sensor type, copied to SensorChannel when a sensor is added.
/// </summary>
public class SensorTypeChannel
{
    public int SensorTypeChannelId { get; set; }
    public int SensorTypeId { get; set; }
    public string ChannelKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>"Number", "Boolean" or "Text".</summary>
    public string DataType { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public int? DecimalPlaces { get; set; }
    public bool IsTriggerable { get; set; }
    public bool IsDefaultEnabled { get; set; }
    public int SortOrder { get; set; }
}
