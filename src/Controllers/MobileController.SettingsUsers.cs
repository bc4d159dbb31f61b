/*
 * Serves the mobile API's settings, user and reference endpoints, and holds static mappers that
 * turn boards, firmware builds and sensors into anonymous JSON objects. Each action opens its own
 * short-lived context from _dbFactory and disposes it when the action ends. Settings tables are
 * treated as single rows: reads take the first row and fall back to a default, and saves create
 * that row if it does not exist yet. Sensor mapping loads the latest channel values in one batch
 * and then projects each sensor from that shared dictionary.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;

namespace EvdeLia.Controllers;

public partial class MobileController : ControllerBase
{
    // ── Email settings test ──────────────────────────────────────────
    [HttpPost("settings/email/test")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> TestEmail([FromBody] TestEmailRequest req, [FromServices] IEmailService emailService)
    {
        var to = req.To?.Trim();
        if (string.IsNullOrWhiteSpace(to))
            return BadRequest(new { error = "Recipient email is required." });

        try
        {
            // The service can fail in two ways: a false flag returns 500 with the service's own
            // error text, and a thrown exception is logged and returns its message.
            var (ok, error) = await emailService.SendEmailAsync(to, "A-HAP Test Email", "This is a test email from A-HAP.", false);
            return ok ? Ok(new { message = "Test email sent." }) : StatusCode(500, new { error });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Test email failed.");
            return StatusCode(500, new { error = "Failed to send: " + ex.Message });
        }
    }

    [HttpGet("settings/theme")]
    public async Task<IActionResult> GetTheme()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // With no settings row yet, callers get the default scheme rather than an error.
        var s = await db.AppThemeSettings.AsNoTracking().FirstOrDefaultAsync();
        return Ok(new { scheme = s?.Scheme ?? AppThemeSchemes.Default });
    }

    [HttpPost("settings/theme")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> SaveTheme([FromBody] ThemeRequest req)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The row is tracked here so that the edits in the else branch are picked up by
        // SaveChangesAsync.
        var s = await db.AppThemeSettings.FirstOrDefaultAsync();
        if (s == null)
        {
            db.AppThemeSettings.Add(new AppThemeSettings { Scheme = req.Scheme ?? AppThemeSchemes.Default, UpdatedAtUtc = DateTime.UtcNow });
        }
        else
        {
            // A null Scheme keeps the stored value, so a body without a scheme only refreshes the
            // timestamp.
            s.Scheme = req.Scheme ?? s.Scheme;
            s.UpdatedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync();
        return Ok();
    }

    [HttpGet("settings/time-display")]
    public async Task<IActionResult> GetTimeDisplayMode()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.TimeDisplaySettings.AsNoTracking().FirstOrDefaultAsync();
        // The stored mode is passed through TimeDisplayModes.Normalize, which also receives null
        // when no row exists.
        return Ok(new { mode = TimeDisplayModes.Normalize(s?.Mode) });
    }
    [HttpGet("settings/bug-reports")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetBugReports()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.BugReportSettings.AsNoTracking().FirstOrDefaultAsync();
        // A missing row counts as enabled, so bug reporting stays on until an admin saves a value.
        return Ok(new { enabled = s?.IsEnabled ?? true });
    }

    [HttpPost("settings/bug-reports")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> SetBugReports([FromBody] BugReportRequest req)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.BugReportSettings.FirstOrDefaultAsync();
        if (s == null)
        {
            db.BugReportSettings.Add(new BugReportSettings { IsEnabled = req.Enabled, UpdatedAtUtc = DateTime.UtcNow });
        }
        else
        {
            s.IsEnabled = req.Enabled;
            s.UpdatedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync();
        return Ok();
    }

    // ── Users ────────────────────────────────────────────────────────────────

    [HttpPost("users")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CreateUser([FromBody] CreateUserRequest req)
    {
        // Both values are checked before trimming, so whitespace-only input is refused here and
        // never reaches the uniqueness checks.
        if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
            return BadRequest(new { error = "Username and password are required." });

        // As on the Add User page, the email is required and unique, and both are checked trimmed.
        var username = req.Username.Trim();
        var email = req.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
            return BadRequest(new { error = "Email is required." });

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The uniqueness checks compare the trimmed values with the database's own equality, so
        // case handling follows the column collation.
        if (await db.AppUsers.AnyAsync(u => u.Username == username))
            return Conflict(new { error = "Username already exists." });
        if (await db.AppUsers.AnyAsync(u => u.Email == email))
            return Conflict(new { error = "Email already exists." });

        // A null Role becomes Viewer, and any other value is stored trimmed; the password is
        // stored only as the hash from PasswordService.
        var user = new AppUser
        {
            Username = username,
            Email = email,
            PasswordHash = PasswordService.HashPassword(req.Password),
            Role = req.Role?.Trim() ?? "Viewer",
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
        db.AppUsers.Add(user);
        await db.SaveChangesAsync();
        // UserId holds the key generated on insert once SaveChangesAsync has run.
        return Ok(new { id = user.UserId });
    }

    [HttpDelete("users/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteUser(int id)
    {
        var currentUserIdClaim = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // The caller's id claim is compared as text with the route id, so an admin whose claim is
        // "7" cannot delete user 7; a missing claim never matches.
        if (currentUserIdClaim == id.ToString())
            return BadRequest(new { error = "Cannot delete your own account." });

        await using var db = await _dbFactory.CreateDbContextAsync();
        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.UserId == id);
        if (user == null)
            return NotFound(new { error = "User not found." });

        db.AppUsers.Remove(user);
        await db.SaveChangesAsync();
        return Ok();
    }

    [HttpPost("users/change-password")]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest req)
    {
        // The caller is identified only by the NameIdentifier claim, and a request without that
        // claim gets 401.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (userId == null)
            return Unauthorized();

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The claim must hold the numeric UserId, because int.Parse throws on any other text.
        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.UserId == int.Parse(userId));
        if (user == null)
            return NotFound(new { error = "User not found." });

        // As on the My Security page, a blank new password is refused.
        if (string.IsNullOrWhiteSpace(req.NewPassword))
            return BadRequest(new { error = "New password is required." });
        // The blank-password check runs first, so a blank request is refused without the current
        // password being verified.
        if (!PasswordService.VerifyPassword(req.CurrentPassword, user.PasswordHash))
            return BadRequest(new { error = "Current password is incorrect." });

        user.PasswordHash = PasswordService.HashPassword(req.NewPassword);
        await db.SaveChangesAsync();
        return Ok();
    }
    // ── Sensor library ───────────────────────────────────────────────
    [HttpGet("sensor-library")]
    public async Task<IActionResult> GetSensorLibrary()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only enabled types are listed, ordered by category and then by name; Include loads the
        // channels with them so the projection below can read them.
        var types = await db.SensorTypes.AsNoTracking()
            .Include(t => t.Channels)
            .Where(t => t.IsEnabled)
            .OrderBy(t => t.Category).ThenBy(t => t.Name)
            .ToListAsync();

        return Ok(types.Select(t => new
        {
            t.SensorTypeId,
            t.Category,
            t.Name,
            t.Description,
            t.DefaultPollSeconds,
            Channels = t.Channels.Select(c => new
            {
                c.ChannelKey,
                c.DisplayName,
                c.DataType,
                c.Unit
            })
        }));
    }

    [HttpGet("about")]
    public IActionResult GetAbout()
    {
        // The version comes from the assembly metadata, and "3.0.0" is used when the assembly
        // carries none.
        var version = typeof(MobileController).Assembly.GetName().Version?.ToString() ?? "3.0.0";
        return Ok(new
        {
            name = "A-HAP",
            version,
            description = "Home Automation Platform",
            builtAtUtc = DateTime.UtcNow.ToString("o")
        });
    }

    /// <summary>
    /// roleName falls back to DeviceName when no Role is loaded, and a null firmware version or
    /// board variant becomes an empty string; lastSeen uses the round-trip "o" format.
    /// </summary>
    private static object MapBoard(BoardDevice b) => new
    {
        b.BoardId, b.RoleId, roleName = b.Role?.Name ?? b.DeviceName, b.DeviceName, b.IpAddress, isOnline = b.IsOnline,
        lastSeen = b.LastSeen.ToString("o"), firmwareVersion = b.FirmwareVersion ?? string.Empty,
        pendingFirmwareBuild = b.PendingFirmwareBuild, lastSuccessfulBuildId = b.LastSuccessfulBuildId,
        boardType = b.BoardVariant?.Name ?? string.Empty,
        boardVariantId = b.BoardVariantId
    };

    /// <summary>
    /// includeLog lets a caller leave the log text out, and in that case the field is an empty
    /// string rather than null; missing start or end times stay null.
    /// </summary>
    private static object MapBuild(EspFirmwareBuild b, bool includeLog) => new
    {
        b.EspFirmwareBuildId, b.BoardId, b.Status, b.Trigger, b.TriggerDescription,
        buildLog = includeLog ? b.BuildLog : string.Empty,
        b.CompiledBinBytes, b.PushedToIpAddress,
        queuedAtUtc = b.QueuedAtUtc.ToString("o"),
        startedAtUtc = b.StartedAtUtc?.ToString("o"),
        completedAtUtc = b.CompletedAtUtc?.ToString("o"),
        totalSeconds = b.TotalSeconds
    };

    // ── Sensor helper methods ─────────────────

    private static string NormalizeOperator(string op)
    {
        // Symbol and word spellings map to one canonical name, so "=" and "==" both give "Equals"
        // and ">=" gives "GreaterThanOrEqual". Matching is case-sensitive, so "equals" passes
        // through unchanged. Null or blank input gives "Equals", and any other string is returned
        // as it came in.
        return op switch
        {
            "==" or "Equal" or "Equals" or "=" => "Equals",
            "!=" or "NotEqual" or "NotEquals" => "NotEquals",
            "GreaterThan" or ">" => "GreaterThan",
            "LessThan" or "<" => "LessThan",
            ">=" or "GreaterThanOrEqual" => "GreaterThanOrEqual",
            "<=" or "LessThanOrEqual" => "LessThanOrEqual",
            "Between" => "Between",
            _ => string.IsNullOrWhiteSpace(op) ? "Equals" : op
        };
    }

    private static async Task<List<object>> MapSensorsAsync(AppDbContext db, IEnumerable<Sensor> sensors)
    {
        // The sequence is turned into a list once so it is enumerated a single time, both for
        // collecting channel ids and for mapping.
        var sensorList = sensors.ToList();
        var channelIds = sensorList.SelectMany(s => s.Channels).Select(c => c.SensorChannelId).ToList();
        // One batched lookup covers every channel of every sensor, and the result is keyed by
        // SensorChannelId for the per-channel lookups in MapSensor.
        var latestValues = await SensorRuleConditionEvaluator.LoadLatestValuesAsync(db, channelIds);
        return sensorList.Select(s => MapSensor(s, latestValues)).ToList();
    }

    /// <summary>
    /// The role fields are null when the board is not loaded, and sensorType is null when no type
    /// is loaded.
    /// </summary>
    private static object MapSensor(Sensor s, IReadOnlyDictionary<int, SensorReadingValue> latestValues) => new
    {
        s.SensorId, s.BoardId, roleId = s.Board?.RoleId, roleName = s.Board?.Role?.Name ?? s.Board?.DeviceName,
        s.LocalSensorNo, aliasName = s.AliasName, description = s.Description ?? string.Empty,
        isEnabled = s.IsEnabled, pollIntervalSeconds = s.PollIntervalSeconds, retentionDays = s.RetentionDays,
        lastReadingAtUtc = s.LastReadingAtUtc?.ToString("o"),
        sensorType = s.SensorType == null ? null : new { s.SensorType.Name, s.SensorType.Category },
        channels = s.Channels.Select(c =>
        {
            // A channel with no reading leaves latestValue null, so its numeric and boolean fields
            // are null, its text and payload are empty strings, and its timestamp falls back to
            // the sensor's LastReadingAtUtc.
            latestValues.TryGetValue(c.SensorChannelId, out var latestValue);
            return new
            {
                c.SensorChannelId,
                c.ChannelKey,
                c.DisplayName,
                c.DataType,
                c.Unit,
                isEnabled = c.IsEnabled,
                latestNumericValue = latestValue?.NumericValue,
                latestBooleanValue = latestValue?.BooleanValue,
                latestTextValue = latestValue?.TextValue ?? string.Empty,
                latestRawPayload = latestValue?.SensorReadingPacket?.RawPayloadJson ?? string.Empty,
                latestReadingAtUtc = latestValue?.CapturedAtUtc.ToString("o") ?? s.LastReadingAtUtc?.ToString("o")
            };
        })
    };

    private static readonly TimeSpan ListCacheDuration = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan WidgetCacheDuration = TimeSpan.FromSeconds(30);
}
