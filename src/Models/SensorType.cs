namespace EvdeLia.Models;

/// <summary>
/// A sensor model of the sensor library, with its channel templates.
/// </summary>
public class SensorType
{
    public int SensorTypeId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int DefaultPollSeconds { get; set; }
    /// <summary>JSON array of Arduino library names.</summary>
    public string RequiredLibrariesJson { get; set; } = string.Empty;
    /// <summary>JSON object describing the GPIO pins the sensor needs.</summary>
    public string GpioPinSchemaJson { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime CreatedAtUtc { get; set; }

    public List<SensorTypeChannel> Channels { get; set; } = new List<SensorTypeChannel>();
}
