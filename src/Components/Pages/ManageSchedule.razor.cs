/*
 * Renders and handles the edit page for one stored output schedule, drawn by hand in
 * BuildRenderTree and helper methods that each open a region so their sequence numbers can restart
 * at 0. LoadSchedule reads an untracked copy of the schedule with its parent output and role, and
 * copies times, dates and weekday flags into separate input fields that the form edits.
 * SaveSchedule validates those inputs, writes them onto a freshly fetched tracked entity and saves
 * it. Sensor conditions are added, edited and deleted straight in the database, and the list is
 * reloaded from the same context after each change. A five-second timer refreshes only the enabled
 * flag and the parent names, and each stored change ends with a call to ScheduleWakeup.Signal.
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

namespace EvdeLia.Components.Pages
{
    /// <summary>
    /// The int constraint on scheduleId means a path with a non-numeric id does not match this
    /// page, so ScheduleId is always a parsed integer when the component runs.
    /// </summary>
    [Authorize]
    [Route("/manage-schedule/{scheduleId:int}")]
    [ManageSchedule.InteractiveServerRenderMode]
    public class ManageSchedule : ComponentBase, IDisposable
    {
        /// <summary>
        /// Filled from the route; OnParametersSetAsync reloads everything whenever it is set.
        /// </summary>
        [Parameter]
        public int ScheduleId { get; set; }

        /// <summary>
        /// Untracked copy read by LoadSchedule; bindings write straight into it, and nothing
        /// reaches the database until SaveSchedule or ToggleEnabled. Null after loading means the
        /// not-found view is shown.
        /// </summary>
        private OutputSchedule? Schedule;
        /// <summary>
        /// Looked up only for the context strip and refreshed by the timer; may stay null when no
        /// output row matches Schedule.OutputId.
        /// </summary>
        private RoleOutput? ParentOutput;
        private Role? ParentRole;

        /// <summary>
        /// Starts true so the first render shows the loading text before OnInitializedAsync has
        /// finished.
        /// </summary>
        private bool IsLoading = true;
        /// <summary>
        /// IsSaving and IsDeleting disable every button drawn through RenderButton and make
        /// RefreshLiveStateAsync skip its pass.
        /// </summary>
        private bool IsSaving;
        private bool IsDeleting;
        /// <summary>
        /// Switches the action row between the single delete button and the confirm and cancel
        /// pair.
        /// </summary>
        private bool ConfirmDelete;

        /// <summary>
        /// Shown under the header whenever it is not blank; most handlers clear it first and set it
        /// to an error or success text.
        /// </summary>
        private string Message = string.Empty;
        /// <summary>
        /// Holds the one day for Weekly recurrence; empty means no day chosen and matches the
        /// "Select day" option.
        /// </summary>
        private string WeeklyDay = string.Empty;

        /// <summary>
        /// The schedule stores times as strings, so these nullable inputs carry the parsed values
        /// while editing and are formatted back to "HH:mm" only on save.
        /// </summary>
        private TimeOnly? StartTimeInput;
        private TimeOnly? EndTimeInput;
        private TimeOnly? AnchorStartTimeInput;
        private DateTime? OneTimeDateInput;
        private DateTime? ScheduleEndsAtInput;

        /// <summary>
        /// One flag per checkbox for SelectedWeekdays recurrence, filled from Schedule.DaysOfWeek
        /// on load and joined back into it on save.
        /// </summary>
        private bool Mon;
        private bool Tue;
        private bool Wed;
        private bool Thu;
        private bool Fri;
        private bool Sat;
        private bool Sun;

        /// <summary>
        /// Only enabled, triggerable channels, used both for the channel selects and to resolve the
        /// chosen channel's data type.
        /// </summary>
        private List<SensorChannel> AvailableSensorChannels = new();
        private List<ScheduleSensorCondition> SensorConditions = new();

        /// <summary>
        /// Id of the condition whose edit form is open; null means no edit form is drawn.
        /// </summary>
        private int? EditingConditionId;
        private ScheduleConditionForm NewCondition = new();
        private ScheduleConditionForm EditCondition = new();

        /// <summary>
        /// Created once the first load finishes and released in Dispose; _disposed tells
        /// OnInitializedAsync the page was left while it was still loading.
        /// </summary>
        private System.Threading.Timer? _refreshTimer;
        private bool _disposed;

        [Inject]
        private IScheduleWakeup ScheduleWakeup { get; set; } = default!;

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// Holds the entries of one condition form; it keeps a field for every value kind so that
        /// switching between channels of different data types does not lose what was typed.
        /// SensorChannelId 0 matches the placeholder option, so a new form starts with no channel
        /// chosen.
        /// </summary>
        private class ScheduleConditionForm
        {
            public int SensorChannelId { get; set; }
            public string Operator { get; set; } = "Equals";
            public double? NumericValue { get; set; }
            public double? SecondNumericValue { get; set; }
            public string BooleanValueText { get; set; } = "false";
            public string? TextValue { get; set; }
            public bool IsEnabled { get; set; } = true;
        }

        /// <summary>
        /// Lets the page carry its render mode as an attribute on the class itself rather than on a
        /// usage site.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }

        /// <summary>
        /// Draws one of three states: loading text while IsLoading, a not-found section when
        /// loading left Schedule null, or the full editor. Each editor section sits in its own
        /// region so the helpers' sequence numbers, which restart at 0, never clash with numbers
        /// used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Manage Schedule")));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "manage-schedule-page");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "manage-schedule-card");

            if (IsLoading)
            {
                builder.AddMarkupContent(6, "<div class=\"loading-text\">Loading schedule...</div>");
            }
            else if (Schedule is null)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "not-found-section");
                builder.AddMarkupContent(9, "<h1>SCHEDULE NOT FOUND</h1>\n");
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "back-btn");
                // The not-found view uses GoBackFallback because there is no schedule whose output
                // could be returned to.
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBackFallback));
                builder.AddContent(13, "BACK");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenRegion(14);
                RenderHeader(builder);
                builder.CloseRegion();

                builder.OpenRegion(15);
                RenderContextStrip(builder);
                builder.CloseRegion();

                builder.OpenRegion(16);
                RenderScheduleDetails(builder);
                builder.CloseRegion();

                builder.OpenRegion(17);
                RenderActionRow(builder);
                builder.CloseRegion();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws the breadcrumb, title and back button, then the message box when Message has text.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "header");
            builder.OpenElement(2, "div");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "breadcrumb");
            builder.OpenElement(5, "a");
            // The href is kept for normal link behaviour while preventDefault stops the browser
            // from following it on a click, so GoBack does the navigation. Schedule is never null
            // here, since the header is drawn only in the loaded state.
            builder.AddAttribute(6, "href", "/manage-output/" + (Schedule?.OutputId ?? 0));
            builder.AddEventPreventDefaultAttribute(7, "onclick", true);
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(9, "Back to Output");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n<span class=\"sep\">›</span>\n<span>Manage Schedule</span>");
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n<h1>MANAGE SCHEDULE</h1>\n<p class=\"subtitle\">Edit schedule timing, recurrence, status, and sensor conditions</p>");
            builder.CloseElement();
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "back-btn");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(15, "BACK");
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "message");
                builder.AddContent(18, Message);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Builds the names from whatever LoadSchedule or the timer found. For example, with no
        /// role row but an output whose RoleId is 3, the role pill reads "Role 3"; with no output
        /// row either, it reads "-", and the output pill falls back to "Output" and the schedule's
        /// OutputId.
        /// </summary>
        private void RenderContextStrip(RenderTreeBuilder builder)
        {
            var roleName = ParentRole?.Name ?? (ParentOutput is not null ? $"Role {ParentOutput.RoleId}" : "-");
            var outputName = ParentOutput?.Name ?? $"Output {Schedule!.OutputId}";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "context-strip");
            RenderContextPill(builder, 2, "Role", roleName);
            RenderContextPill(builder, 3, "Output", outputName);
            RenderContextPill(builder, 4, "Schedule", Schedule!.Name);
            builder.CloseElement();
        }

        /// <summary>
        /// Static helper that wraps one label and value pair in its own region at the given
        /// sequence, so several pills can reuse the same inner numbers.
        /// </summary>
        private static void RenderContextPill(RenderTreeBuilder builder, int sequence, string label, string? value)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "context-pill");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "context-label");
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.AddContent(5, "\n");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "context-value");
            builder.AddContent(8, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Lays out the editable fields. Which boxes appear depends on the current ScheduleMode and
        /// RecurrenceType values, which the selects write into Schedule at once, so changing a
        /// select redraws the matching inputs before anything is saved. Each conditional box has
        /// its own sequence number so the diff keeps the Window and Interval boxes, and each
        /// recurrence box, apart.
        /// </summary>
        private void RenderScheduleDetails(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "details-grid");

            RenderDetailBox(builder, 2, "detail-box", "Schedule ID", box =>
            {
                box.OpenElement(0, "div");
                box.AddAttribute(1, "class", "detail-value");
                box.AddContent(2, Schedule!.ScheduleId);
                box.CloseElement();
            });

            // Binds straight to Schedule.Name, so a changed name shows up in the context strip
            // right away even though it is stored only by SaveSchedule.
            RenderDetailBox(builder, 3, "detail-box", "Schedule Name",
                TextInput(Schedule!.Name, value => Schedule!.Name = value));

            RenderDetailBox(builder, 4, "detail-box", "Schedule Mode", box =>
                RenderStringSelect(box, 0, Schedule!.ScheduleMode, value => Schedule!.ScheduleMode = value,
                    ("Window", "Window"),
                    ("Interval", "Interval")));

            RenderDetailBox(builder, 5, "detail-box", "Recurrence Type", box =>
                RenderStringSelect(box, 0, Schedule!.RecurrenceType, value => Schedule!.RecurrenceType = value,
                    ("OneTime", "One Time"),
                    ("Daily", "Daily"),
                    ("SelectedWeekdays", "Selected Weekdays"),
                    ("Weekly", "Weekly"),
                    ("Monthly", "Monthly"),
                    ("Yearly", "Yearly")));

            // A ScheduleMode other than "Window" or "Interval" shows no time boxes at all.
            if (Schedule!.ScheduleMode == "Window")
            {
                RenderDetailBox(builder, 6, "detail-box", "Start Time", TimeInput(StartTimeInput, OnStartTimeInputChanged));
                RenderDetailBox(builder, 7, "detail-box", "End Time", TimeInput(EndTimeInput, OnEndTimeInputChanged));
            }
            else if (Schedule.ScheduleMode == "Interval")
            {
                RenderDetailBox(builder, 8, "detail-box", "Anchor Start Time", TimeInput(AnchorStartTimeInput, OnAnchorStartTimeInputChanged));
                // Interval and run duration bind straight onto Schedule, unlike the time fields,
                // because they are already nullable ints there.
                RenderDetailBox(builder, 9, "detail-box", "Interval (Minutes)",
                    NumberInput(Schedule.IntervalMinutes, value => Schedule!.IntervalMinutes = value));
                RenderDetailBox(builder, 10, "detail-box full-width", "Run Duration (Minutes)",
                    NumberInput(Schedule.RunDurationMinutes, value => Schedule!.RunDurationMinutes = value));
            }

            // Shown for every mode; the invariant "yyyy-MM-ddTHH:mm:ss" format is the value format
            // a datetime-local input exchanges with the browser.
            RenderDetailBox(builder, 11, "detail-box full-width", "End Schedule At (Optional)",
                DateInput(ScheduleEndsAtInput, "datetime-local", "yyyy-MM-ddTHH:mm:ss", OnScheduleEndsAtInputChanged));

            if (Schedule.RecurrenceType == "OneTime")
            {
                // A date input exchanges values as "yyyy-MM-dd", so the time part of
                // OneTimeDateInput is dropped on the way through.
                RenderDetailBox(builder, 12, "detail-box full-width", "Date",
                    DateInput(OneTimeDateInput, "date", "yyyy-MM-dd", OnOneTimeDateInputChanged));
            }
            else if (Schedule.RecurrenceType == "SelectedWeekdays")
            {
                RenderDetailBox(builder, 13, "detail-box full-width", "Days of Week", box =>
                {
                    box.OpenElement(0, "div");
                    box.AddAttribute(1, "class", "checkbox-grid");
                    RenderDayCheckbox(box, 2, "Mon", Mon, value => Mon = value);
                    RenderDayCheckbox(box, 3, "Tue", Tue, value => Tue = value);
                    RenderDayCheckbox(box, 4, "Wed", Wed, value => Wed = value);
                    RenderDayCheckbox(box, 5, "Thu", Thu, value => Thu = value);
                    RenderDayCheckbox(box, 6, "Fri", Fri, value => Fri = value);
                    RenderDayCheckbox(box, 7, "Sat", Sat, value => Sat = value);
                    RenderDayCheckbox(box, 8, "Sun", Sun, value => Sun = value);
                    box.CloseElement();
                });
            }
            else if (Schedule.RecurrenceType == "Weekly")
            {
                RenderDetailBox(builder, 14, "detail-box full-width", "Day of Week", box =>
                    RenderStringSelect(box, 0, WeeklyDay, value => WeeklyDay = value,
                        ("", "Select day"),
                        ("Mon", "Mon"),
                        ("Tue", "Tue"),
                        ("Wed", "Wed"),
                        ("Thu", "Thu"),
                        ("Fri", "Fri"),
                        ("Sat", "Sat"),
                        ("Sun", "Sun")));
            }
            else if (Schedule.RecurrenceType == "Monthly")
            {
                RenderDetailBox(builder, 15, "detail-box full-width", "Day of Month",
                    NumberInput(Schedule.DayOfMonth, value => Schedule!.DayOfMonth = value, "1", "31"));
            }
            else if (Schedule.RecurrenceType == "Yearly")
            {
                RenderDetailBox(builder, 16, "detail-box", "Month",
                    NumberInput(Schedule.MonthOfYear, value => Schedule!.MonthOfYear = value, "1", "12"));
                RenderDetailBox(builder, 17, "detail-box", "Day of Month",
                    NumberInput(Schedule.DayOfMonth, value => Schedule!.DayOfMonth = value, "1", "31"));
            }

            // Unlike the other fields, this button stores its change at once through ToggleEnabled
            // instead of waiting for SAVE CHANGES.
            RenderDetailBox(builder, 18, "detail-box full-width", "Status", box =>
                RenderButton(box, 0,
                    "toggle-status-btn " + (Schedule!.IsEnabled ? "status-on" : "status-off"),
                    EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEnabled),
                    Schedule.IsEnabled ? "ENABLED" : "DISABLED"));

            builder.OpenRegion(19);
            RenderSensorConditions(builder);
            builder.CloseRegion();

            builder.CloseElement();
        }

        /// <summary>
        /// Lists the schedule's conditions in a table, then the edit form when one is open, then
        /// either the add form or a notice that no channel can be chosen.
        /// </summary>
        private void RenderSensorConditions(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "detail-box full-width");
            builder.AddMarkupContent(2, "<label>Sensor Conditions</label>\n\n<p class=\"subtitle\">\n    Optional. The schedule will only START if all enabled sensor conditions are met.\n    STOP triggers still run normally.\n</p>");

            if (!SensorConditions.Any())
            {
                builder.AddMarkupContent(3, "<div class=\"detail-value\">No sensor conditions added.</div>");
            }
            else
            {
                builder.OpenElement(4, "table");
                builder.AddAttribute(5, "class", "table");
                builder.AddMarkupContent(6, "<thead><tr><th>Sensor / Channel</th>\n<th>Condition</th>\n<th>Enabled</th>\n<th></th></tr></thead>");
                builder.OpenElement(7, "tbody");

                // Each loop pass declares a fresh condition variable, so each row's EDIT and
                // DELETE lambdas capture that row's own id.
                foreach (var condition in SensorConditions)
                {
                    builder.OpenElement(8, "tr");

                    builder.OpenElement(9, "td");
                    builder.OpenElement(10, "strong");
                    // The null fallbacks cover a condition whose channel or sensor was not loaded
                    // with it.
                    builder.AddContent(11, condition.SensorChannel?.Sensor?.AliasName ?? "Sensor");
                    builder.CloseElement();
                    builder.AddMarkupContent(12, "\n<br>\n");
                    builder.OpenElement(13, "small");
                    builder.AddContent(14, condition.SensorChannel?.DisplayName ?? "Channel");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(15, "td");
                    builder.AddContent(16, FormatCondition(condition));
                    builder.CloseElement();

                    builder.OpenElement(17, "td");
                    builder.AddContent(18, condition.IsEnabled ? "Yes" : "No");
                    builder.CloseElement();

                    builder.OpenElement(19, "td");
                    RenderButton(builder, 20, "save-btn",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEditCondition(condition.ScheduleSensorConditionId)),
                        "EDIT");
                    RenderButton(builder, 21, "delete-btn",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteScheduleSensorCondition(condition.ScheduleSensorConditionId)),
                        "DELETE");
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            if (EditingConditionId.HasValue)
            {
                builder.OpenRegion(22);
                RenderEditConditionForm(builder);
                builder.CloseRegion();
            }

            // Without any enabled, triggerable channel the add form is not drawn, since its select
            // would offer only the placeholder.
            if (!AvailableSensorChannels.Any())
            {
                builder.AddMarkupContent(23, "<div class=\"message\">\n    No triggerable sensor channels found. Add a sensor first.\n</div>");
            }
            else
            {
                builder.OpenRegion(24);
                RenderAddConditionForm(builder);
                builder.CloseRegion();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Looks up the channel currently picked in the edit form on every render, so picking a
        /// channel of another data type swaps the value inputs and operator list on the next
        /// render.
        /// </summary>
        private void RenderEditConditionForm(RenderTreeBuilder builder)
        {
            var dataType = GetSelectedEditConditionChannel()?.DataType ?? string.Empty;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "details-grid");

            // Shares the same field layout as the add form; only the form object and the label
            // differ.
            RenderConditionFields(builder, 2, "Edit Sensor Condition", EditCondition, dataType);

            // The bool is bound through a select holding the strings "true" and "false".
            RenderDetailBox(builder, 3, "detail-box", "Condition Status", box =>
                RenderStringSelect(box, 0, EditCondition.IsEnabled ? "true" : "false", value => EditCondition.IsEnabled = value == "true",
                    ("true", "Enabled"),
                    ("false", "Disabled")));

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "detail-box full-width");
            RenderButton(builder, 6, "save-btn",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditedScheduleSensorCondition),
                "SAVE SENSOR CONDITION");
            RenderButton(builder, 7, "delete-cancel-btn",
                EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditCondition),
                "CANCEL EDIT");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Like the edit form, this resolves the data type from the selected channel each render;
        /// with the placeholder chosen the type is empty, which shows the numeric inputs and the
        /// full operator list.
        /// </summary>
        private void RenderAddConditionForm(RenderTreeBuilder builder)
        {
            var dataType = GetSelectedNewConditionChannel()?.DataType ?? string.Empty;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "details-grid");

            RenderConditionFields(builder, 2, "Add Condition - Sensor Channel", NewCondition, dataType);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "detail-box full-width");
            RenderButton(builder, 5, "save-btn",
                EventCallback.Factory.Create<MouseEventArgs>(this, AddScheduleSensorCondition),
                "ADD SENSOR CONDITION");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Draws the channel select, operator select and value inputs for either condition form,
        /// writing every change into the given form object. The value input follows dataType: a
        /// true or false select for "Boolean", a text box for "Text", and numeric boxes for
        /// anything else, with a second number only while the operator is "Between".
        /// </summary>
        private void RenderConditionFields(RenderTreeBuilder builder, int sequence, string channelLabel, ScheduleConditionForm form, string dataType)
        {
            builder.OpenRegion(sequence);

            RenderDetailBox(builder, 0, "detail-box full-width", channelLabel, box =>
            {
                box.OpenElement(0, "select");
                box.AddAttribute(1, "class", "form-select");
                box.AddAttribute(2, "value", BindConverter.FormatValue(form.SensorChannelId));
                // The binder parses the option's value back to an int, so choosing the placeholder
                // sets SensorChannelId to 0 and the channel lookups then return null.
                box.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => form.SensorChannelId = value, form.SensorChannelId));
                box.SetUpdatesAttributeName("value");
                box.OpenElement(4, "option");
                box.AddAttribute(5, "value", "0");
                box.AddContent(6, "Select sensor channel...");
                box.CloseElement();

                foreach (var channel in AvailableSensorChannels)
                {
                    box.OpenElement(7, "option");
                    box.AddAttribute(8, "value", channel.SensorChannelId);
                    box.AddContent(9, GetSensorChannelLabel(channel));
                    box.CloseElement();
                }

                box.CloseElement();
            });

            RenderDetailBox(builder, 1, "detail-box", "Operator", box =>
                RenderStringSelect(box, 0, form.Operator, value => form.Operator = value, GetOperatorOptions(dataType)));

            if (dataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
            {
                RenderDetailBox(builder, 2, "detail-box", "Value", box =>
                    RenderStringSelect(box, 0, form.BooleanValueText, value => form.BooleanValueText = value,
                        ("false", "False"),
                        ("true", "True")));
            }
            else if (dataType.Equals("Text", StringComparison.OrdinalIgnoreCase))
            {
                RenderDetailBox(builder, 3, "detail-box", "Value",
                    TextInput(form.TextValue, value => form.TextValue = value));
            }
            else
            {
                RenderDetailBox(builder, 4, "detail-box", "Value",
                    DecimalInput(form.NumericValue, value => form.NumericValue = value));

                // The second box depends on form.Operator, so choosing "Between" in the operator
                // select makes it appear on the next render.
                if (form.Operator == "Between")
                {
                    RenderDetailBox(builder, 5, "detail-box", "Second Value",
                        DecimalInput(form.SecondNumericValue, value => form.SecondNumericValue = value));
                }
            }

            builder.CloseRegion();
        }

        /// <summary>
        /// Boolean and Text channels get only the two equality operators; every other data type,
        /// including the empty one used when no channel is chosen, gets the full list of seven.
        /// </summary>
        private static (string Value, string Text)[] GetOperatorOptions(string dataType)
        {
            if (dataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase)
                || dataType.Equals("Text", StringComparison.OrdinalIgnoreCase))
            {
                return new[]
                {
                    ("Equals", "Equals"),
                    ("NotEquals", "Not Equals")
                };
            }

            return new[]
            {
                ("Equals", "Equals"),
                ("NotEquals", "Not Equals"),
                ("GreaterThan", "Greater Than"),
                ("LessThan", "Less Than"),
                ("GreaterThanOrEqual", "Greater Than Or Equal"),
                ("LessThanOrEqual", "Less Than Or Equal"),
                ("Between", "Between")
            };
        }

        /// <summary>
        /// Shows SAVE CHANGES and either DELETE SCHEDULE or the confirm and cancel pair, so a
        /// delete takes two clicks.
        /// </summary>
        private void RenderActionRow(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "action-row");

            RenderButton(builder, 2, "save-btn",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveSchedule),
                IsSaving ? "SAVING..." : "SAVE CHANGES");

            if (!ConfirmDelete)
            {
                RenderButton(builder, 3, "delete-btn",
                    EventCallback.Factory.Create<MouseEventArgs>(this, AskDelete),
                    "DELETE SCHEDULE");
            }
            else
            {
                RenderButton(builder, 4, "delete-confirm-btn",
                    EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSchedule),
                    IsDeleting ? "DELETING..." : "CONFIRM DELETE");
                RenderButton(builder, 5, "delete-cancel-btn",
                    EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete),
                    "CANCEL");
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Wraps any fragment in a labelled box inside its own region at the given sequence, which
        /// lets the content fragments number their frames from 0.
        /// </summary>
        private static void RenderDetailBox(RenderTreeBuilder builder, int sequence, string cssClass, string label, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.OpenElement(2, "label");
            builder.AddContent(3, label);
            builder.CloseElement();
            builder.AddContent(4, content);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Every button drawn here is disabled while a save or delete is running, which keeps a
        /// second click from starting another write; the BACK buttons are drawn elsewhere and stay
        /// active.
        /// </summary>
        private void RenderButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "onclick", onClick);
            builder.AddAttribute(3, "disabled", IsSaving || IsDeleting);
            builder.AddContent(4, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Draws a select bound to a string through a setter, with one option per value and text
        /// pair. SetUpdatesAttributeName tells the renderer that the onchange binding updates
        /// "value", so the diff tracks what the browser already shows.
        /// </summary>
        private void RenderStringSelect(RenderTreeBuilder builder, int sequence, string? value, Action<string> setter, params (string Value, string Text)[] options)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "class", "form-select");
            builder.AddAttribute(2, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder(this, setter, value!));
            builder.SetUpdatesAttributeName("value");

            foreach (var option in options)
            {
                builder.OpenElement(4, "option");
                builder.AddAttribute(5, "value", option.Value);
                builder.AddContent(6, option.Text);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Binds the "checked" attribute instead of "value", which is what a checkbox's change
        /// event reports.
        /// </summary>
        private void RenderDayCheckbox(RenderTreeBuilder builder, int sequence, string day, bool isChecked, Action<bool> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "check-option");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "checkbox");
            builder.AddAttribute(4, "checked", BindConverter.FormatValue(isChecked));
            builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, setter, isChecked));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(6, " ");
            builder.OpenElement(7, "span");
            builder.AddContent(8, day);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Text box that commits on change, not on each key press, so the setter runs when the box
        /// loses focus or Enter is pressed.
        /// </summary>
        private RenderFragment TextInput(string? value, Action<string> setter) => input =>
        {
            input.OpenElement(0, "input");
            input.AddAttribute(1, "class", "form-input");
            input.AddAttribute(2, "value", BindConverter.FormatValue(value));
            input.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder(this, setter, value!));
            input.SetUpdatesAttributeName("value");
            input.CloseElement();
        };

        /// <summary>
        /// Uses "HH:mm:ss" with the invariant culture, the form a time input exchanges with the
        /// browser. A stored "07:30" is parsed as 07:30:00 and shown that way.
        /// </summary>
        private RenderFragment TimeInput(TimeOnly? value, Action<TimeOnly?> setter) => input =>
        {
            input.OpenElement(0, "input");
            input.AddAttribute(1, "type", "time");
            input.AddAttribute(2, "class", "form-input");
            input.AddAttribute(3, "value", BindConverter.FormatValue(value, "HH:mm:ss", CultureInfo.InvariantCulture));
            input.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, "HH:mm:ss", CultureInfo.InvariantCulture));
            input.SetUpdatesAttributeName("value");
            input.CloseElement();
        };

        /// <summary>
        /// The caller supplies the input type and its matching exchange format, so one helper
        /// serves both the date and the datetime-local boxes.
        /// </summary>
        private RenderFragment DateInput(DateTime? value, string inputType, string format, Action<DateTime?> setter) => input =>
        {
            input.OpenElement(0, "input");
            input.AddAttribute(1, "type", inputType);
            input.AddAttribute(2, "class", "form-input");
            input.AddAttribute(3, "value", BindConverter.FormatValue(value, format, CultureInfo.InvariantCulture));
            input.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, format, CultureInfo.InvariantCulture));
            input.SetUpdatesAttributeName("value");
            input.CloseElement();
        };

        /// <summary>
        /// Whole-number box with optional min and max; a null bound leaves that attribute off the
        /// element. Values are formatted and parsed with the invariant culture so the decimal and
        /// group separators match what a number input uses.
        /// </summary>
        private RenderFragment NumberInput(int? value, Action<int?> setter, string? min = null, string? max = null) => input =>
        {
            input.OpenElement(0, "input");
            input.AddAttribute(1, "type", "number");
            input.AddAttribute(2, "min", min);
            input.AddAttribute(3, "max", max);
            input.AddAttribute(4, "class", "form-input");
            input.AddAttribute(5, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
            input.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
            input.SetUpdatesAttributeName("value");
            input.CloseElement();
        };

        /// <summary>
        /// The 0.01 step lets the browser's number box accept two decimal places; the value is a
        /// nullable double, so an empty box gives null.
        /// </summary>
        private RenderFragment DecimalInput(double? value, Action<double?> setter) => input =>
        {
            input.OpenElement(0, "input");
            input.AddAttribute(1, "type", "number");
            input.AddAttribute(2, "step", "0.01");
            input.AddAttribute(3, "class", "form-input");
            input.AddAttribute(4, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
            input.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
            input.SetUpdatesAttributeName("value");
            input.CloseElement();
        };

        /// <summary>
        /// The first load has to finish before the timer starts, so a refresh never runs against a
        /// half-loaded page.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadSchedule();
            // The page may have been left while the load ran; then no timer is started.
            if (!_disposed)
            {
                StartRefreshTimer();
            }
        }

        /// <summary>
        /// Runs on every parameter set, including the first one after OnInitializedAsync, so a new
        /// scheduleId in the route reloads the page for that schedule.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await LoadSchedule();
        }

        /// <summary>
        /// Any earlier timer is disposed first so only one refresh loop exists at a time.
        /// </summary>
        private void StartRefreshTimer()
        {
            _refreshTimer?.Dispose();

            // The timer callback runs on a thread-pool thread, so InvokeAsync moves the refresh
            // and StateHasChanged onto the component's dispatcher. The callback is an async void
            // lambda, so the catch keeps any exception from leaving it and writes it to the
            // console instead.
            _refreshTimer = new System.Threading.Timer(async _ =>
            {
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
                    Console.WriteLine($"ManageSchedule auto-refresh error: {ex}");
                }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Clears messages, the delete confirmation and any open condition edit before reading, so
        /// a reload always starts from a plain view. Everything comes from one short-lived context
        /// with AsNoTracking, so the loaded objects are detached and bindings can change them
        /// freely without affecting the database.
        /// </summary>
        private async Task LoadSchedule()
        {
            IsLoading = true;
            Message = string.Empty;
            ConfirmDelete = false;
            EditingConditionId = null;
            EditCondition = new ScheduleConditionForm();

            await using var db = await DbFactory.CreateDbContextAsync();

            Schedule = await db.OutputSchedules
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.ScheduleId == ScheduleId);

            // Parent and condition data are reset before the null check, so a missing schedule
            // leaves none of the previous schedule's data behind.
            ParentOutput = null;
            ParentRole = null;
            SensorConditions = new List<ScheduleSensorCondition>();
            AvailableSensorChannels = new List<SensorChannel>();

            if (Schedule is not null)
            {
                ParentOutput = await db.RoleOutputs
                    .AsNoTracking()
                    .FirstOrDefaultAsync(o => o.OutputId == Schedule.OutputId);

                if (ParentOutput is not null)
                {
                    ParentRole = await db.Roles
                        .AsNoTracking()
                        .FirstOrDefaultAsync(r => r.RoleId == ParentOutput.RoleId);
                }

                // ParseTime turns each stored time string, or null, into the value the time boxes
                // show; an unparsable string becomes null and so reads as empty.
                StartTimeInput = ParseTime(Schedule.StartTime);
                EndTimeInput = ParseTime(Schedule.EndTime);
                AnchorStartTimeInput = ParseTime(Schedule.AnchorStartTime);
                OneTimeDateInput = Schedule.OneTimeDate;
                ScheduleEndsAtInput = Schedule.ScheduleEndsAt;

                LoadRecurrenceUiFromSchedule();
                await LoadSensorConditionData(db);
            }

            IsLoading = false;
        }

        /// <summary>
        /// Runs every five seconds and copies only IsEnabled and the parent names from the
        /// database, so unsaved edits to other fields survive the refresh while a toggle made
        /// elsewhere still shows up. It skips while loading, saving or deleting so it cannot race
        /// those writes.
        /// </summary>
        private async Task RefreshLiveStateAsync()
        {
            if (IsLoading || IsSaving || IsDeleting || Schedule is null)
            {
                return;
            }

            await using var db = await DbFactory.CreateDbContextAsync();

            var liveSchedule = await db.OutputSchedules
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.ScheduleId == ScheduleId);

            // If the schedule has been deleted elsewhere, liveSchedule is null and the page keeps
            // what it already shows.
            if (liveSchedule is not null)
            {
                Schedule.IsEnabled = liveSchedule.IsEnabled;

                ParentOutput = await db.RoleOutputs
                    .AsNoTracking()
                    .FirstOrDefaultAsync(o => o.OutputId == liveSchedule.OutputId);

                if (ParentOutput is not null)
                {
                    ParentRole = await db.Roles
                        .AsNoTracking()
                        .FirstOrDefaultAsync(r => r.RoleId == ParentOutput.RoleId);
                }
            }
        }

        /// <summary>
        /// Turns Schedule.DaysOfWeek into UI state: a comma list sets the checkboxes for
        /// SelectedWeekdays, and the whole string becomes WeeklyDay for Weekly. All flags are
        /// cleared first so a reload never keeps days from the previous state.
        /// </summary>
        private void LoadRecurrenceUiFromSchedule()
        {
            Mon = false;
            Tue = false;
            Wed = false;
            Thu = false;
            Fri = false;
            Sat = false;
            Sun = false;
            WeeklyDay = string.Empty;

            if (Schedule is null || string.IsNullOrWhiteSpace(Schedule.DaysOfWeek))
            {
                return;
            }

            if (Schedule.RecurrenceType == "SelectedWeekdays")
            {
                // TrimEntries and RemoveEmptyEntries let "Mon, Wed,,Fri" read the same as
                // "Mon,Wed,Fri"; a day is matched only by its exact three-letter name.
                var days = Schedule.DaysOfWeek.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

                Mon = days.Contains("Mon");
                Tue = days.Contains("Tue");
                Wed = days.Contains("Wed");
                Thu = days.Contains("Thu");
                Fri = days.Contains("Fri");
                Sat = days.Contains("Sat");
                Sun = days.Contains("Sun");
            }
            else if (Schedule.RecurrenceType == "Weekly")
            {
                WeeklyDay = Schedule.DaysOfWeek;
            }
        }

        /// <summary>
        /// Blank or null input, and text TryParse cannot read, both give null, which the time box
        /// shows as empty.
        /// </summary>
        private TimeOnly? ParseTime(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return TimeOnly.TryParse(value, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// These small handlers only store the bound value; nothing is validated or written to
        /// Schedule until SaveSchedule.
        /// </summary>
        private void OnStartTimeInputChanged(TimeOnly? value)
        {
            StartTimeInput = value;
        }

        private void OnEndTimeInputChanged(TimeOnly? value)
        {
            EndTimeInput = value;
        }

        private void OnAnchorStartTimeInputChanged(TimeOnly? value)
        {
            AnchorStartTimeInput = value;
        }

        private void OnOneTimeDateInputChanged(DateTime? value)
        {
            OneTimeDateInput = value;
        }

        private void OnScheduleEndsAtInputChanged(DateTime? value)
        {
            ScheduleEndsAtInput = value;
        }

        /// <summary>
        /// Checks the name, the mode's time fields, the end time and the recurrence fields in that
        /// order, stopping at the first problem with a message. Fields are written into the
        /// in-memory Schedule as checks pass, so a failed check can leave earlier ones changed in
        /// memory, but nothing reaches the database until every check has passed.
        /// </summary>
        private async Task SaveSchedule()
        {
            if (Schedule is null)
            {
                return;
            }

            Message = string.Empty;

            if (string.IsNullOrWhiteSpace(Schedule.Name))
            {
                Message = "Schedule name is required.";
                return;
            }

            // Copied before the mode checks, and the future-time check below reads it from
            // Schedule.
            Schedule.ScheduleEndsAt = ScheduleEndsAtInput;

            if (Schedule.ScheduleMode == "Window")
            {
                if (StartTimeInput is null || EndTimeInput is null)
                {
                    Message = "Start time and end time are required for window schedules.";
                    return;
                }

                // Times are stored as "HH:mm", so seconds are dropped: an input of 07:30:45 is
                // saved as "07:30". The interval fields are cleared so a Window schedule keeps no
                // leftover interval values.
                Schedule.StartTime = StartTimeInput.Value.ToString("HH:mm");
                Schedule.EndTime = EndTimeInput.Value.ToString("HH:mm");
                Schedule.AnchorStartTime = null;
                Schedule.IntervalMinutes = null;
                Schedule.RunDurationMinutes = null;
            }
            else if (Schedule.ScheduleMode == "Interval")
            {
                if (AnchorStartTimeInput is null)
                {
                    Message = "Anchor start time is required for interval schedules.";
                    return;
                }

                if (Schedule.IntervalMinutes is null || Schedule.IntervalMinutes <= 0)
                {
                    Message = "Interval minutes must be greater than 0.";
                    return;
                }

                if (Schedule.RunDurationMinutes is null || Schedule.RunDurationMinutes <= 0)
                {
                    Message = "Run duration must be greater than 0.";
                    return;
                }

                // For Interval mode the window times are cleared, while IntervalMinutes and
                // RunDurationMinutes keep the values checked above.
                Schedule.AnchorStartTime = AnchorStartTimeInput.Value.ToString("HH:mm");
                Schedule.StartTime = null;
                Schedule.EndTime = null;
            }

            // Compared with local DateTime.Now, so a datetime-local value is treated as local
            // time; a value equal to the current moment is also refused.
            if (Schedule.ScheduleEndsAt is not null && Schedule.ScheduleEndsAt <= DateTime.Now)
            {
                Message = "End schedule time must be in the future.";
                return;
            }

            // Each recurrence branch clears the fields the other types use, so the stored row
            // holds only the fields its recurrence type needs.
            if (Schedule.RecurrenceType == "OneTime")
            {
                Schedule.DaysOfWeek = null;
                Schedule.DayOfMonth = null;
                Schedule.MonthOfYear = null;

                if (OneTimeDateInput is null)
                {
                    Message = "A date is required for one-time schedules.";
                    return;
                }

                // Only the date part is stored, so any time of day on the input is dropped.
                Schedule.OneTimeDate = OneTimeDateInput.Value.Date;
            }
            else if (Schedule.RecurrenceType == "SelectedWeekdays")
            {
                Schedule.OneTimeDate = null;
                Schedule.DayOfMonth = null;
                Schedule.MonthOfYear = null;

                var selectedDays = new List<string>();
                if (Mon) selectedDays.Add("Mon");
                if (Tue) selectedDays.Add("Tue");
                if (Wed) selectedDays.Add("Wed");
                if (Thu) selectedDays.Add("Thu");
                if (Fri) selectedDays.Add("Fri");
                if (Sat) selectedDays.Add("Sat");
                if (Sun) selectedDays.Add("Sun");

                if (selectedDays.Count == 0)
                {
                    Message = "Select at least one weekday.";
                    return;
                }

                // Days are joined in Monday to Sunday order whatever order they were ticked in;
                // for example Fri, Mon and Wed become "Mon,Wed,Fri".
                Schedule.DaysOfWeek = string.Join(",", selectedDays);
            }
            else if (Schedule.RecurrenceType == "Weekly")
            {
                Schedule.OneTimeDate = null;
                Schedule.DayOfMonth = null;
                Schedule.MonthOfYear = null;

                if (string.IsNullOrWhiteSpace(WeeklyDay))
                {
                    Message = "Select a day for weekly schedules.";
                    return;
                }

                Schedule.DaysOfWeek = WeeklyDay;
            }
            else if (Schedule.RecurrenceType == "Monthly")
            {
                Schedule.OneTimeDate = null;
                Schedule.DaysOfWeek = null;
                Schedule.MonthOfYear = null;

                // Any day from 1 to 31 passes, whatever the month.
                if (Schedule.DayOfMonth is null || Schedule.DayOfMonth < 1 || Schedule.DayOfMonth > 31)
                {
                    Message = "Day of month must be between 1 and 31.";
                    return;
                }
            }
            else if (Schedule.RecurrenceType == "Yearly")
            {
                Schedule.OneTimeDate = null;
                Schedule.DaysOfWeek = null;

                if (Schedule.MonthOfYear is null || Schedule.MonthOfYear < 1 || Schedule.MonthOfYear > 12)
                {
                    Message = "Month must be between 1 and 12.";
                    return;
                }

                if (Schedule.DayOfMonth is null || Schedule.DayOfMonth < 1 || Schedule.DayOfMonth > 31)
                {
                    Message = "Day of month must be between 1 and 31.";
                    return;
                }
            }
            else
            {
                Schedule.OneTimeDate = null;
                Schedule.DaysOfWeek = null;
                Schedule.DayOfMonth = null;
                Schedule.MonthOfYear = null;
            }

            // Set only after validation so a failed check never leaves the buttons disabled.
            IsSaving = true;

            await using var db = await DbFactory.CreateDbContextAsync();

            // A tracked entity is fetched here because Schedule was loaded without tracking;
            // copying the fields one by one onto it lets SaveChangesAsync write just those
            // columns.
            var existing = await db.OutputSchedules
                .FirstOrDefaultAsync(s => s.ScheduleId == Schedule.ScheduleId);

            if (existing is null)
            {
                IsSaving = false;
                Message = "Schedule not found.";
                return;
            }

            existing.Name = Schedule.Name;
            existing.ScheduleMode = Schedule.ScheduleMode;
            existing.RecurrenceType = Schedule.RecurrenceType;
            existing.IsEnabled = Schedule.IsEnabled;
            existing.StartTime = Schedule.StartTime;
            existing.EndTime = Schedule.EndTime;
            existing.AnchorStartTime = Schedule.AnchorStartTime;
            existing.IntervalMinutes = Schedule.IntervalMinutes;
            existing.RunDurationMinutes = Schedule.RunDurationMinutes;
            existing.OneTimeDate = Schedule.OneTimeDate;
            existing.DaysOfWeek = Schedule.DaysOfWeek;
            existing.DayOfMonth = Schedule.DayOfMonth;
            existing.MonthOfYear = Schedule.MonthOfYear;
            existing.ScheduleEndsAt = Schedule.ScheduleEndsAt;

            // Signal follows SaveChangesAsync, so it fires only for a change that has already been
            // stored.
            await db.SaveChangesAsync();

            IsSaving = false;
            ScheduleWakeup.Signal();
            Message = "Schedule updated successfully.";
        }

        /// <summary>
        /// Flips the stored value, not the one on screen, and copies the result back to Schedule.
        /// Only IsEnabled is written, so other unsaved edits stay pending until SAVE CHANGES.
        /// </summary>
        private async Task ToggleEnabled()
        {
            if (Schedule is null)
            {
                return;
            }

            IsSaving = true;
            Message = string.Empty;

            await using var db = await DbFactory.CreateDbContextAsync();

            var existing = await db.OutputSchedules
                .FirstOrDefaultAsync(s => s.ScheduleId == Schedule.ScheduleId);

            if (existing is null)
            {
                IsSaving = false;
                Message = "Schedule not found.";
                return;
            }

            existing.IsEnabled = !existing.IsEnabled;
            await db.SaveChangesAsync();

            Schedule.IsEnabled = existing.IsEnabled;
            IsSaving = false;
            ScheduleWakeup.Signal();
        }

        /// <summary>
        /// Takes the caller's context so the lists can be reloaded inside the same unit of work
        /// that just saved a change. Channels are sorted by sensor alias then SortOrder for the
        /// selects; conditions are sorted by id so the table order stays stable between reloads.
        /// </summary>
        private async Task LoadSensorConditionData(AppDbContext db)
        {
            if (Schedule is null)
            {
                return;
            }

            AvailableSensorChannels = await db.SensorChannels
                .AsNoTracking()
                .Include(c => c.Sensor)
                .Where(c => c.IsEnabled && c.IsTriggerable)
                .OrderBy(c => c.Sensor.AliasName)
                .ThenBy(c => c.SortOrder)
                .ToListAsync();

            SensorConditions = await db.ScheduleSensorConditions
                .AsNoTracking()
                .Include(c => c.SensorChannel)
                .ThenInclude(c => c!.Sensor)
                .Where(c => c.ScheduleId == Schedule.ScheduleId)
                .OrderBy(c => c.ScheduleSensorConditionId)
                .ToListAsync();
        }

        /// <summary>
        /// Returns null when the placeholder (id 0) is selected or the channel is no longer enabled
        /// and triggerable, which the add handler reports as "Select a sensor channel."
        /// </summary>
        private SensorChannel? GetSelectedNewConditionChannel()
        {
            return AvailableSensorChannels.FirstOrDefault(c => c.SensorChannelId == NewCondition.SensorChannelId);
        }

        /// <summary>
        /// Resolves against the same filtered list, so a condition whose channel has since been
        /// disabled shows numeric inputs while editing, and saving it fails until another channel
        /// is picked.
        /// </summary>
        private SensorChannel? GetSelectedEditConditionChannel()
        {
            return AvailableSensorChannels.FirstOrDefault(c => c.SensorChannelId == EditCondition.SensorChannelId);
        }

        /// <summary>
        /// Builds the text for a channel option. For example, sensor "Greenhouse", channel "Dew
        /// Point", unit "°C" and derived from key "temp" give "Greenhouse &gt; Dew Point (°C)
        /// [server-calculated from temp]"; a channel with no unit omits the brackets.
        /// </summary>
        private string GetSensorChannelLabel(SensorChannel channel)
        {
            var sensorName = channel.Sensor?.AliasName ?? $"Sensor {channel.SensorId}";
            var unit = string.IsNullOrWhiteSpace(channel.Unit) ? "" : $" ({channel.Unit})";
            var source = channel.IsServerDerived
                ? $"server-calculated from {channel.DerivedFromChannelKey}"
                : "raw from ESP";

            return $"{sensorName} > {channel.DisplayName}{unit} [{source}]";
        }

        private async Task AddScheduleSensorCondition()
        {
            // A second click while the first add is saving returns at once.
            if (Schedule is null || IsSaving)
            {
                return;
            }

            Message = string.Empty;

            var selectedChannel = GetSelectedNewConditionChannel();

            if (selectedChannel is null)
            {
                Message = "Select a sensor channel.";
                return;
            }

            // New conditions always start enabled; the add form's IsEnabled value is not used.
            // Operator is set again by ApplyFormValuesToCondition, which may narrow it for
            // non-numeric channels.
            var condition = new ScheduleSensorCondition
            {
                ScheduleId = Schedule.ScheduleId,
                SensorChannelId = selectedChannel.SensorChannelId,
                Operator = NewCondition.Operator,
                IsEnabled = true,
                CreatedAtUtc = DateTime.UtcNow
            };

            if (!ApplyFormValuesToCondition(selectedChannel, NewCondition, condition))
            {
                return;
            }

            // IsSaving goes on only after validation, so a failed check leaves the form usable and
            // shows its message.
            IsSaving = true;
            await using var db = await DbFactory.CreateDbContextAsync();

            db.ScheduleSensorConditions.Add(condition);
            await db.SaveChangesAsync();

            // The add form is reset only after a successful save, so a failed add keeps what the
            // user typed.
            NewCondition = new ScheduleConditionForm();
            await LoadSensorConditionData(db);
            IsSaving = false;

            ScheduleWakeup.Signal();
            Message = "Sensor condition added.";
        }

        /// <summary>
        /// Copies the chosen row into EditCondition, turning a null or false BooleanValue into
        /// "false" for the select, and opens the edit form. Only one condition can be edited at a
        /// time; choosing another row replaces the form.
        /// </summary>
        private void StartEditCondition(int conditionId)
        {
            Message = string.Empty;

            var condition = SensorConditions.FirstOrDefault(c => c.ScheduleSensorConditionId == conditionId);

            if (condition is null)
            {
                Message = "Sensor condition not found.";
                return;
            }

            EditingConditionId = condition.ScheduleSensorConditionId;
            EditCondition = new ScheduleConditionForm
            {
                SensorChannelId = condition.SensorChannelId,
                Operator = condition.Operator,
                NumericValue = condition.NumericValue,
                SecondNumericValue = condition.SecondNumericValue,
                BooleanValueText = condition.BooleanValue == true ? "true" : "false",
                TextValue = condition.TextValue,
                IsEnabled = condition.IsEnabled
            };
        }

        private void CancelEditCondition()
        {
            EditingConditionId = null;
            EditCondition = new ScheduleConditionForm();
            Message = string.Empty;
        }

        /// <summary>
        /// Fetches the tracked row, copies the form over it and saves. Every value field is cleared
        /// before ApplyFormValuesToCondition so a change of data type or operator leaves no stale
        /// value behind, for example a SecondNumericValue after switching away from "Between".
        /// </summary>
        private async Task SaveEditedScheduleSensorCondition()
        {
            if (EditingConditionId is null)
            {
                return;
            }

            Message = string.Empty;

            var selectedChannel = GetSelectedEditConditionChannel();

            if (selectedChannel is null)
            {
                Message = "Select a sensor channel.";
                return;
            }

            await using var db = await DbFactory.CreateDbContextAsync();

            var condition = await db.ScheduleSensorConditions
                .FirstOrDefaultAsync(c => c.ScheduleSensorConditionId == EditingConditionId.Value);

            if (condition is null)
            {
                Message = "Sensor condition not found.";
                return;
            }

            condition.SensorChannelId = selectedChannel.SensorChannelId;
            condition.Operator = EditCondition.Operator;
            condition.IsEnabled = EditCondition.IsEnabled;

            condition.NumericValue = null;
            condition.SecondNumericValue = null;
            condition.BooleanValue = null;
            condition.TextValue = null;

            // On a failed check the tracked row has been changed but SaveChangesAsync is never
            // called and the context is disposed, so the stored row is untouched and the edit form
            // stays open.
            if (!ApplyFormValuesToCondition(selectedChannel, EditCondition, condition))
            {
                return;
            }

            await db.SaveChangesAsync();

            EditingConditionId = null;
            EditCondition = new ScheduleConditionForm();
            await LoadSensorConditionData(db);

            ScheduleWakeup.Signal();
            Message = "Sensor condition updated.";
        }

        /// <summary>
        /// Copies the form's values onto the condition according to the channel's data type and
        /// returns false with a message when a required value is missing. "Number" uses the numeric
        /// fields, "Boolean" the true or false text, and any other data type is handled as text.
        /// </summary>
        private bool ApplyFormValuesToCondition(
            SensorChannel selectedChannel,
            ScheduleConditionForm form,
            ScheduleSensorCondition condition)
        {
            if (selectedChannel.DataType.Equals("Number", StringComparison.OrdinalIgnoreCase))
            {
                if (form.NumericValue is null)
                {
                    Message = "Enter a numeric value.";
                    return false;
                }

                // For numbers every operator is kept as chosen; the second value is stored only
                // for "Between", so for example Between 10 and 20 stores both, while GreaterThan
                // 10 stores only 10.
                condition.Operator = form.Operator;
                condition.NumericValue = form.NumericValue;

                if (form.Operator == "Between")
                {
                    if (form.SecondNumericValue is null)
                    {
                        Message = "Enter the second numeric value.";
                        return false;
                    }

                    condition.SecondNumericValue = form.SecondNumericValue;
                }

                return true;
            }

            if (selectedChannel.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
            {
                // The operator select may still hold a numeric operator picked for an earlier
                // channel, so anything but "NotEquals" is narrowed to "Equals"; a leftover
                // "GreaterThan" is stored as "Equals".
                condition.Operator = form.Operator == "NotEquals"
                    ? "NotEquals"
                    : "Equals";

                // Only the text "true", in any letter case, gives true; any other text gives
                // false.
                condition.BooleanValue = string.Equals(
                    form.BooleanValueText,
                    "true",
                    StringComparison.OrdinalIgnoreCase
                );

                return true;
            }

            condition.Operator = form.Operator == "NotEquals"
                ? "NotEquals"
                : "Equals";

            if (string.IsNullOrWhiteSpace(form.TextValue))
            {
                Message = "Enter a text value.";
                return false;
            }

            // Stored trimmed, so "  open " is kept as "open"; text of only spaces is refused
            // above.
            condition.TextValue = form.TextValue.Trim();
            return true;
        }

        /// <summary>
        /// Deletes by id in a fresh context, closes the edit form if it was showing this condition,
        /// and reloads the list so the table matches the database.
        /// </summary>
        private async Task DeleteScheduleSensorCondition(int conditionId)
        {
            Message = string.Empty;

            await using var db = await DbFactory.CreateDbContextAsync();

            var condition = await db.ScheduleSensorConditions
                .FirstOrDefaultAsync(c => c.ScheduleSensorConditionId == conditionId);

            if (condition is null)
            {
                Message = "Sensor condition not found.";
                return;
            }

            db.ScheduleSensorConditions.Remove(condition);
            await db.SaveChangesAsync();

            if (EditingConditionId == conditionId)
            {
                EditingConditionId = null;
                EditCondition = new ScheduleConditionForm();
            }

            await LoadSensorConditionData(db);

            ScheduleWakeup.Signal();
            Message = "Sensor condition deleted.";
        }

        /// <summary>
        /// Builds the Condition column text: the operator becomes a symbol, an unknown operator is
        /// shown as stored, and a condition with no loaded channel shows "-". For example, Between
        /// 10 and 20 on a "°C" channel reads "between 10 and 20 °C", and a Boolean condition reads
        /// "= True" or "!= False".
        /// </summary>
        private static string FormatCondition(ScheduleSensorCondition condition)
        {
            var op = condition.Operator switch
            {
                "Equals" => "=",
                "NotEquals" => "!=",
                "GreaterThan" => ">",
                "LessThan" => "<",
                "GreaterThanOrEqual" => ">=",
                "LessThanOrEqual" => "<=",
                "Between" => "between",
                _ => condition.Operator
            };

            var channel = condition.SensorChannel;

            if (channel is null)
            {
                return "-";
            }

            if (channel.DataType.Equals("Number", StringComparison.OrdinalIgnoreCase))
            {
                var unit = string.IsNullOrWhiteSpace(channel.Unit) ? "" : $" {channel.Unit}";

                if (condition.Operator == "Between")
                {
                    return $"{op} {condition.NumericValue} and {condition.SecondNumericValue}{unit}";
                }

                return $"{op} {condition.NumericValue}{unit}";
            }

            if (channel.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
            {
                return $"{op} {condition.BooleanValue}";
            }

            return $"{op} {condition.TextValue}";
        }

        /// <summary>
        /// First click of the two-step delete; it only reveals the confirm and cancel buttons.
        /// </summary>
        private void AskDelete()
        {
            ConfirmDelete = true;
            Message = string.Empty;
        }

        private void CancelDelete()
        {
            ConfirmDelete = false;
        }

        /// <summary>
        /// Removes the schedule and returns to its output's page. IsDeleting is left on after a
        /// successful delete because the page is navigated away from.
        /// </summary>
        private async Task DeleteSchedule()
        {
            if (Schedule is null)
            {
                return;
            }

            IsDeleting = true;

            await using var db = await DbFactory.CreateDbContextAsync();

            var existing = await db.OutputSchedules
                .FirstOrDefaultAsync(s => s.ScheduleId == Schedule.ScheduleId);

            if (existing is null)
            {
                IsDeleting = false;
                Message = "Schedule not found.";
                return;
            }

            // Read before Remove so the output page can still be reached once the row is gone.
            var outputId = existing.OutputId;

            db.OutputSchedules.Remove(existing);
            await db.SaveChangesAsync();

            ScheduleWakeup.Signal();
            Nav.NavigateTo($"/manage-output/{outputId}");
        }

        /// <summary>
        /// Returns to the schedule's output page when a schedule is loaded, otherwise to the roles
        /// list.
        /// </summary>
        private void GoBack()
        {
            if (Schedule is not null)
            {
                Nav.NavigateTo($"/manage-output/{Schedule.OutputId}");
            }
            else
            {
                Nav.NavigateTo("/all-roles");
            }
        }

        private void GoBackFallback()
        {
            Nav.NavigateTo("/all-roles");
        }

        /// <summary>
        /// _disposed is set before the timer is disposed, so an OnInitializedAsync still awaiting
        /// its load sees it and does not start a new timer.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _refreshTimer?.Dispose();
        }
    }
}
