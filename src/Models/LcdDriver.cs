namespace EvdeLia.Models;

/// <summary>
/// The display drivers the LCD builder supports; the values are what the firmware templates
/// switch on.
/// </summary>
public static class LcdDriver
{
    public const string SSD1306 = "SSD1306";
    public const string SH1106 = "SH1106";
    public const string ST7789 = "ST7789";
    public const string ST7735 = "ST7735";
    public const string ILI9341 = "ILI9341";
    public const string SSD1327 = "SSD1327";
    public const string MAX7219 = "MAX7219";

    public static readonly IReadOnlyList<string> All = new[] { SSD1306, SH1106, ST7789, ST7735, ILI9341, SSD1327, MAX7219 };

    /// <summary>Whether the driver's display is wired over SPI (otherwise I2C).</summary>
    public static bool IsSpi(string? driver) => driver is ST7789 or ST7735 or ILI9341 or MAX7219;

    /// <summary>Whether the driver's display is a colour TFT.</summary>
    public static bool IsColour(string? driver) => driver is ST7789 or ST7735 or ILI9341;

    /// <summary>The usual resolution of the driver's display, in pixels.</summary>
    public static (int Width, int Height) DefaultResolution(string? driver) => driver switch
    {
        ST7789 => (240, 135),
        ST7735 => (128, 160),
        ILI9341 => (320, 240),
        SSD1327 => (128, 128),
        MAX7219 => (32, 8),
        _ => (128, 64),
    };
}
