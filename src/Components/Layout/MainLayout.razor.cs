/*
 * Layout that reads the stored theme scheme and time display mode when it initializes, using
 * defaults if no row exists or the query throws, and re-renders whenever either shared state
 * object raises OnChange. A one-second timer refreshes the current UTC time and re-renders through
 * InvokeAsync, because timer callbacks run off the component's dispatcher. Dispose stops the timer
 * and unsubscribes both handlers.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Layout;

[Authorize]
public partial class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private AppThemeState ThemeState { get; set; } = default!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
    [Inject] private TimeDisplayState TimeMode { get; set; } = default!;
    [Inject] private TimeFormattingService TimeFormat { get; set; } = default!;
    private DateTime currentAppTimeUtc = DateTime.UtcNow;
    private System.Threading.Timer? timer;

    protected override async Task OnInitializedAsync()
    {
        currentAppTimeUtc = DateTime.UtcNow;

        ThemeState.OnChange += HandleDisplayStateChanged;
        TimeMode.OnChange += HandleDisplayStateChanged;

        await LoadThemeAsync();
        await LoadTimeDisplayModeAsync();

        // A due time of zero fires the first tick at once, then every second until Dispose.
        timer = new System.Threading.Timer(async _ =>
        {
            currentAppTimeUtc = DateTime.UtcNow;
            await InvokeAsync(StateHasChanged);
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }
    private async Task LoadThemeAsync()
    {
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            // Takes an arbitrary first row, since there is no ordering, so only one settings row
            // is expected.
            var saved = await db.AppThemeSettings
                .AsNoTracking()
                .FirstOrDefaultAsync();

            ThemeState.SetScheme(saved?.Scheme ?? AppThemeSchemes.Default);
        }
        catch
        {
            ThemeState.SetScheme(AppThemeSchemes.Default);
        }
    }
    private async Task LoadTimeDisplayModeAsync()
    {
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var setting = await db.TimeDisplaySettings
                .AsNoTracking()
                .FirstOrDefaultAsync();

            TimeMode.SetMode(setting?.Mode ?? TimeDisplayModes.ServerLocal);
        }
        catch
        {
            TimeMode.SetMode(TimeDisplayModes.ServerLocal);
        }
    }
    private void HandleDisplayStateChanged()
    {
        // The event handler is synchronous, so the render task is discarded rather than awaited.
        _ = InvokeAsync(StateHasChanged);
    }
    public void Dispose()
    {
        timer?.Dispose();
        // Without unsubscribing, the state objects would keep calling into this disposed layout.
        ThemeState.OnChange -= HandleDisplayStateChanged;
        TimeMode.OnChange -= HandleDisplayStateChanged;
    }
}
