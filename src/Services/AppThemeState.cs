namespace EvdeLia.Services;

/// <summary>
/// The colour scheme of one circuit; the layout re-renders on <see cref="OnChange"/>.
/// </summary>
public class AppThemeState
{
    public string Scheme { get; private set; } = AppThemeSchemes.Default;

    public string CssClass => AppThemeSchemes.GetCssClass(Scheme);

    public event Action? OnChange;

    public void SetScheme(string? scheme)
    {
        Scheme = AppThemeSchemes.Normalize(scheme);
        OnChange?.Invoke();
    }
}
