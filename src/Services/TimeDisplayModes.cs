namespace EvdeLia.Services;

/// <summary>
/// Whether times are shown in UTC or in the server's local time zone.
/// </summary>
public static class TimeDisplayModes
{
    public const string ServerLocal = "ServerLocal";
    public const string Utc = "Utc";

    public static readonly IReadOnlyList<string> All = new[] { ServerLocal, Utc };

    public static string Normalize(string? mode) =>
        string.Equals(mode?.Trim(), Utc, StringComparison.OrdinalIgnoreCase) ? Utc : ServerLocal;

    public static string GetLabel(string? mode) => Normalize(mode) == Utc ? "UTC" : "Server Time";
}
