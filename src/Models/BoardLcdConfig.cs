namespace EvdeLia.Models;

/// <summary>
/// The optional display of a board (1:1 with BoardDevice); its rows are in ContentSlots.
/// </summary>
public class BoardLcdConfig
{
    public int BoardLcdConfigId { get; set; }

    public int BoardId { get; set; }
    public BoardDevice? Board { get; set; }

    public bool IsEnabled { get; set; }
    /// <summary>One of <see cref="LcdDriver.All"/>.</summary>
    public string Driver { get; set; } = string.Empty;
    /// <summary>"I2C" or "SPI".</summary>
    public string ConnectionType { get; set; } = string.Empty;

    public int? SpiCsPin { get; set; }
    public int? SpiDcPin { get; set; }
    public int? SpiRstPin { get; set; }
    public int? SpiSclPin { get; set; }
    public int? SpiMosiPin { get; set; }

    public int? I2cSdaPin { get; set; }
    public int? I2cSclPin { get; set; }
    public int I2cAddress { get; set; }

    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    /// <summary>Degrees: 0, 90, 180 or 270.</summary>
    public int Rotation { get; set; }
    /// <summary>"Dark" or "Light" (colour displays).</summary>
    public string Theme { get; set; } = string.Empty;
    public int RefreshRateMs { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public List<BoardLcdContentSlot> ContentSlots { get; set; } = new List<BoardLcdContentSlot>();
}
