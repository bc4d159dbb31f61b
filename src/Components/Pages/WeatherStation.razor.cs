/*
 * Renders the weather dashboard in code. It shows an outlook card from the newest forecast, or
 * readiness progress when there is none, plus an altitude form and feed toggles for eligible
 * sensors. It adds one card per weather metric with values, deltas and a multi-line history chart,
 * and a guide to recommended sensor kinds. RefreshAsync reloads the snapshot, eligible sensors and
 * forecast under a semaphore, then the metric histories. It runs on load, on the refresh button,
 * after toggles and forecast runs, on every hub message and every five minutes. Charts are created
 * through JS interop after render and updated in place later.
 */
using System.Linq.Expressions;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace EvdeLia.Components.Pages;

[Authorize]
[Route("/weather-station")]
[ServerRenderMode]
public class WeatherStation : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private TimeFormattingService TimeFormat { get; set; } = default!;
    [Inject] private WeatherPredictionWorker PredictionWorker { get; set; } = default!;
    [Inject] private WeatherStationService WeatherStationSvc { get; set; } = default!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    private bool isLoading = true;
    private WeatherStationSnapshot snapshot = new();
    private WeatherForecast? forecast;
    private WeatherForecastReadiness? forecastReadiness;
    /// <summary>
    /// Server local time of the last completed refresh, shown in the toolbar.
    /// </summary>
    private DateTime lastRefreshedAtLocal = DateTime.Now;
    /// <summary>
    /// Hours of history per chart; the toolbar offers 24, 72, 168 and 720.
    /// </summary>
    private int historyHours = 168; // default: last 7 days

    /// <summary>
    /// A recommended kind of sensor, with the sensor type names that count as having it.
    /// </summary>
    private sealed record RecommendedSensor(string Category, string Description, string[] MatchingSensorTypeNames);

    private static readonly RecommendedSensor[] RecommendedSensors =
    [
        new("Pressure / Temperature / Humidity",
            "A BME280 (or BMP280 for pressure/temp only) gives the core readings the forecast is built on.",
            ["BME280", "BMP280"]),
        new("Wind Speed", "An anemometer adds wind speed to the dashboard.", ["Anemometer (Wind Speed)"]),
        new("Wind Direction", "A wind vane adds compass direction alongside speed.", ["Wind Vane (Wind Direction)"]),
    new("Precipitation", "A tipping-bucket rain gauge adds rainfall totals and rate.", ["Rain Gauge (Tipping Bucket)"]),
    ];

    private List<WeatherEligibleSensor> eligibleSensors = [];
    /// <summary>
    /// Ids with a toggle in progress; their checkboxes stay disabled until the toggle and the
    /// refresh after it finish.
    /// </summary>
    private readonly HashSet<int> togglingSensorIds = [];

    private double? altitudeInput;
    private bool isSavingAltitude;
    private string altitudeSaveMessage = string.Empty;
    /// <summary>
    /// Alert class for the altitude message, set to success or danger after a save.
    /// </summary>
    private string altitudeSaveMessageClass = "alert-info";

    private bool isTriggeringForecast;
    /// <summary>
    /// Picks green or muted text for the trigger message.
    /// </summary>
    private bool triggerForecastSucceeded;
    private string triggerForecastMessage = string.Empty;

    private HubConnection? _hubConnection;
    private System.Threading.Timer? _refreshTimer;
    private bool _disposed;

    // Serialize EF Core context use: the periodic timer and the SignalR hub callback can both call
    // RefreshAsync concurrently, and DbContext/Npgsql don't support overlapping queries.
    private readonly SemaphoreSlim _dbLock = new(1, 1);

    // One independent line-chart state per response metric (pressure, temperature, humidity,
    // wind, precipitation...) being feeding this dashboard — each its own Chart.js canvas so
    // history is easy to tell apart; multiple same-metric sensors share one chart as separate,
    // one-click-toggleable lines (chart.js legend click).
    private sealed class MetricChartState
    {
        public WeatherMetric Metric { get; set; }
        /// <summary>
        /// "weatherChart_" plus the metric name, such as weatherChart_Pressure, so each metric has
        /// one canvas.
        /// </summary>
        public string CanvasId { get; set; } = string.Empty;
        public List<WeatherSeriesHistory> Series { get; set; } = [];
        /// <summary>
        /// False until the JS render succeeds. A failed in-place update or a range change also sets
        /// it false, which makes OnAfterRenderAsync draw the chart again.
        /// </summary>
        public bool ChartRendered { get; set; }
    }

    private List<MetricChartState> metricCharts = [];

    /// <summary>
    /// Series colours by position, cycling: a seventh series reuses the first colour.
    /// </summary>
    private static readonly string[] SeriesColors =
    [
        "#0d6efd", "#198754", "#fd7e14", "#6f42c1", "#20c997", "#d63384",
    ];

    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// Each section is built by a helper inside its own region, so every helper can number from 0
    /// without clashing with the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Weather Dashboard")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "<h1>Weather Dashboard</h1>");

        if (isLoading)
        {
            builder.AddMarkupContent(3, "<p>Loading...</p>");
        }
        else
        {
            builder.OpenRegion(4);
            RenderToolbar(builder);
            builder.CloseRegion();

            builder.OpenRegion(5);
            RenderOutlookCard(builder);
            builder.CloseRegion();

            builder.OpenRegion(6);
            RenderAltitudeCard(builder);
            builder.CloseRegion();

            builder.OpenRegion(7);
            RenderSensorsCard(builder);
            builder.CloseRegion();

            builder.OpenRegion(8);
            RenderMetricCards(builder);
            builder.CloseRegion();

            builder.OpenRegion(9);
            RenderRecommendedSensors(builder);
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// Builds the refresh button, the last-updated time and the history range select.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row mb-3 align-items-center");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-auto");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddMarkupContent(7, "<span class=\"bi bi-arrow-clockwise me-1\"></span> Refresh");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-auto text-muted small");
        builder.AddContent(10, "Last updated ");
        builder.AddContent(11, lastRefreshedAtLocal.ToString("g"));
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "col-auto ms-auto d-flex align-items-center gap-2");
        builder.AddMarkupContent(14, "<label class=\"form-label mb-0 small text-muted\">History range</label>");
        builder.OpenElement(15, "select");
        builder.AddAttribute(16, "class", "form-select form-select-sm w-auto");
        builder.AddAttribute(17, "value", BindConverter.FormatValue(historyHours));
        // The binder parses the selected option to int before the handler runs; the handler then
        // reloads the histories for the new range.
        builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            historyHours = value;
            await OnHistoryRangeChangedAsync();
        }, historyHours));
        builder.SetUpdatesAttributeName("value");
        RenderRangeOption(builder, 19, "24", "Last 24 hours");
        RenderRangeOption(builder, 20, "72", "Last 3 days");
        RenderRangeOption(builder, 21, "168", "Last 7 days");
        RenderRangeOption(builder, 22, "720", "Last 30 days");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void RenderRangeOption(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The trend drives the card colour and icon even when it is null, which selects the neutral
    /// styles. With a forecast the card shows the outlook, horizon, signed trend and confidence;
    /// without one it shows readiness progress and a message.
    /// </summary>
    private void RenderOutlookCard(RenderTreeBuilder builder)
    {
        var trend = forecast?.PredictedPressureTrendHpa;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-4 border-0 shadow-sm " + GetOutlookCardClass(trend));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center flex-wrap gap-4");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "display-3");
        builder.AddContent(8, GetOutlookIcon(trend));
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex-grow-1");
        builder.AddMarkupContent(11, "<div class=\"text-uppercase text-muted small fw-semibold\">ML Weather Outlook</div>");
        if (forecast != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "fs-3 fw-bold");
            builder.AddContent(14, forecast.OutlookText);
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "d-flex flex-wrap align-items-center gap-3 mt-2");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "badge text-bg-light text-dark");
            builder.AddContent(19, $"Next {forecast.ForecastHorizonHours}h");
            builder.CloseElement();
            if (forecast.PredictedPressureTrendHpa.HasValue)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "badge text-bg-light text-dark");
                // The custom format always signs the value: 1.26 shows "+1.3", -0.5 shows "-0.5"
                // and zero shows "0.0".
                builder.AddContent(22, $"Pressure trend: {forecast.PredictedPressureTrendHpa.Value.ToString("+0.0;-0.0;0.0")} hPa");
                builder.CloseElement();
            }
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "text-muted small");
            builder.AddContent(25, "Generated " + TimeFormat.Format(forecast.GeneratedAtUtc, "g"));
            builder.CloseElement();
            builder.CloseElement();

            if (forecast.ConfidenceScore.HasValue)
            {
                var score = forecast.ConfidenceScore.Value;
                builder.OpenRegion(26);
                RenderProgressBlock(builder, "mt-3", "max-width:280px;", "Confidence",
                    (score * 100).ToString("F0") + "%", score);
                builder.CloseRegion();
            }
        }
        else
        {
            builder.AddMarkupContent(27, "<div class=\"fs-4 fw-semibold\">Gathering data...</div>");
            // Progress appears only when readiness reports a positive number of points needed.
            if (forecastReadiness != null && forecastReadiness.PointsNeeded > 0)
            {
                builder.OpenRegion(28);
                RenderProgressBlock(builder, "mt-2", "max-width:320px;", "Pressure history collected",
                    $"{forecastReadiness.PointsCollected} / {forecastReadiness.PointsNeeded} hours",
                    forecastReadiness.FractionComplete);
                builder.CloseRegion();
            }
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "text-muted small mt-2");
            builder.AddContent(31, GetReadinessMessage(forecastReadiness));
            builder.CloseElement();
        }
        builder.CloseElement();

        // The run button appears only when the worker reports ML support.
        if (PredictionWorker.IsMlSupported)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "text-end");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "btn btn-dark btn-sm");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerForecastAsync));
            builder.AddAttribute(37, "disabled", isTriggeringForecast);
            if (isTriggeringForecast)
            {
                builder.AddMarkupContent(38, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            }
            builder.AddContent(39, "Run Forecast Now");
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(triggerForecastMessage))
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "small mt-2 " + (triggerForecastSucceeded ? "text-success" : "text-muted"));
                builder.AddAttribute(42, "style", "max-width:220px;");
                builder.AddContent(43, triggerForecastMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The fraction is expected in 0..1 and becomes the bar width: 0.4 gives "width:40%". For a
    /// confidence of 0.873 the caller's label reads "87%".
    /// </summary>
    private static void RenderProgressBlock(RenderTreeBuilder builder, string cssClass, string style, string caption, string valueText, double fraction)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "style", style);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex justify-content-between small text-muted mb-1");
        builder.OpenElement(5, "span");
        builder.AddContent(6, caption);
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddContent(8, valueText);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "progress");
        builder.AddAttribute(11, "style", "height:6px;");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "progress-bar bg-dark");
        builder.AddAttribute(14, "style", "width:" + (fraction * 100).ToString("F0") + "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The altitude is edited in memory and written only by the Save button; an empty box saves
    /// null.
    /// </summary>
    private void RenderAltitudeCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-4");
        builder.AddMarkupContent(2, "<div class=\"card-header\"><span class=\"bi bi-geo-alt me-1\"></span> Station Altitude</div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.AddMarkupContent(5, "<p class=\"text-muted small mb-2\">Set once for the whole station — used to convert raw barometric readings into " +
            "sea-level-equivalent pressure. Christchurch NZ ≈ 6 m · Denver CO ≈ 1609 m.</p>");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row align-items-end");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-md-4 mb-2");
        builder.AddMarkupContent(10, "<label class=\"form-label\">Known altitude (metres above sea level)</label>");
        builder.OpenComponent<InputNumber<double?>>(11);
        builder.AddAttribute(12, "class", "form-control");
        builder.AddAttribute(13, "Value", altitudeInput);
        builder.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<double?>(this, value => altitudeInput = value));
        builder.AddAttribute(15, "ValueExpression", (Expression<Func<double?>>)(() => altitudeInput));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col-auto mb-2");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAltitudeAsync));
        builder.AddAttribute(21, "disabled", isSavingAltitude);
        if (isSavingAltitude)
        {
            builder.AddMarkupContent(22, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        }
        builder.AddContent(23, "Save");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(altitudeSaveMessage))
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "alert " + altitudeSaveMessageClass + " py-2 small mb-0");
            builder.AddContent(26, altitudeSaveMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each row's checkbox reflects FeedsWeatherStation and calls the toggle with the new checked
    /// value.
    /// </summary>
    private void RenderSensorsCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-4");
        builder.AddMarkupContent(2, "<div class=\"card-header d-flex justify-content-between align-items-center\">" +
            "<span><span class=\"bi bi-thermometer-half me-1\"></span> Sensors Feeding This Dashboard</span>" +
            "<a class=\"btn btn-sm btn-outline-primary\" href=\"/sensors/add\"><span class=\"bi bi-plus-lg me-1\"></span> Add New Sensor</a></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.AddMarkupContent(5, "<p class=\"text-muted small mb-3\">Every deployed, enabled sensor with a weather-relevant reading (pressure, " +
            "temperature, humidity, wind, precipitation) is listed here — toggle any of them on " +
            "or off. Select more than one sensor for the same reading (e.g. two temperature " +
            "sensors) to see them plotted individually and averaged below.</p>");

        if (!eligibleSensors.Any())
        {
            builder.AddMarkupContent(6, "<div class=\"alert alert-secondary mb-0\">No deployed sensor has a weather-relevant reading yet. " +
                "<a href=\"/sensors/add\">Add one</a> — see the recommended sensor guide below.</div>");
        }
        else
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "table-responsive");
            builder.OpenElement(9, "table");
            builder.AddAttribute(10, "class", "table table-sm align-middle mb-0");
            builder.AddMarkupContent(11, "<thead><tr><th style=\"width: 2.5rem;\"></th><th>Sensor</th><th>Type</th><th>Role</th><th>Channels used</th></tr></thead>");
            builder.OpenElement(12, "tbody");
            foreach (var sensor in eligibleSensors)
            {
                builder.OpenElement(13, "tr");
                builder.AddAttribute(14, "key", sensor.SensorId);

                builder.OpenElement(15, "td");
                builder.OpenElement(16, "input");
                builder.AddAttribute(17, "type", "checkbox");
                builder.AddAttribute(18, "class", "weather-feed-checkbox");
                builder.AddAttribute(19, "checked", sensor.FeedsWeatherStation);
                builder.AddAttribute(20, "disabled", togglingSensorIds.Contains(sensor.SensorId));
                // The change event of a checkbox carries a bool, hence the cast.
                builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => ToggleFeedsWeatherStationAsync(sensor, (bool)e.Value!)));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(22, "td");
                builder.AddContent(23, sensor.AliasName);
                builder.CloseElement();

                builder.OpenElement(24, "td");
                builder.AddContent(25, sensor.SensorTypeName);
                builder.CloseElement();

                builder.OpenElement(26, "td");
                builder.AddContent(27, sensor.RoleName);
                builder.CloseElement();

                builder.OpenElement(28, "td");
                builder.AddAttribute(29, "class", "text-muted small");
                builder.AddContent(30, string.Join(", ", sensor.MatchingChannelKeys));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one card per metric group in the snapshot; when no sensors feed the dashboard, only a
    /// notice is shown.
    /// </summary>
    private void RenderMetricCards(RenderTreeBuilder builder)
    {
        if (!snapshot.HasAnySensors)
        {
            builder.AddMarkupContent(0, "<div class=\"alert alert-info\">No sensors are feeding the Weather Dashboard yet. Toggle one on above, or " +
                "<a href=\"/sensors/add\">add a new sensor</a> — see the recommended sensor guide below for what to add.</div>");
            return;
        }

        foreach (var group in snapshot.MetricGroups)
        {
            var chart = metricCharts.FirstOrDefault(m => m.Metric == group.Metric);
            // An average card appears only with two or more sources, and never for wind direction.
            var showAverage = group.Sources.Count > 1 && group.Metric != WeatherMetric.WindDirection;

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "card mb-4");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-header");
            builder.AddContent(5, GetMetricIcon(group.Metric));
            builder.AddContent(6, " ");
            builder.AddContent(7, group.DisplayName);
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "card-body");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "row mb-3");

            if (showAverage)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "col-md-3 mb-3");
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "p-3 rounded-3 bg-body-secondary h-100");
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "text-muted small");
                builder.AddContent(18, $"Average ({group.Sources.Count} sensors)");
                builder.CloseElement();
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "fs-3 fw-semibold");
                builder.AddContent(21, FormatAverage(group));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            foreach (var source in group.Sources)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "col-md-3 mb-3");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "p-3 rounded-3 border h-100");
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "text-muted small");
                builder.AddContent(28, source.SensorName);
                builder.CloseElement();
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "fs-4 fw-semibold");
                builder.AddContent(31, FormatSourceValue(source, group));
                builder.CloseElement();
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "d-flex flex-wrap gap-2 mt-2");
                builder.AddContent(34, RenderDelta("24h", group.Metric, source.Delta24h));
                builder.AddContent(35, RenderDelta("3d", group.Metric, source.Delta3d));
                builder.AddContent(36, RenderDelta("7d", group.Metric, source.Delta7d));
                builder.AddContent(37, RenderDelta("1mo", group.Metric, source.Delta1mo));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The canvas is rendered only when at least one series has points. OnAfterRenderAsync
            // checks the same condition, so it never draws into a missing canvas.
            if (chart != null && chart.Series.Any(s => s.Points.Any()))
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "style", "overflow-x:auto;");
                builder.OpenElement(40, "canvas");
                builder.AddAttribute(41, "id", chart.CanvasId);
                builder.AddAttribute(42, "height", "220");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(43, "<div class=\"text-muted small text-end mt-1\">Click a legend entry to show/hide that sensor's line.</div>");
            }
            else
            {
                builder.AddMarkupContent(44, "<p class=\"text-muted small mb-0\">No history yet for this reading.</p>");
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// A kind counts as configured when any configured type name matches one of its names, ignoring
    /// case; kinds that are not configured get an Add link.
    /// </summary>
    private void RenderRecommendedSensors(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-4");
        builder.AddMarkupContent(2, "<div class=\"card-header\"><span class=\"bi bi-clipboard-check me-1\"></span> Recommended Sensors</div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.AddMarkupContent(5, "<p class=\"text-muted small\">The Weather Dashboard works with whatever subset of these you have — none are " +
            "required, but each one adds a data category to the dashboard above.</p>");
        builder.OpenElement(6, "ul");
        builder.AddAttribute(7, "class", "list-group list-group-flush");

        foreach (var rec in RecommendedSensors)
        {
            var configured = snapshot.ConfiguredSensorTypeNames
                .Any(n => rec.MatchingSensorTypeNames.Contains(n, StringComparer.OrdinalIgnoreCase));

            builder.OpenElement(8, "li");
            builder.AddAttribute(9, "class", "list-group-item d-flex justify-content-between align-items-center px-0");
            builder.OpenElement(10, "span");
            if (configured)
            {
                builder.AddMarkupContent(11, "<span class=\"text-success me-2\">✓</span>");
            }
            else
            {
                builder.AddMarkupContent(12, "<span class=\"text-muted me-2\">○</span>");
            }
            builder.OpenElement(13, "strong");
            builder.AddContent(14, rec.Category);
            builder.CloseElement();
            builder.AddContent(15, " — ");
            builder.AddContent(16, rec.Description);
            builder.CloseElement();
            if (!configured)
            {
                builder.AddMarkupContent(17, "<a class=\"btn btn-sm btn-outline-primary\" href=\"/sensors/add\">Add</a>");
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The altitude loads before the first refresh, and isLoading is cleared after both. The hub
    /// start is not awaited, so the page can render while it connects. The fallback timer first
    /// fires after five minutes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAltitudeAsync();
        await RefreshAsync();
        isLoading = false;
        // The page may have been left while the loads ran; then no hub connection or timer is started.
        if (_disposed)
        {
            return;
        }
        _ = StartHubConnectionAsync();

        // Fallback poll in case the SignalR connection drops. An exception is logged rather than
        // allowed to escape the timer thread.
        _refreshTimer = new System.Threading.Timer(async _ =>
        {
            // InvokeAsync runs the refresh on the renderer, where it shares state with user
            // actions and hub callbacks.
            try
            {
                await InvokeAsync(async () =>
                {
                    await RefreshAsync();
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Weather Dashboard auto-refresh error: {ex}");
            }
        }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Every readings message triggers a full refresh, whatever channel ids it carries. A failed
    /// start is only logged, which leaves the timer as the only updater; automatic reconnect
    /// applies only after a successful start.
    /// </summary>
    private async Task StartHubConnectionAsync()
    {
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(Nav.ToAbsoluteUri("/hubs/automation"))
            .WithAutomaticReconnect()
            .Build();

        _hubConnection.On<List<int>>("SensorReadingsChanged", async _ =>
        {
            await InvokeAsync(async () =>
            {
                await RefreshAsync();
                StateHasChanged();
            });
        });

        try
        {
            await _hubConnection.StartAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Weather Dashboard hub connection error: {ex}");
        }
    }

    /// <summary>
    /// Reads the first settings row without tracking and without the semaphore; a missing row
    /// leaves the input empty.
    /// </summary>
    private async Task LoadAltitudeAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        var settings = await db.WeatherStationSettings.AsNoTracking().FirstOrDefaultAsync();
        altitudeInput = settings?.KnownAltitudeMetres;
    }

    /// <summary>
    /// Holds the semaphore so it cannot overlap a refresh; a missing settings row is created on the
    /// first save.
    /// </summary>
    private async Task SaveAltitudeAsync()
    {
        isSavingAltitude = true;
        altitudeSaveMessage = string.Empty;
        await _dbLock.WaitAsync();
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            var settings = await db.WeatherStationSettings.FirstOrDefaultAsync();
            if (settings == null)
            {
                settings = new WeatherStationSettings();
                db.WeatherStationSettings.Add(settings);
            }
            settings.KnownAltitudeMetres = altitudeInput;
            settings.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();

            altitudeSaveMessage = "✓ Altitude saved. New readings will use it for sea-level pressure.";
            altitudeSaveMessageClass = "alert-success";
        }
        catch (Exception ex)
        {
            altitudeSaveMessage = "Failed to save: " + ex.Message;
            altitudeSaveMessageClass = "alert-danger";
        }
        finally
        {
            _dbLock.Release();
            isSavingAltitude = false;
        }
    }

    /// <summary>
    /// Readiness is fetched only when no forecast exists; otherwise it is set to null. The
    /// histories load after the lock has been released.
    /// </summary>
    private async Task RefreshAsync()
    {
        // Run all four lookups together under the lock — concurrent queries on a single
        // DbContext throw "A second operation was started on this context instance", and
        // this Weather Dashboard is poll + SignalR driven, so overlap with other callers of
        // RefreshAsync is the norm rather than the exception.
        await _dbLock.WaitAsync();
        try
        {
            snapshot = await WeatherStationSvc.GetSnapshotAsync();
            eligibleSensors = await WeatherStationSvc.GetEligibleSensorsAsync();

            await using var db = await DbFactory.CreateDbContextAsync();
            forecast = await db.WeatherForecasts
                .AsNoTracking()
                .OrderByDescending(f => f.GeneratedAtUtc)
                .FirstOrDefaultAsync();
            forecastReadiness = forecast == null ? await WeatherStationSvc.GetForecastReadinessAsync() : null;
        }
        finally
        {
            _dbLock.Release();
        }

        await LoadMetricHistoriesAsync();
        lastRefreshedAtLocal = DateTime.Now;
    }

    /// <summary>
    /// StateHasChanged runs before the await, so the spinner shows and the button is disabled while
    /// the worker runs. On success the page refreshes so the new forecast appears; the result
    /// message is set either way.
    /// </summary>
    private async Task TriggerForecastAsync()
    {
        isTriggeringForecast = true;
        triggerForecastMessage = string.Empty;
        StateHasChanged();
        try
        {
            var result = await PredictionWorker.TriggerForecastNowAsync();
            triggerForecastSucceeded = result.Success;
            triggerForecastMessage = result.Message;
            if (result.Success) await RefreshAsync();
        }
        finally
        {
            isTriggeringForecast = false;
        }
    }

    /// <summary>
    /// Clearing ChartRendered on every chart once the new series are loaded forces a full redraw
    /// with the new time axis rather than an in-place data update; cleared earlier, a render during
    /// the load would draw the old series and mark them drawn.
    /// </summary>
    private async Task OnHistoryRangeChangedAsync()
    {
        // Loads the series for the new lookback first, then clears the drawn flags.
        await LoadMetricHistoriesAsync();
        foreach (var chart in metricCharts) chart.ChartRendered = false;
    }

    /// <summary>
    /// For each metric group, fetches history for the current lookback and stores it on that
    /// metric's chart state, creating one for a new metric. Drawn charts are updated in place, and
    /// a false JS result clears ChartRendered so the next render redraws. Chart states for metrics
    /// no longer in the snapshot are dropped.
    /// </summary>
    private async Task LoadMetricHistoriesAsync()
    {
        var lookback = TimeSpan.FromHours(historyHours);
        foreach (var group in snapshot.MetricGroups)
        {
            var series = await WeatherStationSvc.GetMetricHistoryAsync(group.Metric, lookback);
            var chart = metricCharts.FirstOrDefault(m => m.Metric == group.Metric);
            if (chart == null)
            {
                chart = new MetricChartState { Metric = group.Metric, CanvasId = "weatherChart_" + group.Metric };
                metricCharts.Add(chart);
            }
            chart.Series = series;
            if (chart.ChartRendered)
            {
                var (labels, datasets) = BuildChartPayload(chart.Series);
                if (!await JS.InvokeAsync<bool>("ahapDashboard.updateMultiSeriesChartData", chart.CanvasId, labels, datasets))
                    chart.ChartRendered = false; // retry on next render
            }
        }

        metricCharts.RemoveAll(mc => !snapshot.MetricGroups.Any(g => g.Metric == mc.Metric));
    }

    /// <summary>
    /// The semaphore is released before RefreshAsync, which takes it itself; SemaphoreSlim does not
    /// allow re-entry, so holding it across that call would block forever. The sensor id leaves
    /// togglingSensorIds even when the update fails.
    /// </summary>
    private async Task ToggleFeedsWeatherStationAsync(WeatherEligibleSensor sensor, bool feeds)
    {
        togglingSensorIds.Add(sensor.SensorId);
        try
        {
            await _dbLock.WaitAsync();
            try
            {
                await WeatherStationSvc.SetFeedsWeatherStationAsync(sensor.SensorId, feeds);
            }
            finally
            {
                _dbLock.Release();
            }
            await RefreshAsync();
            StateHasChanged();
        }
        finally
        {
            togglingSensorIds.Remove(sensor.SensorId);
        }
    }

    /// <summary>
    /// Draws each chart that has points but no drawn chart. A failure is logged and leaves
    /// ChartRendered false, so the next render tries again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        foreach (var chart in metricCharts.Where(c => !c.ChartRendered && c.Series.Any(s => s.Points.Any())))
        {
            try
            {
                var (labels, datasets) = BuildChartPayload(chart.Series);
                chart.ChartRendered = await JS.InvokeAsync<bool>(
                    "ahapDashboard.renderMultiSeriesChart",
                    chart.CanvasId, labels, datasets, string.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WeatherDashboard] chart {chart.CanvasId} render failed: {ex}");
            }
        }
    }

    // Joined into one shared time axis (every distinct timestamp any sensor has a point at),
    // with null where a given sensor has no reading at that time — chart.js simply skips those.
    private (string[] Labels, List<object> Datasets) BuildChartPayload(List<WeatherSeriesHistory> series)
    {
        // Example: sensor A with points at 10:00 and 11:00 and sensor B with points at 11:00 and
        // 12:00 give the labels 10:00, 11:00, 12:00, with A as [a1, a2, null] and B as [null, b2,
        // b3]. Each series needs distinct timestamps, because ToDictionary throws on a repeat.
        var allTimestamps = series.SelectMany(s => s.Points.Select(p => p.Timestamp)).Distinct().OrderBy(t => t).ToList();
        var labels = allTimestamps.Select(t => TimeFormat.Format(t, "MM/dd HH:mm")).ToArray();

        var datasets = series.Select((s, i) =>
        {
            var lookup = s.Points.ToDictionary(p => p.Timestamp, p => (double?)p.Value);
            var data = allTimestamps.Select(t => lookup.TryGetValue(t, out var v) ? v : null).ToArray();
            return (object)new
            {
                label = s.SensorName,
                color = SeriesColors[i % SeriesColors.Length],
                data,
            };
        }).ToList();

        return (labels, datasets);
    }

    /// <summary>
    /// Wind direction shows its text value when there is one. Otherwise the number gets 0 decimals
    /// for wind direction and 1 for every other metric, so 1013.26 hPa reads "1013.3 hPa". Trim
    /// drops the trailing space when the unit is empty; no value gives an em dash.
    /// </summary>
    private static string FormatSourceValue(WeatherMetricSource source, WeatherMetricGroup group)
    {
        if (group.Metric == WeatherMetric.WindDirection && !string.IsNullOrWhiteSpace(source.CurrentTextValue))
        {
            return source.CurrentTextValue;
        }

        var decimals = group.Metric switch
        {
            WeatherMetric.Pressure => 1,
            WeatherMetric.WindDirection => 0,
            _ => 1,
        };
        return source.CurrentValue.HasValue
            ? $"{source.CurrentValue.Value.ToString($"F{decimals}")} {group.Unit}".Trim()
            : "—";
    }

    /// <summary>
    /// Same decimals and unit handling as FormatSourceValue, applied to the group average.
    /// </summary>
    private static string FormatAverage(WeatherMetricGroup group)
    {
        var decimals = group.Metric switch
        {
            WeatherMetric.Pressure => 1,
            WeatherMetric.WindDirection => 0,
            _ => 1,
        };
        return group.AverageValue.HasValue
            ? $"{group.AverageValue.Value.ToString($"F{decimals}")} {group.Unit}".Trim()
            : "—";
    }

    private static string GetMetricIcon(WeatherMetric metric) => metric switch
    {
        WeatherMetric.Pressure => "🌡️",
        WeatherMetric.Temperature => "🌡️",
        WeatherMetric.Humidity => "💧",
        WeatherMetric.WindSpeedKmh => "🌬️",
        WeatherMetric.WindDirection => "🧭",
        WeatherMetric.PrecipitationMm => "🌧️",
        WeatherMetric.RainRateMmHr => "🌧️",
        _ => "",
    };

    /// <summary>
    /// Returns a fragment, so each badge renders as its own content. A missing delta shows n/a.
    /// Otherwise the arrow gives the direction and the number is the absolute value, so -2.34 reads
    /// "▼ 2.3".
    /// </summary>
    private static RenderFragment RenderDelta(string label, WeatherMetric metric, double? delta) => builder =>
    {
        if (!delta.HasValue)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "badge text-bg-light");
            builder.AddContent(2, $"{label}: n/a");
            builder.CloseElement();
            return;
        }

        var arrow = delta.Value > 0 ? "▲" : delta.Value < 0 ? "▼" : "—";
        var cssClass = GetDeltaCssClass(metric, delta.Value);

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", $"badge {cssClass}");
        builder.AddContent(2, $"{label}: {arrow} {Math.Abs(delta.Value):F1}");
        builder.CloseElement();
    };

    /// <summary>
    /// Only pressure is coloured: rising gives success, falling gives warning and zero gives light.
    /// </summary>
    private static string GetDeltaCssClass(WeatherMetric metric, double delta)
    {
        if (metric == WeatherMetric.Pressure)
        {
            return delta > 0 ? "text-bg-success-subtle text-success-emphasis"
                : delta < 0 ? "text-bg-warning-subtle text-warning-emphasis"
                : "text-bg-light";
        }

        // No universal good/bad direction for other metrics — just a neutral nudge.
        return "text-bg-light text-body";
    }

    /// <summary>
    /// The arms are checked in order, and null matches none of them, so null gives bg-light.
    /// Examples: -4 gives danger, -2 warning, 0.5 light and 2 success.
    /// </summary>
    private static string GetOutlookCardClass(double? trend) => trend switch
    {
        <= -3 => "bg-danger-subtle",
        <= -1 => "bg-warning-subtle",
        >= 1 => "bg-success-subtle",
        _ => "bg-light",
    };

    /// <summary>
    /// The arms are checked in order, and "&gt;= 3" comes before "&gt;= 1", so 3.5 takes the third
    /// icon and 1.5 the fourth. Null and 0.5 fall to the last.
    /// </summary>
    private static string GetOutlookIcon(double? trend) => trend switch
    {
        <= -3 => "⛈️",
        <= -1 => "🌥️",
        >= 3 => "☀️",
        >= 1 => "🌤️",
        _ => "⛅",
    };

    /// <summary>
    /// The messages follow a fixed priority: no readiness or nothing needed, then no points, then
    /// ready, then a countdown. Example: 30 of 48 collected gives "about 18h more needed".
    /// </summary>
    private static string GetReadinessMessage(WeatherForecastReadiness? readiness)
    {
        if (readiness is null || readiness.PointsNeeded <= 0)
        {
            return "Needs at least ~2 days of pressure history to train on. Runs automatically once per hour.";
        }

        if (readiness.PointsCollected == 0)
        {
            return "No pressure sensor is feeding the Weather Dashboard yet — tick one on below under \"Sensors Feeding This Dashboard\" to start collecting history.";
        }

        if (readiness.IsReady)
        {
            return "Enough history collected — the outlook will appear on the next hourly run.";
        }

        var remaining = readiness.PointsNeeded - readiness.PointsCollected;
        return $"{readiness.PointsCollected} of {readiness.PointsNeeded} hourly readings collected — " +
               $"about {remaining}h more needed (one reading collected per hour).";
    }

    /// <summary>
    /// Marks the page disposed so an unfinished initialization starts nothing, then stops the timer
    /// and the hub; the hub's dispose task is not awaited.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _refreshTimer?.Dispose();
        _ = _hubConnection?.DisposeAsync();
        _dbLock.Dispose();
    }
}
