/*
 * Code-behind for a page that creates a new schedule for one output. On load it checks that the
 * output exists and fills in default schedule settings. The picker callbacks only store nullable
 * values in fields. SaveSchedule copies those values into the schedule entity and validates them
 * for the chosen mode and recurrence. It clears the columns the chosen options do not use, then
 * saves the row, signals the wakeup service and returns to the output's manage page.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages;

[Authorize]
[Route("/add-schedule/{outputId:int}")]
public partial class AddSchedule : ComponentBase
{
    /// <summary>
    /// Bound from the route segment; it becomes the schedule's OutputId and sets where the page
    /// navigates afterwards.
    /// </summary>
    [Parameter] public int OutputId { get; set; }

    [Inject] private AppDbContext Db { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IScheduleWakeup ScheduleWakeup { get; set; } = null!;

    /// <summary>
    /// Entity under construction. Name, IntervalMinutes, RunDurationMinutes, DayOfMonth and
    /// MonthOfYear are read straight from it, while times and dates come from the separate input
    /// fields below.
    /// </summary>
    private OutputSchedule Schedule = new();
    private bool IsSaving;
    private string Message = string.Empty;
    private string WeeklyDay = string.Empty;

    /// <summary>
    /// Picker values stay nullable here so a missing entry can be detected. They are formatted into
    /// the entity only inside SaveSchedule.
    /// </summary>
    private DateTime? OneTimeDateInput;
    private DateTime? ScheduleEndsAtInput;
    private TimeOnly? StartTimeInput;
    private TimeOnly? EndTimeInput;
    private TimeOnly? AnchorStartTimeInput;

    /// <summary>
    /// Weekday flags used only by the SelectedWeekdays recurrence.
    /// </summary>
    private bool Mon;
    private bool Tue;
    private bool Wed;
    private bool Thu;
    private bool Fri;
    private bool Sat;
    private bool Sun;

    protected override async Task OnInitializedAsync()
    {
        // If no RoleOutputs row has this id, the page redirects and skips the defaults, so nothing
        // is ever saved for an unknown output.
        var exists = await Db.RoleOutputs.AnyAsync(o => o.OutputId == OutputId);
        if (!exists)
        {
            Nav.NavigateTo("/all-roles");
            return;
        }

        Schedule.OutputId = OutputId;
        Schedule.ScheduleMode = "Window";
        Schedule.RecurrenceType = "Daily";
        Schedule.IsEnabled = true;
        ScheduleEndsAtInput = Schedule.ScheduleEndsAt;
    }

    private void ToggleEnabled()
    {
        Schedule.IsEnabled = !Schedule.IsEnabled;
    }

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

    private async Task SaveSchedule()
    {
        Message = string.Empty;

        if (string.IsNullOrWhiteSpace(Schedule.Name))
        {
            Message = "Schedule name is required.";
            return;
        }

        // Copied before the checks so that the future-time test and the interval test below see
        // the user's value.
        Schedule.ScheduleEndsAt = ScheduleEndsAtInput;

        if (Schedule.ScheduleMode == "Window")
        {
            if (StartTimeInput is null || EndTimeInput is null)
            {
                Message = "Start time and end time are required for window schedules.";
                return;
            }

            // Times are stored as 24-hour "HH:mm" text, for example 2:05 PM becomes "14:05". The
            // interval fields are nulled so a window schedule carries only window data.
            Schedule.StartTime = StartTimeInput.Value.ToString("HH:mm");
            Schedule.EndTime = EndTimeInput.Value.ToString("HH:mm");
            Schedule.AnchorStartTime = null;
            Schedule.IntervalMinutes = null;
            Schedule.RunDurationMinutes = null;
        }

        if (Schedule.ScheduleMode == "Interval")
        {
            if (AnchorStartTimeInput is null)
            {
                Message = "Anchor start time is required for interval schedules.";
                return;
            }

            // A null or non-positive value is rejected, for example an IntervalMinutes of 0.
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

            // The window start and end are nulled, which mirrors the Window branch.
            Schedule.AnchorStartTime = AnchorStartTimeInput.Value.ToString("HH:mm");
            Schedule.StartTime = null;
            Schedule.EndTime = null;
        }

        // Compared against local DateTime.Now, so an end time equal to the current moment is
        // rejected.
        if (Schedule.ScheduleEndsAt is not null && Schedule.ScheduleEndsAt <= DateTime.Now)
        {
            Message = "End schedule time must be in the future.";
            return;
        }

        // Each recurrence branch nulls the date columns it does not use. In this branch they are
        // nulled even when validation then fails.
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

            // Days are joined in fixed Monday-to-Sunday order, so ticking Fri and Mon stores
            // "Mon,Fri".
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

            // Only the range 1 to 31 is checked, so a value of 31 is accepted for every month.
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

            // Yearly keeps both MonthOfYear and DayOfMonth and checks the month first.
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
            // Daily, or any other value, leaves every date-selector column null.
            Schedule.OneTimeDate = null;
            Schedule.DaysOfWeek = null;
            Schedule.DayOfMonth = null;
            Schedule.MonthOfYear = null;
        }

        if (Schedule.ScheduleMode == "Interval" && Schedule.ScheduleEndsAt is not null)
        {
            // The null-forgiving operators hold because the Interval branch already returned when
            // the anchor was missing. For example, with an anchor of 08:00 on a Daily schedule
            // ending today at 07:30, the first start is today 08:00, so the schedule is rejected.
            var firstIntervalStart =
                Schedule.RecurrenceType == "OneTime" && Schedule.OneTimeDate is not null
                    ? Schedule.OneTimeDate.Value.Date.Add(AnchorStartTimeInput!.Value.ToTimeSpan())
                    : DateTime.Today.Add(AnchorStartTimeInput!.Value.ToTimeSpan());

            if (Schedule.ScheduleEndsAt <= firstIntervalStart)
            {
                Message = "End schedule time must be after the first interval start.";
                return;
            }
        }

        IsSaving = true;

        Db.OutputSchedules.Add(Schedule);
        await Db.SaveChangesAsync();

        // Signal runs only after SaveChangesAsync completes, so the new row is already stored when
        // the signal is sent.
        ScheduleWakeup.Signal();

        IsSaving = false;

        Nav.NavigateTo($"/manage-output/{OutputId}");
    }

    /// <summary>
    /// Leaves without saving; the entity being built is never added to the context.
    /// </summary>
    private void GoBack()
    {
        Nav.NavigateTo($"/manage-output/{OutputId}");
    }
}
