/*
 * Runs the sensor rules end to end and then on their own. The first class writes a role, board,
 * sensor and temperature channel straight into the database and adds alert or output trigger rules
 * on temperature above 30. It then publishes telemetry to the broker and polls the database, the
 * SMTP sink or a subscribed MQTT client until the worker has acted. The page tests render
 * SensorAlerts under bUnit, with the app's services as fallback, and read the results back through
 * fresh database contexts. The second class calls the condition evaluator and schedule gate
 * directly, with fixed readings, channels and times.
 */
using System.Globalization;
using AngleSharp.Dom;
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;

namespace EvdeLia.Tests;

/// <summary>
/// Sensor alerts and output trigger rules, run by the rule evaluation worker on telemetry sent over MQTT,
/// with mail going through the mail service to an SMTP sink.
/// </summary>
public class SensorRuleTests : IClassFixture<AppFactory>, IAsyncLifetime
{
    /// <summary>
    /// This is the upper bound for bUnit WaitForAssertion calls. WaitUntilAsync keeps its own limit
    /// of 100 polls 100 ms apart, which is also about ten seconds.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly AppFactory _factory;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own sink, renderer and MQTT
    /// client. InitializeAsync attaches this sink to the shared factory.
    /// </summary>
    private readonly SmtpSink _smtp = new();
    private readonly BunitContext _ui = new();
    /// <summary>
    /// This client publishes all telemetry. It connects in InitializeAsync under a random client
    /// id, so instances don't collide on their id.
    /// </summary>
    private readonly IMqttClient _mqtt = new MqttClientFactory().CreateMqttClient();

    public SensorRuleTests(AppFactory factory)
    {
        _factory = factory;
        // Components rendered by _ui look up any service missing from the bUnit container in a
        // scope of the running app. The page therefore works on the same database and worker that
        // the MQTT tests drive.
        _ui.Services.AddFallbackServiceProvider(factory.Services.CreateScope().ServiceProvider);
    }

    public async Task InitializeAsync()
    {
        await _factory.StartTrialAsync();
        await _smtp.UseForAsync(_factory);
        // PublishTemperatureAsync publishes on _mqtt directly, so this connection must be up
        // before any test body runs.
        await _mqtt.ConnectAsync(_factory.MqttOptions("sensor-" + Guid.NewGuid().ToString("N")));
    }

    public async Task DisposeAsync()
    {
        _mqtt.Dispose();
        _smtp.Dispose();
        await _ui.DisposeAsync();
    }

    /// <summary>
    /// With a 600-second cooldown the rule mails exactly once across both hot spells, 31 and then
    /// 32. With 0, each pass over an active rule may mail, so only a lower bound is checked.
    /// </summary>
    [Theory]
    [InlineData(600, 1)]
    [InlineData(0, 2)]
    public async Task Telemetry_over_the_threshold_mails_once_per_cooldown_and_the_page_shows_it(int cooldownSeconds, int mails)
    {
        // Each test makes a fresh role and channel, so rules left by other tests in the shared
        // fixture don't match this telemetry.
        var (roleId, channelId) = await AddSensorAsync();
        var ruleId = await AddAlertRuleAsync(channelId, "alerts@example.test", cooldownSeconds);

        // 29 and then 31 crosses the 30 threshold upward and turns the rule active. The later 29
        // clears it and 32 activates it again.
        await PublishTemperatureAsync(roleId, 29);
        await PublishTemperatureAsync(roleId, 31);
        // A pass mails before it saves the rule, so both are waited for.
        await WaitUntilAsync(async () => _smtp.Count >= 1 && (await AlertRuleAsync(ruleId)).IsCurrentlyActive, "no alert mail");
        await PublishTemperatureAsync(roleId, 29);
        // Waiting for the rule to turn inactive before publishing 32 makes the second rise a new
        // activation instead of a continuing one.
        await WaitUntilAsync(async () => !(await AlertRuleAsync(ruleId)).IsCurrentlyActive, "the rule stayed active");
        await PublishTemperatureAsync(roleId, 32);
        await WaitUntilAsync(async () => (await AlertRuleAsync(ruleId)).IsCurrentlyActive, "the rule did not turn active");

        // Each evaluation of an active rule past its cooldown mails, and several may fall between two readings.
        Assert.All(_smtp.Mails, m => Assert.Equal("alerts@example.test A-HAP Sensor Alert: Too hot", m));
        // With 600 the second activation falls inside the cooldown, so the count must equal 1.
        // With 0, extra passes can add mails, so the count only has to reach 2.
        Assert.True(cooldownSeconds > 0 ? _smtp.Count == mails : _smtp.Count >= mails, $"{_smtp.Count} mails");
        // The first captured message must be sent as HTML.
        Assert.Contains("Content-Type: text/html", _smtp.Messages[0]);
        // The alerts page is fetched over HTTP by a signed-in client. It must show the mail result
        // and the value 32.0, formatted with the channel's one decimal place.
        var html = await (await WebClient.SignedInAsync(_factory)).GetStringAsync("/sensor-alerts");
        Assert.Contains("Email sent successfully.", html);
        Assert.Contains("32.0", html);
    }

    /// <summary>
    /// There are three windows around local now: tomorrow's weekday, a span starting two hours
    /// ahead, and today's weekday with now inside a two-hour span. Only the last may mail.
    /// </summary>
    [Theory]
    [InlineData("other day", false)]
    [InlineData("later hours", false)]
    [InlineData("today and now", true)]
    public async Task A_rule_mails_only_inside_its_day_and_time_window(string window, bool mails)
    {
        var (roleId, channelId) = await AddSensorAsync();
        // Local time is used because the rule stores a weekday name and HH:mm strings, which the
        // gate tests below check against a local DateTime.
        var now = DateTime.Now;
        // Near midnight the span wraps. For example, 23:30 gives 22:30 to 00:30, which relies on
        // the gate accepting a start after the end, as in its 22:00 to 06:00 case.
        var (from, to) = window == "later hours" ? (now.AddHours(2), now.AddHours(3)) : (now.AddHours(-1), now.AddHours(1));
        await AddAlertRuleAsync(channelId, "window@example.test", 600, r =>
        {
            // Only one weekday name is stored. In the other day case it is tomorrow's, so today's
            // pass falls outside it.
            r.RestrictDaysOfWeek = (window == "other day" ? now.AddDays(1) : now).DayOfWeek.ToString();
            // The invariant culture keeps the stored times in 24-hour HH:mm whatever the test
            // machine's culture.
            r.RestrictTimeStart = from.ToString("HH:mm", CultureInfo.InvariantCulture);
            r.RestrictTimeEnd = to.ToString("HH:mm", CultureInfo.InvariantCulture);
        });
        // Evaluated after the window rule in the same pass: its mail closes the pass.
        await AddAlertRuleAsync(channelId, "marker@example.test", 600);

        // 31 matches both rules in the same pass.
        await PublishTemperatureAsync(roleId, 31);
        await WaitUntilAsync(() => Task.FromResult(_smtp.Mails.ToList().Any(m => m.StartsWith("marker@"))), "no marker mail");

        // Once the marker mail exists, the pass that could have mailed the window rule is over, so
        // a missing window mail is a real negative and not a race.
        Assert.Equal(mails, _smtp.Mails.Any(m => m.StartsWith("window@")));
    }

    [Fact]
    public async Task A_warm_up_holds_the_mail_back_until_it_has_run()
    {
        var (roleId, channelId) = await AddSensorAsync();
        // A two-second warm-up means the rule turns active on the first hot reading but mails only
        // once the warm-up has run.
        var ruleId = await AddAlertRuleAsync(channelId, "warm@example.test", 600, r => r.WarmUpSeconds = 2);

        await PublishTemperatureAsync(roleId, 31);
        await WaitUntilAsync(async () => (await AlertRuleAsync(ruleId)).IsCurrentlyActive, "the rule did not turn active");
        // Right after the rule is seen active, no mail may exist yet.
        Assert.Equal(0, _smtp.Count);
        await WaitUntilAsync(async () => _smtp.Count == 1 && (await AlertRuleAsync(ruleId)).LastTriggeredAtUtc != null, "no mail after the warm-up");

        var rule = await AlertRuleAsync(ruleId);
        // The trigger time must lie at least WarmUpSeconds after LastConditionChangedAtUtc, when
        // the rule turned active.
        Assert.True(rule.LastTriggeredAtUtc >= rule.LastConditionChangedAtUtc!.Value.AddSeconds(2));
    }

    /// <summary>
    /// Each row gives the action, trigger mode, cooldown, the output's starting state, and the
    /// expected pin 16 state after a hot (31) and then a cool (29) reading. TurnOn in live mode
    /// follows the condition, TurnOff inverts it, and OneShot turns on and stays on. A 600-second
    /// cooldown on an output switched just now keeps it off.
    /// </summary>
    [Theory]
    [InlineData("TurnOn", "LiveCondition", 0, false, true, false)]
    [InlineData("TurnOff", "LiveCondition", 0, true, false, true)]
    [InlineData("TurnOn", "OneShot", 0, false, true, true)]
    [InlineData("TurnOn", "LiveCondition", 600, false, false, false)]
    public async Task A_trigger_rule_switches_its_output_as_its_action_mode_and_cooldown_say(
        string action, string mode, int cooldownSeconds, bool initially, bool whenHot, bool whenCool)
    {
        var (roleId, channelId) = await AddSensorAsync();
        await AddTriggerRuleAsync(roleId, channelId, 16, action, mode, cooldownSeconds, initially);
        // Follows the temperature on pin 17, evaluated after the rule under test in the same pass.
        await AddTriggerRuleAsync(roleId, channelId, 17, "TurnOn", "LiveCondition", 0, false);
        // Filled from the MQTT receive callback on another thread, so every access takes its lock.
        var published = new List<string>();
        using var watcher = new MqttClientFactory().CreateMqttClient();
        await watcher.ConnectAsync(_factory.MqttOptions("watcher-" + roleId));
        watcher.ApplicationMessageReceivedAsync += e => { lock (published) published.Add(e.ApplicationMessage.ConvertPayloadToString()); return Task.CompletedTask; };
        // Subscribed before any telemetry is published, so no outputs message is missed.
        await watcher.SubscribeAsync($"ahap/board/{roleId}/outputs");

        await PublishTemperatureAsync(roleId, 31);
        // Waits for a message with pin 17 on and pin 16 in its expected state. Pin 17 shows the
        // hot pass has happened even when pin 16 is not meant to change.
        await WaitUntilPublishedAsync(published, whenHot, true);
        // Clearing drops the hot pass's messages and any earlier ones, so the cool wait only
        // matches messages sent after this point.
        lock (published) published.Clear();
        await PublishTemperatureAsync(roleId, 29);
        await WaitUntilPublishedAsync(published, whenCool, false);

        await using var db = _factory.CreateDb();
        // The stored Status of pin 16 must agree with the state published after the cool reading.
        Assert.Equal(whenCool, await db.RoleOutputs.Where(o => o.RoleId == roleId && o.GpioPin == 16).Select(o => o.Status).SingleAsync());
    }

    [Fact]
    public async Task The_page_adds_edits_and_deletes_a_rule()
    {
        var (_, channelId) = await AddSensorAsync();
        var page = _ui.Render<SensorAlerts>();
        // Finds the input or select inside the last .detail-box whose first child's text equals
        // the label. Last takes the box rendered last when several share a label.
        IElement Field(string label, string tag = "input") =>
            page.FindAll(".detail-box").Last(b => b.Children.FirstOrDefault()?.TextContent == label).QuerySelector(tag)!;
        // The saved rule's card, found by the name typed on the page.
        IElement Card() => page.FindAll(".schedule-card").Single(c => c.QuerySelector(".schedule-name")!.TextContent == "Page rule");
        // Reads the rule and its conditions through a new context. It returns null once the rule
        // is deleted.
        async Task<SensorAlertRule?> StoredAsync()
        {
            await using var db = _factory.CreateDb();
            return await db.SensorAlertRules.Include(r => r.Conditions).SingleOrDefaultAsync(r => r.Name == "Page rule");
        }

        // The page refreshes itself while it is open, so each element is found and used in one renderer turn.
        page.WaitForAssertion(() => page.Find($"option[value='{channelId}']"), Wait);
        await page.InvokeAsync(() => Field("Alert Name").ChangeAsync(new() { Value = "Page rule" }));
        await page.InvokeAsync(() => Field("Warm-up Seconds").ChangeAsync(new() { Value = "5" }));
        // The first checkbox on the page is ticked. The stored days checked below show that this
        // box is Sunday.
        await page.InvokeAsync(() => page.Find("input[type=checkbox]").ChangeAsync(new() { Value = true }));
        await page.InvokeAsync(() => Field("Sensor Channel", "select").ChangeAsync(new() { Value = channelId.ToString() }));
        await page.InvokeAsync(() => Field("Operator", "select").ChangeAsync(new() { Value = "GreaterThan" }));
        await page.InvokeAsync(() => Field("Value").ChangeAsync(new() { Value = "30" }));
        await page.InvokeAsync(() => page.Find("button.save-btn").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Sensor alert rule added.", page.Markup), Wait);

        var added = await StoredAsync();
        // Fields left alone keep the page defaults, such as the 300-second cooldown.
        Assert.Equal((5, "Sunday", 300), (added!.WarmUpSeconds, added.RestrictDaysOfWeek, added.CooldownSeconds));
        Assert.Equal((channelId, "GreaterThan", 30.0), added.Conditions.Select(c => (c.SensorChannelId, c.Operator, c.NumericValue!.Value)).Single());

        // Manage loads the rule back into the form, so the next save updates it instead of adding
        // a new one.
        await page.InvokeAsync(() => Card().QuerySelector("button.manage-btn")!.ClickAsync(new()));
        await page.InvokeAsync(() => Field("Cooldown Seconds").ChangeAsync(new() { Value = "60" }));
        // Switching to Between keeps the first value of 30 and takes 40 as the second bound.
        await page.InvokeAsync(() => Field("Operator", "select").ChangeAsync(new() { Value = "Between" }));
        await page.InvokeAsync(() => Field("Second Value").ChangeAsync(new() { Value = "40" }));
        await page.InvokeAsync(() => page.Find("button.save-btn").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Sensor alert rule updated.", page.Markup), Wait);

        var edited = await StoredAsync();
        Assert.Equal(60, edited!.CooldownSeconds);
        Assert.Equal(("Between", 30.0, 40.0), edited.Conditions.Select(c => (c.Operator, c.NumericValue!.Value, c.SecondNumericValue!.Value)).Single());

        await page.InvokeAsync(() => Card().QuerySelector("button.delete-btn")!.ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Sensor alert rule deleted.", page.Markup), Wait);
        Assert.Null(await StoredAsync());
    }

    [Fact]
    public async Task Fractional_thresholds_typed_under_a_comma_culture_are_saved_and_shown_as_typed()
    {
        var (_, channelId) = await AddSensorAsync();
        var culture = CultureInfo.CurrentCulture;
        // The culture is set for this test's flow and restored in finally, so later tests don't
        // inherit de-DE.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var page = _ui.Render<SensorAlerts>();
            IElement Field(string label, string tag = "input") =>
                page.FindAll(".detail-box").Last(b => b.Children.FirstOrDefault()?.TextContent == label).QuerySelector(tag)!;

            // Number inputs send their value with a dot, whatever the server's culture.
            page.WaitForAssertion(() => page.Find($"option[value='{channelId}']"), Wait);
            await page.InvokeAsync(() => Field("Alert Name").ChangeAsync(new() { Value = "Comma rule" }));
            await page.InvokeAsync(() => Field("Sensor Channel", "select").ChangeAsync(new() { Value = channelId.ToString() }));
            await page.InvokeAsync(() => Field("Operator", "select").ChangeAsync(new() { Value = "Between" }));
            // The values are given with dots, as a number input sends them.
            await page.InvokeAsync(() => Field("Value").ChangeAsync(new() { Value = "30.5" }));
            await page.InvokeAsync(() => Field("Second Value").ChangeAsync(new() { Value = "40.25" }));
            await page.InvokeAsync(() => page.Find("button.save-btn").ClickAsync(new()));
            page.WaitForAssertion(() => Assert.Contains("Sensor alert rule added.", page.Markup), Wait);

            await using var db = _factory.CreateDb();
            var stored = await db.SensorAlertConditions.SingleAsync(c => c.Rule!.Name == "Comma rule");
            // Both bounds must be stored exactly as typed, 30.5 and 40.25.
            Assert.Equal((30.5, 40.25), (stored.NumericValue!.Value, stored.SecondNumericValue!.Value));
            await page.InvokeAsync(() => page.FindAll(".schedule-card").Single(c => c.QuerySelector(".schedule-name")!.TextContent == "Comma rule")
                .QuerySelector("button.manage-btn")!.ClickAsync(new()));
            // After reopening through Manage, the inputs' value attributes must also use the dot
            // form.
            Assert.Equal(("30.5", "40.25"), (Field("Value").GetAttribute("value"), Field("Second Value").GetAttribute("value")));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>A role with a board and one sensor with a temperature channel.</summary>
    private async Task<(int RoleId, int ChannelId)> AddSensorAsync()
    {
        await using var db = _factory.CreateDb();
        var now = DateTime.UtcNow;
        // A six-character random suffix keeps role names apart across tests sharing the database.
        var role = new Role { Name = "Rules " + Guid.NewGuid().ToString("N")[..6], Status = "Offline" };
        var board = new BoardDevice { Role = role, DeviceName = role.Name, CreatedAt = now, LastSeen = now };
        // The channel is enabled and triggerable, and its one decimal place shapes the 32.0 shown
        // on the alerts page.
        var channel = new SensorChannel
        {
            ChannelKey = "temperature", DisplayName = "Temperature", DataType = "Number", Unit = "°C", DecimalPlaces = 1,
            IsEnabled = true, IsTriggerable = true
        };
        // Uses whichever sensor type comes first. FirstAsync throws if no sensor types are seeded.
        db.Sensors.Add(new Sensor
        {
            Board = board, SensorTypeId = await db.SensorTypes.Select(t => t.SensorTypeId).FirstAsync(), LocalSensorNo = 1,
            AliasName = role.Name, PinConfigJson = "{}", IsEnabled = true, CreatedAtUtc = now, UpdatedAtUtc = now, Channels = { channel }
        });
        await db.SaveChangesAsync();
        // SaveChangesAsync fills in both ids, so they are read after the save.
        return (role.RoleId, channel.SensorChannelId);
    }

    /// <summary>"Too hot": temperature above 30.</summary>
    private async Task<int> AddAlertRuleAsync(int channelId, string emailTo, int cooldownSeconds, Action<SensorAlertRule>? setup = null)
    {
        await using var db = _factory.CreateDb();
        // With MatchMode All and a single condition, the rule follows that one condition.
        var rule = new SensorAlertRule
        {
            Name = "Too hot", IsEnabled = true, MatchMode = "All", AlertType = "Email", EmailTo = emailTo, Message = "Too hot",
            CooldownSeconds = cooldownSeconds, CreatedAtUtc = DateTime.UtcNow,
            Conditions = { new SensorAlertCondition { SensorChannelId = channelId, Operator = "GreaterThan", NumericValue = 30 } }
        };
        // setup runs before the add, so a test can change any property and have it saved in the
        // same insert.
        setup?.Invoke(rule);
        db.SensorAlertRules.Add(rule);
        await db.SaveChangesAsync();
        return rule.SensorAlertRuleId;
    }

    /// <summary>An output on the pin, last switched now, with a rule on temperature above 30.</summary>
    private async Task AddTriggerRuleAsync(int roleId, int channelId, int pin, string action, string mode, int cooldownSeconds, bool on)
    {
        await using var db = _factory.CreateDb();
        db.OutputSensorTriggerRules.Add(new OutputSensorTriggerRule
        {
            Output = new RoleOutput { RoleId = roleId, LocalOutputNo = pin, Name = $"Out {pin}", GpioPin = pin, Status = on, LastStatusWrittenAt = DateTime.UtcNow },
            Name = action, IsEnabled = true, MatchMode = "All", Action = action, TriggerMode = mode, CooldownSeconds = cooldownSeconds,
            CreatedAtUtc = DateTime.UtcNow,
            Conditions = { new OutputSensorTriggerCondition { SensorChannelId = channelId, Operator = "GreaterThan", NumericValue = 30 } }
        });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The payload is {"values":{"temperature":N}}, with the braces doubled inside the interpolated
    /// string.
    /// </summary>
    private Task PublishTemperatureAsync(int roleId, int temperature) =>
        _mqtt.PublishStringAsync($"ahap/board/{roleId}/telemetry", $"{{\"values\":{{\"temperature\":{temperature}}}}}");

    private async Task<SensorAlertRule> AlertRuleAsync(int ruleId)
    {
        await using var db = _factory.CreateDb();
        // A new untracked context on each call, so every poll sees the worker's latest saved
        // state.
        return await db.SensorAlertRules.AsNoTracking().SingleAsync(r => r.SensorAlertRuleId == ruleId);
    }

    /// <summary>
    /// pin16 and pin17 are the expected states, written as 1 or 0 under the pins' quoted keys in
    /// the outputs JSON.
    /// </summary>
    private static Task WaitUntilPublishedAsync(List<string> published, bool pin16, bool pin17) =>
        WaitUntilAsync(() =>
        {
            lock (published)
                return Task.FromResult(published.Any(m => m.Contains($"\"16\":{(pin16 ? 1 : 0)}") && m.Contains($"\"17\":{(pin17 ? 1 : 0)}")));
        }, $"outputs 16={pin16}, 17={pin17} not published");

    private static async Task WaitUntilAsync(Func<Task<bool>> done, string failure)
    {
        // Checks first, then fails after 100 unsuccessful rounds 100 ms apart, about ten seconds
        // in all.
        for (var i = 0; !await done(); i++)
        {
            Assert.True(i < 100, failure);
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// The condition, match and time rules alone.
/// </summary>
public class SensorRuleConditionTests
{
    /// <summary>
    /// A shared numeric channel with id 1, used as the temperature channel in the match mode test.
    /// </summary>
    private static readonly SensorChannel Number = new() { SensorChannelId = 1, DataType = "Number" };

    /// <summary>
    /// The reading is fixed at 30 for numbers. Between accepts its bounds in either order, so 40
    /// and 25 contain 30, and it fails without a second bound. A missing value or an unknown
    /// spelling such as &gt; matches nothing. Text is compared trimmed and case-insensitively, so "
    /// Open" equals both open and OPEN with its trailing space.
    /// </summary>
    [Theory]
    [InlineData("Number", "Equals", 30.0, null, null, null, true)]
    [InlineData("Number", "Equals", 30.5, null, null, null, false)]
    [InlineData("Number", "NotEquals", 31.0, null, null, null, true)]
    [InlineData("Number", "NotEquals", 30.0, null, null, null, false)]
    [InlineData("Number", "GreaterThan", 29.0, null, null, null, true)]
    [InlineData("Number", "GreaterThan", 30.0, null, null, null, false)]
    [InlineData("Number", "LessThan", 31.0, null, null, null, true)]
    [InlineData("Number", "LessThan", 30.0, null, null, null, false)]
    [InlineData("Number", "GreaterThanOrEqual", 30.0, null, null, null, true)]
    [InlineData("Number", "GreaterThanOrEqual", 30.1, null, null, null, false)]
    [InlineData("Number", "LessThanOrEqual", 30.0, null, null, null, true)]
    [InlineData("Number", "LessThanOrEqual", 29.9, null, null, null, false)]
    [InlineData("Number", "Between", 20.0, 30.0, null, null, true)]
    [InlineData("Number", "Between", 40.0, 25.0, null, null, true)]
    [InlineData("Number", "Between", 31.0, 40.0, null, null, false)]
    [InlineData("Number", "Between", 20.0, null, null, null, false)]
    [InlineData("Number", "GreaterThan", null, null, null, null, false)]
    [InlineData("Number", ">", 29.0, null, null, null, false)]
    [InlineData("Boolean", "Equals", null, null, true, null, true)]
    [InlineData("Boolean", "NotEquals", null, null, true, null, false)]
    [InlineData("Boolean", "NotEquals", null, null, false, null, true)]
    [InlineData("Boolean", "GreaterThan", null, null, false, null, false)]
    [InlineData("Text", "Equals", null, null, null, "open", true)]
    [InlineData("Text", "Equals", null, null, null, "Closed", false)]
    [InlineData("Text", "NotEquals", null, null, null, "Closed", true)]
    [InlineData("Text", "NotEquals", null, null, null, "OPEN ", false)]
    public void Each_operator_compares_the_reading_by_its_channel_type(
        string dataType, string op, double? numericValue, double? secondValue, bool? booleanValue, string? textValue, bool expected)
    {
        // The reading is 30, true or " Open" as the type says.
        var reading = new SensorReadingValue { NumericValue = dataType == "Number" ? 30 : null, BooleanValue = dataType == "Boolean" ? true : null, TextValue = " Open" };

        Assert.Equal(expected, SensorRuleConditionEvaluator.IsConditionMatched(
            reading, new SensorChannel { DataType = dataType }, op, numericValue, secondValue, booleanValue, textValue));
    }

    /// <summary>
    /// Match mode is read case-insensitively, as any shows. A condition whose channel has no entry
    /// in latest counts as unmet, so All fails while Any can still pass on the other condition.
    /// </summary>
    [Theory]
    [InlineData("All", 31.0, 50.0, true)]
    [InlineData("All", 31.0, 10.0, false)]
    [InlineData("All", 31.0, null, false)]
    [InlineData("Any", 29.0, 50.0, true)]
    [InlineData("any", 31.0, null, true)]
    [InlineData("Any", 29.0, 10.0, false)]
    public void All_needs_every_condition_and_Any_one(string matchMode, double temperature, double? humidity, bool expected)
    {
        // Temperature above 30 and humidity above 40; a channel with no reading fails its condition.
        var humidityChannel = new SensorChannel { SensorChannelId = 2, DataType = "Number" };
        var rule = new SensorAlertRule
        {
            MatchMode = matchMode,
            Conditions =
            {
                new SensorAlertCondition { SensorChannelId = 1, SensorChannel = Number, Operator = "GreaterThan", NumericValue = 30 },
                new SensorAlertCondition { SensorChannelId = 2, SensorChannel = humidityChannel, Operator = "GreaterThan", NumericValue = 40 }
            }
        };
        // Readings are keyed by channel id, matching each condition's SensorChannelId.
        var latest = new Dictionary<int, SensorReadingValue> { [1] = new() { SensorChannelId = 1, NumericValue = temperature } };
        if (humidity != null)
            latest[2] = new SensorReadingValue { SensorChannelId = 2, NumericValue = humidity };

        Assert.Equal(expected, SensorRuleConditionEvaluator.AreAlertConditionsMet(rule, latest));
    }

    /// <summary>
    /// The reference moment is a fixed Tuesday at 22:30 local time. Day-of-month and month ranges
    /// wrap when the start exceeds the end, as in 8 to 3 and 11 to 3. Time ranges exclude their end
    /// (08:00 to 22:30 fails), wrap past midnight, and count an equal start and end as always open.
    /// When several restrictions are given, all of them must pass.
    /// </summary>
    [Theory]
    [InlineData("Tuesday", null, null, null, null, null, null, true)]
    [InlineData("Monday,Wednesday", null, null, null, null, null, null, false)]
    [InlineData(null, 5, 12, null, null, null, null, true)]
    [InlineData(null, 25, 5, null, null, null, null, false)]
    [InlineData(null, 8, 3, null, null, null, null, true)]
    [InlineData(null, null, null, 11, 3, null, null, true)]
    [InlineData(null, null, null, 4, 10, null, null, false)]
    [InlineData(null, null, null, null, null, "22:00", "23:00", true)]
    [InlineData(null, null, null, null, null, "08:00", "22:30", false)]
    [InlineData(null, null, null, null, null, "22:00", "06:00", true)]
    [InlineData(null, null, null, null, null, "23:00", "06:00", false)]
    [InlineData(null, null, null, null, null, "12:00", "12:00", true)]
    [InlineData("Tuesday", 10, 10, 3, 3, "22:30", "22:31", true)]
    public void Windows_check_day_of_week_day_of_month_month_and_time_of_day(
        string? days, int? dayStart, int? dayEnd, int? monthStart, int? monthEnd, string? timeStart, string? timeEnd, bool expected)
    {
        var tuesdayEvening = new DateTime(2026, 3, 10, 22, 30, 0, DateTimeKind.Local);

        Assert.Equal(expected, SensorRuleScheduleGate.IsWithinScheduleWindow(days, dayStart, dayEnd, monthStart, monthEnd, timeStart, timeEnd, tuesdayEvening));
    }

    /// <summary>
    /// An inactive rule never passes. An active one passes once now minus the change time reaches
    /// the warm-up: 10 of 10 seconds passes and 5 of 10 does not. A zero warm-up passes at once,
    /// and so does a missing change time.
    /// </summary>
    [Theory]
    [InlineData(false, 100, 10, false)]
    [InlineData(true, 5, 10, false)]
    [InlineData(true, 10, 10, true)]
    [InlineData(true, 0, 0, true)]
    [InlineData(true, null, 10, true)]
    public void A_warm_up_passes_once_its_seconds_have_run_since_the_rule_turned_active(bool active, int? changedSecondsAgo, int warmUpSeconds, bool expected)
    {
        var now = DateTime.UtcNow;
        DateTime? changedAt = changedSecondsAgo == null ? null : now.AddSeconds(-changedSecondsAgo.Value);

        Assert.Equal(expected, SensorRuleScheduleGate.IsWarmupElapsed(active, changedAt, warmUpSeconds, now));
    }
}
