using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using EvdeLia.Controllers;
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

/// <summary>
/// Firmware builds of the boards. A queued build runs in the background, one at a time: it generates the
/// board's sketch, compiles it with arduino-cli for the board variant and pushes the .bin to the OTA server
/// of the running firmware (multipart POST to http://{board ip}/update with the board key as HTTP Basic credentials;
/// <c>Firmware:OtaPort</c>, default 80).
/// Status moves Queued, Building, Pushing, then Success, Failed or Cancelled, and every step is appended
/// to BuildLog. The board's PendingFirmwareBuild stays set while it has an unfinished build.
/// </summary>
public class FirmwareBuildService : BackgroundService
{
    private static readonly string[] UnfinishedStatuses = { "Queued", "Building", "Pushing" };
    private static readonly string[] BaseLibraries = { "PubSubClient", "ArduinoJson" };
    /// <summary>Arduino library index names of the includes FirmwareTemplateService writes for each display driver.</summary>
    private static readonly Dictionary<string, string[]> LcdLibraries = new()
    {
        [LcdDriver.SSD1306] = new[] { "Adafruit GFX Library", "Adafruit SSD1306" },
        [LcdDriver.SH1106] = new[] { "Adafruit GFX Library", "Adafruit SH110X" },
        [LcdDriver.ST7789] = new[] { "Adafruit GFX Library", "Adafruit ST7735 and ST7789 Library" },
        [LcdDriver.ST7735] = new[] { "Adafruit GFX Library", "Adafruit ST7735 and ST7789 Library" },
        [LcdDriver.ILI9341] = new[] { "Adafruit GFX Library", "Adafruit ILI9341" },
        [LcdDriver.SSD1327] = new[] { "U8g2" },
        [LcdDriver.MAX7219] = new[] { "MD_MAX72XX", "MD_Parola" }
    };

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly FirmwareTemplateService _templates;
    private readonly ArduinoCliService _cli;
    private readonly MqttBrokerService _mqttBroker;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IConfiguration _config;
    private readonly BoardKeyService _boardKey;
    private readonly ILogger<FirmwareBuildService> _logger;
    private readonly string _workDir;
    private readonly Channel<int> _queue = Channel.CreateUnbounded<int>();
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _running = new();

    public FirmwareBuildService(
        IDbContextFactory<AppDbContext> dbFactory,
        FirmwareTemplateService templates,
        ArduinoCliService cli,
        MqttBrokerService mqttBroker,
        IHttpClientFactory httpFactory,
        IConfiguration config,
        MediaStorageOptions media,
        BoardKeyService boardKey,
        ILogger<FirmwareBuildService> logger)
    {
        _dbFactory = dbFactory;
        _templates = templates;
        _cli = cli;
        _mqttBroker = mqttBroker;
        _httpFactory = httpFactory;
        _config = config;
        _boardKey = boardKey;
        _logger = logger;
        _workDir = Path.Combine(media.AppDataPath, "firmware");
    }

    public async Task<int> QueueBuildAsync(int boardId, string trigger, string description)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var board = await db.BoardDevices.FirstOrDefaultAsync(b => b.BoardId == boardId)
            ?? throw new InvalidOperationException($"Board {boardId} not found.");

        var now = DateTime.UtcNow;
        var build = new EspFirmwareBuild
        {
            BoardId = boardId,
            Status = "Queued",
            Trigger = trigger,
            TriggerDescription = description,
            QueuedAtUtc = now,
            BuildLog = $"[{now:HH:mm:ss}] Queued: {description}\n"
        };
        db.EspFirmwareBuilds.Add(build);
        board.PendingFirmwareBuild = true;
        await db.SaveChangesAsync();

        _queue.Writer.TryWrite(build.EspFirmwareBuildId);
        _logger.LogInformation("Firmware build {BuildId} queued for board {BoardId} ({Trigger})", build.EspFirmwareBuildId, boardId, trigger);
        return build.EspFirmwareBuildId;
    }

    /// <summary>Stops the board's running build and cancels its queued ones.</summary>
    public void CancelBuild(int boardId)
    {
        // Queued builds first: once the running build stops, the worker may take the next one at once.
        using var db = _dbFactory.CreateDbContext();
        var now = DateTime.UtcNow;
        var line = $"[{now:HH:mm:ss}] Cancelled before it started.\n";
        db.EspFirmwareBuilds
            .Where(b => b.BoardId == boardId && b.Status == "Queued")
            .ExecuteUpdate(s => s
                .SetProperty(b => b.Status, "Cancelled")
                .SetProperty(b => b.CompletedAtUtc, now)
                .SetProperty(b => b.BuildLog, b => b.BuildLog + line));
        if (_running.TryGetValue(boardId, out var cts))
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { } // the build ended meanwhile
        }
        UpdatePendingFlag(db, boardId);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Builds cut off by a stop of the server are closed; queued ones run again.
        await using (var db = await _dbFactory.CreateDbContextAsync(stoppingToken))
        {
            var line = $"[{DateTime.UtcNow:HH:mm:ss}] Build failed: the server stopped during the build.\n";
            await db.EspFirmwareBuilds
                .Where(b => b.Status == "Building" || b.Status == "Pushing")
                .ExecuteUpdateAsync(s => s
                    .SetProperty(b => b.Status, "Failed")
                    .SetProperty(b => b.CompletedAtUtc, DateTime.UtcNow)
                    .SetProperty(b => b.BuildLog, b => b.BuildLog + line), stoppingToken);
            foreach (var id in await db.EspFirmwareBuilds.Where(b => b.Status == "Queued")
                         .OrderBy(b => b.EspFirmwareBuildId).Select(b => b.EspFirmwareBuildId).ToListAsync(stoppingToken))
                _queue.Writer.TryWrite(id);
        }

        await foreach (var buildId in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                await RunBuildAsync(buildId, stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Firmware build {BuildId} could not be run", buildId);
            }
        }
    }

    private async Task RunBuildAsync(int buildId, CancellationToken stoppingToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(stoppingToken);
        var boardId = await db.EspFirmwareBuilds.Where(b => b.EspFirmwareBuildId == buildId)
            .Select(b => (int?)b.BoardId).FirstOrDefaultAsync(stoppingToken);
        if (boardId == null) return;

        // Registered before the build leaves Queued, so a cancel in between either finds it queued or cancels it here.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        _running[boardId.Value] = cts;
        try
        {
            var claimed = await db.EspFirmwareBuilds
                .Where(b => b.EspFirmwareBuildId == buildId && b.Status == "Queued")
                .ExecuteUpdateAsync(s => s
                    .SetProperty(b => b.Status, "Building")
                    .SetProperty(b => b.StartedAtUtc, DateTime.UtcNow), stoppingToken);
            if (claimed == 0) return;

            var build = await db.EspFirmwareBuilds.FirstAsync(b => b.EspFirmwareBuildId == buildId, stoppingToken);
            await BuildAndPushAsync(db, build, cts.Token);
        }
        finally
        {
            _running.TryRemove(new KeyValuePair<int, CancellationTokenSource>(boardId.Value, cts));
            UpdatePendingFlag(db, boardId.Value);
        }
    }

    private async Task BuildAndPushAsync(AppDbContext db, EspFirmwareBuild build, CancellationToken ct)
    {
        // Lines come from this method and from the CLI's output threads; they reach the row on each save.
        var lines = new ConcurrentQueue<string>();
        void Log(string message) => lines.Enqueue($"[{DateTime.UtcNow:HH:mm:ss}] {message}");
        async Task SaveAsync()
        {
            while (lines.TryDequeue(out var line)) build.BuildLog += line + "\n";
            await db.SaveChangesAsync(CancellationToken.None);
        }
        async Task<T> WithLiveLogAsync<T>(Task<T> task)
        {
            while (!task.IsCompleted)
            {
                await Task.WhenAny(task, Task.Delay(1000, CancellationToken.None));
                await SaveAsync();
            }
            return await task;
        }

        try
        {
            Log($"Building (build #{build.EspFirmwareBuildId}, {build.Trigger}).");
            var board = await db.BoardDevices.Include(b => b.BoardVariant).FirstAsync(b => b.BoardId == build.BoardId, ct);
            var variant = board.BoardVariant
                ?? throw new InvalidOperationException("the board has no variant selected. Choose its ESP32 variant in the Role settings.");
            var ip = VideoFeedUrlBuilder.NormalizeIpAddress(board.IpAddress)
                ?? throw new InvalidOperationException("the board has no IP address yet. It gets one from its first heartbeat: flash the base sketch and let it come online.");
            if (!_cli.IsInstalled)
                throw new InvalidOperationException("arduino-cli is not installed. Install it on the Settings page.");

            var sensors = await db.Sensors.AsNoTracking()
                .Include(s => s.SensorType)
                .Include(s => s.Channels)
                .Where(s => s.BoardId == board.BoardId && s.IsEnabled)
                .OrderBy(s => s.LocalSensorNo)
                .ToListAsync(ct);
            var wifi = await db.BoardWifiSettings.AsNoTracking().OrderBy(w => w.BoardWifiSettingsId).FirstOrDefaultAsync(ct);
            var videoFeed = await db.VideoFeeds.AsNoTracking()
                .Where(f => f.RoleId == board.RoleId && f.IsEnabled)
                .OrderBy(f => f.SortOrder)
                .FirstOrDefaultAsync(ct);
            var lcd = await db.BoardLcdConfigs.AsNoTracking().Include(l => l.ContentSlots)
                .FirstOrDefaultAsync(l => l.BoardId == board.BoardId, ct);
            var serverHost = FirmwareDownloadController.DetectServerIp() ?? _config["ServerHost"] ?? "192.168.1.100";
            var serverPort = _config.GetValue<int?>("WebServer:Port") ?? 5233;

            var sketchPath = _templates.GenerateSketch(board, variant, sensors, serverHost, serverPort,
                Path.Combine(_workDir, "sketches"), wifi, videoFeed, lcd, _mqttBroker.MqttPort);
            var sketchDir = Path.GetDirectoryName(sketchPath)!;
            Log($"Sketch generated: {sketchPath} ({sensors.Count} sensor(s), server {serverHost}:{serverPort}).");
            await SaveAsync();

            var lcdLibraries = lcd is { IsEnabled: true } && LcdLibraries.TryGetValue(lcd.Driver, out var names) ? names : Array.Empty<string>();
            var libraries = BaseLibraries.Concat(lcdLibraries)
                .Concat(sensors.SelectMany(s => ParseLibraries(s.SensorType?.RequiredLibrariesJson))).Distinct().ToList();
            Log($"Installing libraries: {string.Join(", ", libraries)}.");
            if (!await WithLiveLogAsync(_cli.InstallLibrariesAsync(libraries, Log, ct)))
                throw new InvalidOperationException("the libraries could not be installed.");

            Log($"Compiling for {variant.Fqbn}...");
            var outputDir = Path.Combine(_workDir, "build", Path.GetFileName(sketchDir));
            if (Directory.Exists(outputDir)) Directory.Delete(outputDir, recursive: true);
            var binPath = await WithLiveLogAsync(_cli.CompileAsync(sketchDir, variant.Fqbn, outputDir, Log, ct))
                ?? throw new InvalidOperationException("compilation failed (see the compiler output above).");
            build.CompiledBinBytes = new FileInfo(binPath).Length;
            Log($"Compiled: {build.CompiledBinBytes:N0} bytes.");

            var otaPort = _config.GetValue<int?>("Firmware:OtaPort") ?? 80;
            var url = $"http://{(ip.Contains(':') ? $"[{ip}]" : ip)}{(otaPort == 80 ? "" : $":{otaPort}")}/update";
            build.Status = "Pushing";
            build.PushedToIpAddress = ip;
            Log($"Pushing firmware to {url}...");
            await SaveAsync();

            using var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromMinutes(5);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{BoardKeyService.UserName}:{_boardKey.Key}")));
            await using var binStream = File.OpenRead(binPath);
            using var file = new StreamContent(binStream);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var form = new MultipartFormDataContent { { file, "update", Path.GetFileName(binPath) } };
            using var response = await http.PostAsync(url, form, ct);
            var answer = (await response.Content.ReadAsStringAsync(ct)).Trim();
            // The sketch's OTA server answers 200 with "Update FAILED" when flashing fails.
            if (!response.IsSuccessStatusCode || answer.Contains("FAILED"))
                throw new InvalidOperationException($"the board refused the firmware: {(int)response.StatusCode} {answer}");

            Log($"Board answered: {answer}");
            build.Status = "Success";
            board.LastSuccessfulBuildId = build.EspFirmwareBuildId;
            Log("Success: the board restarts with the new firmware.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            build.Status = "Cancelled";
            Log("Build cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Firmware build {BuildId} failed", build.EspFirmwareBuildId);
            build.Status = "Failed";
            Log($"Build failed: {ex.Message}");
        }

        build.CompletedAtUtc = DateTime.UtcNow;
        build.TotalSeconds = (build.CompletedAtUtc.Value - (build.StartedAtUtc ?? build.QueuedAtUtc)).TotalSeconds;
        await SaveAsync();
        _logger.LogInformation("Firmware build {BuildId} ended: {Status}", build.EspFirmwareBuildId, build.Status);
    }

    private static void UpdatePendingFlag(AppDbContext db, int boardId) =>
        db.BoardDevices.Where(b => b.BoardId == boardId)
            .ExecuteUpdate(s => s.SetProperty(b => b.PendingFirmwareBuild,
                b => db.EspFirmwareBuilds.Any(x => x.BoardId == boardId && UnfinishedStatuses.Contains(x.Status))));

    private static IEnumerable<string> ParseLibraries(string? json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) ? Array.Empty<string>() : JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }
}
