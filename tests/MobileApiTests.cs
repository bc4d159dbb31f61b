/*
 * Drives the mobile API the way the app does: each client signs in through POST api/mobile/login
 * and keeps the session cookie. InitializeAsync starts a trial so the licence gate admits
 * requests, then signs in the admin client. SendAsync sends each call, asserts success and returns
 * the parsed JSON. AddRoleAsync and AddSensorAsync seed roles, boards, outputs and sensors with
 * random names. MQTT helpers publish board telemetry or watch the topics the app publishes to, and
 * WaitUntilAsync polls for effects that a background service produces.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;

namespace EvdeLia.Tests;

/// <summary>
/// The mobile API (api/mobile) as the app uses it: signed in with the cookie of POST api/mobile/login.
/// </summary>
public class MobileApiTests : IClassFixture<AppFactory>, IAsyncLifetime
{
    private readonly AppFactory _factory;
    /// <summary>
    /// Receives mail sent by the app on its own port; the settings test points SMTP at it and reads
    /// the delivered mail.
    /// </summary>
    private readonly SmtpSink _smtp = new();
    /// <summary>
    /// Every watcher created by WatchAsync is kept here so it can be disposed after the test.
    /// </summary>
    private readonly List<IMqttClient> _watchers = new();
    /// <summary>
    /// Assigned in InitializeAsync, which runs before each test, so every test starts with a fresh
    /// admin session.
    /// </summary>
    private HttpClient _admin = default!;

    public MobileApiTests(AppFactory factory) => _factory = factory;

    public async Task InitializeAsync()
    {
        // Starts a trial so the licence gate does not block any call the tests make.
        await _factory.StartTrialAsync();
        _admin = await LoginAsync("admin", AppFactory.AdminPassword);
    }

    public Task DisposeAsync()
    {
        _smtp.Dispose();
        _watchers.ForEach(w => w.Dispose());
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Login_refuses_a_wrong_password_locks_after_five_and_the_api_answers_401_and_403()
    {
        // A Viewer user may read but not write, which the next two calls check.
        await SendAsync(_admin, HttpMethod.Post, "users", new { username = "vera", password = "vera-pass", email = "vera@example.test", role = "Viewer" });
        // Sign-in accepts the email address as well as the username.
        var viewer = await LoginAsync("vera@example.test", "vera-pass");
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("api/mobile/roles", new { name = "No" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("api/mobile/roles")).StatusCode);
        // After logout the same client's cookie no longer authenticates, so the next call gets
        // 401.
        await SendAsync(viewer, HttpMethod.Post, "logout");
        Assert.Equal(HttpStatusCode.Unauthorized, (await viewer.GetAsync("api/mobile/roles")).StatusCode);

        // A client without a session, used for the failed attempts.
        var client = WebClient.Create(_factory);
        // Five wrong passwords each get 401.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/mobile/login", new { username = "vera", password = "wrong" })).StatusCode);
        // The sixth attempt is refused even with the right password, and the response says the
        // account is temporarily locked.
        var locked = await client.PostAsJsonAsync("api/mobile/login", new { username = "vera", password = "vera-pass" });
        Assert.Equal(HttpStatusCode.Unauthorized, locked.StatusCode);
        Assert.Contains("temporarily locked", await locked.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Users_are_added_trimmed_with_a_unique_email_change_their_password_and_are_deleted()
    {
        // Username and email are trimmed before they are stored. The second call conflicts on the
        // username, the third is missing an email and gets 400, and the fourth conflicts on the
        // email.
        var id = (await SendAsync(_admin, HttpMethod.Post, "users", new { username = " ann ", password = "ann-pass", email = " ann@example.test " })).GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.Conflict, (await _admin.PostAsJsonAsync("api/mobile/users", new { username = " ann ", password = "x", email = "a2@example.test" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _admin.PostAsJsonAsync("api/mobile/users", new { username = "bob", password = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await _admin.PostAsJsonAsync("api/mobile/users", new { username = "bob", password = "x", email = "ann@example.test" })).StatusCode);

        var ann = await LoginAsync("ann", "ann-pass");
        // A wrong current password is rejected with 400, and the old password remains valid.
        Assert.Equal(HttpStatusCode.BadRequest, (await ann.PostAsJsonAsync("api/mobile/users/change-password", new { currentPassword = "bad", newPassword = "n" })).StatusCode);
        await SendAsync(ann, HttpMethod.Post, "users/change-password", new { currentPassword = "ann-pass", newPassword = "ann-new-pass" });
        // LoginAsync asserts success, so this proves the new password is accepted.
        await LoginAsync("ann", "ann-new-pass");

        await SendAsync(_admin, HttpMethod.Delete, $"users/{id}");
        await using var db = _factory.CreateDb();
        Assert.False(await db.AppUsers.AnyAsync(u => u.UserId == id));
    }

    [Fact]
    public async Task Settings_are_saved_and_the_test_mail_is_sent()
    {
        // Points SMTP at the sink with no encryption so that the test mail can be delivered and
        // inspected.
        await SendAsync(_admin, HttpMethod.Put, "settings/email", new
        {
            host = "127.0.0.1", port = _smtp.Port, encryptionMode = "None", senderEmail = "ahap@example.test", username = "ahap", password = "secret", isEnabled = true
        });
        // The saved port is read back under the smtpPort property.
        Assert.Equal(_smtp.Port, (await SendAsync(_admin, HttpMethod.Get, "settings/email")).GetProperty("smtpPort").GetInt32());
        await SendAsync(_admin, HttpMethod.Post, "settings/email/test", new { to = "me@example.test" });
        // The sink's record of the test mail must include the recipient and the subject.
        Assert.Contains("me@example.test A-HAP Test Email", _smtp.Mails);

        await SendAsync(_admin, HttpMethod.Post, "settings/theme", new { scheme = "Green" });
        // A new signed-in browser session must see the chosen theme's class on the home page.
        Assert.Contains("theme-green", await (await WebClient.SignedInAsync(_factory)).GetStringAsync("/"));
        await SendAsync(_admin, HttpMethod.Post, "settings/bug-reports", new { enabled = false });
        Assert.False((await SendAsync(_admin, HttpMethod.Get, "settings/bug-reports")).GetProperty("enabled").GetBoolean());
        await using (var db = _factory.CreateDb())
        {
            // The time display row is written directly to the database, and only reading it back
            // goes through the API.
            db.TimeDisplaySettings.Add(new TimeDisplaySettings { Mode = "Utc", UpdatedAtUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        Assert.Equal("Utc", (await SendAsync(_admin, HttpMethod.Get, "settings/time-display")).GetProperty("mode").GetString());
    }

    [Fact]
    public async Task About_and_the_sensor_library_are_read()
    {
        Assert.Equal("A-HAP", (await SendAsync(_admin, HttpMethod.Get, "about")).GetProperty("name").GetString());
        var bme = (await SendAsync(_admin, HttpMethod.Get, "sensor-library")).EnumerateArray().Single(t => t.GetProperty("name").GetString() == "BME280");
        // The BME280 entry in the sensor library must include a pressure channel.
        Assert.Contains(bme.GetProperty("channels").EnumerateArray(), c => c.GetProperty("channelKey").GetString() == "pressure");
    }

    [Fact]
    public async Task Roles_and_outputs_are_edited_and_a_toggle_publishes_the_board_outputs()
    {
        var roleId = (await SendAsync(_admin, HttpMethod.Post, "roles", new { name = "Pumps", description = "d" })).GetProperty("roleId").GetInt32();
        // A PUT with only some fields changes those fields and leaves the name alone.
        await SendAsync(_admin, HttpMethod.Put, $"roles/{roleId}", new { description = "Well pumps", emailNotificationsEnabled = true });
        var role = await SendAsync(_admin, HttpMethod.Get, $"roles/{roleId}");
        Assert.Equal(("Pumps", "Well pumps", true), (role.GetProperty("name").GetString(), role.GetProperty("description").GetString(), role.GetProperty("emailNotificationsEnabled").GetBoolean()));

        // The output starts on pin 16 and is moved to 18, so the published payload shows whether
        // the update took effect.
        var outputId = (await SendAsync(_admin, HttpMethod.Post, $"roles/{roleId}/outputs", new { name = "Pump", gpioPin = 16 })).GetProperty("outputId").GetInt32();
        await SendAsync(_admin, HttpMethod.Put, $"outputs/{outputId}", new { gpioPin = 18 });
        // Subscribes before the toggle so the published message cannot be missed.
        var published = await WatchAsync($"ahap/board/{roleId}/outputs");
        await SendAsync(_admin, HttpMethod.Post, $"outputs/{outputId}/toggle", new { status = true });
        // The payload maps each pin to its state, and {"18":1} confirms both the new pin and the
        // on state.
        await WaitUntilAsync(() => Task.FromResult(published.Contains("{\"18\":1}")), "the toggle was not published");

        await SendAsync(_admin, HttpMethod.Delete, $"roles/{roleId}");
        await using var db = _factory.CreateDb();
        // Deleting the role removes its outputs too.
        Assert.False(await db.RoleOutputs.AnyAsync(o => o.OutputId == outputId));
    }

    [Fact]
    public async Task Schedules_are_added_and_run_at_once_updated_switched_and_deleted()
    {
        var (_, _, outputId) = await AddRoleAsync();
        // Schedule times are sent as local HH:mm. The window opens 5 minutes before now and closes
        // 30 minutes after, so the current time falls inside it and the runner should switch the
        // output on.
        var now = DateTime.Now;
        var id = (await SendAsync(_admin, HttpMethod.Post, $"outputs/{outputId}/schedules",
            new { name = "Now", isEnabled = true, startTime = now.AddMinutes(-5).ToString("HH:mm"), endTime = now.AddMinutes(30).ToString("HH:mm") })).GetProperty("scheduleId").GetInt32();
        await WaitUntilAsync(async () => { await using var db = _factory.CreateDb(); return await db.RoleOutputs.AnyAsync(o => o.OutputId == outputId && o.Status); },
            "the schedule runner did not switch the output on");
        // Updating only the end time leaves the mode and recurrence at their defaults, which the
        // assertion below reads as Window and Daily.
        await SendAsync(_admin, HttpMethod.Put, $"schedules/{id}", new { endTime = "07:30" });
        await SendAsync(_admin, HttpMethod.Post, $"schedules/{id}/toggle", new { isEnabled = false });
        var schedule = (await SendAsync(_admin, HttpMethod.Get, $"outputs/{outputId}/schedules")).EnumerateArray().Single();
        Assert.Equal(("Window", "Daily", "07:30", false), (schedule.GetProperty("scheduleMode").GetString(), schedule.GetProperty("recurrenceType").GetString(),
            schedule.GetProperty("endTime").GetString(), schedule.GetProperty("isEnabled").GetBoolean()));

        await SendAsync(_admin, HttpMethod.Delete, $"schedules/{id}");
        await using var db = _factory.CreateDb();
        Assert.False(await db.OutputSchedules.AnyAsync(s => s.ScheduleId == id));
    }

    [Fact]
    public async Task Sensors_show_their_latest_readings_and_history_and_feed_the_weather_station()
    {
        // A new role and board with a BME280, and the ids of its channels by key.
        var (roleId, sensorId, channels) = await AddSensorAsync();
        await SendAsync(_admin, HttpMethod.Put, $"sensors/{sensorId}", new { aliasName = "Air in", pollIntervalSeconds = 15 });
        // The second packet holds the temperature only, so the first, humidity's latest, holds an older temperature.
        await PublishTelemetryAsync(roleId, "{\"temperature\":21.5,\"humidity\":55}");
        await PublishTelemetryAsync(roleId, "{\"temperature\":22.5}");
        // Both packets carry a temperature, so two stored temperature values show that both were
        // processed.
        await WaitUntilAsync(async () => await ReadingsAsync(channels["temperature"]) == 2, "the readings were not stored");

        var latest = (await SendAsync(_admin, HttpMethod.Get, "sensors/latest")).EnumerateArray().Single(c => c.GetProperty("sensorChannelId").GetInt32() == channels["temperature"]);
        // The latest temperature comes from the second packet.
        Assert.Equal(22.5, latest.GetProperty("numericValue").GetDouble());
        var sensor = await SendAsync(_admin, HttpMethod.Get, $"sensors/{sensorId}");
        Assert.Equal(("Air in", 15), (sensor.GetProperty("aliasName").GetString(), sensor.GetProperty("pollIntervalSeconds").GetInt32()));
        JsonElement Channel(string key) => sensor.GetProperty("channels").EnumerateArray().Single(c => c.GetProperty("channelKey").GetString() == key);
        // Humidity appears only in the first packet, so its latest payload and timestamp differ
        // from those of temperature.
        Assert.Contains("\"humidity\":55", Channel("humidity").GetProperty("latestRawPayload").GetString());
        Assert.NotEqual(Channel("temperature").GetProperty("latestReadingAtUtc").GetString(), Channel("humidity").GetProperty("latestReadingAtUtc").GetString());
        // History keeps both temperature readings, not only the latest one.
        Assert.Equal(2, (await SendAsync(_admin, HttpMethod.Get, $"sensors/{channels["temperature"]}/history")).GetArrayLength());

        // Marking the sensor as a weather feed makes its temperature series appear in the weather
        // history.
        await SendAsync(_admin, HttpMethod.Post, $"weather/sensors/{sensorId}/feed", new { feeds = true });
        await SendAsync(_admin, HttpMethod.Put, "weather/settings", new { knownAltitudeMetres = 120 });
        var snapshot = await SendAsync(_admin, HttpMethod.Get, "weather/snapshot");
        Assert.Equal(120, snapshot.GetProperty("knownAltitudeMetres").GetDouble());
        var history = await SendAsync(_admin, HttpMethod.Get, "weather/history?metric=temperature&hours=24");
        Assert.Contains(history.EnumerateArray(), s => s.GetProperty("sensorChannelId").GetInt32() == channels["temperature"] && s.GetProperty("points").GetArrayLength() > 0);
        // With no forecast available the endpoint answers 204 No Content.
        Assert.Equal(HttpStatusCode.NoContent, (await _admin.GetAsync("api/mobile/weather/forecast")).StatusCode);

        await SendAsync(_admin, HttpMethod.Delete, $"sensors/{sensorId}");
        await using var db = _factory.CreateDb();
        Assert.False(await db.Sensors.AnyAsync(s => s.SensorId == sensorId));
    }

    [Fact]
    public async Task Sensor_alerts_and_trigger_rules_are_added_updated_and_deleted()
    {
        var (_, _, channels) = await AddSensorAsync();
        var (_, _, outputId) = await AddRoleAsync();
        var condition = new[] { new { sensorChannelId = channels["temperature"], @operator = ">", numericValue = 30 } };
        // A condition that names a nonexistent channel is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _admin.PostAsJsonAsync("api/mobile/sensor-alerts", new { name = "Bad", conditions = new[] { new { sensorChannelId = -1 } } })).StatusCode);
        // Operators are sent as symbols and stored by name: ">" is saved as GreaterThan.
        var alertId = (await SendAsync(_admin, HttpMethod.Post, "sensor-alerts", new { name = "Hot", emailTo = "ops@example.test", isEnabled = true, conditions = condition })).GetProperty("sensorAlertRuleId").GetInt32();
        await SendAsync(_admin, HttpMethod.Put, $"sensor-alerts/{alertId}", new { message = "It is hot" });
        var ruleId = (await SendAsync(_admin, HttpMethod.Post, $"outputs/{outputId}/trigger-rules", new { name = "Cool", isEnabled = true, conditions = condition })).GetProperty("outputSensorTriggerRuleId").GetInt32();
        // A PUT with conditions replaces the existing list, so the rule ends with a single
        // humidity condition stored as LessThanOrEqual.
        await SendAsync(_admin, HttpMethod.Put, $"trigger-rules/{ruleId}", new { conditions = new[] { new { sensorChannelId = channels["humidity"], @operator = "<=", numericValue = 20 } } });

        await using (var db = _factory.CreateDb())
        {
            var alert = await db.SensorAlertRules.Include(r => r.Conditions).SingleAsync(r => r.SensorAlertRuleId == alertId);
            Assert.Equal(("It is hot", "GreaterThan"), (alert.Message, alert.Conditions.Single().Operator));
            var rule = await db.OutputSensorTriggerRules.Include(r => r.Conditions).SingleAsync(r => r.OutputSensorTriggerRuleId == ruleId);
            // A rule created without an action gets TurnOn.
            Assert.Equal(("TurnOn", channels["humidity"], "LessThanOrEqual"), (rule.Action, rule.Conditions.Single().SensorChannelId, rule.Conditions.Single().Operator));
        }
        Assert.Equal("Cool", (await SendAsync(_admin, HttpMethod.Get, $"outputs/{outputId}/trigger-rules"))[0].GetProperty("name").GetString());

        await SendAsync(_admin, HttpMethod.Delete, $"sensor-alerts/{alertId}");
        await SendAsync(_admin, HttpMethod.Delete, $"trigger-rules/{ruleId}");
        await using var check = _factory.CreateDb();
        Assert.False(await check.SensorAlertRules.AnyAsync(r => r.SensorAlertRuleId == alertId) || await check.OutputSensorTriggerRules.AnyAsync(r => r.OutputSensorTriggerRuleId == ruleId));
    }

    [Fact]
    public async Task Dashboard_widgets_are_edited_and_the_summary_counts_enabled_schedules()
    {
        var (sensorRoleId, sensorId, channels) = await AddSensorAsync();
        // Title and threshold are updated below, while hours defaults to 24 and the channel key is
        // filled in from the chosen channel.
        var id = (await SendAsync(_admin, HttpMethod.Post, "dashboard-widgets", new { widgetType = "Gauge", sensorId, sensorChannelId = channels["temperature"], title = "Air" })).GetProperty("dashboardWidgetConfigId").GetInt32();
        await SendAsync(_admin, HttpMethod.Put, $"dashboard-widgets/{id}", new { title = "Air temp", warnThreshold = 28 });
        var widget = (await SendAsync(_admin, HttpMethod.Get, "dashboard-widgets")).EnumerateArray().Single(w => w.GetProperty("dashboardWidgetConfigId").GetInt32() == id);
        Assert.Equal(("Air temp", 28, 24, "temperature"), (widget.GetProperty("title").GetString(), widget.GetProperty("warnThreshold").GetInt32(),
            widget.GetProperty("hours").GetInt32(), widget.GetProperty("sensorChannelKey").GetString()));
        await SendAsync(_admin, HttpMethod.Delete, $"dashboard-widgets/{id}");

        var (roleId, _, outputId) = await AddRoleAsync();
        // One enabled schedule on the new role's output should count as one active schedule in the
        // summary.
        await SendAsync(_admin, HttpMethod.Post, $"outputs/{outputId}/schedules", new { name = "On", isEnabled = true, startTime = "06:00", endTime = "07:00" });
        // take=200 lets the summary reach the roles created by this and earlier tests.
        var summary = (await SendAsync(_admin, HttpMethod.Get, "dashboard?take=200")).EnumerateArray().ToList();
        var row = summary.Single(r => r.GetProperty("roleId").GetInt32() == roleId);
        // AddRoleAsync gives the role a board and an output, so both flags are true.
        Assert.Equal((true, true, 1), (row.GetProperty("hasHardwareOutputs").GetBoolean(), row.GetProperty("hasDevice").GetBoolean(), row.GetProperty("activeSchedules").GetInt32()));
        // The sensor role has a board but no outputs.
        Assert.False(summary.Single(r => r.GetProperty("roleId").GetInt32() == sensorRoleId).GetProperty("hasHardwareOutputs").GetBoolean());
    }

    [Fact]
    public async Task A_firmware_build_queued_for_a_board_runs_and_is_listed()
    {
        // AddRoleAsync leaves the board without a variant, so the build is expected to fail with
        // that reason.
        var (_, boardId, _) = await AddRoleAsync();
        Assert.Equal(boardId, (await SendAsync(_admin, HttpMethod.Get, $"boards/{boardId}")).GetProperty("boardId").GetInt32());
        Assert.Contains((await SendAsync(_admin, HttpMethod.Get, "board-variants")).EnumerateArray(), v => v.GetProperty("fqbn").GetString() == "esp32:esp32:esp32");

        var buildId = (await SendAsync(_admin, HttpMethod.Post, $"boards/{boardId}/firmware-builds")).GetProperty("buildId").GetInt32();
        JsonElement build = default;
        // The assignment inside the lambda keeps the last response, so the log can be checked once
        // the status turns Failed.
        await WaitUntilAsync(async () => (build = await SendAsync(_admin, HttpMethod.Get, $"firmware-builds/{buildId}")).GetProperty("status").GetString() == "Failed", "the build did not end");
        Assert.Contains("no variant selected", build.GetProperty("buildLog").GetString());
        Assert.Equal(buildId, (await SendAsync(_admin, HttpMethod.Get, $"boards/{boardId}/firmware-builds"))[0].GetProperty("espFirmwareBuildId").GetInt32());
    }

    [Fact]
    public async Task Video_feed_flash_publishes_and_recordings_are_listed_and_deleted()
    {
        var (roleId, _, _) = await AddRoleAsync();
        // The flash LED on pin 4 is switched through the board's outputs topic, like any output.
        var feed = new VideoFeed { RoleId = roleId, Name = "Cam", FeedType = "Esp32Cam", IsEnabled = true, FlashLedEnabled = true, FlashLedGpioPin = 4 };
        await using (var db = _factory.CreateDb())
        {
            db.VideoFeeds.Add(feed);
            await db.SaveChangesAsync();
        }
        Assert.Equal("Cam", (await SendAsync(_admin, HttpMethod.Get, $"video-feeds?roleId={roleId}"))[0].GetProperty("name").GetString());
        var published = await WatchAsync($"ahap/board/{roleId}/outputs");
        await SendAsync(_admin, HttpMethod.Post, $"video-feeds/{feed.VideoFeedId}/flash", new { state = true });
        // The publish must set pin 4 on.
        await WaitUntilAsync(() => Task.FromResult(published.Any(m => m.Contains("\"4\":1"))), "the flash was not published");

        // Recordings live in a separate media database with its own context factory.
        var mediaFactory = _factory.Services.GetRequiredService<IDbContextFactory<MediaDbContext>>();
        await using var media = await mediaFactory.CreateDbContextAsync();
        var frame = new VideoRecordingFrame { VideoFeedId = feed.VideoFeedId, RoleId = roleId, FeedName = "Cam", FrameType = "ImageCapture", CapturedAtUtc = DateTime.UtcNow, IsSuccess = true };
        media.VideoRecordingFrames.Add(frame);
        await media.SaveChangesAsync();
        Assert.Equal("ImageCapture", (await SendAsync(_admin, HttpMethod.Get, $"video-feeds/{feed.VideoFeedId}/recordings"))[0].GetProperty("frameType").GetString());
        await SendAsync(_admin, HttpMethod.Delete, $"video-recordings/{frame.VideoRecordingFrameId}");
        // After the single frame is deleted, the role has no recordings left.
        Assert.Equal(0, (await SendAsync(_admin, HttpMethod.Get, $"video-recordings?roleId={roleId}")).GetArrayLength());
    }

    private async Task<HttpClient> LoginAsync(string username, string password)
    {
        var client = WebClient.Create(_factory);
        // SendAsync asserts that the login succeeded; the session cookie from the response stays
        // with this client for later calls.
        await SendAsync(client, HttpMethod.Post, "login", new { username, password });
        return client;
    }

    /// <summary>Sends to api/mobile/{path}, expects a success and returns the JSON body (default when empty).</summary>
    private static async Task<JsonElement> SendAsync(HttpClient client, HttpMethod method, string path, object? body = null)
    {
        // The path is relative, so the request goes to the client's base address under api/mobile.
        var response = await client.SendAsync(new HttpRequestMessage(method, "api/mobile/" + path) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        // An empty body returns a default JsonElement, on which any property read throws, so
        // callers read properties only from calls that return JSON.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>A role with a board and one output on pin 16.</summary>
    private async Task<(int RoleId, int BoardId, int OutputId)> AddRoleAsync()
    {
        await using var db = _factory.CreateDb();
        var role = new Role { Name = "Mobile " + Guid.NewGuid().ToString("N")[..6] };
        var board = new BoardDevice { Role = role, DeviceName = role.Name, CreatedAt = DateTime.UtcNow, LastSeen = DateTime.UtcNow };
        var output = new RoleOutput { Role = role, LocalOutputNo = 1, Name = "Out", GpioPin = 16 };
        // The board and the output both refer to the same new role, so a single save inserts the
        // role first and then both of them.
        db.AddRange(board, output);
        await db.SaveChangesAsync();
        return (role.RoleId, board.BoardId, output.OutputId);
    }

    /// <summary>A BME280 added through the API on a new role's board; its channel ids by key.</summary>
    private async Task<(int RoleId, int SensorId, Dictionary<string, int> Channels)> AddSensorAsync()
    {
        await using var db = _factory.CreateDb();
        var role = new Role { Name = "Sensors " + Guid.NewGuid().ToString("N")[..6] };
        var board = new BoardDevice { Role = role, DeviceName = role.Name, CreatedAt = DateTime.UtcNow, LastSeen = DateTime.UtcNow };
        // The board is saved first so that its BoardId exists before the API call that adds the
        // sensor.
        db.Add(board);
        await db.SaveChangesAsync();
        var typeId = await db.SensorTypes.Where(t => t.Name == "BME280").Select(t => t.SensorTypeId).SingleAsync();
        // The sensor goes through the API, so the channels are created by the app for its type.
        var sensorId = (await SendAsync(_admin, HttpMethod.Post, $"boards/{board.BoardId}/sensors",
            new { sensorTypeId = typeId, aliasName = "Air", pollIntervalSeconds = 10, retentionDays = 30, isEnabled = true })).GetProperty("sensorId").GetInt32();
        // The channels are read from the database after the API call, keyed by channel key.
        return (role.RoleId, sensorId, await db.SensorChannels.Where(c => c.SensorId == sensorId).ToDictionaryAsync(c => c.ChannelKey, c => c.SensorChannelId));
    }

    private async Task<int> ReadingsAsync(int channelId)
    {
        await using var db = _factory.CreateDb();
        return await db.SensorReadingValues.CountAsync(v => v.SensorChannelId == channelId);
    }

    private async Task PublishTelemetryAsync(int roleId, string values)
    {
        // A new client with a unique id for each packet, so packets never share a session.
        using var mqtt = new MqttClientFactory().CreateMqttClient();
        await mqtt.ConnectAsync(_factory.MqttOptions("board-" + Guid.NewGuid().ToString("N")));
        // Wraps the values as the readings of local sensor 1 on the role's board.
        await mqtt.PublishStringAsync($"ahap/board/{roleId}/telemetry", $"{{\"sensors\":[{{\"localSensorNo\":1,\"values\":{values}}}]}}");
        // Waits 300 ms after publishing before disconnecting.
        await Task.Delay(300);
        await mqtt.DisconnectAsync();
    }

    /// <summary>Subscribes a watcher to the topic; the payloads it receives are collected in the returned queue.</summary>
    private async Task<System.Collections.Concurrent.ConcurrentQueue<string>> WatchAsync(string topic)
    {
        // A concurrent queue because the MQTT client adds payloads from its own thread while the
        // test reads them.
        var received = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var watcher = new MqttClientFactory().CreateMqttClient();
        _watchers.Add(watcher);
        await watcher.ConnectAsync(_factory.MqttOptions("watcher-" + Guid.NewGuid().ToString("N")));
        // The handler is attached before subscribing so that no message delivered right after the
        // subscription is missed.
        watcher.ApplicationMessageReceivedAsync += e => { received.Enqueue(e.ApplicationMessage.ConvertPayloadToString()); return Task.CompletedTask; };
        await watcher.SubscribeAsync(topic);
        return received;
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> done, string failure)
    {
        // Checks up to 100 times, 100 ms apart, about 10 seconds, then evaluates once more and
        // fails with the given message if the condition still does not hold.
        for (var i = 0; i < 100 && !await done(); i++)
            await Task.Delay(100);
        Assert.True(await done(), failure);
    }
}
