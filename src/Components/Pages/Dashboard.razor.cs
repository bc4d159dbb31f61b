/*
 * Loads enabled sensors and the stored widget configs, turns each config into an in-memory widget
 * and fetches its data. Gauges and value cards get the latest value and a recent range; charts get
 * the points in a time window. Charts are drawn through JS interop after render and then updated
 * in place when the widget's timer or the realtime hub triggers a reload. Add, edit, remove and
 * drag-reorder change both the in-memory list and the stored configs. Each widget owns one timer
 * keyed by its config id, and Dispose stops all timers and the hub.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvdeLia.Components.Pages
{
    // Build your own dashboard: pick any sensor channel and show it as a Line/Bar Chart (historical)
    // or a Gauge / Value Card (live). The widget set is saved to the DB, so the same dashboard is
    // reused across restarts.
    [Authorize]
    public partial class Dashboard : IDisposable
    {
        [Inject] private TimeFormattingService TimeFormat { get; set; }
        [Inject] private NavigationManager Nav { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; }

        /// <summary>
        /// Preset accent colours; the first equals the default accent that new widgets get.
        /// </summary>
        private static readonly string[] ColorPresets = new[] { "#0d6efd", "#198754", "#dc3545", "#fd7e14", "#6f42c1", "#20c997", "#d63384" };

        /// <summary>
        /// In-memory widget that combines its stored config, display details copied from the sensor
        /// and channel, and changing load state. Edits and reorders update both this object and the
        /// config row.
        /// </summary>
        private sealed class DashboardWidget
        {
            /// <summary>
            /// Primary key of the stored config. It also keys the refresh timer and makes the
            /// canvas id unique.
            /// </summary>
            public int ConfigId { get; set; }
            public string CanvasId { get; set; } = "";
            public int SensorId { get; set; }
            public string SensorName { get; set; } = "";
            public int ChannelId { get; set; }
            public string ChannelName { get; set; } = "";
            public string? Unit { get; set; }
            public int? DecimalPlaces { get; set; }

            /// <summary>
            /// One of the WidgetType constants. Gauges and value cards show live values; the two
            /// chart types show history over Hours.
            /// </summary>
            public string Type { get; set; } = WidgetType.LineChart;
            public int Hours { get; set; } = 24;
            public int SortOrder { get; set; }

            // Per-widget styling/thresholds.
            public string Title { get; set; } = "";
            /// <summary>
            /// Used as is when no warn threshold is set, and by the charts.
            /// </summary>
            public string AccentColor { get; set; } = "#0d6efd";
            public double? WarnThreshold { get; set; }
            public double? CriticalThreshold { get; set; }
            /// <summary>
            /// True means values at or above a threshold are bad; false means values at or below
            /// it.
            /// </summary>
            public bool HigherIsWorse { get; set; } = true;

            // ---- live data state ----
            public bool IsLoading { get; set; }
            /// <summary>
            /// Guards LoadWidgetData against overlap: a call that arrives while one is already
            /// running for this widget returns immediately.
            /// </summary>
            public bool IsBusy { get; set; }
            /// <summary>
            /// False until a load succeeds. While it is false, the next load counts as a first
            /// load: it shows the spinner and surfaces errors.
            /// </summary>
            public bool HasLoadedOnce { get; set; }
            /// <summary>
            /// True once the chart exists on the client for CanvasId; false means
            /// OnAfterRenderAsync draws it from scratch.
            /// </summary>
            public bool ChartRendered { get; set; }
            public string? LoadError { get; set; }
            public DateTime? LastLoadedTimestampUtc { get; set; } // incremental-load cursor for charts
            public double? LiveValue { get; set; }
            public DateTime? LiveReadingTime { get; set; }
            /// <summary>
            /// Range of the gauge scale, recomputed from recent readings on every gauge load.
            /// </summary>
            public double GaugeMin { get; set; }
            public double GaugeMax { get; set; } = 100;
            /// <summary>
            /// Kept in time order, limited to the window and to at most HistoricalPointsCap points.
            /// </summary>
            public List<ChartPoint> HistoricalPoints { get; set; } = new();
        }

        private sealed class ChartPoint
        {
            public DateTime TimestampUtc { get; set; }
            public double Value { get; set; }
        }

        private List<Sensor> allSensors = new();
        private bool isLoading = true;
        private List<DashboardWidget> widgets = new();
        /// <summary>
        /// One timer per widget, keyed by ConfigId; StartAutoRefresh disposes an existing entry
        /// before replacing it.
        /// </summary>
        private readonly Dictionary<int, Timer> _timers = new();
        /// <summary>
        /// Set by Dispose and read once, after the initial loads.
        /// </summary>
        private bool _disposed;

        // Add-widget form state
        private bool showAddWidget;
        private int newWidgetSensorId;
        private int newWidgetChannelId;
        private string newWidgetType = WidgetType.LineChart;
        private int newWidgetHours = 24;
        private string newWidgetTitle = string.Empty;
        private string newWidgetAccentColor = "#0d6efd";
        private double? newWidgetWarnThreshold;
        private double? newWidgetCriticalThreshold;
        private bool newWidgetHigherIsWorse = true;
        private int? editingConfigId; // non-null while the add-widget box is being used to edit an existing widget
        /// <summary>
        /// The sensor chosen in the editor, whose channels are offered for the widget; replaced
        /// whenever the sensor changes.
        /// </summary>
        private Sensor? selectedSensor;

        // Realtime updates (same service the rest of the app uses)
        private HubConnection? _hubConnection;

        // Local drag-and-drop reorder. Dragging only mutates the in-memory list (no DB write), so the
        // card under the cursor stays in place instead of snapping around mid-drag; the new order is
        // persisted once, on drop.
        private DashboardWidget? draggedWidget;

        /// <summary>
        /// Only enabled sensors are loaded. A stored config whose sensor is disabled or deleted, or
        /// whose channel no longer exists, is skipped and shown nowhere, though its row stays in
        /// the database. Configs are ordered by SortOrder, with the id breaking ties.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            allSensors = await db.Sensors
                .Include(s => s.Board)
                .Include(s => s.Channels)
                .Where(s => s.IsEnabled)
                .OrderBy(s => s.Board.DeviceName)
                .ThenBy(s => s.AliasName)
                .ToListAsync();

            var configs = await db.DashboardWidgetConfigs
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.DashboardWidgetConfigId)
                .ToListAsync();

            foreach (var config in configs)
            {
                var sensor = allSensors.FirstOrDefault(s => s.SensorId == config.SensorId);
                var channel = sensor?.Channels.FirstOrDefault(c => c.SensorChannelId == config.SensorChannelId);
                if (sensor == null || channel == null)
                    continue;

                widgets.Add(new DashboardWidget
                {
                    ConfigId = config.DashboardWidgetConfigId,
                    CanvasId = "chart_" + config.DashboardWidgetConfigId,
                    SensorId = config.SensorId,
                    SensorName = sensor.AliasName,
                    ChannelId = config.SensorChannelId,
                    ChannelName = channel.DisplayName,
                    Unit = channel.Unit,
                    DecimalPlaces = channel.DecimalPlaces,
                    Type = config.WidgetType,
                    Hours = config.Hours,
                    SortOrder = config.SortOrder,
                    Title = config.Title,
                    AccentColor = config.AccentColor,
                    WarnThreshold = config.WarnThreshold,
                    CriticalThreshold = config.CriticalThreshold,
                    HigherIsWorse = config.HigherIsWorse,
                });
            }

            isLoading = false;
            // The widgets load in parallel; each call opens its own context, so the loads do not
            // share a DbContext.
            await Task.WhenAll(widgets.Select(LoadWidgetData));
            // The page may have been left while the loads ran; then no timer or hub connection is started.
            if (_disposed)
                return;
            // Timers start only after the first loads; their first tick comes one interval later.
            foreach (var widget in widgets)
                StartAutoRefresh(widget);
            await StartHubConnectionAsync();
        }

        /// <summary>
        /// The hub URL is resolved against the app's base address. A failed start is logged, and
        /// the page keeps working on timer polling alone; automatic reconnect applies only after a
        /// successful start.
        /// </summary>
        private async Task StartHubConnectionAsync()
        {
            _hubConnection = new HubConnectionBuilder()
                .WithUrl(Nav.ToAbsoluteUri("/hubs/automation"))
                .WithAutomaticReconnect()
                .Build();

            // The widget list is read on the renderer, as drags, adds and removes change it there.
            _hubConnection.On<List<int>>("SensorReadingsChanged", (channelIds) => InvokeAsync(async () =>
            {
                // Only refresh widgets whose channel actually had new readings stored.
                foreach (var widget in widgets.Where(w => channelIds.Contains(w.ChannelId)).ToList())
                    await LoadWidgetData(widget);
            }));

            try
            {
                await _hubConnection.StartAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Dashboard hub connection error: {ex}");
            }
        }

        /// <summary>
        /// Runs after every render. A chart needs its canvas in the DOM, so drawing happens here
        /// rather than in LoadWidgetData, and only for chart widgets that have points and no drawn
        /// chart. A false result leaves ChartRendered false, and the next render retries. A
        /// successful draw after an earlier error clears the error and re-renders.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            foreach (var widget in widgets.Where(w =>
                         w.Type is WidgetType.LineChart or WidgetType.BarChart &&
                         w.HistoricalPoints.Any() &&
                         !w.ChartRendered))
            {
                try
                {
                    var rendered = await RenderChart(widget);
                    widget.ChartRendered = rendered;
                    if (rendered && widget.LoadError != null)
                    {
                        widget.LoadError = null;
                        StateHasChanged();
                    }
                }
                catch (Exception ex)
                {
                    widget.LoadError = $"Could not render chart ({ex.Message})";
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// The channel is reset because the old channel id belongs to the previous sensor.
        /// </summary>
        private void SensorChanged()
        {
            selectedSensor = allSensors.FirstOrDefault(s => s.SensorId == newWidgetSensorId);
            newWidgetChannelId = 0;
        }

        /// <summary>
        /// Resets every editor field to the defaults a new widget starts with and leaves edit mode.
        /// </summary>
        private void ShowAddWidget()
        {
            showAddWidget = true;
            editingConfigId = null;
            newWidgetSensorId = 0;
            newWidgetChannelId = 0;
            newWidgetType = WidgetType.LineChart;
            newWidgetHours = 24;
            newWidgetTitle = string.Empty;
            newWidgetAccentColor = "#0d6efd";
            newWidgetWarnThreshold = null;
            newWidgetCriticalThreshold = null;
            newWidgetHigherIsWorse = true;
            selectedSensor = null;
        }

        /// <summary>
        /// Copies the widget's current settings into the editor and records its config id, which
        /// switches SaveWidget to the update path.
        /// </summary>
        private void ShowEditWidget(DashboardWidget widget)
        {
            showAddWidget = true;
            editingConfigId = widget.ConfigId;
            newWidgetSensorId = widget.SensorId;
            selectedSensor = allSensors.FirstOrDefault(s => s.SensorId == widget.SensorId);
            newWidgetChannelId = widget.ChannelId;
            newWidgetType = widget.Type;
            newWidgetHours = widget.Hours;
            newWidgetTitle = widget.Title;
            newWidgetAccentColor = widget.AccentColor;
            newWidgetWarnThreshold = widget.WarnThreshold;
            newWidgetCriticalThreshold = widget.CriticalThreshold;
            newWidgetHigherIsWorse = widget.HigherIsWorse;
        }

        private void CancelAddOrEditWidget()
        {
            showAddWidget = false;
            editingConfigId = null;
        }

        /// <summary>
        /// Needs both a sensor and a channel. An unknown sensor, or a channel that is not on that
        /// sensor, makes it return without saving. A blank title becomes "alias — channel name".
        /// </summary>
        private async Task SaveWidget()
        {
            if (newWidgetSensorId == 0 || newWidgetChannelId == 0)
                return;

            var sensor = allSensors.FirstOrDefault(s => s.SensorId == newWidgetSensorId);
            var channel = sensor?.Channels.FirstOrDefault(c => c.SensorChannelId == newWidgetChannelId);
            if (sensor == null || channel == null)
                return;

            var title = string.IsNullOrWhiteSpace(newWidgetTitle) ? sensor.AliasName + " — " + channel.DisplayName : newWidgetTitle;

            await using var db = await DbFactory.CreateDbContextAsync();

            // If the config row is gone, the editor closes without touching the list.
            if (editingConfigId != null)
            {
                var existingConfig = await db.DashboardWidgetConfigs.FindAsync(editingConfigId.Value);
                if (existingConfig == null)
                {
                    CancelAddOrEditWidget();
                    return;
                }

                existingConfig.WidgetType = newWidgetType;
                existingConfig.SensorId = newWidgetSensorId;
                existingConfig.SensorChannelId = newWidgetChannelId;
                existingConfig.Title = title;
                existingConfig.Hours = newWidgetHours;
                existingConfig.AccentColor = newWidgetAccentColor;
                existingConfig.WarnThreshold = newWidgetWarnThreshold;
                existingConfig.CriticalThreshold = newWidgetCriticalThreshold;
                existingConfig.HigherIsWorse = newWidgetHigherIsWorse;

                await db.SaveChangesAsync();

                var widget = widgets.FirstOrDefault(w => w.ConfigId == editingConfigId.Value);
                if (widget != null)
                {
                    // The timer stops before the widget changes, and the cached data is cleared.
                    // The reload is therefore a full first load for the possibly new channel, type
                    // and window, and a fresh timer with the type's interval follows.
                    StopAutoRefresh(widget);
                    widget.SensorId = newWidgetSensorId;
                    widget.SensorName = sensor.AliasName;
                    widget.ChannelId = newWidgetChannelId;
                    widget.ChannelName = channel.DisplayName;
                    widget.Unit = channel.Unit;
                    widget.DecimalPlaces = channel.DecimalPlaces;
                    widget.Type = newWidgetType;
                    widget.Hours = newWidgetHours;
                    widget.Title = title;
                    widget.AccentColor = newWidgetAccentColor;
                    widget.WarnThreshold = newWidgetWarnThreshold;
                    widget.CriticalThreshold = newWidgetCriticalThreshold;
                    widget.HigherIsWorse = newWidgetHigherIsWorse;
                    widget.HasLoadedOnce = false;
                    widget.ChartRendered = false;
                    widget.LastLoadedTimestampUtc = null;
                    widget.HistoricalPoints.Clear();
                    await LoadWidgetData(widget);
                    StartAutoRefresh(widget);
                }

                CancelAddOrEditWidget();
                return;
            }

            // New widgets go last: with three widgets on screen, SortOrder is 3.
            var config = new DashboardWidgetConfig
            {
                WidgetType = newWidgetType,
                SensorId = newWidgetSensorId,
                SensorChannelId = newWidgetChannelId,
                Title = title,
                Hours = newWidgetHours,
                SortOrder = widgets.Count,
                AccentColor = newWidgetAccentColor,
                WarnThreshold = newWidgetWarnThreshold,
                CriticalThreshold = newWidgetCriticalThreshold,
                HigherIsWorse = newWidgetHigherIsWorse,
                CreatedAtUtc = DateTime.UtcNow,
            };

            db.DashboardWidgetConfigs.Add(config);
            await db.SaveChangesAsync();

            // The config is saved first so that its generated id can form the widget's ConfigId
            // and CanvasId.
            var newWidget = new DashboardWidget
            {
                ConfigId = config.DashboardWidgetConfigId,
                CanvasId = "chart_" + config.DashboardWidgetConfigId,
                SensorId = newWidgetSensorId,
                SensorName = sensor.AliasName,
                ChannelId = newWidgetChannelId,
                ChannelName = channel.DisplayName,
                Unit = channel.Unit,
                DecimalPlaces = channel.DecimalPlaces,
                Type = newWidgetType,
                Hours = newWidgetHours,
                SortOrder = config.SortOrder,
                Title = title,
                AccentColor = newWidgetAccentColor,
                WarnThreshold = newWidgetWarnThreshold,
                CriticalThreshold = newWidgetCriticalThreshold,
                HigherIsWorse = newWidgetHigherIsWorse,
            };

            widgets.Add(newWidget);
            await LoadWidgetData(newWidget);
            StartAutoRefresh(newWidget);
            CancelAddOrEditWidget();
        }

        // Native HTML5 drag-and-drop only gives "now dragging" / "dropped on" callbacks with no target
        // index, so reordering works as: while dragging, reposition the dragged widget in the in-memory
        // list every time it crosses over another card (OnDragOver); then persist the new order once
        // (OnDrop). Nothing is written to the DB until the drop actually completes.
        private void OnDragStart(DashboardWidget widget)
        {
            draggedWidget = widget;
        }

        /// <summary>
        /// Example: with [A, B, C], dragging A over C takes A from index 0 and inserts it at index
        /// 2, giving [B, C, A]. Dragging over itself does nothing.
        /// </summary>
        private void OnDragOver(DashboardWidget target)
        {
            if (draggedWidget == null || ReferenceEquals(draggedWidget, target))
                return;

            var fromIndex = widgets.IndexOf(draggedWidget);
            var toIndex = widgets.IndexOf(target);
            if (fromIndex < 0 || toIndex < 0 || fromIndex == toIndex)
                return;

            widgets.RemoveAt(fromIndex);
            widgets.Insert(toIndex, draggedWidget);
            StateHasChanged();
        }

        /// <summary>
        /// draggedWidget is cleared before the save, so a second drop during the save does nothing.
        /// </summary>
        private async Task OnDrop()
        {
            if (draggedWidget == null)
                return;

            draggedWidget = null;
            await PersistWidgetOrderAsync();
        }

        private void OnDragEnd()
        {
            // Safety net in case the drag cancels without a drop (dropped outside a target or aborted).
            draggedWidget = null;
        }

        /// <summary>
        /// Renumbers every widget 0..n-1 in list order and writes all rows with one SaveChanges. A
        /// config row that has vanished is skipped, but its widget is still renumbered.
        /// </summary>
        private async Task PersistWidgetOrderAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            for (var i = 0; i < widgets.Count; i++)
            {
                widgets[i].SortOrder = i;
                var config = await db.DashboardWidgetConfigs.FindAsync(widgets[i].ConfigId);
                if (config != null)
                    config.SortOrder = i;
            }

            await db.SaveChangesAsync();
        }

        // Color coding off the widget's configured warn/critical thresholds and direction — used by
        // both Gauge and Value Card.
        private static string GetEffectiveColor(DashboardWidget widget, double? value)
        {
            // With no value or no warn threshold the accent colour is used, even when a critical
            // threshold is set. Example with HigherIsWorse, warn 30 and critical 40: 45 is red, 35
            // amber and 20 green. With HigherIsWorse false and warn 10, 8 is amber.
            if (value == null || widget.WarnThreshold == null)
                return widget.AccentColor;

            bool IsWorse(double v, double threshold) => widget.HigherIsWorse ? v >= threshold : v <= threshold;

            if (widget.CriticalThreshold != null && IsWorse(value.Value, widget.CriticalThreshold.Value))
                return "#dc3545";

            if (IsWorse(value.Value, widget.WarnThreshold.Value))
                return "#ffc107";

            return "#198754";
        }

        // Chart widgets fetch incrementally: the first load pulls the whole time window (capped at
        // HistoricalPointsCap), then every refresh only asks for readings newer than
        // widget.LastLoadedTimestampUtc and appends them to the existing list. Anything over the cap
        // is trimmed off the front.
        private const int HistoricalPointsCap = 2000;

        /// <summary>
        /// Loads one widget's data according to its type. A call made while another runs for the
        /// same widget is dropped. Only the first load sets IsLoading and shows errors. The finally
        /// block always clears the flags and re-renders.
        /// </summary>
        private async Task LoadWidgetData(DashboardWidget widget)
        {
            if (widget.IsBusy)
                return;

            widget.IsBusy = true;
            var firstLoad = !widget.HasLoadedOnce;
            if (firstLoad)
            {
                widget.IsLoading = true;
                widget.LoadError = null;
                StateHasChanged();
            }

            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();

                // Gauges and value cards read only the newest numeric reading by capture time;
                // with no reading, LiveValue and LiveReadingTime stay null.
                if (widget.Type == WidgetType.Gauge || widget.Type == WidgetType.ValueCard)
                {
                    var latest = await db.SensorReadingValues
                        .AsNoTracking()
                        .Where(v => v.SensorChannelId == widget.ChannelId && v.NumericValue.HasValue)
                        .OrderByDescending(v => v.CapturedAtUtc)
                        .FirstOrDefaultAsync();

                    widget.LiveValue = latest?.NumericValue;
                    widget.LiveReadingTime = latest?.CapturedAtUtc;

                    if (widget.Type == WidgetType.Gauge && latest != null)
                    {
                        // Track a lightweight rolling min/max for gauge scale purposes.
                        var recent = await db.SensorReadingValues
                            .AsNoTracking()
                            .Where(v => v.SensorChannelId == widget.ChannelId && v.NumericValue.HasValue)
                            .OrderByDescending(v => v.SensorReadingValueId)
                            .Take(50)
                            .Select(v => v.NumericValue.Value)
                            .ToListAsync();

                        // The last 50 readings by id set the scale. Values from 12.3 to 18.7 give
                        // 12 to 19. If every value is 20, min and max are both 20, so the max is
                        // raised to 21.
                        if (recent.Any())
                        {
                            widget.GaugeMin = Math.Floor(recent.Min());
                            widget.GaugeMax = Math.Ceiling(recent.Max());
                            if (widget.GaugeMax <= widget.GaugeMin)
                                widget.GaugeMax = widget.GaugeMin + 1;
                        }
                    }
                }
                else
                {
                    // Start of this chart's window; for Hours = 24 it is the current time minus 24
                    // hours.
                    var windowCutoff = DateTime.UtcNow.AddHours(-widget.Hours);

                    var incremental = widget.LastLoadedTimestampUtc != null;
                    // An incremental load fetches only readings strictly after the cursor, oldest
                    // first, at most HistoricalPointsCap, and appends them; the cursor moves to
                    // the last one. A refresh with nothing new leaves the cursor where it was.
                    if (incremental)
                    {
                        var cursor = widget.LastLoadedTimestampUtc.Value;
                        var newPoints = await db.SensorReadingValues
                            .AsNoTracking()
                            .Where(v => v.SensorChannelId == widget.ChannelId
                                        && v.NumericValue.HasValue
                                        && v.CapturedAtUtc > cursor)
                            .OrderBy(v => v.CapturedAtUtc)
                            .Take(HistoricalPointsCap)
                            .Select(v => new ChartPoint { TimestampUtc = v.CapturedAtUtc, Value = v.NumericValue!.Value })
                            .ToListAsync();

                        if (newPoints.Count > 0)
                        {
                            widget.HistoricalPoints.AddRange(newPoints);
                            widget.LastLoadedTimestampUtc = newPoints[^1].TimestampUtc;
                        }
                    }
                    else
                    {
                        // A full load replaces the list with the readings in the window, oldest
                        // first, and Take keeps the earliest HistoricalPointsCap of them. With no
                        // readings the cursor is set to the cutoff, so the next refresh is already
                        // incremental.
                        var points = await db.SensorReadingValues
                            .AsNoTracking()
                            .Where(v => v.SensorChannelId == widget.ChannelId && v.NumericValue.HasValue && v.CapturedAtUtc >= windowCutoff)
                            .OrderBy(v => v.CapturedAtUtc)
                            .Take(HistoricalPointsCap)
                            .Select(v => new ChartPoint { TimestampUtc = v.CapturedAtUtc, Value = v.NumericValue!.Value })
                            .ToListAsync();

                        widget.HistoricalPoints = points;
                        widget.LastLoadedTimestampUtc = points.Count > 0 ? points[^1].TimestampUtc : windowCutoff;
                    }

                    // Trim points that have rolled out of the visible time window (they stay in
                    // the cached series and would otherwise be resent to the client on every
                    // update, even after the window has moved past them).
                    windowCutoff = DateTime.UtcNow.AddHours(-widget.Hours);
                    // Example: with a cutoff of 10:00 and points at 09:50, 09:55 and 10:05, the
                    // index is 2, so two points go. If every point is older, the list is emptied.
                    var firstInWindow = widget.HistoricalPoints.FindIndex(p => p.TimestampUtc >= windowCutoff);
                    if (firstInWindow < 0)
                        widget.HistoricalPoints.Clear();
                    else if (firstInWindow > 0)
                        widget.HistoricalPoints.RemoveRange(0, firstInWindow);

                    // Example: 2150 points lose their first 150.
                    if (widget.HistoricalPoints.Count > HistoricalPointsCap)
                        widget.HistoricalPoints.RemoveRange(0, widget.HistoricalPoints.Count - HistoricalPointsCap);

                    // Only an incremental load of a chart that is already drawn updates it in
                    // place. A first load, or a load for an undrawn chart, leaves the drawing to
                    // OnAfterRenderAsync.
                    if (incremental && widget.ChartRendered)
                        await UpdateChartIncrementally(widget);
                    else
                        widget.ChartRendered = false;
                }

                widget.HasLoadedOnce = true;
                widget.LoadError = null;
            }
            catch (Exception ex)
            {
                // The red retry banner is reserved for the INITIAL load failing (widget never rendered);
                // a failure on any later, automatic refresh just logs and keeps showing the last good
                // data until the next tick or a manual refresh retries.
                if (firstLoad)
                    widget.LoadError = ex.InnerException?.Message ?? ex.Message;
                else
                    Console.WriteLine($"[Dashboard] widget {widget.ConfigId}: background refresh failed: {ex}");
            }
            finally
            {
                widget.IsBusy = false;
                widget.IsLoading = false;
                StateHasChanged();
            }
        }

        private async Task UpdateChartIncrementally(DashboardWidget widget)
        {
            // Sends the whole trimmed series, not just the new points, so the client chart matches
            // the server list after trims. Labels use the shared time formatting service.
            var labels = widget.HistoricalPoints.Select(p => TimeFormat.Format(p.TimestampUtc, "MM/dd HH:mm")).ToArray();
            var values = widget.HistoricalPoints.Select(p => p.Value).ToArray();

            var appended = await JS.InvokeAsync<bool>("ahapDashboard.updateChartData", widget.CanvasId, labels, values);

            // Chart wasn't rendered/registered yet for this canvas (e.g. this widget was
            // added after the initial render) - fall back to a full render next cycle.
            if (!appended)
                widget.ChartRendered = false;
        }

        /// <summary>
        /// Goes through the same busy guard, so a click during a running load is ignored.
        /// </summary>
        private async Task RefreshWidget(DashboardWidget widget) => await LoadWidgetData(widget);

        /// <summary>
        /// The timer stops first, so no tick reloads a widget that is being removed. The other
        /// widgets keep their SortOrder values; the gap left behind does not disturb ordering by
        /// SortOrder.
        /// </summary>
        private async Task RemoveWidget(DashboardWidget widget)
        {
            StopAutoRefresh(widget);

            await using var db = await DbFactory.CreateDbContextAsync();
            var config = await db.DashboardWidgetConfigs.FindAsync(widget.ConfigId);
            if (config != null)
            {
                db.DashboardWidgetConfigs.Remove(config);
                await db.SaveChangesAsync();
            }

            widgets.Remove(widget);
        }

        /// <summary>
        /// The timer captures this widget object, so after an edit that keeps the object the next
        /// tick loads with the new settings. Ticks arrive on a thread-pool thread and move to the
        /// renderer through InvokeAsync.
        /// </summary>
        private void StartAutoRefresh(DashboardWidget widget)
        {
            StopAutoRefresh(widget);

            // Fallback polling on top of the realtime hub updates: live gauge/value-card widgets poll
            // more often than charts, which only pick up new points incrementally (LastLoadedTimestampUtc).
            var seconds = widget.Type == WidgetType.Gauge || widget.Type == WidgetType.ValueCard
                ? GaugeValueCardFallbackSeconds
                : ChartFallbackSeconds;

            var interval = TimeSpan.FromSeconds(seconds);
            _timers[widget.ConfigId] = new Timer(_ =>
            {
                _ = InvokeAsync(() => LoadWidgetData(widget));
            }, null, interval, interval);
        }

        private const int GaugeValueCardFallbackSeconds = 10;
        private const int ChartFallbackSeconds = 30;

        /// <summary>
        /// Does nothing for a widget that has no timer.
        /// </summary>
        private void StopAutoRefresh(DashboardWidget widget)
        {
            if (_timers.TryGetValue(widget.ConfigId, out var timer))
            {
                timer.Dispose();
                _timers.Remove(widget.ConfigId);
            }
        }

        /// <summary>
        /// The hub's dispose task is not awaited, because Dispose is synchronous.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            foreach (var timer in _timers.Values)
                timer.Dispose();
            _timers.Clear();

            _ = _hubConnection?.DisposeAsync();
        }

        /// <summary>
        /// Returns the JS result, which OnAfterRenderAsync stores as ChartRendered. Bar charts map
        /// to "bar" and every other chart type to "line"; a null unit is sent as empty text.
        /// </summary>
        private async Task<bool> RenderChart(DashboardWidget widget)
        {
            var labels = widget.HistoricalPoints.Select(p => TimeFormat.Format(p.TimestampUtc, "MM/dd HH:mm")).ToArray();
            var values = widget.HistoricalPoints.Select(p => p.Value).ToArray();
            var type = widget.Type == WidgetType.BarChart ? "bar" : "line";

            return await JS.InvokeAsync<bool>("ahapDashboard.renderChart", widget.CanvasId, type, labels, values, widget.Title, widget.Unit ?? "", widget.AccentColor);
        }
    }
}
