namespace EvdeLia.Services;

/// <summary>
/// The colour schemes the settings page offers; each maps to a CSS class in app.css.
/// </summary>
public static class AppThemeSchemes
{
    public const string Default = "Purple";

    public static readonly IReadOnlyList<string> All = new[] { "Purple", "Blue", "Green", "Slate" };

    /// <summary>
    /// A known scheme in its canonical case, or the default for anything else.
    /// </summary>
    public static string Normalize(string? scheme) =>
        All.FirstOrDefault(s => string.Equals(s, scheme?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Default;

    public static string GetLabel(string? scheme) => Normalize(scheme);

    public static string GetCssClass(string? scheme) => "theme-" + Normalize(scheme).ToLowerInvariant();
}
