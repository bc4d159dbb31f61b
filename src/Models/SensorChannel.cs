namespace EvdeLia.Models;

/// <summary>
/// One value a sensor reports (or the server derives), such as "temperature".
/// </summary>
public class SensorChannel
{
    public int SensorChannelId { get; set; }

    public int SensorId { get; set; }
    public Sensor? Sensor { get; set; }

    /// <summary>The library template this channel was copied from; 0 for server-derived channels.</summary>
    public int SensorTypeChannelId { get; set; }

    public string ChannelKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>"Number", "Boolean" or "Text".</summary>
    public string DataType { get; set; } = string.Empty;
    public string? Unit { get; set; }
    public int? DecimalPlaces { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsTriggerable { get; set; }
    public bool IsServerDerived { get; set; }
    public string DerivedFromChannelKey { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
