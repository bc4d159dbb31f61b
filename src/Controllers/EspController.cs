/*
 * Serves unauthenticated endpoints that boards poll: one returns GPIO pin levels for a role, and
 * two accept heartbeats by GET query or POST body. Every path goes through TouchBoardAsync, which
 * loads the role, creates or updates its BoardDevice with IP, last-seen time and firmware, and
 * marks the role Online. It only changes tracked entities, so each caller runs SaveChangesAsync
 * afterwards. Outputs are forced to their off levels when the license or trial is inactive.
 * Heartbeats reply with stream and snapshot URLs built from the role's first enabled video feed.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace EvdeLia.Controllers;

[ApiController]
[Route("api/esp")]
[AllowAnonymous]
public class EspController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly ILogger<EspController> _logger;
    private readonly ILicenseService _licenseService;
    private readonly IEmailService _emailService;

    public EspController(
        AppDbContext context,
        ILogger<EspController> logger,
        ILicenseService licenseService,
        IEmailService emailService)
    {
        _context = context;
        _logger = logger;
        _licenseService = licenseService;
        _emailService = emailService;
    }

    [HttpGet("outputs")]
    public async Task<IActionResult> GetOutputs(
        int board,
        string? ip = null,
        string? ipAddress = null,
        string? localIp = null,
        string? localIpAddress = null)
    {
        // A zero or negative board id is rejected with 400 before any database access.
        if (board <= 0)
        {
            return BadRequest("Invalid board id.");
        }

        // The first non-blank value wins, trimmed, in the order ipAddress, localIpAddress, ip,
        // localIp.
        var reportedIpAddress = FirstNonEmpty(ipAddress, localIpAddress, ip, localIp);
        var touch = await TouchBoardAsync(board, "outputs poll", reportedIpAddress);

        // An unknown role gets an empty map rather than 404, so the board has no pins to drive.
        if (touch.Role is null)
        {
            return Ok(new Dictionary<string, int>());
        }

        // Persists the last-seen and IP update from TouchBoardAsync before outputs are read.
        await _context.SaveChangesAsync();

        var outputs = await _context.RoleOutputs
            .Where(o => o.RoleId == board)
            .ToListAsync();

        // Only feeds with an enabled flash LED on a positive pin contribute entries; they are read
        // untracked because they are never modified here.
        var videoFeeds = await _context.VideoFeeds
            .AsNoTracking()
            .Where(v =>
                v.RoleId == board &&
                v.IsEnabled &&
                v.FlashLedEnabled &&
                v.FlashLedGpioPin > 0)
            .ToListAsync();

        // Keys are pin numbers as strings and values are 0 or 1. Feed entries are written after
        // output entries, so a flash pin that matches an output pin overwrites it.
        var result = new Dictionary<string, int>();

        if (!await _licenseService.IsLicensedOrTrialActiveAsync())
        {
            foreach (var output in outputs)
            {
                // The off level depends on polarity: an active-low pin reads 1, any other pin
                // reads 0.
                result[output.GpioPin.ToString()] = output.IsActiveLow ? 1 : 0;
            }

            foreach (var feed in videoFeeds)
            {
                // Flash LED pins are written as 0 here, without any active-low handling.
                result[feed.FlashLedGpioPin.ToString()] = 0;
            }

            _logger.LogWarning(
                "The board {BoardId} requested outputs, but the license/trial is inactive. Returning all outputs OFF.",
                board);

            return Ok(result);
        }

        foreach (var output in outputs)
        {
            // The output's Status is passed as the on/off state.
            result[output.GpioPin.ToString()] = ResolveGpioLevel(output.Status, output.IsActiveLow);
        }

        var utcNow = DateTime.UtcNow;

        foreach (var feed in videoFeeds)
        {
            // A capture flash stays lit only while its end time is strictly later than now.
            var captureFlashActive =
                feed.FlashLedCaptureUntilUtc.HasValue &&
                feed.FlashLedCaptureUntilUtc.Value > utcNow;

            var autoRecordingFlashActive =
                feed.FlashLedActiveDuringCapture &&
                feed.RecordingEnabled;

            // Any one source lights the LED. For example, with manual state off and no capture
            // time, FlashLedActiveDuringCapture and RecordingEnabled both true still give 1.
            var isOn =
                feed.FlashLedManualState ||
                captureFlashActive ||
                autoRecordingFlashActive;

            result[feed.FlashLedGpioPin.ToString()] = isOn ? 1 : 0;
        }

        return Ok(result);
    }

    /// <summary>
    /// Three id aliases are accepted; ResolveRoleId picks which one is used.
    /// </summary>
    [HttpGet("heartbeat")]
    public async Task<IActionResult> HeartbeatGet(
        int board = 0,
        int roleId = 0,
        int boardId = 0,
        string? ip = null,
        string? ipAddress = null,
        string? localIp = null,
        string? localIpAddress = null)
    {
        var effectiveRoleId = ResolveRoleId(board, roleId, boardId);
        var reportedIpAddress = FirstNonEmpty(ipAddress, localIpAddress, ip, localIp);

        return await ProcessHeartbeatAsync(effectiveRoleId, reportedIpAddress);
    }

    [HttpPost("heartbeat")]
    public async Task<IActionResult> HeartbeatPost([FromBody] EspHeartbeatRequest? request)
    {
        // A missing or unparseable body binds to null and gets 400.
        if (request is null)
        {
            return BadRequest(new
            {
                message = "Heartbeat body is required. Example: { \"board\": 1, \"ipAddress\": \"192.168.1.50\" }",
            });
        }

        var effectiveRoleId = ResolveRoleId(request.Board, request.RoleId, request.BoardId);
        // The POST body also accepts DeviceIpAddress, checked third.
        var reportedIpAddress = FirstNonEmpty(
            request.IpAddress,
            request.LocalIpAddress,
            request.DeviceIpAddress,
            request.Ip,
            request.LocalIp);

        return await ProcessHeartbeatAsync(effectiveRoleId, reportedIpAddress, request.FirmwareVersion);
    }

    private async Task<IActionResult> ProcessHeartbeatAsync(
        int effectiveRoleId,
        string? reportedIpAddress,
        string? firmwareVersion = null)
    {
        // Zero means none of the id aliases was positive.
        if (effectiveRoleId <= 0)
        {
            return BadRequest(new
            {
                message = "Board/Role ID is required. Example: /api/esp/heartbeat?board=1",
            });
        }

        var heartbeatResult = await TouchBoardAsync(
            effectiveRoleId,
            "heartbeat",
            reportedIpAddress,
            firmwareVersion);

        // Unlike the outputs poll, a heartbeat for an unknown role gets 404.
        if (heartbeatResult.Role is null)
        {
            return NotFound(new
            {
                message = $"Role/board id {effectiveRoleId} was not found. Add the role in A-HAP first.",
            });
        }

        // Changes are saved before the status alert runs, with the role already set to Online.
        await _context.SaveChangesAsync();
        await RoleStatusAlerts.SendIfChangedAsync(_context, _emailService, heartbeatResult.Role, _logger);

        // Whichever enabled feed the query returns first is treated as the primary feed.
        var primaryFeed = await _context.VideoFeeds
            .AsNoTracking()
            .FirstOrDefaultAsync(v =>
                v.RoleId == effectiveRoleId &&
                v.IsEnabled);

        var board = heartbeatResult.BoardDevice;

        // isOnline is always true because TouchBoardAsync has just marked the device online.
        return Ok(new
        {
            message = "Heartbeat received.",
            board = effectiveRoleId,
            boardId = board?.BoardId,
            ip = board?.IpAddress,
            isOnline = true,
            hasConfiguredVideoFeed = primaryFeed is not null,
            primaryFeedStreamUrl = primaryFeed is null
                ? string.Empty
                : VideoFeedUrlBuilder.BuildStreamUrl(primaryFeed, board),
            primaryFeedSnapshotUrl = primaryFeed is null
                ? string.Empty
                : VideoFeedUrlBuilder.BuildSnapshotUrl(primaryFeed, board),
            time = DateTime.UtcNow,
        });
    }

    /// <summary>
    /// Returns both values null when the role does not exist. Otherwise it returns the tracked role
    /// and device without saving them.
    /// </summary>
    private async Task<BoardHeartbeatResult> TouchBoardAsync(
        int roleId,
        string source,
        string? reportedIpAddress = null,
        string? firmwareVersion = null)
    {
        var now = DateTime.UtcNow;
        // The IP reported by the board wins when it is non-blank after normalization; otherwise
        // the connection's remote address is stored.
        var remoteIpAddress = VideoFeedUrlBuilder.NormalizeIpAddress(HttpContext.Connection.RemoteIpAddress?.ToString());
        var normalizedReportedIpAddress = VideoFeedUrlBuilder.NormalizeIpAddress(reportedIpAddress);

        var ipAddressToStore = !string.IsNullOrWhiteSpace(normalizedReportedIpAddress)
            ? normalizedReportedIpAddress
            : remoteIpAddress;

        var role = await _context.Roles
            .FirstOrDefaultAsync(r => r.RoleId == roleId);

        if (role is null)
        {
            return new BoardHeartbeatResult(null, null);
        }

        // A role has at most one device here; the first row with that RoleId is updated.
        var device = await _context.BoardDevices
            .FirstOrDefaultAsync(b => b.RoleId == roleId);

        if (device is null)
        {
            // With a blank role name, the device is named from the id, e.g. role 7 becomes "Board
            // 7".
            device = new BoardDevice
            {
                RoleId = roleId,
                DeviceName = string.IsNullOrWhiteSpace(role.Name)
                    ? $"Board {roleId}"
                    : role.Name,
                IpAddress = ipAddressToStore,
                CreatedAt = now,
                LastSeen = now,
                IsOnline = true
            };

            // Firmware is stored trimmed and only when non-blank, so a heartbeat without it keeps
            // the previous value.
            if (!string.IsNullOrWhiteSpace(firmwareVersion))
            {
                device.FirmwareVersion = firmwareVersion.Trim();
            }

            _context.BoardDevices.Add(device);

            _logger.LogInformation(
                "Created new board record for RoleId {RoleId} from {Source}. Stored IP: {StoredIpAddress}. Remote IP: {RemoteIpAddress}. Reported IP: {ReportedIpAddress}",
                roleId,
                source,
                ipAddressToStore,
                remoteIpAddress,
                normalizedReportedIpAddress);
        }
        else
        {
            // A blank role name keeps the device's existing name instead of clearing it.
            device.DeviceName = string.IsNullOrWhiteSpace(role.Name)
                ? device.DeviceName
                : role.Name;

            device.IpAddress = ipAddressToStore;
            device.LastSeen = now;
            device.IsOnline = true;

            if (!string.IsNullOrWhiteSpace(firmwareVersion))
            {
                device.FirmwareVersion = firmwareVersion.Trim();
            }
        }

        // Every touch, including an outputs poll, sets the status string to "Online".
        role.Status = "Online";

        return new BoardHeartbeatResult(role, device);
    }

    /// <summary>
    /// roleId is preferred, then board, then boardId. For example, board=3, roleId=0, boardId=5
    /// gives 3. If all are non-positive, boardId is returned as is and the caller rejects it.
    /// </summary>
    private static int ResolveRoleId(int board, int roleId, int boardId)
    {
        if (roleId > 0)
        {
            return roleId;
        }

        if (board > 0)
        {
            return board;
        }

        return boardId;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when there is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Active-high pins map on to 1 and off to 0; active-low pins map on to 0 and off to 1.
    /// </summary>
    private static int ResolveGpioLevel(bool isOn, bool isActiveLow)
    {
        return isActiveLow
            ? (isOn ? 0 : 1)
            : (isOn ? 1 : 0);
    }

    /// <summary>
    /// Carries the tracked role and device out of TouchBoardAsync; both are null when the role is
    /// missing.
    /// </summary>
    private sealed record BoardHeartbeatResult(
        Role? Role,
        BoardDevice? BoardDevice);
}

/// <summary>
/// Heartbeat POST body. Every field is optional, and the id fields are 0 when absent, so
/// ResolveRoleId falls through to the next alias.
/// </summary>
public class EspHeartbeatRequest
{
    public int Board { get; set; }

    public int RoleId { get; set; }

    public int BoardId { get; set; }

    public string? IpAddress { get; set; }

    public string? LocalIpAddress { get; set; }

    public string? DeviceIpAddress { get; set; }

    public string? Ip { get; set; }

    public string? LocalIp { get; set; }

    public string? FirmwareVersion { get; set; }
}
