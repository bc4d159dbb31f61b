namespace EvdeLia.Models;

/// <summary>
/// One row of a board's display.
/// </summary>
public class BoardLcdContentSlot
{
    public int BoardLcdContentSlotId { get; set; }

    public int BoardLcdConfigId { get; set; }
    public BoardLcdConfig? LcdConfig { get; set; }

    /// <summary>0-based row position.</summary>
    public int SlotIndex { get; set; }
    /// <summary>One of <see cref="LcdSlotContent.All"/>.</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>The channel shown by a SensorReading slot; null for other slot types.</summary>
    public int? SensorChannelId { get; set; }
    public SensorChannel? SensorChannel { get; set; }

    /// <summary>The text of a CustomText slot.</summary>
    public string CustomText { get; set; } = string.Empty;
    /// <summary>Optional label printed before a sensor reading.</summary>
    public string Label { get; set; } = string.Empty;
}
