namespace EvdeLia.Services;

/// <summary>
/// The time display mode of one circuit; the layout re-renders on <see cref="OnChange"/>.
/// </summary>
public class TimeDisplayState
{
    public string Mode { get; private set; } = TimeDisplayModes.ServerLocal;

    public bool IsUtc => Mode == TimeDisplayModes.Utc;

    public event Action? OnChange;

    public void SetMode(string? mode)
    {
        Mode = TimeDisplayModes.Normalize(mode);
        OnChange?.Invoke();
    }
}
