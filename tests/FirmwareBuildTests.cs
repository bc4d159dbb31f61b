using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvdeLia.Tests;

/// <summary>
/// The program with the arduino-cli stand-in and its ESP32 core installed, pushing to the OTA board stand-in;
/// a listener on 127.0.0.2 at the same port takes uploads and never answers, as a board that hangs.
/// </summary>
public class FirmwareFactory : AppFactory, IAsyncLifetime
{
    /// <summary>
    /// Owns the OTA board and any other helpers it starts; it is disposed in DisposeAsync before
    /// the host is torn down.
    /// </summary>
    public StandIns StandIns { get; } = new();
    /// <summary>
    /// Each received upload is written here, and the first test finds its binary by file name
    /// pattern; the directory is deleted last, after the host and helpers have stopped.
    /// </summary>
    public string OtaDir { get; } = Directory.CreateTempSubdirectory("ahap-ota-").FullName;
    /// <summary>
    /// Set once in the constructor, then reused both for the second listener and for the app's
    /// Firmware:OtaPort setting.
    /// </summary>
    public int OtaPort { get; }
    private readonly TcpListener _hangingBoard;

    public FirmwareFactory()
    {
        // The port must be known before the host is built, because ConfigureWebHost hands it to
        // the app; the OTA board is given the path of the board-key file under the app data
        // directory.
        OtaPort = StandIns.StartOtaBoard(OtaDir, Path.Combine(AppDataPath, "board-key"));
        // Binding a different loopback address lets this listener share the OTA board's port, so
        // both boards use the same configured Firmware:OtaPort.
        _hangingBoard = new TcpListener(IPAddress.Parse("127.0.0.2"), OtaPort);
        _hangingBoard.Start();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Every push goes to this port on whatever IP address the board row holds, which is how
        // the IP address alone picks the receiving board or the hanging one.
        builder.UseSetting("Firmware:OtaPort", OtaPort.ToString());
    }

    /// <summary>
    /// Order matters: the CLI file must sit at CliPath before InstallEsp32CoreAsync can run it, and
    /// the Wi-Fi row seeded last is what the base sketch test expects to find.
    /// </summary>
    public async Task InitializeAsync()
    {
        var cli = Services.GetRequiredService<ArduinoCliService>();
        // File.Copy throws when the target directory is missing, and also when the file already
        // exists, so this setup only works once per fixture instance.
        Directory.CreateDirectory(Path.GetDirectoryName(cli.CliPath)!);
        File.Copy(Path.Combine(StandIns.StubsDir, "arduino-cli"), cli.CliPath);
        // Progress lines from the core install are discarded.
        await cli.InstallEsp32CoreAsync(_ => { });

        await using var db = CreateDb();
        // These exact values are asserted in
        // Base_sketch_downloads_with_the_wifi_settings_and_server_address.
        db.BoardWifiSettings.Add(new BoardWifiSettings { Ssid = "GreenNet", Password = "s3cret-pw", UpdatedAtUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The IAsyncLifetime disposal does nothing, so all teardown lives in the DisposeAsync override
    /// below.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;

    public override async ValueTask DisposeAsync()
    {
        // The listeners stop first and the host second; the OTA directory is removed only after
        // nothing can still write into it.
        _hangingBoard.Stop();
        StandIns.Dispose();
        await base.DisposeAsync();
        Directory.Delete(OtaDir, recursive: true);
    }

    /// <summary>A role with its board at the address, on the ESP32 Dev Module variant unless told otherwise.</summary>
    public async Task<BoardDevice> AddBoardAsync(string? ipAddress, bool withVariant = true)
    {
        // A short-lived context per call keeps test setup from sharing tracked entities with the
        // host's own contexts.
        await using var db = CreateDb();
        // Six hex characters of a new GUID make the name unique across tests sharing the fixture;
        // the OTA page test finds its table row by this name.
        var role = new Role { Name = "Board " + Guid.NewGuid().ToString("N")[..6], Status = "Online" };
        db.Roles.Add(role);
        // The role is saved first so that RoleId is assigned before the board refers to it.
        await db.SaveChangesAsync();
        // A null ipAddress or a null BoardVariantId produces the two failure lines in
        // Board_without_address_or_variant_fails_with_a_clear_line; FirstAsync throws if no
        // variant with that FQBN has been seeded.
        var board = new BoardDevice
        {
            RoleId = role.RoleId,
            DeviceName = role.Name,
            IpAddress = ipAddress,
            IsOnline = true,
            CreatedAt = DateTime.UtcNow,
            LastSeen = DateTime.UtcNow,
            BoardVariantId = withVariant ? (await db.BoardVariants.FirstAsync(v => v.Fqbn == "esp32:esp32:esp32")).BoardVariantId : null
        };
        db.BoardDevices.Add(board);
        await db.SaveChangesAsync();
        // After SaveChangesAsync the returned entity carries its generated BoardId and its RoleId.
        return board;
    }

    /// <summary>
    /// Polls every 100 ms and returns as soon as the status is one of the listed ones. After 301
    /// reads, roughly 30 seconds, it returns the build whatever its status, so a stuck build
    /// surfaces as a failed status assertion instead of a hung test.
    /// </summary>
    public async Task<EspFirmwareBuild> WaitForBuildAsync(int buildId, params string[] statuses)
    {
        for (var i = 0; ; i++)
        {
            // A fresh untracked context on every pass makes each read see the row as the
            // background build last saved it, not a cached copy.
            await using var db = CreateDb();
            var build = await db.EspFirmwareBuilds.AsNoTracking().FirstAsync(b => b.EspFirmwareBuildId == buildId);
            if (statuses.Contains(build.Status) || i == 300) return build;
            await Task.Delay(100);
        }
    }
}

public class FirmwareBuildTests : IClassFixture<FirmwareFactory>
{
    private readonly FirmwareFactory _factory;
    /// <summary>
    /// Resolved from the host's services on every use, so queueing and cancelling go through
    /// whatever instance the app registered.
    /// </summary>
    private FirmwareBuildService Builds => _factory.Services.GetRequiredService<FirmwareBuildService>();

    public FirmwareBuildTests(FirmwareFactory factory) => _factory = factory;

    [Fact]
    public async Task Queued_build_compiles_the_sketch_and_pushes_it_to_the_board()
    {
        var board = await _factory.AddBoardAsync("127.0.0.1");
        await using (var db = _factory.CreateDb())
        {
            // FirstAsync throws unless the seeded sensor library contains this type.
            var flowSensor = await db.SensorTypes.FirstAsync(t => t.Name == "YF-S201 Flow Sensor");
            db.Sensors.Add(new Sensor
            {
                BoardId = board.BoardId, SensorTypeId = flowSensor.SensorTypeId, LocalSensorNo = 1, AliasName = "Inlet",
                PinConfigJson = "{\"dataPin\":27}", PollIntervalSeconds = 5, IsEnabled = true,
                CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        var buildId = await Builds.QueueBuildAsync(board.BoardId, "ManualSync", "Manual sync for " + board.DeviceName);
        // Success and Failed are both accepted so that a failing build ends the wait at once and
        // reports its status.
        var build = await _factory.WaitForBuildAsync(buildId, "Success", "Failed");

        Assert.Equal("Success", build.Status);
        // The milestones that must appear in the build log, in this order; the push line includes
        // the configured OTA port.
        var steps = new[] { "Queued: Manual sync", "Building", "Sketch generated", "Installing libraries: PubSubClient, ArduinoJson",
            "Compiling for esp32:esp32:esp32", $"Pushing firmware to http://127.0.0.1:{_factory.OtaPort}/update", "Board answered: Update OK", "Success" };
        // IndexOf gives the first position of each milestone, so a missing line shows up as -1.
        var positions = steps.Select(s => build.BuildLog.IndexOf(s)).ToList();
        Assert.DoesNotContain(-1, positions);
        // The positions must already be sorted: for example [0, 40, 90] passes, while [0, 90, 40]
        // fails because the third milestone was logged before the second.
        Assert.Equal(positions.Order(), positions);

        // Sketch and build folders are named after the role id, not the board id.
        var sketchDir = Path.Combine(_factory.AppDataPath, "firmware", "sketches", $"AHAP_Board_{board.RoleId}");
        // 7.5 Hz per L/min: the pulses of one telemetry period over its seconds.
        Assert.Contains("/ FLOW1_PULSES_PER_LMIN) / (TELEMETRY_MS / 1000.0)", File.ReadAllText(Path.Combine(sketchDir, $"AHAP_Board_{board.RoleId}.ino")));
        // The binary that arduino-cli wrote to the build folder for this board's sketch.
        var compiled = File.ReadAllBytes(Path.Combine(_factory.AppDataPath, "firmware", "build", $"AHAP_Board_{board.RoleId}", $"AHAP_Board_{board.RoleId}.ino.bin"));
        // The OTA board saves each upload under a prefix followed by a dash and the file name;
        // Single fails if the board received this binary zero times or more than once.
        var received = Directory.GetFiles(_factory.OtaDir, $"*-AHAP_Board_{board.RoleId}.ino.bin").Single();
        // The bytes must arrive unchanged, and the size recorded on the build must match them.
        Assert.Equal(compiled, File.ReadAllBytes(received));
        Assert.Equal(compiled.Length, build.CompiledBinBytes);
        Assert.Equal("127.0.0.1", build.PushedToIpAddress);
        // This checks that queued, started and completed times never go backwards.
        Assert.True(build.CompletedAtUtc >= build.StartedAtUtc && build.StartedAtUtc >= build.QueuedAtUtc);

        await using var check = _factory.CreateDb();
        var saved = await check.BoardDevices.AsNoTracking().FirstAsync(b => b.BoardId == board.BoardId);
        // A successful push records the build on the board row and clears the pending flag.
        Assert.Equal(buildId, saved.LastSuccessfulBuildId);
        Assert.False(saved.PendingFirmwareBuild);
    }

    [Theory]
    [InlineData(true, "Installing libraries: PubSubClient, ArduinoJson, Adafruit GFX Library, Adafruit SSD1306.")]
    [InlineData(false, "Installing libraries: PubSubClient, ArduinoJson.")]
    public async Task Build_installs_the_libraries_of_an_enabled_display(bool enabled, string line)
    {
        var board = await _factory.AddBoardAsync("127.0.0.1");
        await using (var db = _factory.CreateDb())
        {
            db.BoardLcdConfigs.Add(new BoardLcdConfig
            {
                BoardId = board.BoardId, IsEnabled = enabled, Driver = LcdDriver.SSD1306, ConnectionType = "I2C", I2cAddress = 0x3C,
                ScreenWidth = 128, ScreenHeight = 64, Theme = "Dark", RefreshRateMs = 1000, CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        // The expected lines end in a period, so the disabled case fails if any library beyond the
        // two base ones is listed.
        var build = await _factory.WaitForBuildAsync(await Builds.QueueBuildAsync(board.BoardId, "ManualSync", "Display"), "Success", "Failed");

        Assert.Contains(line, build.BuildLog);
        // Only an enabled display installs its library, which must then sit under the CLI's user
        // libraries folder in the app data directory.
        if (enabled)
            Assert.True(File.Exists(Path.Combine(_factory.AppDataPath, "arduino-cli", "user", "libraries", "Adafruit_SSD1306", "library.properties")));
    }

    [Theory]
    [InlineData(LcdDriver.SH1106, "display.begin(0x3C, true);", new[] { 21, 22 })]
    [InlineData(LcdDriver.ST7735, "display.initR(INITR_BLACKTAB);", new[] { 5, 16, 4, 18, 23 })]
    public async Task Display_starts_shows_the_reading_of_its_sensor_under_its_label_and_keeps_its_pins_from_the_outputs(string driver, string init, int[] busPins)
    {
        var board = await _factory.AddBoardAsync("127.0.0.1");
        await using (var db = _factory.CreateDb())
        {
            // The board has only this sensor, numbered 2, so the sketch must refer to readings2
            // and never to readings1.
            var probe = new Sensor
            {
                BoardId = board.BoardId, SensorTypeId = (await db.SensorTypes.FirstAsync(t => t.Name == "DS18B20 Waterproof Temperature Sensor")).SensorTypeId,
                LocalSensorNo = 2, AliasName = "Tank water", PinConfigJson = "{\"dataPin\":27}", PollIntervalSeconds = 5, IsEnabled = true,
                CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow,
                Channels = { new SensorChannel { ChannelKey = "temperature", DisplayName = "Temperature", DataType = "Number", IsEnabled = true } }
            };
            db.Sensors.Add(probe);
            // The sensor is saved before the display config so its channel has the SensorChannelId
            // that the content slot refers to.
            await db.SaveChangesAsync();
            // Resolution comes from the driver's defaults, and IsSpi chooses between SPI and I2C,
            // so each case matches what the driver expects.
            var (width, height) = LcdDriver.DefaultResolution(driver);
            // The label holds double quotes to test escaping: Tank "A": must reach the sketch as
            // display.print("Tank \"A\": "), followed by the reading with one decimal and a C
            // suffix.
            db.BoardLcdConfigs.Add(new BoardLcdConfig
            {
                BoardId = board.BoardId, IsEnabled = true, Driver = driver, ConnectionType = LcdDriver.IsSpi(driver) ? "SPI" : "I2C", I2cAddress = 0x3C,
                ScreenWidth = width, ScreenHeight = height, Theme = "Dark", RefreshRateMs = 1000, CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow,
                ContentSlots = { new BoardLcdContentSlot { ContentType = LcdSlotContent.SensorReading, SensorChannelId = probe.Channels[0].SensorChannelId, Label = "Tank \"A\": " } }
            });
            await db.SaveChangesAsync();
        }

        var sketch = await BuildSketchAsync(board);

        Assert.Contains(init, sketch);
        // A driver other than SSD1306 must leave no SSD1306-specific identifiers in the sketch.
        Assert.DoesNotContain("SSD1306_", sketch);
        Assert.Contains("display.print(\"Tank \\\"A\\\": \");\n  display.print(String(readings2.temperature, 1) + \" C\");", sketch);
        Assert.DoesNotContain("readings1", sketch);
        // None of the pins on the display's bus may also be driven as outputs.
        Assert.Empty(OutputPins(sketch).Intersect(busPins));
    }

    [Fact]
    public async Task Camera_stream_lets_the_loop_go_on_and_the_camera_pins_stay_out_of_the_outputs()
    {
        var board = await _factory.AddBoardAsync("127.0.0.1");
        await using (var db = _factory.CreateDb())
        {
            // An enabled MJPEG feed on the board's role is what gives the generated sketch its
            // stream handler.
            db.VideoFeeds.Add(new VideoFeed
            {
                RoleId = board.RoleId, Name = "Yard", FeedType = VideoFeedTypes.Mjpeg, StreamPort = 81, StreamPath = "/stream", SnapshotPort = 80,
                SnapshotPath = "/capture", IsEnabled = true, CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }

        var sketch = await BuildSketchAsync(board);

        // Each wait of the stream handler ends at a deadline, so loop() goes back to MQTT, OTA and telemetry.
        var stream = Regex.Match(sketch, @"void handleStreamClients\(\) \{.*?\n\}", RegexOptions.Singleline).Value;
        Assert.NotEmpty(stream);
        // Every while condition inside the handler must mention a deadline, so any unbounded wait
        // in the stream loop fails this assertion.
        Assert.All(Regex.Matches(stream, @"while \((.*)\)").Select(m => m.Groups[1].Value), condition => Assert.Contains("Deadline", condition));
        // The AI-Thinker pins that the sketch gives the camera on this board, less the input-only ones.
        Assert.Empty(OutputPins(sketch).Intersect(new[] { 0, 5, 18, 19, 21, 22, 23, 25, 26, 27, 32 }));
    }

    [Theory]
    [InlineData(null, true, "Build failed: the board has no IP address yet.")]
    [InlineData("127.0.0.1", false, "Build failed: the board has no variant selected.")]
    public async Task Board_without_address_or_variant_fails_with_a_clear_line(string? ipAddress, bool withVariant, string line)
    {
        var board = await _factory.AddBoardAsync(ipAddress, withVariant);

        // Both cases fail before any compile step, so the wait ends quickly on Failed.
        var build = await _factory.WaitForBuildAsync(await Builds.QueueBuildAsync(board.BoardId, "ManualSync", "try"), "Success", "Failed");

        Assert.Equal("Failed", build.Status);
        Assert.Contains(line, build.BuildLog);
    }

    [Fact]
    public async Task Cancel_stops_the_pushing_build_and_the_queued_one()
    {
        var board = await _factory.AddBoardAsync("127.0.0.2");
        var pushing = await Builds.QueueBuildAsync(board.BoardId, "ManualSync", "first");
        // A second build for the same board waits behind the first, which gives the test one
        // running build and one queued build to cancel.
        var queued = await Builds.QueueBuildAsync(board.BoardId, "ManualSync", "second");
        // Failed is accepted as well so that a push that errors out returns promptly instead of
        // waiting the full 30 seconds.
        Assert.Equal("Pushing", (await _factory.WaitForBuildAsync(pushing, "Pushing", "Failed")).Status);

        // One call with the board id has to end both the pushing build and the queued build.
        Builds.CancelBuild(board.BoardId);

        // Any terminal status ends the wait, so a build that ignored the cancel is reported by the
        // status assertion.
        var first = await _factory.WaitForBuildAsync(pushing, "Cancelled", "Failed", "Success");
        var second = await _factory.WaitForBuildAsync(queued, "Cancelled", "Failed", "Success");
        Assert.Equal(("Cancelled", "Cancelled"), (first.Status, second.Status));
        // The last log line tells the two cases apart: a running build was stopped, while a queued
        // build never started.
        Assert.EndsWith("Build cancelled.\n", first.BuildLog);
        Assert.EndsWith("Cancelled before it started.\n", second.BuildLog);
        await using var db = _factory.CreateDb();
        // Cancelling must also clear the board's pending firmware flag.
        Assert.False((await db.BoardDevices.AsNoTracking().FirstAsync(b => b.BoardId == board.BoardId)).PendingFirmwareBuild);
    }

    [Fact]
    public async Task Ota_page_keeps_polling_after_a_poll_that_fails()
    {
        // The hanging board keeps the build in Pushing, so the page has a non-terminal build and
        // keeps polling.
        var board = await _factory.AddBoardAsync("127.0.0.2");
        var pushing = await Builds.QueueBuildAsync(board.BoardId, "ManualSync", "poll");
        Assert.Equal("Pushing", (await _factory.WaitForBuildAsync(pushing, "Pushing", "Failed")).Status);
        // Wraps the host's real factory, so the page reads real data until Down is set.
        var database = new FailingDbFactory(_factory.Services.GetRequiredService<IDbContextFactory<AppDbContext>>());
        await using var ui = PageContext.Create(_factory);
        // Registered before Render, so the BoardOta page receives this wrapper in place of the
        // host's factory.
        ui.Services.AddSingleton<IDbContextFactory<AppDbContext>>(database);
        var page = ui.Render<BoardOta>();
        // Finds the board's row by its unique device name and reads the badge in the row's third
        // cell.
        string BuildStatus() => page.FindAll("tbody tr").Single(r => r.TextContent.Contains(board.DeviceName)).QuerySelectorAll("td")[2].QuerySelector(".badge")!.TextContent;
        page.WaitForAssertion(() => Assert.Equal("Pushing", BuildStatus()), TimeSpan.FromSeconds(10));

        // A poll fails while the database is down; a later one shows the cancelled build.
        database.Down = true;
        // Waits until a poll has really hit the failure, with a 10 second limit, before bringing
        // the database back.
        await database.Failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        database.Down = false;
        // The build only becomes Cancelled after the failed poll, so seeing Cancelled proves the
        // page kept polling after the error.
        Builds.CancelBuild(board.BoardId);

        page.WaitForAssertion(() => Assert.Equal("Cancelled", BuildStatus()), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Base_sketch_downloads_with_the_wifi_settings_and_server_address()
    {
        var board = await _factory.AddBoardAsync("127.0.0.1");
        var client = await WebClient.SignedInAsync(_factory);

        // The base sketch is addressed by role id, not by board id.
        var response = await client.GetAsync($"/boards/firmware/{board.RoleId}/base-sketch");

        // The file name carries the role id and the variant of the board.
        Assert.Equal($"AHAP_Base_Board{board.RoleId}_esp32-dev-module.ino", response.Content.Headers.ContentDisposition?.FileName);
        var sketch = await response.Content.ReadAsStringAsync();
        Assert.Contains("WIFI_SSID        = \"GreenNet\"", sketch);
        Assert.Contains("WIFI_PASSWORD    = \"s3cret-pw\"", sketch);
        // The server host must be a dotted IPv4 address; which address it is does not matter.
        Assert.Matches("SERVER_HOST      = \"\\d+\\.\\d+\\.\\d+\\.\\d+\"", sketch);
        // The MQTT port must be the broker port the test host uses.
        Assert.Contains($"MQTT_PORT        = {_factory.MqttPort};", sketch);
    }

    [Fact]
    public async Task Both_sketches_sign_in_with_the_board_key_and_the_push_carries_it()
    {
        var board = await _factory.AddBoardAsync("127.0.0.1");
        // The app's current board key, which both generated sketches must embed.
        var key = _factory.Services.GetRequiredService<BoardKeyService>().Key;
        var baseSketch = await (await WebClient.SignedInAsync(_factory)).GetStringAsync($"/boards/firmware/{board.RoleId}/base-sketch");

        // Builds the compiled sketch too, so the HTTP base sketch and the build output are held to
        // the same rules.
        var sketch = await BuildSketchAsync(board);

        foreach (var generated in new[] { baseSketch, sketch })
        {
            Assert.Contains($"BOARD_KEY        = \"{key}\";", generated);
            Assert.Contains("mqttClient.connect(clientId, BOARD_USER, BOARD_KEY, TOPIC_STATUS", generated);
            // Split yields one more piece than there are matches, as in "a X b X c" giving 3
            // pieces for 2 matches, so each sketch must contain exactly two OTA authentication
            // checks.
            Assert.Equal(2, generated.Split("if (!otaServer.authenticate(BOARD_USER, BOARD_KEY))").Length - 1);
        }
    }

    [Fact]
    public async Task Build_log_reads_and_downloads()
    {
        // A board with no IP address fails at once, which gives a short terminal log to read back.
        var board = await _factory.AddBoardAsync(null);
        // Only Failed is awaited, because a board with no IP address cannot reach any other
        // terminal status.
        var build = await _factory.WaitForBuildAsync(await Builds.QueueBuildAsync(board.BoardId, "ManualSync", "log check"), "Failed");
        var client = await WebClient.SignedInAsync(_factory);

        using var log = JsonDocument.Parse(await client.GetStringAsync($"/boards/firmware/build/{build.EspFirmwareBuildId}/log"));
        var export = await client.GetStringAsync($"/boards/firmware/build/{build.EspFirmwareBuildId}/download-log");

        // The JSON endpoint returns the stored log verbatim and marks a failed build as terminal.
        Assert.Equal(build.BuildLog, log.RootElement.GetProperty("buildLog").GetString());
        Assert.True(log.RootElement.GetProperty("isTerminal").GetBoolean());
        Assert.Contains("Status:       Failed", export);
        // The comparison uses TrimEnd, so the export does not need to keep the stored log's
        // trailing newline.
        Assert.Contains(build.BuildLog.TrimEnd(), export);
    }

    /// <summary>Builds the board's firmware and returns the sketch it generated.</summary>
    private async Task<string> BuildSketchAsync(BoardDevice board)
    {
        // The build must succeed before the sketch file is read, so a failed build fails the
        // calling test here instead of through a missing file.
        var build = await _factory.WaitForBuildAsync(await Builds.QueueBuildAsync(board.BoardId, "ManualSync", "Sketch"), "Success", "Failed");
        Assert.Equal("Success", build.Status);
        return await File.ReadAllTextAsync(Path.Combine(_factory.AppDataPath, "firmware", "sketches", $"AHAP_Board_{board.RoleId}", $"AHAP_Board_{board.RoleId}.ino"));
    }

    /// <summary>
    /// Captures the list inside OUTPUT_PINS and splits it on ", ", so { 16, 17 } gives 16 and 17.
    /// If the array is missing or empty, the captured text is empty and int.Parse throws when the
    /// caller enumerates the pins.
    /// </summary>
    private static IEnumerable<int> OutputPins(string sketch) =>
        Regex.Match(sketch, @"const int OUTPUT_PINS\[\] = \{ ([\d, ]*) \};").Groups[1].Value.Split(", ").Select(int.Parse);

    /// <summary>The program's database factory, or a database that cannot be reached while Down is set.</summary>
    private sealed class FailingDbFactory(IDbContextFactory<AppDbContext> inner) : IDbContextFactory<AppDbContext>
    {
        /// <summary>
        /// Written by the test thread and read by the page's polling thread, so it is volatile to
        /// make each write visible to the next poll.
        /// </summary>
        public volatile bool Down;
        /// <summary>
        /// Continuations run asynchronously, so the awaiting test never resumes inline on the
        /// poller's thread inside CreateDbContext.
        /// </summary>
        public TaskCompletionSource Failed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public AppDbContext CreateDbContext()
        {
            if (!Down) return inner.CreateDbContext();
            // Several polls may fail while Down is set; TrySetResult lets only the first complete
            // the task and never throws on the later ones.
            Failed.TrySetResult();
            throw new InvalidOperationException("The database cannot be reached.");
        }
    }
}
