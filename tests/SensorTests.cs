/*
 * Follows sensors from their pages to their stored readings. Role and board rows are written
 * directly, sensors are added and edited through the AddSensor and EditSensor pages rendered by
 * bUnit, and the list and details pages are fetched over HTTP by a signed-in client. Telemetry is
 * published on the role's telemetry topic, and tests poll the stored reading packets until the
 * worker has saved them. Derived values such as water tank level, sea-level pressure and pressure
 * trend are checked from those packets. A few tests call the telemetry saver and the firmware
 * template service directly.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using AngleSharp.Dom;
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;

namespace EvdeLia.Tests;

/// <summary>
/// Sensors added and edited on their pages (rendered by bUnit on the program's own services), listed and shown by the
/// server, and fed by board telemetry sent to the embedded MQTT broker.
/// </summary>
public class SensorTests : IClassFixture<AppFactory>, IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly AppFactory _factory;
    private readonly BunitContext _ui;

    public SensorTests(AppFactory factory)
    {
        _factory = factory;
        // PageContext.Create wires the renderer to the app's services, and DisposeAsync disposes
        // it after each test.
        _ui = PageContext.Create(factory);
    }

    public async Task InitializeAsync()
    {
        await _factory.StartTrialAsync();
        await using var db = _factory.CreateDb();
        // Only the first test against the shared database adds the settings. Later ones find a row
        // and return, and the pressure test needs a known altitude for sea-level pressure.
        if (await db.WeatherStationSettings.AnyAsync())
            return;
        db.WeatherStationSettings.Add(new WeatherStationSettings { KnownAltitudeMetres = 100, UpdatedAtUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync() => await _ui.DisposeAsync();

    [Fact]
    public async Task Library_lists_the_seeded_types()
    {
        var html = await (await WebClient.SignedInAsync(_factory)).GetStringAsync("/sensor-library");

        Assert.Contains("DHT22 / AM2302", html);
        Assert.Contains("HC-SR04 Ultrasonic", html);
    }

    /// <summary>
    /// An admin sees the add form, while a viewer is redirected to the login path instead.
    /// </summary>
    [Theory]
    [InlineData("Admin", true)]
    [InlineData("Viewer", false)]
    public async Task Add_page_opens_for_admins_only(string role, bool opens)
    {
        var name = "u" + Guid.NewGuid().ToString("N")[..8];
        await using (var db = _factory.CreateDb())
        {
            db.AppUsers.Add(new AppUser { Username = name, Email = name + "@example.test", Role = role, IsActive = true,
                PasswordHash = PasswordService.HashPassword("Pass-Word-1"), CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        var client = WebClient.Create(_factory);
        await WebClient.PostLoginAsync(client, name, "Pass-Word-1");

        var response = await client.GetAsync("/sensors/add");

        Assert.Equal(opens, (await response.Content.ReadAsStringAsync()).Contains("Add a sensor to one of your automation roles"));
        // Location is null when the page renders, so the comparison with true yields false in that
        // case.
        Assert.Equal(!opens, response.Headers.Location?.PathAndQuery.StartsWith("/login") == true);
    }

    [Fact]
    public async Task Sensors_of_two_types_are_added_listed_and_edited()
    {
        var roleId = await CreateRoleAsync();
        var air = await AddSensorAsync(roleId, "DHT22 / AM2302", "Air");
        var tank = await AddSensorAsync(roleId, "HC-SR04 Ultrasonic", "Tank");

        var list = await (await WebClient.SignedInAsync(_factory)).GetStringAsync("/sensors");
        // The list links the air sensor to its details page and the tank to its sensor page.
        Assert.Contains($"href=\"/sensors/{air.SensorId}/details\"", list);
        Assert.Contains($"href=\"/sensors/{tank.SensorId}\"", list);
        // Local sensor numbers count up per board, starting at 1.
        Assert.Equal((1, 2), (air.LocalSensorNo, tank.LocalSensorNo));

        var edit = _ui.Render<EditSensor>(p => p.Add(x => x.SensorId, air.SensorId));
        // The form has to finish loading before its fields can be changed.
        edit.WaitForAssertion(() => Field(edit, "Sensor Alias Name"), Wait);
        await edit.InvokeAsync(() => Field(edit, "Sensor Alias Name").ChangeAsync("Greenhouse air"));
        await edit.InvokeAsync(() => Field(edit, "Poll Interval (seconds)").ChangeAsync("120"));
        await edit.InvokeAsync(() => edit.Find("form").SubmitAsync());

        // A successful save navigates back to the sensor list.
        Assert.EndsWith("/sensors", _ui.Services.GetRequiredService<NavigationManager>().Uri);
        await using var db = _factory.CreateDb();
        var saved = await db.Sensors.SingleAsync(s => s.SensorId == air.SensorId);
        Assert.Equal(("Greenhouse air", 120), (saved.AliasName, saved.PollIntervalSeconds));
    }

    /// <summary>
    /// An alias of only whitespace counts as missing. In both cases no sensor row may be stored for
    /// the role.
    /// </summary>
    [Theory]
    [InlineData("alias", "Please enter a sensor alias name.")]
    [InlineData("type", "Please select a sensor type.")]
    public async Task Add_without_alias_or_type_is_refused(string missing, string message)
    {
        var roleId = await CreateRoleAsync();
        // A null typeName leaves the sensor type unselected.
        var cut = await OpenAddPageAsync(roleId, missing == "type" ? null : "DHT22 / AM2302");
        await cut.InvokeAsync(() => Field(cut, "Sensor Alias Name").ChangeAsync(missing == "alias" ? " " : "Porch"));

        await cut.InvokeAsync(() => cut.Find("form").SubmitAsync());

        cut.WaitForAssertion(() => Assert.Contains(message, cut.Find(".alert-danger").TextContent), Wait);
        await using var db = _factory.CreateDb();
        Assert.False(await db.Sensors.AnyAsync(s => s.Board!.RoleId == roleId));
    }

    [Fact]
    public async Task Board_level_telemetry_shows_on_the_details_pages_and_reaches_the_hub()
    {
        var roleId = await CreateRoleAsync();
        var air = await AddSensorAsync(roleId, "DHT22 / AM2302", "Air");
        var tank = await AddSensorAsync(roleId, "HC-SR04 Ultrasonic", "Tank", WaterTankAsync(200, 20));
        // Long polling goes through the test server's own handler, because the in-memory server
        // has no real socket to connect to.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(_factory.Server.BaseAddress, "hubs/automation"), o =>
            {
                o.Transports = HttpTransportType.LongPolling;
                o.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
            }).Build();
        // Completes with the first list of changed channel ids the hub pushes.
        var changed = new TaskCompletionSource<List<int>>();
        hub.On<List<int>>("SensorReadingsChanged", ids => changed.TrySetResult(ids));
        await hub.StartAsync();

        // With no sensors array, each board-level key goes to the one sensor owning a channel with
        // that key: temperature and humidity to the DHT22, and distance_cm to the tank.
        await PublishAsync(roleId, "{\"values\":{\"temperature\":21.5,\"humidity\":40,\"distance_cm\":80}}");

        var ids = await changed.Task.WaitAsync(Wait);
        Assert.Contains(air.Channels.Single(c => c.ChannelKey == "temperature").SensorChannelId, ids);
        var client = await WebClient.SignedInAsync(_factory);
        var airPage = WebUtility.HtmlDecode(await client.GetStringAsync($"/sensors/{air.SensorId}/details"));
        Assert.Contains("21.5 °C", airPage);
        Assert.Contains("40.0 %", airPage);
        var tankPage = WebUtility.HtmlDecode(await client.GetStringAsync($"/sensors/{tank.SensorId}/details"));
        // The tank is empty at 200 cm and full at 20 cm. A distance of 80 gives 200 − 80 = 120 cm
        // of water, and 120 of the 180 cm range gives 66.7 %.
        Assert.Contains("120.0 cm", tankPage);
        Assert.Contains("66.7 %", tankPage);
    }

    [Fact]
    public async Task Details_page_left_during_its_first_load_polls_no_more()
    {
        var sensor = await SensorRows.AddBme280Async(_factory, "Left early");
        using var ctx = SensorRows.PageContext(_factory);
        // Made counts the contexts created through this factory, and setting Open lets the held
        // first load go on.
        var db = HeldDbFactory.For(ctx, _factory);
        ctx.Render<SensorDetails>(p => p.Add(x => x.SensorId, sensor.SensorId));

        await ctx.DisposeComponentsAsync();
        // Released only after the components are disposed, so the first load finishes on a page
        // that is already gone.
        db.Open.SetResult();

        // Past the first two-second tick: the first load's context is the only one.
        await Task.Delay(TimeSpan.FromSeconds(3.5));
        Assert.Equal(1, db.Made);
    }

    [Fact]
    public async Task Board_level_key_of_two_sensors_goes_to_neither_while_the_sensors_array_names_one()
    {
        var roleId = await CreateRoleAsync();
        var first = await AddSensorAsync(roleId, "DHT22 / AM2302", "Inside");
        var second = await AddSensorAsync(roleId, "DHT22 / AM2302", "Outside");

        // Both sensors own a temperature channel, so the board-level keys are stored for neither.
        // The sensors array entry for local sensor 2 gives that sensor 18, and the first sensor
        // gets no packet at all.
        await PublishAsync(roleId, "{\"sensors\":[{\"localSensorNo\":2,\"values\":{\"temperature\":18}}],\"values\":{\"temperature\":30,\"humidity\":50}}");

        Assert.Equal(new Dictionary<string, double?> { ["temperature"] = 18 }, await LatestValuesAsync(second.SensorId));
        await using var db = _factory.CreateDb();
        Assert.False(await db.SensorReadingPackets.AnyAsync(p => p.SensorId == first.SensorId));
        Assert.Single(await db.SensorReadingPackets.Where(p => p.SensorId == second.SensorId).ToListAsync());
    }

    /// <summary>
    /// The tank is empty at 200 and full at 20. 80 cm gives 120 cm and 66.7 %. 250 lies past empty
    /// and clamps to 0. 5 lies past full and clamps to 180 cm and 100 %.
    /// </summary>
    [Theory]
    [InlineData(80, 120, 66.7)]
    [InlineData(250, 0, 0)]
    [InlineData(5, 180, 100)]
    public async Task Tank_distance_gives_water_level_clamped_between_empty_and_full(double distance, double levelCm, double percent)
    {
        var roleId = await CreateRoleAsync();
        var tank = await AddSensorAsync(roleId, "JSN-SR04T Waterproof Ultrasonic", "Tank", WaterTankAsync(200, 20));

        // Sent through the sensors array, addressed by local sensor number 1.
        await PublishAsync(roleId, $"{{\"sensors\":[{{\"localSensorNo\":1,\"values\":{{\"distance_cm\":{distance}}}}}]}}");

        var values = await LatestValuesAsync(tank.SensorId);
        Assert.Equal((levelCm, percent), (values["water_level_cm"], values["water_level_percent"]));
    }

    /// <summary>
    /// The earlier packet is 2 or 4 hours old. At 2 hours the three-hour trend is 1000 − 997 = 3,
    /// and at 4 hours no trend value is stored.
    /// </summary>
    [Theory]
    [InlineData(2, 3.0)]
    [InlineData(4, null)]
    public async Task Pressure_gives_sea_level_pressure_and_the_trend_over_three_hours(int hoursAgo, double? trend)
    {
        var roleId = await CreateRoleAsync();
        var baro = await AddSensorAsync(roleId, "BME280", "Barometer");
        await using (var db = _factory.CreateDb())
        {
            var sensor = await db.Sensors.Include(s => s.Channels).Include(s => s.DerivedConfig).SingleAsync(s => s.SensorId == baro.SensorId);
            // The purpose changes and derived channels are added before any telemetry arrives, so
            // both packets carry derived values.
            sensor.DerivedConfig!.Purpose = "BarometricStation";
            SensorDerivedTelemetryService.EnsureDerivedChannels(db, sensor, sensor.DerivedConfig);
            await db.SaveChangesAsync();
        }

        // The round-trip format makes capturedAtUtc parse back to the same UTC instant.
        var earlier = DateTime.UtcNow.AddHours(-hoursAgo).ToString("O");
        await PublishAsync(roleId, $"{{\"capturedAtUtc\":\"{earlier}\",\"values\":{{\"pressure\":997}}}}");
        // Waiting for the first packet makes the second one the newest by receive time.
        await LatestValuesAsync(baro.SensorId);
        await PublishAsync(roleId, "{\"values\":{\"pressure\":1000}}");

        var values = await LatestValuesAsync(baro.SensorId, packets: 2);
        Assert.Equal(1011.94, values["sea_level_pressure"]);
        // GetValueOrDefault gives null when the trend channel has no value in the newest packet.
        Assert.Equal(trend, values.GetValueOrDefault("pressure_trend_3h"));
    }

    [Fact]
    public async Task Reading_sent_as_text_keeps_its_decimal_point_on_a_server_with_a_decimal_comma()
    {
        var porch = await SensorRows.AddBme280Async(_factory, "Porch");
        // The temperature arrives as a JSON string and not as a number.
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>("{\"temperature\":\"21.5\"}")!;
        await using (var db = _factory.CreateDb())
        {
            var sensor = await db.Sensors.Include(s => s.Channels).SingleAsync(s => s.SensorId == porch.SensorId);
            var culture = CultureInfo.CurrentCulture;
            // Only the save runs under de-DE. The culture is restored before SaveChangesAsync and
            // the read-back.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                await SensorTelemetrySaver.SaveAsync(db, sensor, values, DateTime.UtcNow, "{}");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            await db.SaveChangesAsync();
        }

        Assert.Equal(21.5, (await LatestValuesAsync(porch.SensorId))["temperature"]);
    }

    [Fact]
    public async Task I2c_address_chosen_on_the_add_page_is_compiled_into_the_sketch()
    {
        var roleId = await CreateRoleAsync();
        // The extra step picks 0x77 on the add page before the form is submitted.
        var added = await AddSensorAsync(roleId, "BME280", "Barometer", cut => Field(cut, "I2C Address").ChangeAsync("0x77"));
        await using var db = _factory.CreateDb();
        var sensors = await db.Sensors.Include(s => s.SensorType).Where(s => s.SensorId == added.SensorId).ToListAsync();
        var board = await db.BoardDevices.SingleAsync(b => b.RoleId == roleId);

        // Writes a sketch for this board with the first board variant into a folder under the app
        // data path, and returns the file's path.
        var path = _factory.Services.GetRequiredService<FirmwareTemplateService>().GenerateSketch(board,
            await db.BoardVariants.FirstAsync(), sensors, "127.0.0.1", 80, Path.Combine(_factory.AppDataPath, "i2c-sketch"));

        Assert.Contains("sensor1.begin(0x77)", await File.ReadAllTextAsync(path));
    }

    private async Task<int> CreateRoleAsync()
    {
        await using var db = _factory.CreateDb();
        var role = new Role { Name = "Role " + Guid.NewGuid().ToString("N")[..8], Status = "Offline" };
        db.Roles.Add(role);
        await db.SaveChangesAsync();
        // The first save assigns the RoleId that the board row needs.
        db.BoardDevices.Add(new BoardDevice { RoleId = role.RoleId, DeviceName = role.Name, CreatedAt = DateTime.UtcNow, LastSeen = DateTime.UtcNow });
        await db.SaveChangesAsync();
        return role.RoleId;
    }

    /// <summary>
    /// Finds the input, select or textarea inside the parent of the first label whose trimmed text
    /// matches exactly.
    /// </summary>
    private static IElement Field<T>(IRenderedComponent<T> cut, string label) where T : IComponent =>
        cut.FindAll("label").First(l => l.TextContent.Trim() == label).ParentElement!.QuerySelector("input, select, textarea")!;

    private async Task<IRenderedComponent<AddSensor>> OpenAddPageAsync(int roleId, string? typeName)
    {
        var cut = _ui.Render<AddSensor>();
        // The type select has to render before a role and type can be chosen.
        cut.WaitForAssertion(() => Field(cut, "Sensor Type"), Wait);
        await cut.InvokeAsync(() => Field(cut, "Automation Role / ESP Board").ChangeAsync(roleId.ToString()));
        if (typeName != null)
            await cut.InvokeAsync(() => Field(cut, "Sensor Type").ChangeAsync(cut.FindAll("option").First(o => o.TextContent == typeName).GetAttribute("value")));
        return cut;
    }

    private async Task<Sensor> AddSensorAsync(int roleId, string typeName, string alias, Func<IRenderedComponent<AddSensor>, Task>? more = null)
    {
        var cut = await OpenAddPageAsync(roleId, typeName);
        await cut.InvokeAsync(() => Field(cut, "Sensor Alias Name").ChangeAsync(alias));
        if (more != null)
            await more(cut);

        await cut.InvokeAsync(() => cut.Find("form").SubmitAsync());

        // The page shows a build number once the sensor is saved. The sensor is then read back
        // with its channels by role and alias.
        cut.WaitForAssertion(() => Assert.Contains("Build #", cut.Markup), Wait);
        await using var db = _factory.CreateDb();
        return await db.Sensors.Include(s => s.Channels).SingleAsync(s => s.Board!.RoleId == roleId && s.AliasName == alias);
    }

    /// <summary>
    /// Builds the extra step for AddSensorAsync that sets the water tank purpose and its empty and
    /// full distances.
    /// </summary>
    private static Func<IRenderedComponent<AddSensor>, Task> WaterTankAsync(double empty, double full) => async cut =>
    {
        await cut.InvokeAsync(() => Field(cut, "Sensor purpose").ChangeAsync("WaterTank"));
        await cut.InvokeAsync(() => Field(cut, "Distance when EMPTY (cm)").ChangeAsync(empty.ToString()));
        await cut.InvokeAsync(() => Field(cut, "Distance when FULL (cm)").ChangeAsync(full.ToString()));
    };

    private async Task PublishAsync(int roleId, string json)
    {
        // Each publish uses a short-lived client with a random id, which disconnects after
        // sending.
        using var client = new MqttClientFactory().CreateMqttClient();
        await client.ConnectAsync(_factory.MqttOptions("test-" + Guid.NewGuid().ToString("N")));
        await client.PublishStringAsync($"ahap/board/{roleId}/telemetry", json);
        await client.DisconnectAsync();
    }

    /// <summary>Waits until the sensor has the given number of packets and returns the newest one's values by channel key.</summary>
    private async Task<Dictionary<string, double?>> LatestValuesAsync(int sensorId, int packets = 1)
    {
        var until = DateTime.UtcNow + Wait;
        while (true)
        {
            await using var db = _factory.CreateDb();
            // Ordering by receive time makes the last entry the newest packet.
            var stored = await db.SensorReadingPackets.Include(p => p.Values).ThenInclude(v => v.SensorChannel)
                .Where(p => p.SensorId == sensorId).OrderBy(p => p.ReceivedAtUtc).ToListAsync();
            // Keys are channel keys, and a value is null where a channel stored no number.
            if (stored.Count >= packets)
                return stored[^1].Values.ToDictionary(v => v.SensorChannel!.ChannelKey, v => v.NumericValue);
            // Fails with the packet count seen so far once the ten seconds have passed.
            Assert.True(DateTime.UtcNow < until, $"sensor {sensorId} got {stored.Count} of {packets} packets");
            await Task.Delay(100);
        }
    }
}
