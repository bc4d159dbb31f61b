/*
 * Serves unauthenticated HTTP endpoints that ESP boards poll for their sensor configuration and
 * package installs, and call to report what they applied. Each action maps the board's number to a
 * BoardDevices row by RoleId and then works on rows keyed by that row's BoardId. Package install
 * rows go from Pending to Pushed when GetPackages returns them, and from Pushed to Acknowledged
 * when the board calls Acknowledge, so the order of calls drives their status. Each request
 * creates and disposes its own database context from the factory.
 */
using EvdeLia.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace EvdeLia.Controllers;

// OTA endpoint for ESP boards (no login)
[ApiController]
[Route("api/esp")]
[AllowAnonymous]
public class EspOtaController : ControllerBase
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ILogger<EspOtaController> _logger;

    public EspOtaController(IDbContextFactory<AppDbContext> dbFactory, ILogger<EspOtaController> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    [HttpGet("sensor-config")]
    public async Task<IActionResult> GetSensorConfig(int board, int version = 0)
    {
        if (board <= 0) return BadRequest("board parameter required.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        var boardDevice = await db.BoardDevices
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.RoleId == board);

        if (boardDevice == null) return NotFound(new { status = $"Board {board} not found." });

        var cfg = await db.BoardSensorConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.BoardId == boardDevice.BoardId);

        // A board with no stored config gets version 0 and an empty list, not an error.
        if (cfg == null)
            return Ok(new { version = 0, configs = Array.Empty<object>() });

        // A board sending version 3 while the stored ConfigVersion is 3 gets a bare 304; sending 2
        // gets the full config, and 0 (the default) always gets it.
        if (version > 0 && version >= cfg.ConfigVersion)
            return StatusCode(304);

        List<object> sensorsList;
        try
        {
            // Elements are passed through as untyped JSON, and null or malformed ConfigJson
            // becomes an empty list rather than a failed request.
            sensorsList = JsonSerializer.Deserialize<List<object>>(cfg.ConfigJson) ?? new List<object>();
        }
        catch
        {
            sensorsList = new List<object>();
        }

        return Ok(new
        {
            version = cfg.ConfigVersion,
            configs = sensorsList,
            pushedAt = cfg.PushedAtUtc
        });
    }

    [HttpPost("ota/acknowledge")]
    public async Task<IActionResult> Acknowledge([FromBody] EspAckRequest request)
    {
        if (request == null || request.Board <= 0)
            return BadRequest("board required.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Queried without AsNoTracking because the config and install rows loaded through this
        // context are changed and saved below.
        var boardDevice = await db.BoardDevices
            .FirstOrDefaultAsync(b => b.RoleId == request.Board);

        if (boardDevice == null)
            return NotFound();

        var cfg = await db.BoardSensorConfigs
            .FirstOrDefaultAsync(c => c.BoardId == boardDevice.BoardId);

        if (cfg != null && request.ConfigVersion >= cfg.ConfigVersion)
        {
            // Only the first acknowledgement at or above the current version is recorded; later
            // ones leave the timestamp and firmware version unchanged.
            if (cfg.AcknowledgedAtUtc == null)
            {
                cfg.AcknowledgedAtUtc = DateTime.UtcNow;
                cfg.AcknowledgedFirmwareVersion = request.FirmwareVersion ?? string.Empty;
                await db.SaveChangesAsync();
            }
        }

        // Every Pushed package for the board is acknowledged, whether or not the config version
        // check above passed.
        var pushedPackages = await db.BoardPackageInstalls
            .Where(i => i.BoardId == boardDevice.BoardId && i.Status == "Pushed")
            .ToListAsync();

        foreach (var pkg in pushedPackages)
        {
            pkg.Status = "Acknowledged";
            pkg.AcknowledgedAtUtc = DateTime.UtcNow;
        }

        if (pushedPackages.Any())
            await db.SaveChangesAsync();

        return Ok(new { status = "Acknowledged." });
    }

    [HttpGet("packages")]
    public async Task<IActionResult> GetPackages(int board)
    {
        if (board <= 0) return BadRequest();

        await using var db = await _dbFactory.CreateDbContextAsync();

        var boardDevice = await db.BoardDevices
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.RoleId == board);

        // An unknown board gets an empty list with 200 here, unlike sensor-config, which answers
        // 404.
        if (boardDevice == null) return Ok(new { packages = Array.Empty<object>() });

        // Pushed rows are listed again, so a package is resent on every poll until the board
        // acknowledges it; this runs before the status update, so it reflects states from before
        // this call.
        var installsRaw = await db.BoardPackageInstalls
            .Include(i => i.Package)
            .Where(i => i.BoardId == boardDevice.BoardId && (i.Status == "Pending" || i.Status == "Pushed"))
            .Select(i => new
            {
                packageId = i.EspPackageId,
                name = i.Package.Name,
                arduinoLibraryName = i.Package.ArduinoLibraryName,
                version = i.Package.Version,
                downloadUrl = i.Package.DownloadUrl,
                packageType = i.Package.PackageType,
                description = i.Package.Description
            })
            .ToListAsync();

        // Mark as Pushed
        var pendingRows = await db.BoardPackageInstalls
            .Where(i => i.BoardId == boardDevice.BoardId && i.Status == "Pending")
            .ToListAsync();

        foreach (var row in pendingRows)
        {
            row.Status = "Pushed";
            row.PushedAtUtc = DateTime.UtcNow;
        }

        if (pendingRows.Any())
            await db.SaveChangesAsync();

        return Ok(new { packages = installsRaw });
    }
}

// DTO
public class EspAckRequest
{
    /// <summary>
    /// Matched against BoardDevices.RoleId, not BoardId.
    /// </summary>
    public int Board { get; set; }
    public string? FirmwareVersion { get; set; }
    /// <summary>
    /// Compared with the stored ConfigVersion; when omitted it is 0, which acknowledges the config
    /// only if the stored version is 0 or lower.
    /// </summary>
    public int ConfigVersion { get; set; }
}
