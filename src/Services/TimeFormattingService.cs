namespace EvdeLia.Services;

/// <summary>
/// Formats stored UTC times in UTC or in the server's local time, as the time display mode says.
/// </summary>
public class TimeFormattingService
{
    private readonly TimeDisplayState _timeDisplay;

    public TimeFormattingService(TimeDisplayState timeDisplay)
    {
        _timeDisplay = timeDisplay;
    }

    public string Suffix => _timeDisplay.IsUtc ? " UTC" : string.Empty;

    public string Format(DateTime utcValue, string format)
    {
        // Values read back from the database may carry no kind; they are all stored as UTC.
        var utc = utcValue.Kind == DateTimeKind.Utc ? utcValue : DateTime.SpecifyKind(utcValue, DateTimeKind.Utc);
        return (_timeDisplay.IsUtc ? utc : utc.ToLocalTime()).ToString(format);
    }

    public string Format(DateTime? utcValue, string format, string fallback) =>
        utcValue.HasValue ? Format(utcValue.Value, format) : fallback;
}
