/*
 * Blazor server page that lists email alert rules built from sensor-channel conditions and lets an
 * authenticated user add, edit and delete them. BuildRenderTree draws the page by hand from three
 * pieces of state: the rule list, the triggerable channel list, and a map of latest readings per
 * channel. The load methods fill that state, each from a short-lived database context. A form
 * object (NewRule or EditRule) holds the user's draft; TryBuildRule validates it and turns it into
 * SensorAlertRule and SensorAlertCondition entities, which AddRule inserts or SaveEdit copies onto
 * the tracked row. After the first interactive render, a two-second timer loop and a SignalR hub
 * subscription both call RefreshLiveStateAsync, which reloads rules and readings unless a load or
 * save is running. Dispose stops the loop and releases the hub connection.
 */
using System.Globalization;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR.Client;

namespace EvdeLia.Components.Pages
{
    /// <summary>
    /// Only authenticated users reach this page at /sensor-alerts. The nested attribute declared at
    /// the bottom supplies interactive server rendering, so event handlers, the timer loop and the
    /// hub connection all run on the server circuit.
    /// </summary>
    [Authorize]
    [Microsoft.AspNetCore.Components.Route("/sensor-alerts")]
    [SensorAlerts.InteractiveServerRenderMode]
    public class SensorAlerts : ComponentBase, IDisposable
    {
        /// <summary>
        /// Formats UTC timestamps for display; BuildRenderTree passes it the standard format
        /// specifiers "T" and "g".
        /// </summary>
        [Inject] private TimeFormattingService TimeFormat { get; set; } = default!;
        /// <summary>
        /// Used only to make the hub path absolute from the current base URI, because the SignalR
        /// client runs on the server and cannot resolve a page-relative path.
        /// </summary>
        [Inject] private NavigationManager Nav { get; set; } = default!;

        /// <summary>
        /// Created by StartHubConnectionAsync after the first render and null before that, which is
        /// why Dispose uses a null-conditional call.
        /// </summary>
        private HubConnection? _hubConnection;

        /// <summary>
        /// Opens a connection to the automation hub with automatic reconnection and subscribes to
        /// SensorReadingsChanged. The channel ids carried by each message are ignored; any
        /// notification triggers a full reload of rules and readings through RefreshLiveStateAsync.
        /// If StartAsync throws, the error goes to the console and the page carries on with the
        /// two-second timer loop alone.
        /// </summary>
        private async Task StartHubConnectionAsync()
        {
            _hubConnection = new HubConnectionBuilder()
                .WithUrl(Nav.ToAbsoluteUri("/hubs/automation"))
                .WithAutomaticReconnect()
                .Build();

            // The handler runs on a SignalR client thread, so the refresh and StateHasChanged are
            // marshalled onto the component's dispatcher with InvokeAsync; calling StateHasChanged
            // directly from that thread would throw.
            _hubConnection.On<List<int>>("SensorReadingsChanged", async (_) =>
            {
                // A new reading just arrived — refresh immediately so the UI updates as
                // quickly as telemetry arrives, rather than waiting for the next timed tick.
                await InvokeAsync(async () =>
                {
                    // Returns early without touching state while a load or save is running, but
                    // StateHasChanged still re-renders the current values.
                    await RefreshLiveStateAsync();
                    StateHasChanged();
                });
            });

            try
            {
                // The handler is registered before StartAsync, so it is in place from the moment
                // the connection opens.
                await _hubConnection.StartAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SensorAlerts hub connection error: {ex}");
            }
        }

        /// <summary>
        /// Every operation creates and disposes its own AppDbContext from this factory, so the
        /// timer loop, hub callbacks and button handlers never share one context.
        /// </summary>
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// Holds rules with their conditions, each condition's channel and that channel's sensor,
        /// ordered by id. The list is replaced as a whole on every reload rather than changed in
        /// place.
        /// </summary>
        private List<SensorAlertRule> AlertRules = new();
        /// <summary>
        /// Holds only channels that are enabled and triggerable. They fill the channel dropdown and
        /// are the only channels GetSelectedConditionChannel can resolve. Loaded once in LoadData;
        /// the live refresh does not reload this list.
        /// </summary>
        private List<SensorChannel> AvailableSensorChannels = new();
        /// <summary>
        /// Keyed by channel id; a missing key shows as "No reading yet" and "waiting for
        /// telemetry".
        /// </summary>
        private Dictionary<int, LatestSensorReadingInfo> LatestReadingsByChannelId = new();

        /// <summary>
        /// Draft for the add form. It is left untouched while a rule is being edited, so cancelling
        /// the edit brings the unsaved add draft back.
        /// </summary>
        private SensorAlertRuleForm NewRule = SensorAlertRuleForm.CreateDefault();
        /// <summary>
        /// Draft for the rule being edited, copied from the rule by BeginEdit. Live reloads replace
        /// AlertRules but never this object, so they do not overwrite what the user is typing.
        /// </summary>
        private SensorAlertRuleForm EditRule = SensorAlertRuleForm.CreateDefault();

        /// <summary>
        /// True until the first LoadData finishes; it shows the loading text and makes
        /// RefreshLiveStateAsync skip its work.
        /// </summary>
        private bool IsLoading = true;
        /// <summary>
        /// Set around database writes. It disables the row and form buttons and makes live
        /// refreshes skip, so a reload does not run in the middle of a save or delete.
        /// </summary>
        private bool IsSaving;
        /// <summary>
        /// Feedback line for validation errors and save results; cleared at the start of each
        /// action and hidden when blank.
        /// </summary>
        private string Message = string.Empty;
        /// <summary>
        /// Id of the rule loaded into the form; null means add mode. It switches the heading, the
        /// Enabled selector, and the Save/Cancel pair versus the Add button.
        /// </summary>
        private int? EditingRuleId;

        /// <summary>
        /// Token source for the timer loop; StartRefreshLoop replaces it and Dispose cancels it.
        /// </summary>
        private CancellationTokenSource? _refreshCancellation;
        private Task? _refreshTask;
        /// <summary>
        /// Keeps OnAfterRenderAsync from starting a second loop and hub connection.
        /// </summary>
        private bool _hasStartedLiveRefresh;
        /// <summary>
        /// Set after each completed live refresh and null until the first one, which keeps the
        /// "last checked" line hidden.
        /// </summary>
        private DateTime? LastLiveRefreshAtUtc;

        /// <summary>
        /// Builds the whole page: title, header, optional message and refresh clock, the rule list,
        /// then the add/edit form. The integer in each builder call is a sequence number that must
        /// stay fixed for its source position so the renderer can diff successive trees. Inside
        /// loops, the same numbers repeat for every item, which the diff allows.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Sensor Alerts")));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "manage-output-page");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "manage-output-card");
            // Static header markup is added as one raw HTML block because it never changes between
            // renders.
            builder.AddMarkupContent(10, "<div class=\"header\"><div><div class=\"breadcrumb\"><a href=\"/sensors\">Sensors</a>\n<span class=\"sep\">›</span>\n<span>Sensor Alerts</span></div>\n<h1>SENSOR ALERTS</h1>\n<p class=\"subtitle\">Send email alerts from sensor readings without controlling an output</p></div></div>");

            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "message");
                builder.AddContent(14, Message);
                builder.CloseElement();
            }

            // Shown only after the first successful live refresh, so it tells when readings were
            // last read, not when the page loaded.
            if (LastLiveRefreshAtUtc.HasValue)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "schedule-detail");
                builder.AddAttribute(17, "style", "margin-bottom: 1rem;");
                // The stated two seconds matches the PeriodicTimer period in StartRefreshLoop; the
                // two must change together.
                builder.AddMarkupContent(19, "Live readings refresh every 2 seconds • last checked ");
                builder.AddContent(20, TimeFormat.Format(LastLiveRefreshAtUtc.Value, "T"));
                builder.CloseElement();
            }

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "schedules-section");
            builder.AddMarkupContent(24, "<div class=\"schedules-header\"><div><h2>ALERT RULES</h2>\n<p>Example: water tank level low, water leak detected, temperature too high, motion detected.</p></div></div>");

            // Three states: still loading, no rules yet, or the rule list.
            if (IsLoading)
            {
                builder.AddMarkupContent(25, "<div class=\"loading-text\">Loading sensor alerts...</div>");
            }
            else if (!AlertRules.Any())
            {
                builder.AddMarkupContent(26, "<div class=\"empty-schedules\">No sensor alert rules added yet.</div>");
            }
            else
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "schedule-list desktop-schedule-list");

                // Each card reads only from the rule object and the readings map, so a refresh
                // that replaces AlertRules redraws every card with current data.
                foreach (var rule in AlertRules)
                {
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "schedule-card");
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "schedule-card-top");
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "schedule-left");

                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "schedule-name");
                    builder.AddContent(42, rule.Name);
                    builder.CloseElement();

                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "schedule-summary");
                    // Produces, for example, "Email alert when ALL of these conditions are met";
                    // FormatMatchMode shows any stored value other than "Any" as ALL.
                    builder.AddMarkupContent(47, "Email alert when ");
                    builder.AddContent(48, FormatMatchMode(rule.MatchMode));
                    builder.AddMarkupContent(49, " of these conditions are met");
                    builder.CloseElement();

                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "schedule-detail");
                    builder.AddMarkupContent(54, "<strong>Conditions:</strong> ");
                    // One line joining all conditions with AND or OR according to the match mode.
                    builder.AddContent(55, BuildAlertConditionSummary(rule));
                    builder.CloseElement();

                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "schedule-detail");
                    builder.AddMarkupContent(60, "<strong>Message:</strong> ");
                    builder.AddContent(61, rule.Message);
                    builder.CloseElement();

                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "schedule-detail");
                    builder.AddMarkupContent(66, "Cooldown: ");
                    builder.AddContent(67, rule.CooldownSeconds);
                    builder.AddMarkupContent(68, " seconds");

                    // Omitted for rules that have never fired.
                    if (rule.LastTriggeredAtUtc.HasValue)
                    {
                        builder.OpenElement(69, "span");
                        builder.AddMarkupContent(71, " • Last alert: ");
                        builder.AddContent(72, TimeFormat.Format(rule.LastTriggeredAtUtc.Value, "g"));
                        builder.CloseElement();
                    }

                    builder.CloseElement();

                    // Shown only when a warm-up delay is set.
                    if (rule.WarmUpSeconds > 0)
                    {
                        builder.OpenElement(73, "div");
                        builder.AddAttribute(74, "class", "schedule-detail");
                        builder.AddMarkupContent(76, "Warm-up: ");
                        builder.AddContent(77, rule.WarmUpSeconds);
                        builder.AddMarkupContent(78, " seconds");
                        builder.CloseElement();
                    }

                    // An empty result means no restriction is set, and the line is left out.
                    var restrictionSummary = BuildRestrictionSummary(rule.RestrictDaysOfWeek, rule.RestrictDayOfMonthStart, rule.RestrictDayOfMonthEnd, rule.RestrictMonthStart, rule.RestrictMonthEnd, rule.RestrictTimeStart, rule.RestrictTimeEnd);

                    if (!string.IsNullOrEmpty(restrictionSummary))
                    {
                        builder.OpenElement(79, "div");
                        builder.AddAttribute(80, "class", "schedule-detail");
                        builder.AddContent(82, restrictionSummary);
                        builder.CloseElement();
                    }

                    if (!string.IsNullOrWhiteSpace(rule.LastSendResult))
                    {
                        builder.OpenElement(83, "div");
                        builder.AddAttribute(84, "class", "schedule-detail");
                        builder.AddMarkupContent(86, "<strong>Last send result:</strong> ");
                        builder.AddContent(87, rule.LastSendResult);
                        builder.CloseElement();
                    }

                    // One live-reading line per condition in SortOrder. Conditions whose channel
                    // navigation did not load are skipped here, as they are in the summary.
                    foreach (var ruleCondition in rule.Conditions.OrderBy(c => c.SortOrder))
                    {
                        if (ruleCondition.SensorChannel == null)
                            continue;

                        builder.OpenElement(88, "div");
                        builder.AddAttribute(89, "class", "schedule-detail");
                        builder.OpenElement(91, "strong");
                        builder.AddContent(93, GetSensorChannelLabel(ruleCondition.SensorChannel));
                        builder.AddContent(94, ":");
                        builder.CloseElement();
                        builder.AddMarkupContent(95, " ");
                        // LoadLatestSensorReadings also queries channels used in rule conditions,
                        // so readings appear here even for channels missing from the dropdown
                        // list.
                        builder.AddContent(96, GetLatestReadingText(ruleCondition.SensorChannel.SensorChannelId));
                        builder.OpenElement(98, "span");
                        builder.AddMarkupContent(100, " • ");
                        builder.AddContent(101, GetLatestReadingAgeText(ruleCondition.SensorChannel.SensorChannelId));
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(102, "div");
                    builder.AddAttribute(103, "class", "schedule-detail");
                    builder.AddMarkupContent(105, "<strong>Rule now:</strong> ");
                    // Shows the rule's stored active flag, reloaded on every live refresh.
                    builder.AddContent(106, rule.IsCurrentlyActive ? "ACTIVE" : "Not active");
                    builder.CloseElement();

                    builder.CloseElement();

                    builder.OpenElement(108, "div");
                    builder.AddAttribute(109, "class", "schedule-right");

                    builder.OpenElement(111, "span");
                    builder.AddAttribute(112, "class", "status-badge " + (rule.IsEnabled ? "online" : "offline"));
                    builder.AddContent(114, rule.IsEnabled ? "Enabled" : "Disabled");
                    builder.CloseElement();

                    builder.OpenElement(116, "button");
                    builder.AddAttribute(117, "class", "manage-btn");
                    // The lambda captures this iteration's rule, so each button edits its own row.
                    builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(rule)));
                    // Disabled during any save or delete, so a second action cannot start while
                    // one is running.
                    builder.AddAttribute(119, "disabled", IsSaving);
                    builder.AddContent(121, "EDIT");
                    builder.CloseElement();

                    builder.OpenElement(123, "button");
                    builder.AddAttribute(124, "class", "delete-btn");
                    // Passes only the id; DeleteRule loads the row itself in its own context.
                    builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRule(rule.SensorAlertRuleId)));
                    builder.AddAttribute(126, "disabled", IsSaving);
                    builder.AddContent(128, "DELETE");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "schedules-section");
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "schedules-header");
            builder.OpenElement(136, "div");
            builder.OpenElement(138, "h2");
            builder.AddContent(140, EditingRuleId.HasValue ? "EDIT ALERT RULE" : "ADD ALERT RULE");
            builder.CloseElement();
            builder.AddMarkupContent(142, "<p>Leave recipient blank to use the global notification email from Email Settings.</p>");
            builder.CloseElement();
            builder.CloseElement();

            // With no triggerable channel, no condition could be saved, so the whole form is
            // replaced by a hint.
            if (!AvailableSensorChannels.Any())
            {
                builder.AddMarkupContent(143, "<div class=\"message\">No triggerable sensor channels found. Add a sensor first.</div>");
            }
            else
            {
                // Chooses which draft the inputs write to; every binding below goes through form,
                // not through NewRule or EditRule directly.
                var form = EditingRuleId.HasValue ? EditRule : NewRule;

                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "details-grid");

                builder.OpenElement(147, "div");
                builder.AddAttribute(148, "class", "detail-box full-width");
                builder.AddMarkupContent(150, "<label>Alert Name</label>\n");
                builder.OpenElement(151, "input");
                builder.AddAttribute(152, "class", "form-input");
                // The value attribute, the onchange binder and SetUpdatesAttributeName together
                // give two-way binding: the input shows the draft value and writes it back when
                // the change event fires.
                builder.AddAttribute(153, "value", BindConverter.FormatValue(form.Name));
                builder.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.Name = value, form.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // Only existing rules can be switched off here; new rules keep the form default
                // "true" and start enabled.
                if (EditingRuleId.HasValue)
                {
                    builder.OpenElement(156, "div");
                    builder.AddAttribute(157, "class", "detail-box");
                    builder.AddMarkupContent(159, "<label>Enabled</label>\n");
                    builder.OpenElement(160, "select");
                    builder.AddAttribute(161, "class", "form-select");
                    builder.AddAttribute(162, "value", BindConverter.FormatValue(form.IsEnabledText));
                    builder.AddAttribute(163, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.IsEnabledText = value, form.IsEnabledText));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(165, "option");
                    builder.AddAttribute(166, "value", "true");
                    builder.AddContent(168, "Enabled");
                    builder.CloseElement();
                    builder.OpenElement(170, "option");
                    builder.AddAttribute(171, "value", "false");
                    builder.AddContent(173, "Disabled");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(174, "div");
                builder.AddAttribute(175, "class", "detail-box");
                builder.AddMarkupContent(177, "<label>Match Conditions</label>\n");
                builder.OpenElement(178, "select");
                builder.AddAttribute(179, "class", "form-select");
                // Bound as a string; TryBuildRule normalises anything other than "Any" to "All".
                builder.AddAttribute(180, "value", BindConverter.FormatValue(form.MatchMode));
                builder.AddAttribute(181, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.MatchMode = value, form.MatchMode));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(183, "option");
                builder.AddAttribute(184, "value", "All");
                builder.AddContent(186, "ALL conditions must be met");
                builder.CloseElement();
                builder.OpenElement(188, "option");
                builder.AddAttribute(189, "value", "Any");
                builder.AddContent(191, "ANY condition can be met");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(193, "div");
                builder.AddAttribute(194, "class", "detail-box");
                builder.AddMarkupContent(196, "<label>Cooldown Seconds</label>\n");
                builder.OpenElement(197, "input");
                builder.AddAttribute(198, "type", "number");
                builder.AddAttribute(199, "min", "0");
                builder.AddAttribute(200, "class", "form-input");
                // Invariant culture is used for both formatting and parsing, so the number
                // round-trips the same way whatever the server culture is. Negative input is
                // clamped to 0 in TryBuildRule.
                builder.AddAttribute(201, "value", BindConverter.FormatValue(form.CooldownSeconds, CultureInfo.InvariantCulture));
                builder.AddAttribute(202, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => form.CooldownSeconds = value, form.CooldownSeconds, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // The warm-up field and the optional weekday, day-of-month, month and time filters
                // come from a separate fragment with its own sequence numbering.
                builder.AddContent(205, RenderScheduleRestrictions(form));

                builder.OpenElement(207, "div");
                builder.AddAttribute(208, "class", "detail-box full-width");
                builder.AddMarkupContent(210, "<label>Email Recipient</label>\n");
                builder.OpenElement(211, "input");
                builder.AddAttribute(212, "class", "form-input");
                builder.AddAttribute(213, "placeholder", "blank = global notification email");
                builder.AddAttribute(214, "value", BindConverter.FormatValue(form.EmailTo));
                builder.AddAttribute(215, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.EmailTo = value, form.EmailTo));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(218, "div");
                builder.AddAttribute(219, "class", "detail-box full-width");
                builder.AddMarkupContent(221, "<label>Email Subject</label>\n");
                builder.OpenElement(222, "input");
                builder.AddAttribute(223, "class", "form-input");
                builder.AddAttribute(224, "value", BindConverter.FormatValue(form.EmailSubject));
                builder.AddAttribute(225, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.EmailSubject = value, form.EmailSubject));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(228, "div");
                builder.AddAttribute(229, "class", "detail-box full-width");
                builder.AddMarkupContent(231, "<label>Custom Alert Message</label>\n");
                builder.OpenElement(232, "textarea");
                builder.AddAttribute(233, "class", "form-input");
                builder.AddAttribute(234, "rows", "3");
                builder.AddAttribute(235, "value", BindConverter.FormatValue(form.Message));
                builder.AddAttribute(236, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.Message = value, form.Message));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(239, "div");
                builder.AddAttribute(240, "class", "detail-box full-width");
                builder.AddMarkupContent(242, "<label>Conditions</label>\n");
                builder.AddMarkupContent(243, "<div class=\"schedule-detail\" style=\"margin-bottom: 0.75rem;\">Conditions can use channels from one sensor or multiple different sensors.</div>");

                // condition is declared inside the loop body, so each row's binders and its Remove
                // button act on that row's own object.
                for (int i = 0; i < form.Conditions.Count; i++)
                {
                    var condition = form.Conditions[i];
                    // Resolves the row's channel from AvailableSensorChannels. When nothing
                    // matches, dataType is empty and the row falls back to the full operator list
                    // and the numeric value editor.
                    var selectedChannel = GetSelectedConditionChannel(condition);
                    var dataType = selectedChannel?.DataType ?? string.Empty;

                    builder.OpenElement(244, "div");
                    builder.AddAttribute(245, "class", "details-grid");
                    builder.AddAttribute(246, "style", "margin-bottom: 1rem; border: 1px solid rgba(255,255,255,0.12); padding: 1rem; border-radius: 12px;");

                    builder.OpenElement(248, "div");
                    builder.AddAttribute(249, "class", "detail-box full-width");
                    builder.AddMarkupContent(251, "<label>Sensor Channel</label>\n");
                    builder.OpenElement(252, "select");
                    builder.AddAttribute(253, "class", "form-select");
                    // Changing the channel re-renders the row, which recomputes selectedChannel
                    // and dataType and so swaps the operator list and value editor.
                    builder.AddAttribute(254, "value", BindConverter.FormatValue(condition.SensorChannelId));
                    builder.AddAttribute(255, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => condition.SensorChannelId = value, condition.SensorChannelId));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(257, "option");
                    // Placeholder whose value 0 matches the default SensorChannelId of a new
                    // condition draft.
                    builder.AddAttribute(258, "value", "0");
                    builder.AddContent(260, "Select sensor channel...");
                    builder.CloseElement();

                    foreach (var channel in AvailableSensorChannels)
                    {
                        builder.OpenElement(261, "option");
                        builder.AddAttribute(262, "value", channel.SensorChannelId);
                        builder.AddContent(264, GetSensorChannelLabel(channel));
                        builder.CloseElement();
                    }

                    builder.CloseElement();

                    // Live value and age beside the chosen channel, updated on every refresh.
                    if (selectedChannel != null)
                    {
                        builder.OpenElement(265, "div");
                        builder.AddAttribute(266, "class", "schedule-detail");
                        builder.AddAttribute(267, "style", "margin-top: 0.5rem;");
                        builder.AddMarkupContent(269, "<strong>Live reading:</strong>\n");
                        builder.AddContent(270, GetLatestReadingText(selectedChannel.SensorChannelId));
                        builder.OpenElement(272, "span");
                        builder.AddMarkupContent(274, " • ");
                        builder.AddContent(275, GetLatestReadingAgeText(selectedChannel.SensorChannelId));
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();

                    builder.OpenElement(277, "div");
                    builder.AddAttribute(278, "class", "detail-box");
                    builder.AddMarkupContent(280, "<label>Operator</label>\n");
                    builder.OpenElement(281, "select");
                    builder.AddAttribute(282, "class", "form-select");
                    builder.AddAttribute(283, "value", BindConverter.FormatValue(condition.Operator));
                    builder.AddAttribute(284, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => condition.Operator = value, condition.Operator));
                    builder.SetUpdatesAttributeName("value");

                    // Boolean and Text channels offer only Equals and Not Equals. An operator such
                    // as GreaterThan stays in the draft after switching to such a channel;
                    // ApplyConditionFormValues turns anything other than NotEquals into Equals
                    // when saving.
                    if (dataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase) || dataType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        builder.OpenElement(286, "option");
                        builder.AddAttribute(287, "value", "Equals");
                        builder.AddContent(289, "Equals");
                        builder.CloseElement();
                        builder.OpenElement(291, "option");
                        builder.AddAttribute(292, "value", "NotEquals");
                        builder.AddContent(294, "Not Equals");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(295, "option");
                        builder.AddAttribute(296, "value", "Equals");
                        builder.AddContent(298, "Equals");
                        builder.CloseElement();
                        builder.OpenElement(300, "option");
                        builder.AddAttribute(301, "value", "NotEquals");
                        builder.AddContent(303, "Not Equals");
                        builder.CloseElement();
                        builder.OpenElement(305, "option");
                        builder.AddAttribute(306, "value", "GreaterThan");
                        builder.AddContent(308, "Greater Than");
                        builder.CloseElement();
                        builder.OpenElement(310, "option");
                        builder.AddAttribute(311, "value", "LessThan");
                        builder.AddContent(313, "Less Than");
                        builder.CloseElement();
                        builder.OpenElement(315, "option");
                        builder.AddAttribute(316, "value", "GreaterThanOrEqual");
                        builder.AddContent(318, "Greater Than Or Equal");
                        builder.CloseElement();
                        builder.OpenElement(320, "option");
                        builder.AddAttribute(321, "value", "LessThanOrEqual");
                        builder.AddContent(323, "Less Than Or Equal");
                        builder.CloseElement();
                        builder.OpenElement(325, "option");
                        builder.AddAttribute(326, "value", "Between");
                        builder.AddContent(328, "Between");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();

                    // The value input depends on the data type: a dropdown for Boolean, a text box
                    // for Text, and one or two number boxes otherwise.
                    builder.AddContent(330, RenderConditionValueEditor(condition, dataType));

                    builder.OpenElement(332, "div");
                    builder.AddAttribute(333, "class", "detail-box");
                    builder.AddMarkupContent(335, "<label>&nbsp;</label>\n");
                    builder.OpenElement(336, "button");
                    builder.AddAttribute(337, "type", "button");
                    builder.AddAttribute(338, "class", "delete-btn");
                    // RemoveCondition refuses to drop the last row and sets a message instead.
                    builder.AddAttribute(339, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveCondition(form, condition)));
                    builder.AddContent(341, "REMOVE CONDITION");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.OpenElement(342, "button");
                builder.AddAttribute(343, "type", "button");
                builder.AddAttribute(344, "class", "top-action-btn");
                // Appends a blank row to the draft currently shown, not always to NewRule.
                builder.AddAttribute(345, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddCondition(form)));
                builder.AddContent(347, "ADD ANOTHER CONDITION");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(349, "div");
                builder.AddAttribute(350, "class", "detail-box full-width");

                // Edit mode shows Save and Cancel; add mode shows Add. All of them are disabled
                // while IsSaving is true.
                if (EditingRuleId.HasValue)
                {
                    builder.OpenElement(352, "button");
                    builder.AddAttribute(353, "class", "save-btn");
                    builder.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEdit));
                    builder.AddAttribute(355, "disabled", IsSaving);
                    builder.AddContent(357, "SAVE ALERT RULE");
                    builder.CloseElement();
                    builder.OpenElement(359, "button");
                    builder.AddAttribute(360, "class", "delete-cancel-btn");
                    builder.AddAttribute(361, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                    builder.AddAttribute(362, "disabled", IsSaving);
                    builder.AddContent(364, "CANCEL EDIT");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(365, "button");
                    builder.AddAttribute(366, "class", "save-btn");
                    builder.AddAttribute(367, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRule));
                    builder.AddAttribute(368, "disabled", IsSaving);
                    builder.AddContent(370, "ADD ALERT RULE");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Loads channels, rules and readings before the first render. With server prerendering
        /// this may run once for the prerender and again for the interactive circuit, each time
        /// with a fresh context.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        /// <summary>
        /// Live updates start only after the first interactive render. OnAfterRenderAsync does not
        /// run during prerendering, so the timer and hub connection exist only in the live circuit.
        /// </summary>
        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender && !_hasStartedLiveRefresh)
            {
                _hasStartedLiveRefresh = true;

                // Kept as a slow fallback in case the push notification is ever missed
                // (e.g. brief disconnect), and also drives the "last checked" clock.
                StartRefreshLoop();
                // Not awaited: the connection starts in the background, and its start errors are
                // caught inside StartHubConnectionAsync, so this callback returns at once.
                StartHubConnectionAsync();
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs a thread-pool loop that ticks every two seconds and asks the dispatcher to refresh
        /// and re-render. Any earlier loop is cancelled and its token source disposed first, so at
        /// most one loop runs per component.
        /// </summary>
        private void StartRefreshLoop()
        {
            _refreshCancellation?.Cancel();
            _refreshCancellation?.Dispose();

            _refreshCancellation = new CancellationTokenSource();
            var token = _refreshCancellation.Token;

            _refreshTask = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));

                try
                {
                    // WaitForNextTickAsync throws OperationCanceledException once the token is
                    // cancelled, which ends the loop through the outer catch.
                    while (await timer.WaitForNextTickAsync(token))
                    {
                        // A failed tick is logged and the loop keeps going. Without this catch,
                        // one database error would escape the outer handler, which catches only
                        // cancellation, and stop all later refreshes.
                        try
                        {
                            await InvokeAsync(async () =>
                            {
                                await RefreshLiveStateAsync();
                                StateHasChanged();
                            });
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"SensorAlerts live refresh error: {ex}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        /// <summary>
        /// Full load used at initialisation. The order matters: channels and rules must be loaded
        /// before LoadLatestSensorReadings, which reads both lists to decide which channel ids to
        /// query.
        /// </summary>
        private async Task LoadData()
        {
            IsLoading = true;
            Message = string.Empty;

            // One context serves all three loads and is disposed when the method ends.
            await using var db = await DbFactory.CreateDbContextAsync();

            await LoadAvailableSensorChannels(db);
            await LoadAlertRules(db);
            await LoadLatestSensorReadings(db);

            IsLoading = false;
        }

        /// <summary>
        /// Reload used by the timer and the hub callback. It skips while IsLoading or IsSaving, so
        /// it does not replace AlertRules during the initial load or a write. The channel list is
        /// not reloaded here, so channels added elsewhere appear in the dropdown only when the page
        /// is opened again.
        /// </summary>
        private async Task RefreshLiveStateAsync()
        {
            if (IsLoading || IsSaving)
            {
                return;
            }

            await using var db = await DbFactory.CreateDbContextAsync();

            await LoadAlertRules(db);
            await LoadLatestSensorReadings(db);
            // Stamped only after both loads finish; if either throws, the previous time stays in
            // place.
            LastLiveRefreshAtUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Read-only query without change tracking, sorted by sensor alias and then by channel
        /// SortOrder. Disabled and non-triggerable channels are left out.
        /// </summary>
        private async Task LoadAvailableSensorChannels(AppDbContext db)
        {
            AvailableSensorChannels = await db.SensorChannels
                .AsNoTracking()
                .Include(c => c.Sensor)
                .Where(c => c.IsEnabled && c.IsTriggerable)
                .OrderBy(c => c.Sensor.AliasName)
                .ThenBy(c => c.SortOrder)
                .ToListAsync();
        }

        /// <summary>
        /// Read-only query that replaces the whole list. The null-forgiving operator is needed
        /// because SensorChannel is a nullable navigation.
        /// </summary>
        private async Task LoadAlertRules(AppDbContext db)
        {
            AlertRules = await db.SensorAlertRules
                .AsNoTracking()
                .Include(r => r.Conditions)
                    .ThenInclude(c => c.SensorChannel)
                    .ThenInclude(c => c!.Sensor)
                .OrderBy(r => r.SensorAlertRuleId)
                .ToListAsync();
        }

        /// <summary>
        /// Collects ids from the available channels and from every rule condition, with duplicates
        /// removed, so rule cards can show readings for channels outside the dropdown. For example,
        /// available ids {1, 2} and condition ids {2, 5} query {1, 2, 5}.
        /// </summary>
        private async Task LoadLatestSensorReadings(AppDbContext db)
        {
            var sensorChannelIds = AvailableSensorChannels.Select(c => c.SensorChannelId)
                .Concat(AlertRules.SelectMany(r => r.Conditions).Select(c => c.SensorChannelId))
                .Distinct()
                .ToList();

            // Each returned entry is formatted once here, so rendering only looks up ready
            // strings; ids absent from the result fall back to the no-reading texts.
            var latestValues = await SensorRuleConditionEvaluator.LoadLatestValuesAsync(db, sensorChannelIds);

            LatestReadingsByChannelId = latestValues
                .ToDictionary(
                    kvp => kvp.Key,
                    kvp => new LatestSensorReadingInfo(
                        SensorRuleConditionEvaluator.FormatReadingValue(kvp.Value),
                        kvp.Value.ReceivedAtUtc));
        }

        /// <summary>
        /// Validates the add draft, inserts the rule and its conditions in one SaveChanges, resets
        /// the draft, and reloads rules and readings.
        /// </summary>
        private async Task AddRule()
        {
            Message = string.Empty;

            // On failure, TryBuildRule has already set Message, and the draft is kept so the user
            // can correct it.
            if (!TryBuildRule(NewRule, out var rule))
                return;

            IsSaving = true;

            await using var db = await DbFactory.CreateDbContextAsync();

            db.SensorAlertRules.Add(rule);
            await db.SaveChangesAsync();

            IsSaving = false;

            // Fresh default draft with one blank condition, ready for the next rule.
            NewRule = SensorAlertRuleForm.CreateDefault();

            // Reuses the same context; the readings reload picks up any channel the new rule uses.
            await LoadAlertRules(db);
            await LoadLatestSensorReadings(db);
            Message = "Sensor alert rule added.";
        }

        /// <summary>
        /// Copies the rule into a separate form object, so the two-second reloads of AlertRules
        /// leave the user's edits alone.
        /// </summary>
        private void BeginEdit(SensorAlertRule rule)
        {
            EditingRuleId = rule.SensorAlertRuleId;
            EditRule = SensorAlertRuleForm.FromRule(rule);
            Message = string.Empty;
        }

        /// <summary>
        /// Leaves NewRule as it was, so the add draft comes back unchanged.
        /// </summary>
        private void CancelEdit()
        {
            EditingRuleId = null;
            EditRule = SensorAlertRuleForm.CreateDefault();
            Message = string.Empty;
        }

        /// <summary>
        /// Validates the edit draft, loads the tracked row with its conditions, copies the fields
        /// onto it, and replaces its conditions, all in one SaveChanges.
        /// </summary>
        private async Task SaveEdit()
        {
            if (EditingRuleId == null)
                return;

            Message = string.Empty;

            if (!TryBuildRule(EditRule, out var updatedRule))
                return;

            IsSaving = true;

            await using var db = await DbFactory.CreateDbContextAsync();

            // Tracked query (no AsNoTracking), so the property changes below are detected by
            // SaveChanges.
            var existing = await db.SensorAlertRules
                .Include(r => r.Conditions)
                .FirstOrDefaultAsync(r => r.SensorAlertRuleId == EditingRuleId.Value);

            // If the row no longer exists, the form stays in edit mode and shows the message.
            if (existing == null)
            {
                IsSaving = false;
                Message = "Sensor alert rule not found.";
                return;
            }

            // Must run before the copy below; once existing holds the new values, the comparison
            // would always report no change.
            bool definitionChanged = HasRuleDefinitionChanged(existing, updatedRule);

            existing.Name = updatedRule.Name;
            existing.MatchMode = updatedRule.MatchMode;
            // TryBuildRule always sets this to "Email", so the value is the same on every save.
            existing.AlertType = updatedRule.AlertType;
            existing.EmailTo = updatedRule.EmailTo;
            existing.EmailSubject = updatedRule.EmailSubject;
            existing.Message = updatedRule.Message;
            existing.CooldownSeconds = updatedRule.CooldownSeconds;
            existing.WarmUpSeconds = updatedRule.WarmUpSeconds;
            existing.RestrictDaysOfWeek = updatedRule.RestrictDaysOfWeek;
            existing.RestrictDayOfMonthStart = updatedRule.RestrictDayOfMonthStart;
            existing.RestrictDayOfMonthEnd = updatedRule.RestrictDayOfMonthEnd;
            existing.RestrictMonthStart = updatedRule.RestrictMonthStart;
            existing.RestrictMonthEnd = updatedRule.RestrictMonthEnd;
            existing.RestrictTimeStart = updatedRule.RestrictTimeStart;
            existing.RestrictTimeEnd = updatedRule.RestrictTimeEnd;
            existing.IsEnabled = updatedRule.IsEnabled;

            // If the rule's definition changed, restart the warm-up/active bookkeeping so the
            // engine doesn't act on state that was computed under the old definition.
            if (definitionChanged)
            {
                existing.IsCurrentlyActive = false;
                existing.LastConditionChangedAtUtc = null;
                existing.LastTriggeredAtUtc = null;
                existing.LastSendResult = string.Empty;
            }

            // The old conditions are marked for deletion and the new, unsaved ones from
            // TryBuildRule take their place. SaveChanges deletes and inserts them together, so
            // condition rows are recreated on every edit.
            db.SensorAlertConditions.RemoveRange(existing.Conditions);
            existing.Conditions = updatedRule.Conditions;

            await db.SaveChangesAsync();

            IsSaving = false;
            // Returns to add mode after a successful save.
            EditingRuleId = null;
            EditRule = SensorAlertRuleForm.CreateDefault();

            await LoadAlertRules(db);
            await LoadLatestSensorReadings(db);
            Message = "Sensor alert rule updated.";
        }

        /// <summary>
        /// Removes a rule by id in its own context; if the row is gone, the message reports it and
        /// nothing is deleted.
        /// </summary>
        private async Task DeleteRule(int ruleId)
        {
            Message = string.Empty;
            IsSaving = true;

            await using var db = await DbFactory.CreateDbContextAsync();

            // Conditions are loaded with the rule, so the context tracks them when the rule is
            // removed.
            var rule = await db.SensorAlertRules
                .Include(r => r.Conditions)
                .FirstOrDefaultAsync(r => r.SensorAlertRuleId == ruleId);

            if (rule == null)
            {
                IsSaving = false;
                Message = "Sensor alert rule not found.";
                return;
            }

            db.SensorAlertRules.Remove(rule);
            await db.SaveChangesAsync();

            IsSaving = false;

            // Only rules are reloaded; the readings map keeps its entries until the next live
            // refresh.
            await LoadAlertRules(db);
            Message = "Sensor alert rule deleted.";
        }

        /// <summary>
        /// Appends a blank condition; its SensorChannelId of 0 must be replaced with an available
        /// channel before TryBuildRule accepts the rule.
        /// </summary>
        private void AddCondition(SensorAlertRuleForm form)
        {
            form.Conditions.Add(new SensorAlertConditionForm());
        }

        /// <summary>
        /// Keeps at least one condition row in every draft: the last row can be changed but not
        /// removed.
        /// </summary>
        private void RemoveCondition(SensorAlertRuleForm form, SensorAlertConditionForm condition)
        {
            if (form.Conditions.Count <= 1)
            {
                Message = "An alert rule needs at least one condition.";
                return;
            }

            form.Conditions.Remove(condition);
        }

        /// <summary>
        /// Turns a draft into a new SensorAlertRule entity. Blank text fields fall back to
        /// defaults, negative seconds are clamped to 0, and the restriction ranges and every
        /// condition are validated; the first failure sets Message and returns false. The out value
        /// is assigned even on failure, but callers use it only when the result is true.
        /// </summary>
        private bool TryBuildRule(SensorAlertRuleForm form, out SensorAlertRule rule)
        {
            // Examples: a name of "  Tank low  " is stored as "Tank low"; a cooldown of -30
            // becomes 0; an empty day set stores null rather than an empty string; the days are
            // joined with commas in the set's enumeration order.
            rule = new SensorAlertRule
            {
                Name = string.IsNullOrWhiteSpace(form.Name) ? "Sensor alert" : form.Name.Trim(),
                MatchMode = NormalizeMatchMode(form.MatchMode),
                AlertType = "Email",
                EmailTo = form.EmailTo?.Trim() ?? string.Empty,
                EmailSubject = string.IsNullOrWhiteSpace(form.EmailSubject) ? "A-HAP Sensor Alert" : form.EmailSubject.Trim(),
                Message = string.IsNullOrWhiteSpace(form.Message) ? "Sensor alert triggered." : form.Message.Trim(),
                CooldownSeconds = Math.Max(0, form.CooldownSeconds),
                WarmUpSeconds = Math.Max(0, form.WarmUpSeconds),
                RestrictDaysOfWeek = form.RestrictDays.Count == 0 ? null : string.Join(",", form.RestrictDays),
                IsEnabled = string.Equals(form.IsEnabledText, "true", StringComparison.OrdinalIgnoreCase),
                CreatedAtUtc = DateTime.UtcNow
            };

            // Day 1 to 31 and month 1 to 12 are inclusive bounds; leaving both ends blank means no
            // restriction.
            if (!TryBuildOptionalRange(form.RestrictDayOfMonthStart, form.RestrictDayOfMonthEnd, "Day of month", 1, 31, out var dayOfMonthStart, out var dayOfMonthEnd))
                return false;
            rule.RestrictDayOfMonthStart = dayOfMonthStart;
            rule.RestrictDayOfMonthEnd = dayOfMonthEnd;

            if (!TryBuildOptionalRange(form.RestrictMonthStart, form.RestrictMonthEnd, "Month", 1, 12, out var monthStart, out var monthEnd))
                return false;
            rule.RestrictMonthStart = monthStart;
            rule.RestrictMonthEnd = monthEnd;

            // Time strings are checked only for presence, not format, and are stored as the time
            // input delivered them.
            if (!TryBuildOptionalTimeRange(form.RestrictTimeStart, form.RestrictTimeEnd, out var timeStart, out var timeEnd))
                return false;
            rule.RestrictTimeStart = timeStart;
            rule.RestrictTimeEnd = timeEnd;

            var conditions = new List<SensorAlertCondition>();
            // SortOrder follows the order of rows in the form, starting at 0; the list, the
            // summary and the change check all sort by it.
            int sortOrder = 0;

            foreach (var formCondition in form.Conditions)
            {
                // A row still at id 0, or pointing at a channel no longer in the available list,
                // fails here.
                var selectedChannel = GetSelectedConditionChannel(formCondition);

                if (selectedChannel == null)
                {
                    Message = "Select a sensor channel for every condition.";
                    return false;
                }

                var condition = new SensorAlertCondition
                {
                    SensorChannelId = selectedChannel.SensorChannelId,
                    SortOrder = sortOrder++
                };

                if (!ApplyConditionFormValues(selectedChannel, formCondition, condition))
                    return false;

                conditions.Add(condition);
            }

            // Guard for a draft whose condition list is empty.
            if (conditions.Count == 0)
            {
                Message = "Add at least one condition.";
                return false;
            }

            rule.Conditions = conditions;
            return true;
        }

        /// <summary>
        /// Both ends null is accepted as no restriction; one null end is an error; any end outside
        /// [min, max] is an error. Start and end are not checked against each other, so day 25 to
        /// day 5 passes as given. Example: start 0 and end 10 with min 1 fail with "Day of month
        /// restriction must be between 1 and 31."
        /// </summary>
        private bool TryBuildOptionalRange(int? start, int? end, string label, int min, int max, out int? resolvedStart, out int? resolvedEnd)
        {
            resolvedStart = null;
            resolvedEnd = null;

            if (start == null && end == null)
                return true;

            if (start == null || end == null)
            {
                Message = $"{label} restriction needs both Start and End set, or both left blank.";
                return false;
            }

            if (start < min || start > max || end < min || end > max)
            {
                Message = $"{label} restriction must be between {min} and {max}.";
                return false;
            }

            resolvedStart = start;
            resolvedEnd = end;
            return true;
        }

        /// <summary>
        /// Whitespace-only counts as blank. Both blank means no restriction; exactly one blank is
        /// an error; otherwise both strings pass through unchanged.
        /// </summary>
        private bool TryBuildOptionalTimeRange(string? start, string? end, out string? resolvedStart, out string? resolvedEnd)
        {
            resolvedStart = null;
            resolvedEnd = null;

            if (string.IsNullOrWhiteSpace(start) && string.IsNullOrWhiteSpace(end))
                return true;

            if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
            {
                Message = "Time of day restriction needs both Start and End set, or both left blank.";
                return false;
            }

            resolvedStart = start;
            resolvedEnd = end;
            return true;
        }

        /// <summary>
        /// Copies the operator and the one kind of value that matches the channel's data type.
        /// Number needs a value, plus a second value for Between. Boolean always succeeds. Every
        /// other data type is treated as text and needs non-blank text.
        /// </summary>
        private bool ApplyConditionFormValues(SensorChannel selectedChannel, SensorAlertConditionForm form, SensorAlertCondition condition)
        {
            // Clearing all four first means a condition never keeps a value of another data type,
            // such as a leftover number after switching to a Boolean channel.
            condition.NumericValue = null;
            condition.SecondNumericValue = null;
            condition.BooleanValue = null;
            condition.TextValue = null;

            if (selectedChannel.DataType.Equals("Number", StringComparison.OrdinalIgnoreCase))
            {
                if (form.NumericValue == null)
                {
                    Message = "Enter a numeric value for every numeric condition.";
                    return false;
                }

                // Numeric operators are stored as chosen, including Between.
                condition.Operator = form.Operator;
                condition.NumericValue = form.NumericValue;

                if (form.Operator == "Between")
                {
                    if (form.SecondNumericValue == null)
                    {
                        Message = "Enter the second numeric value for every Between condition.";
                        return false;
                    }

                    condition.SecondNumericValue = form.SecondNumericValue;
                }

                return true;
            }

            if (selectedChannel.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
            {
                // Any operator other than NotEquals becomes Equals, since only those two are
                // offered for Boolean channels.
                condition.Operator = form.Operator == "NotEquals" ? "NotEquals" : "Equals";
                // Anything other than "true" (ignoring case) is stored as false.
                condition.BooleanValue = string.Equals(form.BooleanValueText, "true", StringComparison.OrdinalIgnoreCase);
                return true;
            }

            condition.Operator = form.Operator == "NotEquals" ? "NotEquals" : "Equals";

            if (string.IsNullOrWhiteSpace(form.TextValue))
            {
                Message = "Enter a text value for every text condition.";
                return false;
            }

            condition.TextValue = form.TextValue.Trim();
            return true;
        }

        /// <summary>
        /// Searches only the enabled, triggerable list; returns null for id 0 or for channels
        /// outside that list.
        /// </summary>
        private SensorChannel? GetSelectedConditionChannel(SensorAlertConditionForm condition)
        {
            return AvailableSensorChannels.FirstOrDefault(c => c.SensorChannelId == condition.SensorChannelId);
        }

        /// <summary>
        /// Example: alias "Tank", display name "Level", unit "cm", not server-derived gives "Tank
        /// &gt; Level (cm) [raw from ESP]". A missing sensor falls back to "Sensor {SensorId}", and
        /// server-derived channels name their source key instead.
        /// </summary>
        private string GetSensorChannelLabel(SensorChannel channel)
        {
            var sensorName = channel.Sensor?.AliasName ?? $"Sensor {channel.SensorId}";
            var unitText = string.IsNullOrWhiteSpace(channel.Unit) ? "" : $" ({channel.Unit})";
            var sourceText = channel.IsServerDerived
                ? $"server-calculated from {channel.DerivedFromChannelKey}"
                : "raw from ESP";

            return $"{sensorName} > {channel.DisplayName}{unitText} [{sourceText}]";
        }

        private string GetLatestReadingText(int sensorChannelId)
        {
            // A channel with no entry in the map has had no reading loaded.
            if (!LatestReadingsByChannelId.TryGetValue(sensorChannelId, out var reading))
                return "No reading yet";

            return reading.DisplayValue;
        }

        /// <summary>
        /// A missing entry and a missing time both read "waiting for telemetry"; otherwise the
        /// result is, for example, "received 12 sec ago". It is recomputed against the current
        /// clock on each render, so the age grows between refreshes.
        /// </summary>
        private string GetLatestReadingAgeText(int sensorChannelId)
        {
            if (!LatestReadingsByChannelId.TryGetValue(sensorChannelId, out var reading) || reading.ReceivedAtUtc == null)
                return "waiting for telemetry";

            return "received " + FormatAge(DateTime.UtcNow - reading.ReceivedAtUtc.Value);
        }

        /// <summary>
        /// Picks one unit and truncates to whole numbers: 59.9 s gives "59 sec ago", 90 s gives "1
        /// min ago", 3 h 10 min gives "3 hr ago", and 50 h gives "2 day(s) ago". Negative ages,
        /// from a reading time ahead of the server clock, show as "0 sec ago".
        /// </summary>
        private static string FormatAge(TimeSpan age)
        {
            if (age.TotalSeconds < 0)
                age = TimeSpan.Zero;

            if (age.TotalSeconds < 60)
                return $"{Math.Max(0, (int)age.TotalSeconds)} sec ago";

            if (age.TotalMinutes < 60)
                return $"{(int)age.TotalMinutes} min ago";

            if (age.TotalHours < 24)
                return $"{(int)age.TotalHours} hr ago";

            return $"{(int)age.TotalDays} day(s) ago";
        }

        /// <summary>
        /// Joins formatted conditions in SortOrder with " AND " or " OR ". Conditions without a
        /// loaded channel format to empty and are dropped; if none remain, the result is "No
        /// conditions". Example: "Tank &gt; Level &lt; 20 cm AND Hall &gt; Leak = True".
        /// </summary>
        private static string BuildAlertConditionSummary(SensorAlertRule rule)
        {
            var conditions = rule.Conditions
                .OrderBy(c => c.SortOrder)
                .Select(FormatAlertCondition)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToList();

            if (!conditions.Any())
                return "No conditions";

            var separator = NormalizeMatchMode(rule.MatchMode) == "Any" ? " OR " : " AND ";

            return string.Join(separator, conditions);
        }

        /// <summary>
        /// Value is the text stored in the comma-separated RestrictDaysOfWeek field; Label is what
        /// each checkbox shows.
        /// </summary>
        private static readonly (string Value, string Label)[] RestrictDayOptions =
        {
            ("Sunday", "Sun"),
            ("Monday", "Mon"),
            ("Tuesday", "Tue"),
            ("Wednesday", "Wed"),
            ("Thursday", "Thu"),
            ("Friday", "Fri"),
            ("Saturday", "Sat")
        };

        /// <summary>
        /// Month numbers for the restriction selects, with the short labels the summary prints.
        /// </summary>
        private static readonly (int Value, string Label)[] RestrictMonthOptions =
        {
            (1, "Jan"),
            (2, "Feb"),
            (3, "Mar"),
            (4, "Apr"),
            (5, "May"),
            (6, "Jun"),
            (7, "Jul"),
            (8, "Aug"),
            (9, "Sep"),
            (10, "Oct"),
            (11, "Nov"),
            (12, "Dec")
        };

        /// <summary>
        /// Builds one line from whichever restrictions are set, joined with " • ". Example: days
        /// "Monday,Friday", months 3 and 5, and times "08:00" and "17:00" give "Restricted:
        /// Monday,Friday • Mar–May • 08:00–17:00". A range with only one end set is skipped, and
        /// the result is empty when nothing is set.
        /// </summary>
        private static string BuildRestrictionSummary(
            string? daysOfWeekCsv,
            int? dayOfMonthStart,
            int? dayOfMonthEnd,
            int? monthStart,
            int? monthEnd,
            string? timeStart,
            string? timeEnd)
        {
            // FirstOrDefault on the tuple array yields a default tuple with a null Label when the
            // month is outside 1 to 12, so the number itself is printed.
            static string MonthLabel(int month) => RestrictMonthOptions.FirstOrDefault(m => m.Value == month).Label ?? month.ToString();

            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(daysOfWeekCsv))
                parts.Add(daysOfWeekCsv!);

            if (dayOfMonthStart != null && dayOfMonthEnd != null)
                parts.Add($"Day {dayOfMonthStart}–{dayOfMonthEnd}");

            if (monthStart != null && monthEnd != null)
                parts.Add($"{MonthLabel(monthStart.Value)}–{MonthLabel(monthEnd.Value)}");

            if (!string.IsNullOrWhiteSpace(timeStart) && !string.IsNullOrWhiteSpace(timeEnd))
                parts.Add($"{timeStart}–{timeEnd}");

            return parts.Count == 0 ? string.Empty : "Restricted: " + string.Join(" • ", parts);
        }

        /// <summary>
        /// Returns empty when the channel navigation was not loaded, so BuildAlertConditionSummary
        /// can drop the condition.
        /// </summary>
        private static string FormatAlertCondition(SensorAlertCondition condition)
        {
            var channel = condition.SensorChannel;

            if (channel == null)
                return string.Empty;

            var sensorName = channel.Sensor?.AliasName ?? $"Sensor {channel.SensorId}";

            return $"{sensorName} > {channel.DisplayName} {FormatConditionValue(channel, condition.Operator, condition.NumericValue, condition.SecondNumericValue, condition.BooleanValue, condition.TextValue)}";
        }

        /// <summary>
        /// Maps stored operator names to symbols; unknown names are shown as stored. For numbers,
        /// the unit follows the value, or the second value for Between, as in "between 10 and 20
        /// cm". Boolean and text values follow the symbol directly, and a null value prints as
        /// nothing.
        /// </summary>
        private static string FormatConditionValue(SensorChannel channel, string operatorValue, double? numericValue, double? secondNumericValue, bool? booleanValue, string? textValue)
        {
            var op = operatorValue switch
            {
                "Equals" => "=",
                "NotEquals" => "!=",
                "GreaterThan" => ">",
                "LessThan" => "<",
                "GreaterThanOrEqual" => ">=",
                "LessThanOrEqual" => "<=",
                "Between" => "between",
                _ => operatorValue
            };

            if (channel.DataType.Equals("Number", StringComparison.OrdinalIgnoreCase))
            {
                var unitText = string.IsNullOrWhiteSpace(channel.Unit) ? "" : " " + channel.Unit;

                if (operatorValue == "Between")
                    return $"{op} {numericValue} and {secondNumericValue}{unitText}";

                return $"{op} {numericValue}{unitText}";
            }

            if (channel.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
                return $"{op} {booleanValue}";

            return $"{op} {textValue}";
        }

        /// <summary>
        /// Comparison ignores case: "any" and "ANY" become "Any", while null, empty or any other
        /// value becomes "All".
        /// </summary>
        private static string NormalizeMatchMode(string? matchMode)
            => string.Equals(matchMode, "Any", StringComparison.OrdinalIgnoreCase) ? "Any" : "All";

        /// <summary>
        /// Upper-case label used in the rule summary sentence.
        /// </summary>
        private static string FormatMatchMode(string? matchMode)
            => NormalizeMatchMode(matchMode) == "Any" ? "ANY" : "ALL";

        /// <summary>
        /// Checkbox change events carry a bool. Checked adds the day (the set ignores duplicates);
        /// unchecked or null removes it.
        /// </summary>
        private void ToggleRestrictDay(SensorAlertRuleForm form, string day, ChangeEventArgs e)
        {
            if ((bool)(e.Value ?? false))
                form.RestrictDays.Add(day);
            else
                form.RestrictDays.Remove(day);
        }

        /// <summary>
        /// Fragment for the warm-up field and the schedule filters, bound to the given draft.
        /// Sequence numbers come from a counter that restarts at 0 each time the fragment runs, so
        /// every position gets the same number on every render as long as the day and month lists
        /// keep their length.
        /// </summary>
        private RenderFragment RenderScheduleRestrictions(SensorAlertRuleForm form) => builder =>
        {
            int i = 0;

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Warm-up Seconds");
            builder.CloseElement();
            builder.OpenElement(i++, "input");
            builder.AddAttribute(i++, "type", "number");
            builder.AddAttribute(i++, "min", "0");
            builder.AddAttribute(i++, "class", "form-input");
            builder.AddAttribute(i++, "value", form.WarmUpSeconds);
            // Bound as int with no culture argument; input that does not parse as an int leaves
            // the draft value unchanged.
            builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => form.WarmUpSeconds = v, form.WarmUpSeconds));
            builder.CloseElement();
            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "schedule-detail");
            builder.AddAttribute(i++, "style", "margin-top: 0.5rem;");
            builder.AddContent(i++, "Delay before the alert is sent once conditions are met. Releasing (clearing the active state) is never delayed.");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box full-width");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Schedule Restrictions (optional)");
            builder.CloseElement();
            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "schedule-detail");
            builder.AddAttribute(i++, "style", "margin-bottom: 0.5rem;");
            builder.AddContent(i++, "Only allow this alert to fire when all the filters you set below also match. Leave a filter's Start and End both blank to not restrict by it.");
            builder.CloseElement();

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "checkbox-grid");

            foreach (var day in RestrictDayOptions)
            {
                var value = day.Value;
                var label = day.Label;

                builder.OpenElement(i++, "label");
                builder.AddAttribute(i++, "class", "check-option");
                builder.OpenElement(i++, "input");
                builder.AddAttribute(i++, "type", "checkbox");
                // The checked state is read from the draft on each render, so it follows changes
                // made by ToggleRestrictDay.
                builder.AddAttribute(i++, "checked", form.RestrictDays.Contains(value));
                // value is copied per iteration, so each checkbox toggles its own day.
                builder.AddAttribute(i++, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleRestrictDay(form, value, e)));
                builder.CloseElement();
                builder.OpenElement(i++, "span");
                builder.AddContent(i++, label);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "details-grid");
            builder.AddAttribute(i++, "style", "margin-top: 0.5rem;");

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Day of Month — Start");
            builder.CloseElement();
            builder.OpenElement(i++, "input");
            builder.AddAttribute(i++, "type", "number");
            // min and max are only browser hints; TryBuildOptionalRange enforces 1 to 31 when
            // saving.
            builder.AddAttribute(i++, "min", "1");
            builder.AddAttribute(i++, "max", "31");
            builder.AddAttribute(i++, "class", "form-input");
            builder.AddAttribute(i++, "value", form.RestrictDayOfMonthStart);
            builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (int? v) => form.RestrictDayOfMonthStart = v, form.RestrictDayOfMonthStart));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Day of Month — End");
            builder.CloseElement();
            builder.OpenElement(i++, "input");
            builder.AddAttribute(i++, "type", "number");
            builder.AddAttribute(i++, "min", "1");
            builder.AddAttribute(i++, "max", "31");
            builder.AddAttribute(i++, "class", "form-input");
            builder.AddAttribute(i++, "value", form.RestrictDayOfMonthEnd);
            builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (int? v) => form.RestrictDayOfMonthEnd = v, form.RestrictDayOfMonthEnd));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Month — Start");
            builder.CloseElement();
            builder.OpenElement(i++, "select");
            builder.AddAttribute(i++, "class", "form-select");
            builder.AddAttribute(i++, "value", form.RestrictMonthStart?.ToString() ?? "");
            // Binding to int? lets the empty value of the "-- Any --" option clear the month to
            // null.
            builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (int? v) => form.RestrictMonthStart = v, form.RestrictMonthStart));
            builder.OpenElement(i++, "option");
            builder.AddAttribute(i++, "value", "");
            builder.AddContent(i++, "-- Any --");
            builder.CloseElement();

            foreach (var month in RestrictMonthOptions)
            {
                var value = month.Value;
                var label = month.Label;

                builder.OpenElement(i++, "option");
                builder.AddAttribute(i++, "value", value.ToString());
                builder.AddContent(i++, label);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Month — End");
            builder.CloseElement();
            builder.OpenElement(i++, "select");
            builder.AddAttribute(i++, "class", "form-select");
            builder.AddAttribute(i++, "value", form.RestrictMonthEnd?.ToString() ?? "");
            builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (int? v) => form.RestrictMonthEnd = v, form.RestrictMonthEnd));
            builder.OpenElement(i++, "option");
            builder.AddAttribute(i++, "value", "");
            builder.AddContent(i++, "-- Any --");
            builder.CloseElement();

            foreach (var month in RestrictMonthOptions)
            {
                var value = month.Value;
                var label = month.Label;

                builder.OpenElement(i++, "option");
                builder.AddAttribute(i++, "value", value.ToString());
                builder.AddContent(i++, label);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Time of Day — Start");
            builder.CloseElement();
            builder.OpenElement(i++, "input");
            // The time input's value is kept as a string; TryBuildOptionalTimeRange only checks
            // that both ends are present.
            builder.AddAttribute(i++, "type", "time");
            builder.AddAttribute(i++, "class", "form-input");
            builder.AddAttribute(i++, "value", form.RestrictTimeStart);
            builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => form.RestrictTimeStart = v, form.RestrictTimeStart));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Time of Day — End");
            builder.CloseElement();
            builder.OpenElement(i++, "input");
            builder.AddAttribute(i++, "type", "time");
            builder.AddAttribute(i++, "class", "form-input");
            builder.AddAttribute(i++, "value", form.RestrictTimeEnd);
            builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => form.RestrictTimeEnd = v, form.RestrictTimeEnd));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        };

        /// <summary>
        /// Value inputs for one condition row, chosen by data type. Boolean and Text return early;
        /// anything else, including no channel selected, gets the numeric box.
        /// </summary>
        private RenderFragment RenderConditionValueEditor(SensorAlertConditionForm condition, string dataType) => builder =>
        {
            int i = 0;

            if (dataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
            {
                builder.OpenElement(i++, "div");
                builder.AddAttribute(i++, "class", "detail-box");
                builder.OpenElement(i++, "label");
                builder.AddContent(i++, "Value");
                builder.CloseElement();
                builder.OpenElement(i++, "select");
                builder.AddAttribute(i++, "class", "form-select");
                // The draft keeps the Boolean as the text "true" or "false" because select values
                // are strings; ApplyConditionFormValues parses it back.
                builder.AddAttribute(i++, "value", condition.BooleanValueText);
                builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => condition.BooleanValueText = value, condition.BooleanValueText));
                builder.OpenElement(i++, "option");
                builder.AddAttribute(i++, "value", "false");
                builder.AddContent(i++, "False");
                builder.CloseElement();
                builder.OpenElement(i++, "option");
                builder.AddAttribute(i++, "value", "true");
                builder.AddContent(i++, "True");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            if (dataType.Equals("Text", StringComparison.OrdinalIgnoreCase))
            {
                builder.OpenElement(i++, "div");
                builder.AddAttribute(i++, "class", "detail-box");
                builder.OpenElement(i++, "label");
                builder.AddContent(i++, "Value");
                builder.CloseElement();
                builder.OpenElement(i++, "input");
                builder.AddAttribute(i++, "class", "form-input");
                builder.AddAttribute(i++, "value", condition.TextValue);
                builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => condition.TextValue = value, condition.TextValue));
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(i++, "div");
            builder.AddAttribute(i++, "class", "detail-box");
            builder.OpenElement(i++, "label");
            builder.AddContent(i++, "Value");
            builder.CloseElement();
            builder.OpenElement(i++, "input");
            builder.AddAttribute(i++, "type", "number");
            builder.AddAttribute(i++, "step", "0.01");
            builder.AddAttribute(i++, "class", "form-input");
            builder.AddAttribute(i++, "value", BindConverter.FormatValue(condition.NumericValue, CultureInfo.InvariantCulture));
            // Nullable double with invariant culture: an empty box binds null, which TryBuildRule
            // rejects for numeric conditions.
            builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (double? value) => condition.NumericValue = value, condition.NumericValue, CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.CloseElement();

            // The second box appears only for Between. A SecondNumericValue left over from an
            // earlier Between choice is not saved, because ApplyConditionFormValues clears it
            // first.
            if (condition.Operator == "Between")
            {
                builder.OpenElement(i++, "div");
                builder.AddAttribute(i++, "class", "detail-box");
                builder.OpenElement(i++, "label");
                builder.AddContent(i++, "Second Value");
                builder.CloseElement();
                builder.OpenElement(i++, "input");
                builder.AddAttribute(i++, "type", "number");
                builder.AddAttribute(i++, "step", "0.01");
                builder.AddAttribute(i++, "class", "form-input");
                builder.AddAttribute(i++, "value", BindConverter.FormatValue(condition.SecondNumericValue, CultureInfo.InvariantCulture));
                builder.AddAttribute(i++, "onchange", EventCallback.Factory.CreateBinder(this, (double? value) => condition.SecondNumericValue = value, condition.SecondNumericValue, CultureInfo.InvariantCulture));
                builder.CloseElement();
                builder.CloseElement();
            }
        };

        /// <summary>
        /// Decides whether an edit should reset the rule's activation state. It compares every
        /// setting except Name and AlertType, then the conditions pairwise in SortOrder. Text
        /// comparisons ignore case, so changing only the letter case of the message or subject does
        /// not count. The day list is compared as one string, so the same days in another order
        /// count as a change.
        /// </summary>
        private static bool HasRuleDefinitionChanged(SensorAlertRule existing, SensorAlertRule updated)
        {
            if (!string.Equals(existing.MatchMode, updated.MatchMode, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existing.EmailTo, updated.EmailTo, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existing.EmailSubject, updated.EmailSubject, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existing.Message, updated.Message, StringComparison.OrdinalIgnoreCase)
                || existing.CooldownSeconds != updated.CooldownSeconds
                || existing.WarmUpSeconds != updated.WarmUpSeconds
                || !string.Equals(existing.RestrictDaysOfWeek, updated.RestrictDaysOfWeek, StringComparison.OrdinalIgnoreCase)
                || existing.RestrictDayOfMonthStart != updated.RestrictDayOfMonthStart
                || existing.RestrictDayOfMonthEnd != updated.RestrictDayOfMonthEnd
                || existing.RestrictMonthStart != updated.RestrictMonthStart
                || existing.RestrictMonthEnd != updated.RestrictMonthEnd
                || !string.Equals(existing.RestrictTimeStart, updated.RestrictTimeStart, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(existing.RestrictTimeEnd, updated.RestrictTimeEnd, StringComparison.OrdinalIgnoreCase)
                || existing.IsEnabled != updated.IsEnabled)
            {
                return true;
            }

            // Both lists are sorted by SortOrder so the i-th conditions are compared; moving rows
            // to a new order therefore counts as a change.
            var existingConditions = existing.Conditions.OrderBy(c => c.SortOrder).ToList();
            var updatedConditions = updated.Conditions.OrderBy(c => c.SortOrder).ToList();

            if (existingConditions.Count != updatedConditions.Count)
                return true;

            for (int i = 0; i < existingConditions.Count; i++)
            {
                var a = existingConditions[i];
                var b = updatedConditions[i];

                if (a.SensorChannelId != b.SensorChannelId
                    || !string.Equals(a.Operator, b.Operator, StringComparison.OrdinalIgnoreCase)
                    || a.NumericValue != b.NumericValue
                    || a.SecondNumericValue != b.SecondNumericValue
                    || a.BooleanValue != b.BooleanValue
                    || !string.Equals(a.TextValue, b.TextValue, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cancel must come before Dispose on the token source, because cancelling an already
        /// disposed source throws. The hub connection's DisposeAsync is started here without being
        /// awaited.
        /// </summary>
        public void Dispose()
        {
            _refreshCancellation?.Cancel();
            _refreshCancellation?.Dispose();
            _hubConnection?.DisposeAsync();
        }

        /// <summary>
        /// Reading formatted once per load so renders only look up strings; the receive time drives
        /// the age text.
        /// </summary>
        private sealed record LatestSensorReadingInfo(
            string DisplayValue,
            DateTime? ReceivedAtUtc);

        /// <summary>
        /// Mutable draft bound directly to the form inputs, with strings where a select carries the
        /// value. Its text defaults match TryBuildRule's fallbacks for blank input; the 300-second
        /// cooldown only pre-fills the form.
        /// </summary>
        private class SensorAlertRuleForm
        {
            public string Name { get; set; } = "Sensor alert";
            public string MatchMode { get; set; } = "All";
            public string EmailTo { get; set; } = string.Empty;
            public string EmailSubject { get; set; } = "A-HAP Sensor Alert";
            public string Message { get; set; } = "Sensor alert triggered.";
            public int CooldownSeconds { get; set; } = 300;
            public int WarmUpSeconds { get; set; }
            public HashSet<string> RestrictDays { get; set; } = new();
            public int? RestrictDayOfMonthStart { get; set; }
            public int? RestrictDayOfMonthEnd { get; set; }
            public int? RestrictMonthStart { get; set; }
            public int? RestrictMonthEnd { get; set; }
            public string? RestrictTimeStart { get; set; }
            public string? RestrictTimeEnd { get; set; }
            public string IsEnabledText { get; set; } = "true";
            public List<SensorAlertConditionForm> Conditions { get; set; } = new();

            /// <summary>
            /// Default draft with one blank condition, since every draft keeps at least one row.
            /// </summary>
            public static SensorAlertRuleForm CreateDefault()
            {
                return new SensorAlertRuleForm
                {
                    Conditions = new List<SensorAlertConditionForm>
                    {
                        new SensorAlertConditionForm()
                    }
                };
            }

            /// <summary>
            /// Copies a saved rule into a draft. The day list is split with trimming and empty
            /// entries removed, so "Monday, Friday," becomes {Monday, Friday}. Conditions follow
            /// SortOrder, and a rule with no conditions gets one blank row.
            /// </summary>
            public static SensorAlertRuleForm FromRule(SensorAlertRule rule)
            {
                var form = new SensorAlertRuleForm
                {
                    Name = rule.Name,
                    MatchMode = NormalizeMatchMode(rule.MatchMode),
                    EmailTo = rule.EmailTo,
                    EmailSubject = rule.EmailSubject,
                    Message = rule.Message,
                    CooldownSeconds = rule.CooldownSeconds,
                    WarmUpSeconds = rule.WarmUpSeconds,
                    RestrictDays = string.IsNullOrWhiteSpace(rule.RestrictDaysOfWeek)
                        ? new HashSet<string>()
                        : rule.RestrictDaysOfWeek.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(),
                    RestrictDayOfMonthStart = rule.RestrictDayOfMonthStart,
                    RestrictDayOfMonthEnd = rule.RestrictDayOfMonthEnd,
                    RestrictMonthStart = rule.RestrictMonthStart,
                    RestrictMonthEnd = rule.RestrictMonthEnd,
                    RestrictTimeStart = rule.RestrictTimeStart,
                    RestrictTimeEnd = rule.RestrictTimeEnd,
                    IsEnabledText = rule.IsEnabled ? "true" : "false",
                    Conditions = rule.Conditions
                        .OrderBy(c => c.SortOrder)
                        .Select(SensorAlertConditionForm.FromCondition)
                        .ToList()
                };

                if (form.Conditions.Count == 0)
                    form.Conditions.Add(new SensorAlertConditionForm());

                return form;
            }
        }

        /// <summary>
        /// Draft of one condition: SensorChannelId 0 means no channel chosen yet, and the Boolean
        /// value is kept as text for its select.
        /// </summary>
        private class SensorAlertConditionForm
        {
            public int SensorChannelId { get; set; }
            public string Operator { get; set; } = "Equals";
            public double? NumericValue { get; set; }
            public double? SecondNumericValue { get; set; }
            public string BooleanValueText { get; set; } = "false";
            public string? TextValue { get; set; }

            /// <summary>
            /// A blank stored operator becomes Equals, and a null or false BooleanValue becomes
            /// "false".
            /// </summary>
            public static SensorAlertConditionForm FromCondition(SensorAlertCondition condition)
            {
                return new SensorAlertConditionForm
                {
                    SensorChannelId = condition.SensorChannelId,
                    Operator = string.IsNullOrWhiteSpace(condition.Operator) ? "Equals" : condition.Operator,
                    NumericValue = condition.NumericValue,
                    SecondNumericValue = condition.SecondNumericValue,
                    BooleanValueText = condition.BooleanValue == true ? "true" : "false",
                    TextValue = condition.TextValue
                };
            }
        }

        /// <summary>
        /// Supplies the interactive server render mode through the attribute applied to the page
        /// class.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
