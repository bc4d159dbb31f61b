/*
 * Serves the mobile API's cookie sign-in and sign-out, create/read/update/delete for dashboard
 * widget settings, and reads of boards, board variants and firmware builds, plus queuing a manual
 * firmware build. Each action opens its own AppDbContext from the factory and disposes it when the
 * action returns, so no context is shared between requests. Login is the only anonymous route: the
 * cookie it issues is what lets later calls pass the class-level [Authorize], and its role claim
 * gates the Admin-only writes. Pages of the board list are cached in memory per paging window, so
 * board changes made after a page is cached are not seen until that entry expires.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.Security.Claims;

namespace EvdeLia.Controllers
{
    [ApiController]
    [Route("api/mobile")]
    [Authorize]
    public partial class MobileController : ControllerBase
    {
        /// <summary>
        /// Factories are held rather than contexts so that every action can create and dispose a
        /// short-lived context of its own.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext>   _dbFactory;
        private readonly IDbContextFactory<MediaDbContext> _mediaDbFactory;
        private readonly ILogger<MobileController>         _logger;
        private readonly MqttBrokerService                 _mqttBroker;
        private readonly FirmwareBuildService              _firmwareBuildService;
        private readonly WeatherStationService             _weatherStation;
        /// <summary>
        /// Holds the board list pages built by GetBoards, keyed by their normalized skip and take.
        /// </summary>
        private readonly IMemoryCache                      _cache;

        public MobileController(
            IDbContextFactory<AppDbContext>   dbFactory,
            IDbContextFactory<MediaDbContext> mediaDbFactory,
            ILogger<MobileController>         logger,
            MqttBrokerService                 mqttBroker,
            FirmwareBuildService              firmwareBuildService,
            WeatherStationService             weatherStation,
            IMemoryCache                      cache)
        {
            _dbFactory            = dbFactory;
            _mediaDbFactory       = mediaDbFactory;
            _logger               = logger;
            _mqttBroker           = mqttBroker;
            _firmwareBuildService = firmwareBuildService;
            _weatherStation       = weatherStation;
            _cache                = cache;
        }

        /// <summary>
        /// Negative skip becomes 0 and take is forced into 1..maxTake. For example, skip -5 and
        /// take 500 give (0, 200), and take 0 gives 1.
        /// </summary>
        private static (int skip, int take) NormalizePaging(int skip, int take, int maxTake = 200)
            => (Math.Max(0, skip), Math.Clamp(take, 1, maxTake));

        // ==================== MOBILE AUTHENTICATION ====================
        [HttpPost("login")]
        [AllowAnonymous]
        public async Task<IActionResult> Login([FromBody] MobileLoginRequest req)
        {
            // Blank or whitespace-only credentials are refused before any database work is done.
            if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
                return BadRequest(new { message = "Username and password are required." });

            using var db = await _dbFactory.CreateDbContextAsync();

            // The single input field matches either Username or Email. Inactive users are treated
            // as not found and get the same message as a wrong password, so a caller cannot tell
            // which check failed.
            var user = await db.AppUsers.FirstOrDefaultAsync(u =>
                u.IsActive && (u.Username == req.Username || u.Email == req.Username));

            if (user == null)
                return Unauthorized(new { message = "Incorrect username or password." });

            // Check if account is locked
            if (user.LockoutEndUtc.HasValue && user.LockoutEndUtc.Value > DateTime.UtcNow)
                return Unauthorized(new { message = "Account is temporarily locked. Please try again later." });

            // Verify password
            if (!PasswordService.VerifyPassword(req.Password, user.PasswordHash))
            {
                // Each wrong password adds one, and the fifth failure locks the account for 15
                // minutes. The counter is not reset when the lock is set, so after the lock
                // expires one more failure (6 >= 5) locks it again at once.
                user.FailedLoginAttempts++;
                if (user.FailedLoginAttempts >= 5)
                    user.LockoutEndUtc = DateTime.UtcNow.AddMinutes(15);
                // Saved before returning so that the failure count and lockout persist across
                // requests.
                await db.SaveChangesAsync();
                return Unauthorized(new { message = "Incorrect username or password." });
            }

            // Reset failed attempts
            user.FailedLoginAttempts = 0;
            // Reached only with a correct password and no active lock. It also clears a lockout
            // time that has already passed.
            user.LockoutEndUtc = null;
            await db.SaveChangesAsync();

            // Create claims and sign in
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()),
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.Email, user.Email),
                new Claim(ClaimTypes.Role, user.Role)
            };

            // Building the identity with the cookie scheme name makes it authenticated, and its
            // Role claim is what the Admin-only actions check.
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var principal = new ClaimsPrincipal(identity);

            // Without RememberMe the cookie is non-persistent and ends with the browser session.
            // AllowRefresh lets the cookie handler renew it.
            var authProperties = new AuthenticationProperties
            {
                IsPersistent = req.RememberMe,
                AllowRefresh = true
            };

            // With RememberMe the ticket gets a fixed 7-day expiry. Otherwise no expiry is set
            // here, and the lifetime comes from the cookie handler's own settings.
            if (req.RememberMe)
                authProperties.ExpiresUtc = DateTimeOffset.UtcNow.AddDays(7);

            // Writes the authentication cookie to the response. The JSON body below tells the app
            // who signed in.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal, authProperties);

            return Ok(new { message = "Login successful.", username = user.Username, role = user.Role });
        }

        [HttpPost("logout")]
        public async Task<IActionResult> Logout()
        {
            // Clears the authentication cookie. Only a caller who is already signed in can reach
            // this, because of the class-level [Authorize].
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Ok(new { message = "Logged out." });
        }

        // ==================== DASHBOARD ====================
        [HttpGet("dashboard-widgets")]
        public async Task<IActionResult> GetDashboardWidgets()
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            
            // Read-only query without tracking. Sensor and Channel are included so their names and
            // units can be flattened into each item.
            var widgets = await db.DashboardWidgetConfigs
                .AsNoTracking()
                .Include(w => w.Sensor)
                .Include(w => w.Channel)
                .OrderBy(w => w.SortOrder)
                .ToListAsync();

            // A missing sensor or channel produces empty strings instead of a null dereference, so
            // one broken reference does not fail the whole list.
            return Ok(widgets.Select(w => new
            {
                w.DashboardWidgetConfigId,
                w.WidgetType,
                w.SensorId,
                w.SensorChannelId,
                w.Title,
                w.Hours,
                w.SortOrder,
                w.AccentColor,
                w.WarnThreshold,
                w.CriticalThreshold,
                w.HigherIsWorse,
                SensorName = w.Sensor?.AliasName ?? string.Empty,
                SensorChannelKey = w.Channel?.ChannelKey ?? string.Empty,
                SensorChannelName = w.Channel?.DisplayName ?? string.Empty,
                SensorChannelUnit = w.Channel?.Unit ?? string.Empty
            }));
        }

        [HttpPost("dashboard-widgets")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> CreateDashboardWidget([FromBody] CreateDashboardWidgetRequest req)
        {
            // A title that is blank after trimming is refused. The title is stored trimmed.
            if (string.IsNullOrWhiteSpace(req.Title))
                return BadRequest(new { message = "Widget title is required." });

            using var db = await _dbFactory.CreateDbContextAsync();

            // Verify sensor channel exists
            var channel = await db.SensorChannels
                .FirstOrDefaultAsync(c => c.SensorChannelId == req.SensorChannelId);
            // The channel id must refer to an existing row before anything is added.
            if (channel == null)
                return BadRequest(new { message = "Sensor channel not found." });

            // Defaults: a null WidgetType becomes "LineChart" (an empty string is kept), Hours of
            // zero or less becomes 24 (so -3 gives 24), and a blank AccentColor becomes the fixed
            // blue.
            var widget = new DashboardWidgetConfig
            {
                WidgetType = req.WidgetType ?? "LineChart",
                SensorId = req.SensorId,
                SensorChannelId = req.SensorChannelId,
                Title = req.Title.Trim(),
                Hours = req.Hours > 0 ? req.Hours : 24,
                SortOrder = req.SortOrder,
                AccentColor = string.IsNullOrWhiteSpace(req.AccentColor) ? "#0d6efd" : req.AccentColor,
                WarnThreshold = req.WarnThreshold,
                CriticalThreshold = req.CriticalThreshold,
                HigherIsWorse = req.HigherIsWorse,
                CreatedAtUtc = DateTime.UtcNow
            };

            db.DashboardWidgetConfigs.Add(widget);
            // The id returned on the next line is read from the entity after this save.
            await db.SaveChangesAsync();

            return Ok(new { widget.DashboardWidgetConfigId, message = "Widget created successfully." });
        }

        [HttpPut("dashboard-widgets/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> UpdateDashboardWidget(int id, [FromBody] UpdateDashboardWidgetRequest req)
        {
            using var db = await _dbFactory.CreateDbContextAsync();

            var widget = await db.DashboardWidgetConfigs
                .FirstOrDefaultAsync(w => w.DashboardWidgetConfigId == id);
            if (widget == null)
                return NotFound(new { message = "Widget not found." });

            // This is a partial update in which each field changes only when supplied. Blank Title
            // or AccentColor keeps the old value, and null thresholds mean "unchanged", so a
            // threshold cannot be cleared through this request.
            if (!string.IsNullOrWhiteSpace(req.Title))
                widget.Title = req.Title.Trim();
            if (req.WidgetType != null)
                widget.WidgetType = req.WidgetType;
            if (req.SensorId.HasValue)
                widget.SensorId = req.SensorId.Value;
            if (req.SensorChannelId.HasValue)
            {
                // The channel is checked only when it is being changed. Returning here disposes
                // the context unsaved, so fields already assigned above are discarded as well.
                var channel = await db.SensorChannels
                    .FirstOrDefaultAsync(c => c.SensorChannelId == req.SensorChannelId.Value);
                if (channel == null)
                    return BadRequest(new { message = "Sensor channel not found." });
                widget.SensorChannelId = req.SensorChannelId.Value;
            }
            // Unlike create, no 24-hour default is applied here, so a supplied 0 or negative value
            // is stored as given.
            if (req.Hours.HasValue)
                widget.Hours = req.Hours.Value;
            if (req.SortOrder.HasValue)
                widget.SortOrder = req.SortOrder.Value;
            if (!string.IsNullOrWhiteSpace(req.AccentColor))
                widget.AccentColor = req.AccentColor;
            if (req.WarnThreshold.HasValue)
                widget.WarnThreshold = req.WarnThreshold;
            if (req.CriticalThreshold.HasValue)
                widget.CriticalThreshold = req.CriticalThreshold;
            if (req.HigherIsWorse.HasValue)
                widget.HigherIsWorse = req.HigherIsWorse.Value;

            await db.SaveChangesAsync();
            return Ok(new { message = "Widget updated successfully." });
        }

        [HttpDelete("dashboard-widgets/{id:int}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteDashboardWidget(int id)
        {
            using var db = await _dbFactory.CreateDbContextAsync();

            var widget = await db.DashboardWidgetConfigs
                .FirstOrDefaultAsync(w => w.DashboardWidgetConfigId == id);
            // An unknown id returns 404 and deletes nothing.
            if (widget == null)
                return NotFound(new { message = "Widget not found." });

            db.DashboardWidgetConfigs.Remove(widget);
            await db.SaveChangesAsync();

            // Success returns an empty 200 body, unlike the create and update actions.
            return Ok();
        }

        // ==================== BOARDS ====================
        [HttpGet("boards")]
        public async Task<IActionResult> GetBoards([FromQuery] int skip = 0, [FromQuery] int take = 100)
        {
            (skip, take) = NormalizePaging(skip, take);
            // The key uses the normalized values, so skip=-1 and skip=0 share one entry, as do
            // take=500 and take=200.
            string cacheKey = $"mobile:boards:{skip}:{take}";

            // A cache hit returns without opening a database context.
            if (_cache.TryGetValue(cacheKey, out object? cachedResult))
                return Ok(cachedResult);

            using var db = await _dbFactory.CreateDbContextAsync();

            // The page is ordered by RoleId, and Role and BoardVariant are included for MapBoard.
            var boards = await db.BoardDevices
                .AsNoTracking()
                .Include(b => b.Role)
                .Include(b => b.BoardVariant)
                .OrderBy(b => b.RoleId)
                .Skip(skip)
                .Take(take)
                .ToListAsync();

            // Materialized with ToList so that the cached value is a finished list rather than a
            // query run again on each hit.
            var result = boards.Select(b => MapBoard(b)).ToList();
            _cache.Set(cacheKey, result, ListCacheDuration);

            return Ok(result);
        }

        [HttpGet("boards/{id:int}")]
        public async Task<IActionResult> GetBoard(int id)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            // Bypasses the list cache, so a single board always reflects the current database row.
            var board = await db.BoardDevices
                .AsNoTracking()
                .Include(b => b.Role)
                .Include(b => b.BoardVariant)
                .FirstOrDefaultAsync(b => b.BoardId == id);
            if (board == null) return NotFound(new { message = "Board not found." });
            return Ok(MapBoard(board));
        }

        [HttpGet("board-variants")]
        public async Task<IActionResult> GetBoardVariants()
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            // Only enabled variants are returned, ordered by SortOrder.
            var variants = await db.BoardVariants
                .AsNoTracking()
                .Where(v => v.IsEnabled)
                .OrderBy(v => v.SortOrder)
                .ToListAsync();

            return Ok(variants.Select(v => new
            {
                v.BoardVariantId,
                v.Name,
                v.Description,
                v.Fqbn,
                v.HasWifi,
                v.HasBluetooth,
                v.HasCamera,
                v.HasPsram,
                v.WifiIncompatible,
                v.CompatibilityNote,
            }));
        }

        [HttpGet("boards/{boardId:int}/firmware-builds")]
        public async Task<IActionResult> GetFirmwareBuilds(int boardId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            // Returns the 20 most recently queued builds, newest first. An unknown boardId gives
            // an empty list rather than 404.
            var builds = await db.EspFirmwareBuilds
                .AsNoTracking()
                .Where(b => b.BoardId == boardId)
                .OrderByDescending(b => b.QueuedAtUtc)
                .Take(20)
                .ToListAsync();
            // MapBuild gets false here and true in the single-build endpoint below.
            return Ok(builds.Select(b => MapBuild(b, false)));
        }

        [HttpGet("firmware-builds/{buildId:int}")]
        public async Task<IActionResult> GetFirmwareBuild(int buildId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var build = await db.EspFirmwareBuilds.AsNoTracking()
                .FirstOrDefaultAsync(b => b.EspFirmwareBuildId == buildId);
            if (build == null) return NotFound(new { message = "Build not found." });
            // A missing build id returns 404. Otherwise the build is mapped with the flag set to
            // true.
            return Ok(MapBuild(build, true));
        }

        [HttpPost("boards/{boardId:int}/firmware-builds")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> TriggerFirmwareBuild(int boardId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var board = await db.BoardDevices.FirstOrDefaultAsync(b => b.BoardId == boardId);
            if (board == null) return NotFound(new { message = "Board not found." });
            // The board's PendingFirmwareBuild flag blocks a second queue request while one is in
            // progress.
            if (board.PendingFirmwareBuild)
                return BadRequest(new { message = "A firmware build is already in progress for this board." });
            // The queuing service is given the board id with "ManualSync" and a description, and
            // the build id it returns is passed back to the app.
            var buildId = await _firmwareBuildService.QueueBuildAsync(boardId, "ManualSync", "Manual sync from mobile app");
            return Ok(new { buildId, message = "Firmware build queued." });
        }
    }
}
