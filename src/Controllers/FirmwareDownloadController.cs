/*
 * Serves authenticated endpoints under boards/firmware for a role's board: a generated base sketch
 * to download, a build's status and log, a combined log export and a summary of the newest build.
 * Each action opens its own short-lived database context from the factory and only reads, with no
 * change tracking. The sketch joins the board, its variant, the first Wi-Fi settings row and the
 * server's address and ports through the sketch generator. The log export merges the stored build
 * log with server-wide lines from the file logger for the build's time span.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;

namespace EvdeLia.Controllers;

[ApiController]
[Route("boards/firmware")]
[Authorize]
public class FirmwareDownloadController : ControllerBase
{
    /// <summary>
    /// A factory is held instead of a context, so every request creates its own context and
    /// disposes it at the end of the action.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IConfiguration _config;
    private readonly BaseSketchGeneratorService _sketchGenerator;
    private readonly MqttBrokerService _mqttBroker;
    private readonly FileLoggerProvider _fileLogger;

    public FirmwareDownloadController(
        IDbContextFactory<AppDbContext> dbFactory,
        IConfiguration config,
        BaseSketchGeneratorService sketchGenerator,
        MqttBrokerService mqttBroker,
        FileLoggerProvider fileLogger)
    {
        _dbFactory = dbFactory;
        _config = config;
        _sketchGenerator = sketchGenerator;
        _mqttBroker = mqttBroker;
        _fileLogger = fileLogger;
    }

    [HttpGet("{roleId:int}/base-sketch")]
    public async Task<IActionResult> DownloadBaseSketch(int roleId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var board = await db.BoardDevices
            .AsNoTracking()
            .Include(b => b.BoardVariant)
            .FirstOrDefaultAsync(b => b.RoleId == roleId);

        // A missing board gives 400 with setup guidance rather than 404, because the sketch cannot
        // be built until the role has a saved board.
        if (board == null)
            return BadRequest("No board device exists for this role yet. Open the Role settings, select a board variant, and save — then try downloading again.");

        var variant = board.BoardVariant;
        if (variant == null)
            return BadRequest("This board has no variant selected. Set a board variant in the Role settings first.");

        // No filter is applied, so this takes whichever settings row the database returns first.
        // The result may be null and is passed to the generator as is.
        var wifiSettings = await db.BoardWifiSettings.AsNoTracking().FirstOrDefaultAsync();

        // The host is chosen in order: the first detected IPv4 address, then the ServerHost
        // setting, then the fixed literal. The port uses WebServer:Port if it is set, else 5233.
        var serverIp = DetectServerIp() ?? _config["ServerHost"] ?? "192.168.1.100";
        var serverPort = _config.GetValue<int?>("WebServer:Port") ?? 5233;
        var mqttPort = _mqttBroker.MqttPort;

        var sketch = _sketchGenerator.GenerateBaseSketch(board, variant, wifiSettings, serverIp, serverPort, mqttPort);

        // For roleId 3 and variant "ESP32 DevKit", this gives AHAP_Base_Board3_esp32-devkit.ino.
        var fileName = $"AHAP_Base_Board{roleId}_{SanitizeName(variant.Name)}.ino";
        var bytes = Encoding.UTF8.GetBytes(sketch);

        return File(bytes, "text/plain", fileName);
    }

    /// <summary>
    /// Lowercases the name, turns each non-letter, non-digit character into a hyphen and trims only
    /// the outer hyphens. Inner runs stay, so "A  B!" becomes "a--b".
    /// </summary>
    private static string SanitizeName(string name) =>
        new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

    /// <summary>
    /// Returns the first IPv4 address of the first interface that is up and is neither loopback nor
    /// tunnel. The operating system decides the interface order. Any exception is swallowed and
    /// gives null, so the caller falls back to configuration.
    /// </summary>
    internal static string? DetectServerIp()
    {
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                    continue;

                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    // IPv6 addresses are skipped, so an interface with only IPv6 is passed over.
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return addr.Address.ToString();
                }
            }
        }
        catch { }
        return null;
    }

    [HttpGet("build/{buildId:int}/log")]
    public async Task<IActionResult> GetBuildLog(int buildId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var build = await db.EspFirmwareBuilds
            .AsNoTracking()
            .Select(b => new { b.EspFirmwareBuildId, b.Status, b.BuildLog, b.TotalSeconds })
            .FirstOrDefaultAsync(b => b.EspFirmwareBuildId == buildId);

        if (build == null) return NotFound();
        // IsTerminal is true only for the exact strings Success, Failed or Cancelled. Any other
        // status, or a different letter case, gives false.
        return Ok(new
        {
            build.EspFirmwareBuildId,
            build.Status,
            build.BuildLog,
            build.TotalSeconds,
            IsTerminal = build.Status == "Success" || build.Status == "Failed" || build.Status == "Cancelled"
        });
    }

    [HttpGet("build/{buildId:int}/download-log")]
    public async Task<IActionResult> DownloadBuildLog(int buildId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var build = await db.EspFirmwareBuilds
            .AsNoTracking()
            .Include(b => b.Board)
            .FirstOrDefaultAsync(b => b.EspFirmwareBuildId == buildId);
        if (build == null) return NotFound();

        // The window is padded by 5 seconds on each side, and an unfinished build ends at now. A
        // build queued at 10:00:00 and still running at 10:02:00 reads lines from 09:59:55 to
        // 10:02:05.
        var windowStart = build.QueuedAtUtc.AddSeconds(-5);
        var windowEnd = (build.CompletedAtUtc ?? DateTime.UtcNow).AddSeconds(5);
        var appLines = _fileLogger.ReadLinesInRange(windowStart, windowEnd);

        var sb = new StringBuilder();
        sb.AppendLine("A-HAP Firmware Build Log Export");
        sb.AppendLine("================================");
        sb.AppendLine($"Build ID:     {build.EspFirmwareBuildId}");
        // Uses the numeric BoardId when the board is not loaded or has no device name.
        sb.AppendLine($"Board:        {build.Board?.DeviceName ?? build.BoardId.ToString()}");
        sb.AppendLine($"Trigger:      {build.Trigger} — {build.TriggerDescription}");
        sb.AppendLine($"Status:       {build.Status}");
        sb.AppendLine($"Queued (UTC): {build.QueuedAtUtc:O}");
        // A null timestamp formats as empty text after the label.
        sb.AppendLine($"Started (UTC):{build.StartedAtUtc:O}");
        sb.AppendLine($"Ended (UTC):  {build.CompletedAtUtc:O}");
        sb.AppendLine($"Total (s):    {build.TotalSeconds}");
        sb.AppendLine();
        sb.AppendLine("── Build Log ──────────────────────────────────────────────");
        sb.AppendLine(build.BuildLog);
        sb.AppendLine();
        sb.AppendLine("── Application Log (server-wide, same time window) ──────────");
        if (appLines.Count == 0)
            sb.AppendLine("(no application log lines recorded in this window)");
        else
            foreach (var line in appLines) sb.AppendLine(line);

        // The timestamp in the name is the export time, not the build time.
        var fileName = $"AHAP_BuildLog_{buildId}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt";
        return File(Encoding.UTF8.GetBytes(sb.ToString()), "text/plain", fileName);
    }

    [HttpGet("{roleId:int}/latest-build")]
    public async Task<IActionResult> GetLatestBuild(int roleId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var board = await db.BoardDevices.AsNoTracking().FirstOrDefaultAsync(b => b.RoleId == roleId);
        if (board == null) return NotFound();

        // Picks the most recently queued build and projects only summary fields, so the build log
        // is not returned here.
        var build = await db.EspFirmwareBuilds
            .AsNoTracking()
            .Where(b => b.BoardId == board.BoardId)
            .OrderByDescending(b => b.QueuedAtUtc)
            .Select(b => new
            {
                b.EspFirmwareBuildId, b.Status, b.Trigger, b.TriggerDescription,
                b.QueuedAtUtc, b.CompletedAtUtc, b.TotalSeconds,
                b.PushedToIpAddress, b.CompiledBinBytes
            })
            .FirstOrDefaultAsync();

        // No builds gives 200 with a message, while a missing board above gives 404.
        if (build == null) return Ok(new { message = "No builds yet for this board." });
        return Ok(build);
    }
}
