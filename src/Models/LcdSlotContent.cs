namespace EvdeLia.Models;

/// <summary>
/// The content types of an LCD row (<see cref="BoardLcdContentSlot.ContentType"/>); the values are
/// what the firmware template and the LCD builder page compare against.
/// </summary>
public static class LcdSlotContent
{
    public const string Empty = "Empty";
    public const string Clock = "Clock";
    public const string Date = "Date";
    public const string SensorReading = "SensorReading";
    public const string CustomText = "CustomText";
    public const string BoardInfo = "BoardInfo";
    public const string WifiInfo = "WifiInfo";
    public const string ServerStatus = "ServerStatus";
    public const string RelayStates = "RelayStates";

    public static readonly IReadOnlyList<string> All = new[] { Empty, Clock, Date, SensorReading, CustomText, BoardInfo, WifiInfo, ServerStatus, RelayStates };
}
