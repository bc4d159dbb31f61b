/*
 * Shows one sensor's settings, its channel list, the telemetry names and an example payload for
 * its board, and the latest reading packet. Sensors with a distance channel also get a form for
 * the water-tank interpretation. The sensor and latest packet load once on initialization; a
 * two-second timer then reloads only the latest packet and the last-reading time. Saving the
 * interpretation writes the derived config, lets the telemetry service add or adjust derived
 * channels, and reloads the whole sensor. The channel and payload views split channels into
 * enabled raw ones and enabled server-derived ones.
 */
using System.Linq.Expressions;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace EvdeLia.Components.Pages
{
    [Authorize]
    [Route("/sensors/{SensorId:int}/details")]
    [InteractiveServerMode]
    public class SensorDetails : ComponentBase, IDisposable
    {
        [Parameter]
        public int SensorId { get; set; }

        [Inject]
        private EvdeLia.Services.TimeFormattingService TimeFormat { get; set; } = null!;

        [Inject]
        private IDbContextFactory<AppDbContext> DbFactory { get; set; } = null!;

        /// <summary>
        /// Null while loading and when no sensor has the route's id.
        /// </summary>
        private Sensor? sensor;
        /// <summary>
        /// The newest packet by received time, with its values and their channels; null when none
        /// exists.
        /// </summary>
        private SensorReadingPacket? latestPacket;
        private bool isLoading = true;
        /// <summary>
        /// Started once after the first load; disposed in Dispose.
        /// </summary>
        private Timer? _refreshTimer;
        private bool _disposed;

        /// <summary>
        /// Rebuilt on every access, and each render reads it more than once. Holds the enabled,
        /// non-derived channels in SortOrder; these are the names a board sends.
        /// </summary>
        private List<SensorChannel> RawEspChannels =>
            sensor?.Channels
                .Where(c => c.IsEnabled && !c.IsServerDerived)
                .OrderBy(c => c.SortOrder)
                .ToList()
            ?? new List<SensorChannel>();

        /// <summary>
        /// Enabled server-derived channels; disabled ones appear only in the full channel table.
        /// </summary>
        private List<SensorChannel> ServerDerivedChannels =>
            sensor?.Channels
                .Where(c => c.IsEnabled && c.IsServerDerived)
                .OrderBy(c => c.SortOrder)
                .ToList()
            ?? new List<SensorChannel>();

        /// <summary>
        /// Leaves the check to the telemetry service, passing all channels whether enabled or not.
        /// </summary>
        private bool SensorSupportsWaterTank =>
            sensor != null &&
            EvdeLia.Services.SensorDerivedTelemetryService.SupportsWaterTank(sensor.Channels);

        /// <summary>
        /// Builds the page top to bottom: info card, telemetry card, the optional interpretation
        /// card, latest readings and the channel table. The loading and not-found states return
        /// early, right after the title.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sensor Details")));
            builder.CloseComponent();

            if (isLoading)
            {
                builder.AddMarkupContent(3, "<p>Loading sensor...</p>");
                return;
            }

            if (sensor == null)
            {
                builder.AddMarkupContent(4, "<h1>Sensor Not Found</h1>\n    ");
                builder.AddMarkupContent(5, "<p>The selected sensor could not be found.</p>\n    ");
                builder.AddMarkupContent(6, "<p><a class=\"btn btn-secondary\" href=\"/sensors\">Back to Sensors</a></p>");
                return;
            }

            builder.OpenElement(7, "h1");
            builder.AddContent(8, sensor.AliasName);
            builder.CloseElement();
            builder.AddMarkupContent(9, "<p><a class=\"btn btn-secondary\" href=\"/sensors\">Back to Sensors</a></p>");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card mb-3");
            builder.AddMarkupContent(12, "<div class=\"card-header\">\n            Sensor Information\n        </div>\n        ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "card-body");

            builder.OpenElement(15, "p");
            builder.AddMarkupContent(16, "<strong>Sensor Type:</strong> ");
            // A null type or board renders as empty text instead of failing.
            builder.AddContent(17, sensor.SensorType?.Name);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n            ");

            builder.OpenElement(19, "p");
            builder.AddMarkupContent(20, "<strong>Category:</strong> ");
            builder.AddContent(21, sensor.SensorType?.Category);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n            ");

            builder.OpenElement(23, "p");
            builder.AddMarkupContent(24, "<strong>Board / Device:</strong> ");
            builder.AddContent(25, sensor.Board?.DeviceName);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n            ");

            builder.OpenElement(27, "p");
            builder.AddMarkupContent(28, "<strong>ESP Board / Role ID:</strong> ");
            builder.AddContent(29, sensor.Board?.RoleId);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n            ");

            builder.OpenElement(31, "p");
            builder.AddMarkupContent(32, "<strong>Board Sensor No:</strong> ");
            builder.AddContent(33, sensor.LocalSensorNo);
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n            ");

            builder.OpenElement(35, "p");
            builder.AddMarkupContent(36, "<strong>Description:</strong> ");
            builder.AddContent(37, string.IsNullOrWhiteSpace(sensor.Description) ? "-" : sensor.Description);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n            ");

            builder.OpenElement(39, "p");
            builder.AddMarkupContent(40, "<strong>Pin / Wiring Notes:</strong> ");
            // Shows the stored pin JSON as plain text.
            builder.AddContent(41, string.IsNullOrWhiteSpace(sensor.PinConfigJson) ? "-" : sensor.PinConfigJson);
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n            ");

            builder.OpenElement(43, "p");
            builder.AddMarkupContent(44, "<strong>Poll Interval:</strong> ");
            builder.AddContent(45, sensor.PollIntervalSeconds);
            builder.AddContent(46, " seconds");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n            ");

            builder.OpenElement(48, "p");
            builder.AddMarkupContent(49, "<strong>Retention:</strong> ");
            builder.AddContent(50, sensor.RetentionDays);
            builder.AddContent(51, " days");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n            ");

            builder.OpenElement(53, "p");
            builder.AddMarkupContent(54, "<strong>Status:</strong> ");
            builder.AddContent(55, sensor.IsEnabled ? "Enabled" : "Disabled");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n            ");

            builder.OpenElement(57, "p");
            builder.AddMarkupContent(58, "<strong>Last Reading:</strong> ");
            // Shows "Never" when no reading time is stored.
            builder.AddContent(59, TimeFormat.Format(sensor.LastReadingAtUtc, "g", "Never"));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "card mb-3");
            builder.AddMarkupContent(62, "<div class=\"card-header\">\n            ESP32 Raw Telemetry\n        </div>\n        ");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "card-body");
            builder.AddMarkupContent(65, "<p class=\"mb-2\">\n                ESP32 sketches should use the <strong>Board/Role ID</strong>, not the global database SensorId. ESP32 must only send raw telemetry names shown below.\n            </p>\n            ");

            builder.OpenElement(66, "ul");
            builder.AddAttribute(67, "class", "mb-2");
            builder.OpenElement(68, "li");
            builder.AddMarkupContent(69, "<strong>Board/Role ID:</strong> ");
            builder.AddContent(70, sensor.Board?.RoleId);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n                ");
            builder.OpenElement(72, "li");
            builder.AddMarkupContent(73, "<strong>Board Sensor No:</strong> ");
            builder.AddContent(74, sensor.LocalSensorNo);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n\n            ");

            builder.AddMarkupContent(76, "<strong>Raw ESP telemetry names:</strong>");
            // List items reuse the same sequence numbers on every pass and have no keys, so the
            // diff matches them by position.
            if (RawEspChannels.Any())
            {
                builder.OpenElement(77, "ul");
                foreach (var channel in RawEspChannels)
                {
                    builder.OpenElement(78, "li");
                    builder.OpenElement(79, "code");
                    builder.AddContent(80, channel.ChannelKey);
                    builder.CloseElement();
                    builder.AddMarkupContent(81, " — ");
                    builder.AddContent(82, channel.DisplayName);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(83, "<p>No enabled raw ESP telemetry channels.</p>");
            }

            if (ServerDerivedChannels.Any())
            {
                builder.AddMarkupContent(84, "<strong>Server-calculated values:</strong>\n                ");
                builder.OpenElement(85, "ul");
                foreach (var channel in ServerDerivedChannels)
                {
                    builder.OpenElement(86, "li");
                    builder.OpenElement(87, "code");
                    builder.AddContent(88, channel.ChannelKey);
                    builder.CloseElement();
                    builder.AddMarkupContent(89, " — ");
                    builder.AddContent(90, channel.DisplayName);
                    builder.AddContent(91, ", calculated from ");
                    builder.OpenElement(92, "code");
                    builder.AddContent(93, channel.DerivedFromChannelKey);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // GetExamplePayload builds its text from the same raw channel list shown above.
            builder.AddMarkupContent(94, "<strong>Example raw payload:</strong>\n            ");
            builder.OpenElement(95, "pre");
            builder.AddAttribute(96, "class", "mt-2");
            builder.OpenElement(97, "code");
            builder.AddContent(98, GetExamplePayload());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n\n            ");
            builder.AddMarkupContent(100, "<small class=\"text-muted\">\n                If this board has multiple sensors with the same raw telemetry names, use the board-local sensor number in the sensors[] payload. Otherwise the simple board-level values payload is enough.\n            </small>");

            builder.CloseElement();
            builder.CloseElement();

            // The card exists only for sensors with a distance channel; other sensors never show
            // the interpretation form.
            if (SensorSupportsWaterTank)
            {
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "card mb-3");
                builder.AddMarkupContent(103, "<div class=\"card-header\">\n                Server-side Interpretation\n            </div>\n            ");
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "card-body");
                builder.AddMarkupContent(106, "<p class=\"text-muted\">\n                    This affects only A-HAP server calculations. ESP32 still sends only raw <code>distance_cm</code>.\n                </p>\n\n                ");

                builder.OpenComponent<EditForm>(107);
                builder.AddComponentParameter(108, "Model", derivedForm);
                builder.AddComponentParameter(109, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveDerivedConfig));
                builder.AddAttribute(110, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                {
                    form.OpenComponent<DataAnnotationsValidator>(111);
                    form.CloseComponent();
                    form.AddMarkupContent(112, "\n\n                    ");

                    form.OpenElement(113, "div");
                    form.AddAttribute(114, "class", "mb-3");
                    form.AddMarkupContent(115, "<label class=\"form-label\">Sensor purpose</label>\n                        ");
                    form.OpenElement(116, "select");
                    form.AddAttribute(117, "class", "form-select");
                    // Manual two-way binding: value is written from Purpose, onchange sets
                    // Purpose, and SetUpdatesAttributeName tells the renderer that this event
                    // updates value.
                    form.AddAttribute(118, "value", BindConverter.FormatValue(derivedForm.Purpose));
                    form.AddAttribute(119, "onchange", EventCallback.Factory.CreateBinder(this, value => derivedForm.Purpose = value, derivedForm.Purpose));
                    form.SetUpdatesAttributeName("value");
                    form.OpenElement(120, "option");
                    form.AddAttribute(121, "value", "RawOnly");
                    form.AddContent(122, "Raw distance only");
                    form.CloseElement();
                    form.AddMarkupContent(123, "\n                            ");
                    form.OpenElement(124, "option");
                    form.AddAttribute(125, "value", "WaterTank");
                    form.AddContent(126, "Water tank level");
                    form.CloseElement();
                    form.CloseElement();
                    form.CloseElement();

                    // The distance inputs appear only while WaterTank is selected. Switching to
                    // raw only hides them but keeps their values in the form; the save then stores
                    // null distances, and the reload clears them.
                    if (derivedForm.Purpose == "WaterTank")
                    {
                        form.OpenElement(127, "div");
                        form.AddAttribute(128, "class", "row");

                        form.OpenElement(129, "div");
                        form.AddAttribute(130, "class", "col-md-6 mb-3");
                        form.AddMarkupContent(131, "<label class=\"form-label\">Distance when tank is EMPTY (cm)</label>\n                                ");
                        form.OpenComponent<InputNumber<double?>>(132);
                        form.AddAttribute(133, "class", "form-control");
                        // The nullable input lets an empty box mean "not entered", which
                        // SaveDerivedConfig rejects for WaterTank.
                        form.AddComponentParameter(134, "Value", derivedForm.EmptyDistanceCm);
                        form.AddComponentParameter(135, "ValueChanged", EventCallback.Factory.Create<double?>(this, value => derivedForm.EmptyDistanceCm = value));
                        form.AddComponentParameter(136, "ValueExpression", (Expression<Func<double?>>)(() => derivedForm.EmptyDistanceCm));
                        form.CloseComponent();
                        form.CloseElement();
                        form.AddMarkupContent(137, "\n                            ");

                        form.OpenElement(138, "div");
                        form.AddAttribute(139, "class", "col-md-6 mb-3");
                        form.AddMarkupContent(140, "<label class=\"form-label\">Distance when tank is FULL (cm)</label>\n                                ");
                        form.OpenComponent<InputNumber<double?>>(141);
                        form.AddAttribute(142, "class", "form-control");
                        form.AddComponentParameter(143, "Value", derivedForm.FullDistanceCm);
                        form.AddComponentParameter(144, "ValueChanged", EventCallback.Factory.Create<double?>(this, value => derivedForm.FullDistanceCm = value));
                        form.AddComponentParameter(145, "ValueExpression", (Expression<Func<double?>>)(() => derivedForm.FullDistanceCm));
                        form.CloseComponent();
                        form.CloseElement();

                        form.CloseElement();
                        form.AddMarkupContent(146, "<div class=\"alert alert-secondary\">\n                            A-HAP will expose <code>water_level_cm</code> and <code>water_level_percent</code> for alerts and output trigger rules.\n                        </div>");
                    }

                    // Both messages are cleared at the start of each save, so only the latest
                    // outcome shows.
                    if (!string.IsNullOrWhiteSpace(derivedSaveMessage))
                    {
                        form.OpenElement(147, "div");
                        form.AddAttribute(148, "class", "alert alert-success");
                        form.AddContent(149, derivedSaveMessage);
                        form.CloseElement();
                    }

                    if (!string.IsNullOrWhiteSpace(derivedErrorMessage))
                    {
                        form.OpenElement(150, "div");
                        form.AddAttribute(151, "class", "alert alert-danger");
                        form.AddContent(152, derivedErrorMessage);
                        form.CloseElement();
                    }

                    form.AddMarkupContent(153, "<button type=\"submit\" class=\"btn btn-primary\">Save Interpretation</button>");
                }));
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "card mb-3");
            builder.AddMarkupContent(156, "<div class=\"card-header\">\n            Latest Readings\n        </div>\n        ");
            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "card-body");

            // A packet with no values shows the same notice as no packet at all.
            if (latestPacket == null || !latestPacket.Values.Any())
            {
                builder.AddMarkupContent(159, "<div class=\"alert alert-info mb-0\">\n                    No readings have been received for this sensor yet.\n                </div>");
            }
            else
            {
                builder.OpenElement(160, "p");
                builder.AddMarkupContent(161, "<strong>Captured:</strong> ");
                builder.AddContent(162, TimeFormat.Format(latestPacket.CapturedAtUtc, "g"));
                builder.AddMarkupContent(163, "\n                    <br>\n                    ");
                builder.AddMarkupContent(164, "<strong>Received:</strong> ");
                builder.AddContent(165, TimeFormat.Format(latestPacket.ReceivedAtUtc, "g"));
                builder.CloseElement();

                builder.OpenElement(166, "table");
                builder.AddAttribute(167, "class", "table");
                builder.AddMarkupContent(168, "<thead><tr><th>Value</th>\n                            <th>Source</th>\n                            <th>Reading</th></tr></thead>\n                    ");
                builder.OpenElement(169, "tbody");
                // Values follow their channel's display order; FormatReadingValue picks the field
                // that matches the channel's data type.
                foreach (var value in latestPacket.Values.OrderBy(v => v.SensorChannel.SortOrder))
                {
                    builder.OpenElement(170, "tr");

                    builder.OpenElement(171, "td");
                    builder.OpenElement(172, "strong");
                    builder.AddContent(173, value.SensorChannel?.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(174, "\n                                    <br>\n                                    ");
                    builder.OpenElement(175, "small");
                    builder.AddContent(176, value.SensorChannel?.ChannelKey);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(177, "\n                                ");

                    builder.OpenElement(178, "td");
                    builder.AddContent(179, GetChannelSourceLabel(value.SensorChannel));
                    builder.CloseElement();
                    builder.AddMarkupContent(180, "\n                                ");

                    builder.OpenElement(181, "td");
                    builder.AddContent(182, FormatReadingValue(value));
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(183, "<h2>Sensor Channels</h2>");

            // With no channels the method returns here, after every earlier element has been
            // closed, so the tree stays balanced.
            if (!sensor.Channels.Any())
            {
                builder.AddMarkupContent(184, "<div class=\"alert alert-info\">\n            No channels have been created for this sensor.\n        </div>");
                return;
            }

            builder.OpenElement(185, "table");
            builder.AddAttribute(186, "class", "table");
            builder.AddMarkupContent(187, "<thead><tr><th>Name</th>\n                    <th>Telemetry / Calculated Name</th>\n                    <th>Source</th>\n                    <th>Data Type</th>\n                    <th>Unit</th>\n                    <th>Usable in Rules</th>\n                    <th>Status</th></tr></thead>\n            ");
            builder.OpenElement(188, "tbody");
            foreach (var channel in sensor.Channels.OrderBy(c => c.SortOrder))
            {
                builder.OpenElement(189, "tr");

                builder.OpenElement(190, "td");
                builder.OpenElement(191, "strong");
                builder.AddContent(192, channel.DisplayName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(193, "\n                        ");

                builder.OpenElement(194, "td");
                builder.OpenElement(195, "code");
                builder.AddContent(196, channel.ChannelKey);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(197, "\n                        ");

                builder.OpenElement(198, "td");
                builder.AddContent(199, GetChannelSourceLabel(channel));
                builder.CloseElement();
                builder.AddMarkupContent(200, "\n                        ");

                builder.OpenElement(201, "td");
                builder.AddContent(202, channel.DataType);
                builder.CloseElement();
                builder.AddMarkupContent(203, "\n                        ");

                builder.OpenElement(204, "td");
                builder.AddContent(205, string.IsNullOrWhiteSpace(channel.Unit) ? "-" : channel.Unit);
                builder.CloseElement();
                builder.AddMarkupContent(206, "\n                        ");

                builder.OpenElement(207, "td");
                builder.AddContent(208, channel.IsTriggerable ? "Yes" : "No");
                builder.CloseElement();
                builder.AddMarkupContent(209, "\n                        ");

                builder.OpenElement(210, "td");
                builder.AddContent(211, channel.IsEnabled ? "Enabled" : "Disabled");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// isLoading is cleared only after the load, so the first render shows the loading text.
        /// The timer first fires after two seconds and then every two seconds. Each tick moves to
        /// the renderer through InvokeAsync, and the returned task is discarded.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadSensorAsync();
            isLoading = false;
            // The page may have been left while the load ran; then no timer is started.
            if (_disposed)
            {
                return;
            }

            _refreshTimer = new Timer(
                _ =>
                {
                    _ = InvokeAsync(RefreshLatestReadingAsync);
                },
                null,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Opens a new context on each tick and reloads only the newest packet and the last-reading
        /// time, not the channels or the config. If the sensor was not found, only the packet query
        /// runs.
        /// </summary>
        private async Task RefreshLatestReadingAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            latestPacket = await db.SensorReadingPackets
                .Include(p => p.Values)
                    .ThenInclude(v => v.SensorChannel)
                .Where(p => p.SensorId == SensorId)
                .OrderByDescending(p => p.ReceivedAtUtc)
                .FirstOrDefaultAsync();

            if (sensor != null)
            {
                sensor.LastReadingAtUtc = await db.Sensors
                    .Where(s => s.SensorId == SensorId)
                    .Select(s => s.LastReadingAtUtc)
                    .FirstOrDefaultAsync();
            }

            StateHasChanged();
        }

        public void Dispose()
        {
            _disposed = true;
            _refreshTimer?.Dispose();
        }

        /// <summary>
        /// Loads everything the page shows in one context. derivedForm is rebuilt from the stored
        /// config, so it shows saved values; with no config it starts as RawOnly with empty
        /// distances.
        /// </summary>
        private async Task LoadSensorAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            sensor = await db.Sensors
                .Include(s => s.Board)
                .Include(s => s.SensorType)
                .Include(s => s.Channels)
                .Include(s => s.DerivedConfig)
                .FirstOrDefaultAsync(s => s.SensorId == SensorId);

            if (sensor != null)
            {
                latestPacket = await db.SensorReadingPackets
                    .Include(p => p.Values)
                        .ThenInclude(v => v.SensorChannel)
                    .Where(p => p.SensorId == SensorId)
                    .OrderByDescending(p => p.ReceivedAtUtc)
                    .FirstOrDefaultAsync();

                derivedForm = new DerivedConfigForm
                {
                    Purpose = sensor.DerivedConfig?.Purpose ?? "RawOnly",
                    EmptyDistanceCm = sensor.DerivedConfig?.EmptyDistanceCm,
                    FullDistanceCm = sensor.DerivedConfig?.FullDistanceCm
                };
            }
        }

        /// <summary>
        /// Edited by the interpretation form and replaced on every LoadSensorAsync.
        /// </summary>
        private DerivedConfigForm derivedForm = new();
        private string derivedSaveMessage = string.Empty;
        private string derivedErrorMessage = string.Empty;

        /// <summary>
        /// For WaterTank both distances are required and EMPTY must be greater than FULL, so 120
        /// and 20 pass while 20 and 120 fail. RawOnly skips these checks and stores no distances.
        /// </summary>
        private async Task SaveDerivedConfig()
        {
            derivedSaveMessage = string.Empty;
            derivedErrorMessage = string.Empty;

            if (derivedForm.Purpose == "WaterTank")
            {
                if (!derivedForm.EmptyDistanceCm.HasValue || !derivedForm.FullDistanceCm.HasValue)
                {
                    derivedErrorMessage = "Enter both EMPTY and FULL tank distances in cm.";
                    return;
                }

                if (derivedForm.EmptyDistanceCm.Value <= derivedForm.FullDistanceCm.Value)
                {
                    derivedErrorMessage = "EMPTY distance must be greater than FULL distance.";
                    return;
                }
            }

            await using var db = await DbFactory.CreateDbContextAsync();
            var savedSensor = await db.Sensors
                .Include(s => s.Channels)
                .Include(s => s.DerivedConfig)
                .FirstOrDefaultAsync(s => s.SensorId == SensorId);

            if (savedSensor == null)
            {
                derivedErrorMessage = "Sensor was not found.";
                return;
            }

            var config = savedSensor.DerivedConfig;
            // A sensor without a config gets one here. It is added and linked before its fields
            // are set, so EnsureDerivedChannels sees it.
            if (config == null)
            {
                config = new EvdeLia.Models.SensorDerivedConfig
                {
                    SensorId = savedSensor.SensorId,
                    CreatedAtUtc = DateTime.UtcNow
                };

                db.SensorDerivedConfigs.Add(config);
                savedSensor.DerivedConfig = config;
            }

            config.Purpose = derivedForm.Purpose;
            config.IsEnabled = true;
            config.EmptyDistanceCm = derivedForm.Purpose == "WaterTank" ? derivedForm.EmptyDistanceCm : null;
            config.FullDistanceCm = derivedForm.Purpose == "WaterTank" ? derivedForm.FullDistanceCm : null;
            config.UpdatedAtUtc = DateTime.UtcNow;

            // Runs on the tracked sensor with its channels loaded, so the following SaveChanges
            // writes any channel changes it makes.
            EvdeLia.Services.SensorDerivedTelemetryService.EnsureDerivedChannels(db, savedSensor, config);
            await db.SaveChangesAsync();

            derivedSaveMessage = "Server-side interpretation saved.";
            // The reload picks up derived channels and the stored config; the success message
            // survives because LoadSensorAsync does not touch it.
            await LoadSensorAsync();
        }

        private sealed class DerivedConfigForm
        {
            public string Purpose { get; set; } = "RawOnly";
            public double? EmptyDistanceCm { get; set; }
            public double? FullDistanceCm { get; set; }
        }

        /// <summary>
        /// Example: board role 3 with distance_cm and temperature channels gives {"board": 3,
        /// "values": {"distance_cm": 24, "temperature": 24.6}}, spread over several lines. Without
        /// a board the role id shown is 1, and with no raw channels the values object is empty.
        /// </summary>
        private string GetExamplePayload()
        {
            var boardRoleId = sensor?.Board?.RoleId ?? 1;

            var rows = RawEspChannels.Select(c => $"    \"{c.ChannelKey}\": {GetExampleValue(c)}");

            return $"{{\n  \"board\": {boardRoleId},\n  \"values\": {{\n{string.Join(",\n", rows)}\n  }}\n}}";
        }

        /// <summary>
        /// The first match wins: Boolean data type, then the distance key, then keys containing
        /// humidity, then keys containing temperature, else 1. So "soil_humidity_temperature" gives
        /// 61.2.
        /// </summary>
        private static string GetExampleValue(SensorChannel channel)
        {
            if (channel.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
            {
                return "true";
            }

            if (channel.ChannelKey.Equals("distance_cm", StringComparison.OrdinalIgnoreCase))
            {
                return "24";
            }

            if (channel.ChannelKey.Contains("humidity", StringComparison.OrdinalIgnoreCase))
            {
                return "61.2";
            }

            if (channel.ChannelKey.Contains("temperature", StringComparison.OrdinalIgnoreCase))
            {
                return "24.6";
            }

            return "1";
        }

        /// <summary>
        /// A null channel gives "-"; derived channels name the key they are calculated from.
        /// </summary>
        private static string GetChannelSourceLabel(SensorChannel? channel)
        {
            if (channel == null)
            {
                return "-";
            }

            if (!channel.IsServerDerived)
            {
                return "Raw from ESP";
            }

            return "Server-calculated from " + channel.DerivedFromChannelKey;
        }

        /// <summary>
        /// Numbers use the "N" format with the channel's decimals (2 when unset) in the current
        /// culture, so 1234.5 with 1 decimal and unit cm reads "1,234.5 cm" under en-US. Missing
        /// values and empty text show "-".
        /// </summary>
        private static string FormatReadingValue(SensorReadingValue value)
        {
            var channel = value.SensorChannel;
            if (channel == null)
            {
                return "-";
            }

            if (string.Equals(channel.DataType, "Number", StringComparison.OrdinalIgnoreCase))
            {
                if (!value.NumericValue.HasValue)
                {
                    return "-";
                }

                var decimals = channel.DecimalPlaces ?? 2;
                var text = value.NumericValue.Value.ToString($"N{decimals}");

                return string.IsNullOrWhiteSpace(channel.Unit)
                    ? text
                    : $"{text} {channel.Unit}";
            }

            if (string.Equals(channel.DataType, "Boolean", StringComparison.OrdinalIgnoreCase))
            {
                if (!value.BooleanValue.HasValue)
                {
                    return "-";
                }

                return value.BooleanValue.Value ? "True" : "False";
            }

            return string.IsNullOrWhiteSpace(value.TextValue)
                ? "-"
                : value.TextValue;
        }

        /// <summary>
        /// Supplies InteractiveServer as the render mode for this page through its attribute.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
