/*
 * Tests for the schedule pages and the schedule runner, run against the program on a clock fixed
 * at one Wednesday in Istanbul time. ScheduleAppFactory swaps that clock in as the program's
 * TimeProvider, and ScheduleTestBase seeds outputs, schedules and sensor readings straight into
 * the database. The page tests render components with bUnit over the program's services and then
 * read the stored rows back. The runner tests call RunDueSchedulesAsync once, or watch the MQTT
 * topic while the running program switches the output. They then check the output's stored Status
 * and the FiredTriggers rows.
 */
using AngleSharp.Dom;
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;

namespace EvdeLia.Tests;

/// <summary>A clock the tests set, on Wednesday 2030-01-16; its local time is Istanbul (UTC+3 all year).</summary>
public class TestClock : TimeProvider
{
    /// <summary>
    /// Every new clock starts at 10:30 local, which is the moment the ScheduleTests cases are
    /// written against.
    /// </summary>
    public TestClock() => SetLocal("10:30");

    public DateTimeOffset Now { get; set; }
    /// <summary>
    /// Converting Now to UTC gives the runner an instant that does not depend on the offset Now was
    /// built with; 10:30 at +03:00 becomes 07:30 UTC.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now.ToUniversalTime();
    public override TimeZoneInfo LocalTimeZone { get; } = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");

    /// <summary>
    /// TimeSpan.Parse turns "10:30" into 10 h 30 min, which is added to midnight of the fixed day
    /// under a fixed +03:00 offset, so only the time of day can change.
    /// </summary>
    public void SetLocal(string time) => Now = new DateTimeOffset(new DateTime(2030, 1, 16).Add(TimeSpan.Parse(time)), TimeSpan.FromHours(3));
}

/// <summary>The program with the test clock.</summary>
public class ScheduleAppFactory : AppFactory
{
    /// <summary>
    /// There is one clock per factory, and the runner tests move it between passes.
    /// </summary>
    public TestClock Clock { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // ConfigureTestServices runs after the program's own registrations, so this singleton
        // replaces the program's TimeProvider. The base call comes first so the base test setup is
        // kept.
        builder.ConfigureTestServices(services => services.AddSingleton<TimeProvider>(Clock));
    }
}

/// <summary>
/// Writes a trial licence and adds outputs, schedules and sensor readings for the schedule tests.
/// </summary>
public abstract class ScheduleTestBase : IAsyncLifetime
{
    protected readonly ScheduleAppFactory _factory;
    protected readonly BunitContext _ui = new();

    protected ScheduleTestBase(ScheduleAppFactory factory)
    {
        _factory = factory;
        // Components rendered by bUnit resolve any service bUnit lacks, such as the database
        // context or ScheduleRunner, from a scope of the running program.
        _ui.Services.AddFallbackServiceProvider(factory.Services.CreateScope().ServiceProvider);
    }

    /// <summary>
    /// This resolves from the program's root provider on every access, so all calls share whatever
    /// lifetime the program gives ScheduleRunner.
    /// </summary>
    protected ScheduleRunner Runner => _factory.Services.GetRequiredService<ScheduleRunner>();

    /// <summary>
    /// Each test starts on a trial licence written before it runs.
    /// </summary>
    public Task InitializeAsync() => _factory.StartTrialAsync();

    public async Task DisposeAsync() => await _ui.DisposeAsync();

    /// <summary>
    /// This picks the last .detail-box whose first child's text equals the label and returns its
    /// first element matching the tag. Last throws when no box matches. A box without that tag
    /// yields null despite the null-forgiving operator.
    /// </summary>
    protected static IElement Field<T>(IRenderedComponent<T> page, string label, string tag = "input") where T : IComponent =>
        page.FindAll(".detail-box").Last(b => b.Children.FirstOrDefault()?.TextContent == label).QuerySelector(tag)!;

    protected async Task<RoleOutput> AddOutputAsync()
    {
        await using var db = _factory.CreateDb();
        // A random six-character suffix keeps role names apart while many tests share one
        // database. GpioPin 16 is the pin the MQTT test looks for in published payloads.
        var output = new RoleOutput
        {
            Role = new Role { Name = "Schedules " + Guid.NewGuid().ToString("N")[..6], Status = "Offline" },
            LocalOutputNo = 1, Name = "Pump", GpioPin = 16, LastStatusWrittenAt = DateTime.UtcNow
        };
        db.RoleOutputs.Add(output);
        await db.SaveChangesAsync();
        return output;
    }

    /// <summary>An enabled daily window from 10:00 to 11:00, unless changed.</summary>
    protected async Task<int> AddScheduleAsync(int outputId, Action<OutputSchedule>? setup = null)
    {
        await using var db = _factory.CreateDb();
        var schedule = new OutputSchedule
        {
            OutputId = outputId, Name = "Daily", IsEnabled = true, ScheduleMode = "Window", RecurrenceType = "Daily", StartTime = "10:00", EndTime = "11:00"
        };
        // The setup runs before the row is added, so a test can overwrite any default, including
        // setting StartTime and EndTime to null for interval schedules.
        setup?.Invoke(schedule);
        db.OutputSchedules.Add(schedule);
        await db.SaveChangesAsync();
        // SaveChangesAsync fills in the generated ScheduleId.
        return schedule.ScheduleId;
    }

    /// <summary>A board with a temperature channel that last read the given value.</summary>
    protected async Task<int> AddChannelAsync(int roleId, double temperature)
    {
        await using var db = _factory.CreateDb();
        var now = DateTime.UtcNow;
        // The board belongs to the output's role, so the channel is offered for that output's
        // schedules.
        var board = new BoardDevice { RoleId = roleId, DeviceName = "Board " + roleId, CreatedAt = now, LastSeen = now };
        var channel = new SensorChannel
        {
            ChannelKey = "temperature", DisplayName = "Temperature", DataType = "Number", Unit = "°C", IsEnabled = true, IsTriggerable = true
        };
        var sensor = new Sensor
        {
            Board = board, SensorTypeId = await db.SensorTypes.Select(t => t.SensorTypeId).FirstAsync(), LocalSensorNo = 1,
            AliasName = "Air " + roleId, PinConfigJson = "{}", IsEnabled = true, CreatedAtUtc = now, UpdatedAtUtc = now, Channels = { channel }
        };
        db.Sensors.Add(sensor);
        // The first save generates the board, sensor and channel ids that the reading packet
        // refers to. That is why there are two saves.
        await db.SaveChangesAsync();
        // A single numeric reading stamped now becomes the channel's latest value, which the
        // conditions compare against.
        db.SensorReadingPackets.Add(new SensorReadingPacket
        {
            BoardId = board.BoardId, SensorId = sensor.SensorId, CapturedAtUtc = now, ReceivedAtUtc = now,
            Values = { new SensorReadingValue { SensorChannelId = channel.SensorChannelId, NumericValue = temperature, CapturedAtUtc = now, ReceivedAtUtc = now } }
        });
        await db.SaveChangesAsync();
        return channel.SensorChannelId;
    }

    protected async Task<bool> StatusAsync(int outputId)
    {
        await using var db = _factory.CreateDb();
        // SingleAsync throws when the output does not exist.
        return await db.RoleOutputs.Where(o => o.OutputId == outputId).Select(o => o.Status).SingleAsync();
    }

    protected async Task SetStatusAsync(int outputId, bool on)
    {
        await using var db = _factory.CreateDb();
        // ExecuteUpdateAsync writes the column directly in the database, bypassing change
        // tracking. It stands in for someone switching the output by hand, outside the runner.
        await db.RoleOutputs.Where(o => o.OutputId == outputId).ExecuteUpdateAsync(s => s.SetProperty(o => o.Status, on));
    }

    protected static Task<bool> Published(List<string> published, string pin)
    {
        // The MQTT handler appends from another thread, so reads take the same lock as writes.
        lock (published)
            return Task.FromResult(published.Any(m => m.Contains(pin)));
    }

    protected static async Task WaitUntilAsync(Func<Task<bool>> done, string failure)
    {
        // The condition is checked before each delay, and after 100 failed checks of 100 ms each
        // (about ten seconds) the assertion fails with the given message.
        for (var i = 0; !await done(); i++)
        {
            Assert.True(i < 100, failure);
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// The schedule pages and the runner's decisions, at Wednesday 2030-01-16 10:30 local time throughout.
/// </summary>
public class ScheduleTests : ScheduleTestBase, IClassFixture<ScheduleAppFactory>
{
    public ScheduleTests(ScheduleAppFactory factory) : base(factory)
    {
    }

    /// <summary>
    /// Each case fills the form so that only one rule is broken. The window case leaves both times
    /// empty, and the interval case gives an anchor and a duration but an interval of 0.
    /// </summary>
    [Theory]
    [InlineData("Window", null, "Start time and end time are required for window schedules.")]
    [InlineData("Interval", "0", "Interval minutes must be greater than 0.")]
    public async Task The_add_form_refuses_a_window_without_times_and_an_interval_of_zero(string mode, string? interval, string message)
    {
        var output = await AddOutputAsync();
        var page = _ui.Render<AddSchedule>(p => p.Add(x => x.OutputId, output.OutputId));
        // The form loads its data asynchronously, so the test waits for the time input to appear
        // before typing.
        page.WaitForAssertion(() => page.Find("input[type=time]"));
        await page.InvokeAsync(() => Field(page, "Schedule Name").ChangeAsync(new() { Value = "Refused" }));
        await page.InvokeAsync(() => Field(page, "Schedule Mode", "select").ChangeAsync(new() { Value = mode }));
        if (interval != null)
        {
            await page.InvokeAsync(() => Field(page, "Anchor Start Time").ChangeAsync(new() { Value = "10:00:00" }));
            await page.InvokeAsync(() => Field(page, "Interval (Minutes)").ChangeAsync(new() { Value = interval }));
            await page.InvokeAsync(() => Field(page, "Run Duration (Minutes)").ChangeAsync(new() { Value = "5" }));
        }
        await page.InvokeAsync(() => page.Find("button.save-btn").ClickAsync(new()));

        Assert.Equal(message, page.Find(".message").TextContent);
        await using var db = _factory.CreateDb();
        // A refused form must store nothing for the output.
        Assert.False(await db.OutputSchedules.AnyAsync(s => s.OutputId == output.OutputId));
    }

    [Fact]
    public async Task The_output_page_lists_its_schedules_with_links_to_add_and_manage_them()
    {
        var output = await AddOutputAsync();
        var scheduleId = await AddScheduleAsync(output.OutputId, s => s.Name = "Evening lights");

        // This case goes through a signed-in HTTP client against the real server, so it checks the
        // served HTML rather than a bUnit render.
        var html = await (await WebClient.SignedInAsync(_factory)).GetStringAsync($"/manage-output/{output.OutputId}");

        Assert.Contains("Evening lights", html);
        Assert.Contains($"href=\"/add-schedule/{output.OutputId}\"", html);
        Assert.Contains($"href=\"/manage-schedule/{scheduleId}\"", html);
    }

    [Fact]
    public async Task The_manage_page_edits_disables_and_deletes_a_schedule_and_its_sensor_conditions()
    {
        var output = await AddOutputAsync();
        var scheduleId = await AddScheduleAsync(output.OutputId);
        var channelId = await AddChannelAsync(output.RoleId, 25);
        var page = _ui.Render<ManageSchedule>(p => p.Add(x => x.ScheduleId, scheduleId));
        IElement Button(string text) => page.FindAll("button").Single(b => b.TextContent == text);
        async Task<OutputSchedule?> StoredAsync()
        {
            await using var db = _factory.CreateDb();
            return await db.OutputSchedules.AsNoTracking().SingleOrDefaultAsync(s => s.ScheduleId == scheduleId);
        }

        // The channel option appears only after the page has loaded the role's sensor channels,
        // and the condition steps below need it.
        page.WaitForAssertion(() => page.Find($"option[value='{channelId}']"));
        await page.InvokeAsync(() => Field(page, "Schedule Name").ChangeAsync(new() { Value = "Edited" }));
        await page.InvokeAsync(() => Field(page, "End Time").ChangeAsync(new() { Value = "12:15:00" }));
        await page.InvokeAsync(() => Button("SAVE CHANGES").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Schedule updated successfully.", page.Markup));
        var edited = await StoredAsync();
        // The time input sends "12:15:00", and the stored EndTime is expected as "12:15".
        Assert.Equal(("Edited", "12:15"), (edited!.Name, edited.EndTime));

        await page.InvokeAsync(() => Button("ENABLED").ClickAsync(new()));
        // The toggle button's label changes from ENABLED to DISABLED once the schedule is switched
        // off.
        page.WaitForAssertion(() => Button("DISABLED"));
        Assert.False((await StoredAsync())!.IsEnabled);

        await page.InvokeAsync(() => Field(page, "Add Condition - Sensor Channel", "select").ChangeAsync(new() { Value = channelId.ToString() }));
        await page.InvokeAsync(() => Field(page, "Operator", "select").ChangeAsync(new() { Value = "GreaterThan" }));
        await page.InvokeAsync(() => Field(page, "Value").ChangeAsync(new() { Value = "30" }));
        await page.InvokeAsync(() => Button("ADD SENSOR CONDITION").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Sensor condition added.", page.Markup));
        await using (var db = _factory.CreateDb())
        {
            var condition = await db.ScheduleSensorConditions.SingleAsync(c => c.ScheduleId == scheduleId);
            Assert.Equal(("GreaterThan", 30.0), (condition.Operator, condition.NumericValue!.Value));
        }

        await page.InvokeAsync(() => Button("EDIT").ClickAsync(new()));
        // The edit form opens with the condition's current status, which is true when first added.
        Assert.Equal("true", Field(page, "Condition Status", "select").GetAttribute("value"));
        await page.InvokeAsync(() => Field(page, "Condition Status", "select").ChangeAsync(new() { Value = "false" }));
        await page.InvokeAsync(() => Button("SAVE SENSOR CONDITION").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Sensor condition updated.", page.Markup));
        await using (var db = _factory.CreateDb())
            Assert.False((await db.ScheduleSensorConditions.SingleAsync(c => c.ScheduleId == scheduleId)).IsEnabled);

        await page.InvokeAsync(() => Button("DELETE").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Sensor condition deleted.", page.Markup));
        await page.InvokeAsync(() => Button("DELETE SCHEDULE").ClickAsync(new()));
        await page.InvokeAsync(() => Button("CONFIRM DELETE").ClickAsync(new()));
        // Confirming the delete navigates back to the output's page.
        Assert.EndsWith($"/manage-output/{output.OutputId}", _ui.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Null(await StoredAsync());
        await using (var db = _factory.CreateDb())
            Assert.False(await db.ScheduleSensorConditions.AnyAsync(c => c.ScheduleId == scheduleId));
    }

    /// <summary>At Wednesday 2030-01-16 10:30 local time.</summary>
    [Theory]
    [InlineData("Window", "Daily", "10:00-11:00", null, true)]
    [InlineData("Window", "Daily", "11:00-12:00", null, false)]
    [InlineData("Window", "Daily", "09:00-10:30", null, false)]
    [InlineData("Window", "Daily", "22:00-10:31", null, true)]
    [InlineData("Window", "SelectedWeekdays", "10:00-11:00", "Mon,Wed", true)]
    [InlineData("Window", "SelectedWeekdays", "10:00-11:00", "Tue,Thu", false)]
    [InlineData("Window", "Weekly", "10:00-11:00", "Wed", true)]
    [InlineData("Window", "Weekly", "10:00-11:00", "Thu", false)]
    [InlineData("Window", "Monthly", "10:00-11:00", "16", true)]
    [InlineData("Window", "Monthly", "10:00-11:00", "15", false)]
    [InlineData("Window", "Yearly", "10:00-11:00", "1/16", true)]
    [InlineData("Window", "Yearly", "10:00-11:00", "2/16", false)]
    [InlineData("Window", "OneTime", "10:00-11:00", "2030-01-16", true)]
    [InlineData("Window", "OneTime", "10:00-11:00", "2030-01-17", false)]
    [InlineData("Interval", "Daily", "09:50/20/5", null, true)]
    [InlineData("Interval", "Daily", "10:05/20/5", null, false)]
    [InlineData("Interval", "Daily", "10:00/20/15", null, true)]
    [InlineData("Interval", "Daily", "10:31/20/5", null, false)]
    [InlineData("Interval", "OneTime", "10:30/60/1", "2030-01-15", false)]
    [InlineData("Interval", "Weekly", "10:30/60/1", "Wed", true)]
    public async Task The_runner_switches_on_as_the_mode_and_recurrence_say(string mode, string recurrence, string times, string? day, bool on)
    {
        var output = await AddOutputAsync();
        await AddScheduleAsync(output.OutputId, s =>
        {
            (s.ScheduleMode, s.RecurrenceType) = (mode, recurrence);
            // Splitting on '-' and '/' reads "10:00-11:00" as start and end, and "09:50/20/5" as
            // anchor, interval minutes and run duration.
            var parts = times.Split('-', '/');
            if (mode == "Window")
                (s.StartTime, s.EndTime) = (parts[0], parts[1]);
            else
                (s.StartTime, s.EndTime, s.AnchorStartTime, s.IntervalMinutes, s.RunDurationMinutes) = (null, null, parts[0], int.Parse(parts[1]), int.Parse(parts[2]));
            if (recurrence is "SelectedWeekdays" or "Weekly")
                s.DaysOfWeek = day;
            else if (recurrence == "Monthly")
                s.DayOfMonth = int.Parse(day!);
            else if (recurrence == "Yearly")
                (s.MonthOfYear, s.DayOfMonth) = (int.Parse(day!.Split('/')[0]), int.Parse(day.Split('/')[1]));
            else if (recurrence == "OneTime")
                // Local midnight, as the add page stores it.
                s.OneTimeDate = new DateTimeOffset(DateTime.Parse(day!), TimeSpan.FromHours(3)).UtcDateTime;
        });

        await Runner.RunDueSchedulesAsync();

        Assert.Equal(on, await StatusAsync(output.OutputId));
    }

    [Theory]
    [InlineData("conditions hold", true)]
    [InlineData("a condition fails", false)]
    [InlineData("disabled", false)]
    [InlineData("ended", false)]
    public async Task The_runner_starts_a_run_only_while_the_schedule_is_enabled_unended_and_its_conditions_hold(string schedule, bool on)
    {
        var output = await AddOutputAsync();
        // The condition is "greater than 30", so a reading of 25 fails it and a reading of 35
        // holds it.
        var channelId = await AddChannelAsync(output.RoleId, schedule == "a condition fails" ? 25 : 35);
        var scheduleId = await AddScheduleAsync(output.OutputId, s =>
        {
            s.IsEnabled = schedule != "disabled";
            if (schedule == "ended")
                s.ScheduleEndsAt = new DateTime(2030, 1, 16, 7, 15, 0, DateTimeKind.Utc);
        });
        await using (var db = _factory.CreateDb())
        {
            db.ScheduleSensorConditions.Add(new ScheduleSensorCondition
            {
                ScheduleId = scheduleId, SensorChannelId = channelId, Operator = "GreaterThan", NumericValue = 30, IsEnabled = true, CreatedAtUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        await Runner.RunDueSchedulesAsync();

        Assert.Equal(on, await StatusAsync(output.OutputId));
    }
}

/// <summary>
/// The runner as the program runs it, on a clock each test moves.
/// </summary>
public class ScheduleRunTests : ScheduleTestBase, IClassFixture<ScheduleAppFactory>
{
    public ScheduleRunTests(ScheduleAppFactory factory) : base(factory)
    {
    }

    [Fact]
    public async Task A_window_schedule_added_on_the_page_switches_its_output_on_and_off_over_mqtt()
    {
        // The fixture clock is shared by every test in this class, so each test sets its own time
        // first.
        _factory.Clock.SetLocal("10:30");
        var output = await AddOutputAsync();
        var published = new List<string>();
        using var watcher = new MqttClientFactory().CreateMqttClient();
        await watcher.ConnectAsync(_factory.MqttOptions("watcher-" + output.RoleId));
        watcher.ApplicationMessageReceivedAsync += e => { lock (published) published.Add(e.ApplicationMessage.ConvertPayloadToString()); return Task.CompletedTask; };
        // The watcher subscribes before the schedule is saved, so it cannot miss the start
        // message.
        await watcher.SubscribeAsync($"ahap/board/{output.RoleId}/outputs");

        var page = _ui.Render<AddSchedule>(p => p.Add(x => x.OutputId, output.OutputId));
        page.WaitForAssertion(() => page.Find("input[type=time]"));
        await page.InvokeAsync(() => Field(page, "Schedule Name").ChangeAsync(new() { Value = "Morning" }));
        await page.InvokeAsync(() => Field(page, "Start Time").ChangeAsync(new() { Value = "10:00:00" }));
        await page.InvokeAsync(() => Field(page, "End Time").ChangeAsync(new() { Value = "11:00:00" }));
        // The end date comes from the machine's real clock plus ten years, far beyond the test
        // clock, so the schedule never counts as ended here.
        await page.InvokeAsync(() => Field(page, "End Schedule At (Optional)").ChangeAsync(new() { Value = DateTime.Now.AddYears(10).ToString("yyyy-MM-ddTHH:mm:ss") }));
        await page.InvokeAsync(() => page.Find("button.save-btn").ClickAsync(new()));

        Assert.EndsWith($"/manage-output/{output.OutputId}", _ui.Services.GetRequiredService<NavigationManager>().Uri);
        // The test never calls the runner here. Saving on the page is expected to lead the running
        // program to publish pin 16 as 1 on the role's outputs topic.
        await WaitUntilAsync(() => Published(published, "\"16\":1"), "the start was not published");
        Assert.True(await StatusAsync(output.OutputId));

        _factory.Clock.SetLocal("11:00");
        // After the clock moves to the window's end, Signal wakes the program's runner instead of
        // waiting for its next pass.
        _factory.Services.GetRequiredService<IScheduleWakeup>().Signal();
        await WaitUntilAsync(() => Published(published, "\"16\":0"), "the stop was not published");
        Assert.False(await StatusAsync(output.OutputId));
    }

    [Fact]
    public async Task Each_start_and_stop_fires_once_also_after_a_restart()
    {
        // The clock is set before the schedule exists, so any pass sees a time before the 10:00
        // window opens.
        _factory.Clock.SetLocal("09:59");
        var output = await AddOutputAsync();
        var scheduleId = await AddScheduleAsync(output.OutputId);
        async Task PassAsync(string time, bool restart = false)
        {
            _factory.Clock.SetLocal(time);
            // A restart builds a new ScheduleRunner with ActivatorUtilities, which has none of the
            // previous instance's in-memory state. Firing once must then rest on what is stored.
            await (restart ? ActivatorUtilities.CreateInstance<ScheduleRunner>(_factory.Services) : Runner).RunDueSchedulesAsync();
        }

        await PassAsync("09:59");
        Assert.False(await StatusAsync(output.OutputId));
        // 10:00 is the window's start, and the start is inclusive.
        await PassAsync("10:00");
        Assert.True(await StatusAsync(output.OutputId));

        // Switched off by hand: neither a later pass nor a restarted runner starts the run again.
        await SetStatusAsync(output.OutputId, false);
        await PassAsync("10:10");
        await PassAsync("10:20", restart: true);
        Assert.False(await StatusAsync(output.OutputId));

        await SetStatusAsync(output.OutputId, true);
        // The stop at 11:00 still fires even though the start was overridden by hand earlier.
        await PassAsync("11:00");
        Assert.False(await StatusAsync(output.OutputId));
        await SetStatusAsync(output.OutputId, true);
        // The stop has already fired, so a restarted runner leaves the output that was switched on
        // by hand alone.
        await PassAsync("11:05", restart: true);
        Assert.True(await StatusAsync(output.OutputId));

        await using var db = _factory.CreateDb();
        // There are exactly two fired triggers, stamped at the window edges in UTC (10:00 and
        // 11:00 local are 07:00 and 08:00 UTC) rather than at the times of the passes that fired
        // them.
        Assert.Equal(
            new[] { (new DateTime(2030, 1, 16, 7, 0, 0), "On"), (new DateTime(2030, 1, 16, 8, 0, 0), "Off") },
            (await db.FiredTriggers.Where(f => f.ScheduleId == scheduleId).OrderBy(f => f.TriggerTime).ToListAsync()).Select(f => (f.TriggerTime, f.TriggerType)));
    }
}
