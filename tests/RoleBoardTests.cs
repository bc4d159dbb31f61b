/*
 * Drives roles, outputs and boards through the pages, the board HTTP endpoints and the MQTT broker
 * hosted by the shared AppFactory. xUnit makes a new instance per test, so each test gets its own
 * unauthenticated render context, starts a trial in InitializeAsync and seeds its own role with
 * AddRoleAsync. Board traffic is watched by MQTT clients subscribed to a role's outputs topic.
 * Database effects are polled by WaitForRoleAsync and LastReceivedAsync, each for about ten
 * seconds. Output levels are compared as sorted pin-to-level maps, so the key order in the JSON
 * does not matter.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;

namespace EvdeLia.Tests;

/// <summary>
/// Roles, outputs and boards: the role pages, the board endpoints, the MQTT broker and the role status e-mails.
/// </summary>
public class RoleBoardTests : IClassFixture<AppFactory>, IAsyncLifetime
{
    /// <summary>
    /// Matches the roughly ten seconds that the polling helpers allow (100 tries at 100 ms).
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly AppFactory _factory;
    private readonly BunitContext _ui;

    public RoleBoardTests(AppFactory factory)
    {
        _factory = factory;
        // Created without a user, so every page here renders unauthenticated.
        _ui = PageContext.Create(factory);
    }

    /// <summary>
    /// Runs before each test. The levels theory calls it again with its own licensed flag.
    /// </summary>
    public Task InitializeAsync() => _factory.StartTrialAsync();

    public Task DisposeAsync() => _ui.DisposeAsync().AsTask();

    [Fact]
    public async Task Pages_create_a_role_and_number_its_outputs()
    {
        var page = _ui.Render<AddNewRole>();
        await page.InvokeAsync(() => page.Find("#newRoleName").ChangeAsync(new() { Value = "Greenhouse" }));
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());

        await using var db = _factory.CreateDb();
        var role = await db.Roles.SingleAsync(r => r.Name == "Greenhouse");
        // A new role starts Offline and must already have its board row.
        Assert.Equal("Offline", role.Status);
        Assert.True(await db.BoardDevices.AnyAsync(b => b.RoleId == role.RoleId));

        // Each output is added through a fresh AddOutput page, which must first offer the next
        // number (1, then 2) before the name and GPIO pin are entered.
        foreach (var (name, pin, no) in new[] { ("Pump", "16", "1"), ("Fan", "17", "2") })
        {
            var add = RenderAddOutput(role.RoleId);
            add.WaitForAssertion(() => Assert.Equal(no, add.Find(".detail-value").TextContent), Wait);
            await add.InvokeAsync(() => add.FindAll("input.form-input")[0].ChangeAsync(new() { Value = name }));
            await add.InvokeAsync(() => add.Find("input[type=number]").ChangeAsync(new() { Value = pin }));
            await add.InvokeAsync(() => add.Find("button.save-btn").ClickAsync(new()));
        }
        // Ordering by pin pairs Pump's 16 with number 1 and Fan's 17 with number 2.
        Assert.Equal(new[] { 1, 2 }, await db.RoleOutputs.Where(o => o.RoleId == role.RoleId).OrderBy(o => o.GpioPin).Select(o => o.LocalOutputNo).ToListAsync());

        // The new role must appear both on the role list and on the home page for a signed-in
        // client.
        var client = await WebClient.SignedInAsync(_factory);
        Assert.Contains("Greenhouse", await client.GetStringAsync("/all-roles"));
        Assert.Contains("Greenhouse", await client.GetStringAsync("/"));
    }

    /// <summary>
    /// Each row gives the numbers already in use and the number the page must offer. For example,
    /// {1,2,4} leaves 3, and {0,3} gives 1 because 0 is not taken as a used number.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1, 2, 4 }, 3)]
    [InlineData(new[] { 0, 3 }, 1)]
    [InlineData(new[] { -1, 0 }, 3)]
    public async Task AddOutput_offers_the_lowest_unused_number(int[] used, int expected)
    {
        // Each used number becomes an output that is off and active high, on pins 16, 17 and so
        // on.
        var roleId = await AddRoleAsync("Numbers", false, used.Select(n => (n, false, false)).ToArray());

        var add = RenderAddOutput(roleId);
        Assert.Equal(expected.ToString(), add.Find(".detail-value").TextContent);
        // Only the first text input is filled, so the pin keeps whatever the page starts with.
        await add.FindAll("input.form-input")[0].ChangeAsync(new() { Value = "Added" });
        await add.InvokeAsync(() => add.Find("button.save-btn").ClickAsync(new()));

        await using var db = _factory.CreateDb();
        Assert.Equal(expected, (await db.RoleOutputs.SingleAsync(o => o.RoleId == roleId && o.Name == "Added")).LocalOutputNo);
    }

    [Fact]
    public async Task AddOutput_saves_one_output_on_a_double_click()
    {
        var roleId = await AddRoleAsync("Double", false);

        var add = RenderAddOutput(roleId);
        await add.FindAll("input.form-input")[0].ChangeAsync(new() { Value = "Added" });
        // The second click arrives before the disabled button has reached the browser.
        await add.InvokeAsync(() =>
        {
            var save = add.Find("button.save-btn");
            // Both clicks start inside one dispatcher call, so the second handler runs before any
            // re-render, and still only one row may be saved.
            return Task.WhenAll(save.ClickAsync(new()), save.ClickAsync(new()));
        });

        await using var db = _factory.CreateDb();
        Assert.Equal(1, await db.RoleOutputs.CountAsync(o => o.RoleId == roleId));
    }

    [Fact]
    public async Task ManageRole_switches_outputs_and_the_board_gets_each_level_active_low_inverted()
    {
        // Pump active high on GPIO 16, fan active low on GPIO 17, both off.
        var roleId = await AddRoleAsync("Switches", false, (1, false, false), (2, false, true));
        var received = new List<string>();
        using var board = await ConnectMqttAsync("watcher-" + Guid.NewGuid().ToString("N"));
        // The handler runs on the MQTT client's thread, so the list is locked here and in
        // LastReceivedAsync.
        board.ApplicationMessageReceivedAsync += e => { lock (received) received.Add(e.ApplicationMessage.ConvertPayloadToString()); return Task.CompletedTask; };
        await board.SubscribeAsync($"ahap/board/{roleId}/outputs");
        var page = _ui.Render<ManageRole>(p => p.Add(x => x.Id, roleId));
        // Waits until both output rows' toggle buttons have rendered in the desktop table.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".desktop-table .toggle-status-btn").Count), Wait);

        // Each step clicks one button and gives the full expected map. The pump on pin 16 goes 0
        // to 1 and back to 0. The active-low fan on pin 17 sends 0 when switched on and 1 when
        // switched off.
        foreach (var (button, expected) in new[] { (0, "{\"16\":1,\"17\":1}"), (0, "{\"16\":0,\"17\":1}"), (1, "{\"16\":0,\"17\":0}"), (1, "{\"16\":0,\"17\":1}") })
        {
            await page.InvokeAsync(() => page.FindAll(".desktop-table .toggle-status-btn")[button].ClickAsync(new()));
            // The board must get the same levels as the last MQTT message and from the HTTP
            // outputs endpoint.
            Assert.True(await LastReceivedAsync(received, expected));
            Assert.True(SameLevels(expected, await _factory.CreateClient().GetStringAsync($"/api/esp/outputs?board={roleId}")));
        }
    }

    [Fact]
    public async Task ManageRole_edits_the_role_and_its_board_then_deletes_it()
    {
        var roleId = await AddRoleAsync("Shed", true);
        await using var db = _factory.CreateDb();
        // Set directly so the test can check that saving with notifications turned off clears it
        // to an empty string.
        await db.Roles.Where(r => r.RoleId == roleId).ExecuteUpdateAsync(s => s.SetProperty(r => r.LastEmailAlertStatus, "Online"));
        var variantId = (await db.BoardVariants.FirstAsync()).BoardVariantId;
        var page = _ui.Render<ManageRole>(p => p.Add(x => x.Id, roleId));
        page.WaitForAssertion(() => page.Find("#roleName"), Wait);

        // The page refreshes itself on a timer, so each element is found and used in one dispatch.
        Task Change(string selector, object value) => page.InvokeAsync(() => page.Find(selector).ChangeAsync(new() { Value = value }));
        await Change("#roleName", "Tool shed");
        await Change("#roleDescription", "Lights");
        await Change("#roleEmailNotifications", false);
        // Only the role fields are saved by this click. The board fields that follow are checked
        // as stored after their change events alone.
        await page.InvokeAsync(() => page.Find("button.save-btn").ClickAsync(new()));
        await Change("select.form-select", variantId.ToString());
        // Entered as 300 but expected back as 1000, while the static IP is expected trimmed of its
        // spaces.
        await Change("input[type=number].form-control-sm", "300");
        await Change("label.checkbox-label input[type=checkbox]", true);
        await Change("input[type=text].form-control-sm", " 192.168.1.77 ");

        var role = await db.Roles.AsNoTracking().SingleAsync(r => r.RoleId == roleId);
        Assert.Equal(("Tool shed", "Lights", false, ""), (role.Name, role.Description, role.EmailNotificationsEnabled, role.LastEmailAlertStatus));
        var board = await db.BoardDevices.AsNoTracking().SingleAsync(b => b.RoleId == roleId);
        Assert.Equal((variantId, 1000, true, "192.168.1.77"), (board.BoardVariantId, board.OutputPollMs, board.WifiStaticIpEnabled, board.WifiStaticIp));

        await page.InvokeAsync(() => page.Find("button.delete-btn").ClickAsync(new()));
        // Deleting needs the confirmation click, after which the page must have navigated to
        // /all-roles.
        await page.InvokeAsync(() => page.Find("button.delete-confirm-btn").ClickAsync(new()));
        Assert.False(await db.Roles.AnyAsync(r => r.RoleId == roleId));
        Assert.EndsWith("/all-roles", _ui.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri);
    }

    [Fact]
    public async Task ManageRole_saves_the_video_feed_that_its_form_shows()
    {
        var roleId = await AddRoleAsync("Cameras", false);
        await using var db = _factory.CreateDb();
        foreach (var (name, sortOrder) in new[] { ("Front door", 1), ("Back yard", 0) })
        {
            // Saved one at a time so that Front door gets the lower id.
            db.VideoFeeds.Add(new VideoFeed { RoleId = roleId, Name = name, SortOrder = sortOrder, FeedType = VideoFeedTypes.Mjpeg, IsEnabled = true,
                CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // Both feeds at sort order 0: the form shows the one with the lower id, now stored after the other.
        await db.VideoFeeds.Where(v => v.Name == "Front door" && v.RoleId == roleId).ExecuteUpdateAsync(s => s.SetProperty(v => v.SortOrder, 0));
        var page = _ui.Render<ManageRole>(p => p.Add(x => x.Id, roleId));
        // Polls until the form shows Front door, the feed picked by the tie at sort order 0.
        page.WaitForAssertion(() => Assert.Equal("Front door", page.Find("#videoName").GetAttribute("value")), Wait);

        await page.InvokeAsync(() => page.Find("#videoName").ChangeAsync(new() { Value = "Front gate" }));
        await page.InvokeAsync(() => page.Find("button.save-btn").ClickAsync(new()));

        // Ordering by id shows that only the displayed feed was renamed and Back yard kept its
        // name.
        Assert.Equal(new[] { "Front gate", "Back yard" },
            await db.VideoFeeds.Where(v => v.RoleId == roleId).OrderBy(v => v.VideoFeedId).Select(v => v.Name).ToListAsync());
    }

    [Fact]
    public async Task Heartbeats_by_mqtt_and_http_mark_the_role_online_with_its_ip()
    {
        var roleId = await AddRoleAsync("Pond", false);
        using var board = await ConnectMqttAsync($"ahap-board-{roleId}");
        var client = await WebClient.SignedInAsync(_factory);

        // A heartbeat carrying an ip marks both role and board online and records the address. A
        // later "offline" status message reverses the online flags.
        await board.PublishStringAsync($"ahap/board/{roleId}/heartbeat", "{\"ip\":\"10.9.8.7\"}");
        await WaitForRoleAsync(roleId, (r, b) => r.Status == "Online" && b.IsOnline && b.IpAddress == "10.9.8.7");
        Assert.Contains("10.9.8.7", await client.GetStringAsync("/"));
        Assert.Contains("status-badge online", await client.GetStringAsync("/all-roles"));

        await board.PublishStringAsync($"ahap/board/{roleId}/status", "offline");
        await WaitForRoleAsync(roleId, (r, b) => r.Status == "Offline" && !b.IsOnline);

        // The HTTP heartbeat takes the address from the query string. The POST form further down
        // takes it from a JSON body that also carries the firmware version.
        var response = await client.GetAsync($"/api/esp/heartbeat?board={roleId}&ip=10.9.8.6");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await WaitForRoleAsync(roleId, (r, b) => r.Status == "Online" && b.IpAddress == "10.9.8.6");

        response = await client.PostAsJsonAsync("/api/esp/heartbeat", new { board = roleId, ipAddress = "10.9.8.5", firmwareVersion = "2.1" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await WaitForRoleAsync(roleId, (r, b) => b.IpAddress == "10.9.8.5" && b.FirmwareVersion == "2.1");
    }

    [Fact]
    public async Task Broker_refuses_a_client_without_the_board_key()
    {
        using var client = new MqttClientFactory().CreateMqttClient();

        // No username or password is given, so the broker must answer BadUserNameOrPassword even
        // though the client id looks like a board's.
        var result = await client.ConnectAsync(
            new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", _factory.MqttPort).WithClientId("ahap-board-1").Build());

        Assert.Equal(MqttClientConnectResultCode.BadUserNameOrPassword, result.ResultCode);
    }

    [Fact]
    public async Task Home_left_during_its_first_load_reloads_no_more()
    {
        using var ctx = PageContext.Create(_factory);
        var db = HeldDbFactory.For(ctx, _factory);
        // Home's first load is held inside CreateDbContextAsync until Open is set.
        ctx.Render<Home>();

        // The components are disposed while the first load is still held, and only then is the
        // load released.
        await ctx.DisposeComponentsAsync();
        db.Open.SetResult();

        // Past the first five-second tick: the first load's context is the only one.
        await Task.Delay(TimeSpan.FromSeconds(6.5));
        // Only the released first load may have created a context. A timer reload after disposal
        // would have raised the count above one.
        Assert.Equal(1, db.Made);
    }

    [Fact]
    public async Task Each_status_change_mails_the_notification_mailbox_once()
    {
        using var smtp = new SmtpSink();
        await smtp.UseForAsync(_factory, "owner@example.test");
        var roleId = await AddRoleAsync("Barn", true);
        using var board = await ConnectMqttAsync($"ahap-board-{roleId}");
        var http = _factory.CreateClient();

        // Two MQTT heartbeats in a row must produce one Online mail, and the HTTP heartbeat that
        // follows while already online adds none.
        await board.PublishStringAsync($"ahap/board/{roleId}/heartbeat", "{}");
        await board.PublishStringAsync($"ahap/board/{roleId}/heartbeat", "{}");
        await WaitForRoleAsync(roleId, (r, _) => r.LastEmailAlertStatus == "Online");
        await http.GetAsync($"/api/esp/heartbeat?board={roleId}");
        await board.PublishStringAsync($"ahap/board/{roleId}/status", "offline");
        await WaitForRoleAsync(roleId, (r, _) => r.LastEmailAlertStatus == "Offline");
        // After going offline, two HTTP heartbeats must again produce a single Online mail.
        await http.GetAsync($"/api/esp/heartbeat?board={roleId}");
        await http.GetAsync($"/api/esp/heartbeat?board={roleId}");
        await WaitForRoleAsync(roleId, (r, _) => r.LastEmailAlertStatus == "Online");

        // Exactly three mails, in this order, prove that each status change is mailed once.
        Assert.Equal(new[] { "owner@example.test A-HAP - Role Online: Barn", "owner@example.test A-HAP - Role Offline: Barn", "owner@example.test A-HAP - Role Online: Barn" }, smtp.Mails);
    }

    [Theory]
    [InlineData(true, "{\"16\":1,\"17\":0,\"18\":1}")]
    [InlineData(false, "{\"16\":0,\"17\":1,\"18\":1}")]
    public async Task Boards_get_the_same_output_levels_by_http_and_mqtt_and_all_off_unlicensed(bool licensed, string expected)
    {
        // Pump on (active high), fan on (active low), light off (active low).
        var roleId = await AddRoleAsync("Levels", false, (1, true, false), (2, true, true), (3, false, true));
        await _factory.StartTrialAsync(licensed);
        var received = new List<string>();
        using var watcher = await ConnectMqttAsync("watcher-" + Guid.NewGuid().ToString("N"));
        watcher.ApplicationMessageReceivedAsync += e => { lock (received) received.Add(e.ApplicationMessage.ConvertPayloadToString()); return Task.CompletedTask; };
        await watcher.SubscribeAsync($"ahap/board/{roleId}/outputs");

        // Publishes explicitly, so the watcher receives a message without any output being
        // switched.
        await _factory.Services.GetRequiredService<MqttBrokerService>().PublishOutputsForBoardAsync(roleId);

        Assert.True(SameLevels(expected, await _factory.CreateClient().GetStringAsync($"/api/esp/outputs?board={roleId}")));
        Assert.True(await LastReceivedAsync(received, expected));
    }

    /// <summary>
    /// A missing board or board 0 is a bad request, and an unknown heartbeat board is not found.
    /// Outputs for an unknown board still answer 200 with an empty object.
    /// </summary>
    [Theory]
    [InlineData("/api/esp/heartbeat?board=9999", HttpStatusCode.NotFound)]
    [InlineData("/api/esp/heartbeat", HttpStatusCode.BadRequest)]
    [InlineData("/api/esp/outputs?board=0", HttpStatusCode.BadRequest)]
    [InlineData("/api/esp/outputs?board=9999", HttpStatusCode.OK)]
    public async Task Unknown_board_ids_are_refused(string url, HttpStatusCode expected)
    {
        var response = await _factory.CreateClient().GetAsync(url);

        Assert.Equal(expected, response.StatusCode);
        if (expected == HttpStatusCode.OK)
            Assert.Equal("{}", await response.Content.ReadAsStringAsync());
    }

    /// <summary>Renders AddOutput and waits until its first query has closed the page's database connection.</summary>
    private IRenderedComponent<AddOutput> RenderAddOutput(int roleId)
    {
        var add = _ui.Render<AddOutput>(p => p.Add(x => x.RoleId, roleId));
        // The scoped AppDbContext resolved here is the same instance pages in this context
        // receive, so its closed connection shows that their query has finished.
        var connection = _ui.Services.GetRequiredService<AppDbContext>().Database.GetDbConnection();
        add.WaitForState(() => connection.State == System.Data.ConnectionState.Closed, Wait);
        return add;
    }

    private async Task<int> AddRoleAsync(string name, bool emailAlerts, params (int No, bool On, bool ActiveLow)[] outputs)
    {
        await using var db = _factory.CreateDb();
        var role = new Role { Name = name, Status = "Offline", EmailNotificationsEnabled = emailAlerts };
        db.Roles.Add(role);
        // The role is saved first so that its generated RoleId exists for the board and output
        // rows.
        await db.SaveChangesAsync();
        db.BoardDevices.Add(new BoardDevice { RoleId = role.RoleId, DeviceName = name, CreatedAt = DateTime.UtcNow, LastSeen = DateTime.UtcNow });
        var pin = 16;
        // Pins are assigned 16, 17, 18 in parameter order, and each name follows its pin, such as
        // "Out 16".
        foreach (var (no, on, activeLow) in outputs)
            db.RoleOutputs.Add(new RoleOutput { RoleId = role.RoleId, LocalOutputNo = no, Name = $"Out {pin}", GpioPin = pin++, Status = on, IsActiveLow = activeLow });
        await db.SaveChangesAsync();
        return role.RoleId;
    }

    private async Task WaitForRoleAsync(int roleId, Func<Role, BoardDevice, bool> condition)
    {
        for (var i = 0; ; i++)
        {
            // A fresh context on each try keeps cached entities from hiding updates made by the
            // application. The wait gives up after 100 tries, 100 ms apart.
            await using var db = _factory.CreateDb();
            var role = await db.Roles.SingleAsync(r => r.RoleId == roleId);
            var board = await db.BoardDevices.SingleAsync(b => b.RoleId == roleId);
            if (condition(role, board))
                return;
            Assert.True(i < 100, $"Role {roleId} did not reach the expected state.");
            await Task.Delay(100);
        }
    }

    private static bool SameLevels(string expected, string json) =>
        JsonSerializer.Deserialize<SortedDictionary<string, int>>(expected)!.SequenceEqual(JsonSerializer.Deserialize<SortedDictionary<string, int>>(json)!);

    private static async Task<bool> LastReceivedAsync(List<string> received, string expected)
    {
        // Only the latest message counts, so an earlier match followed by a different message ends
        // in false after 100 tries.
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            lock (received)
                if (received.Count > 0 && SameLevels(expected, received[^1]))
                    return true;
        return false;
    }

    private async Task<IMqttClient> ConnectMqttAsync(string clientId)
    {
        var client = new MqttClientFactory().CreateMqttClient();
        // Connects using the options the factory builds for this client id.
        await client.ConnectAsync(_factory.MqttOptions(clientId));
        return client;
    }
}
