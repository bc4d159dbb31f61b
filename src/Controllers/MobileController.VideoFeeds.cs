/*
 * Serves the mobile API's trigger-rule edits and deletes, video feed listing and control,
 * recorded-frame browsing and cleanup, and email settings. Every action opens its own short-lived
 * context from a factory: `_dbFactory` for rules, feeds, boards and settings, and
 * `_mediaDbFactory` for recorded frames. Feed changes that affect the flash LED or recording are
 * saved first, and then the board's outputs are published through `_mqttBroker` without awaiting
 * the publish. Feed lists are cached in `_cache` per role and page, so a repeated request within
 * `ListCacheDuration` skips the database.
 */
using System.Linq.Expressions;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace EvdeLia.Controllers;

public partial class MobileController : ControllerBase
{
    /// <summary>
    /// This is a partial update: null or blank fields keep their stored values. A non-empty
    /// condition list replaces every existing condition, while an absent or empty list leaves the
    /// conditions untouched.
    /// </summary>
    [HttpPut("trigger-rules/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateOutputTriggerRule(int id, [FromBody] UpdateOutputTriggerRuleRequest req)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Conditions are loaded with the rule so that RemoveRange below can mark them deleted in
        // this same context.
        var rule = await db.OutputSensorTriggerRules.Include(r => r.Conditions).FirstOrDefaultAsync(r => r.OutputSensorTriggerRuleId == id);
        if (rule == null) return NotFound(new { message = "Trigger rule not found." });

        // A whitespace-only name is ignored rather than clearing the name.
        if (!string.IsNullOrWhiteSpace(req.Name))       rule.Name        = req.Name.Trim();
        if (req.MatchMode != null)                       rule.MatchMode   = req.MatchMode;
        if (req.Action != null)                          rule.Action      = req.Action;
        if (req.TriggerMode != null)                     rule.TriggerMode = req.TriggerMode;
        if (req.CooldownSeconds.HasValue)                rule.CooldownSeconds = req.CooldownSeconds.Value;
        if (req.IsEnabled.HasValue)                      rule.IsEnabled    = req.IsEnabled.Value;

        if (req.Conditions != null && req.Conditions.Any())
        {
            // Validation happens before SaveChangesAsync, so an unknown channel returns 400 and
            // even the field edits above are discarded. Example: channels 3, 3, 7 with only 3
            // stored give distinct [3, 7], existing [3], missing [7], and the message "Sensor
            // channels not found: 7".
            var channelIds = req.Conditions.Select(c => c.SensorChannelId).Distinct().ToList();
            var existing   = await db.SensorChannels.Where(c => channelIds.Contains(c.SensorChannelId)).Select(c => c.SensorChannelId).ToListAsync();
            var missing    = channelIds.Except(existing).ToList();
            if (missing.Any()) return BadRequest(new { message = "Sensor channels not found: " + string.Join(", ", missing) });

            // The removal of old conditions and the insertion of new ones are committed together
            // by the single SaveChangesAsync below.
            db.OutputSensorTriggerConditions.RemoveRange(rule.Conditions);
            // The operator goes through NormalizeOperator, while SortOrder is copied from the
            // request as given rather than taken from the list position.
            var newConditions = req.Conditions.Select((c, idx) => new OutputSensorTriggerCondition
            {
                OutputSensorTriggerRuleId = rule.OutputSensorTriggerRuleId,
                SensorChannelId     = c.SensorChannelId,
                Operator            = NormalizeOperator(c.Operator),
                NumericValue        = c.NumericValue,
                SecondNumericValue  = c.SecondNumericValue,
                BooleanValue        = c.BooleanValue,
                TextValue           = c.TextValue,
                SortOrder           = c.SortOrder
            }).ToList();
            db.OutputSensorTriggerConditions.AddRange(newConditions);
        }

        await db.SaveChangesAsync();
        return Ok(new { message = "Trigger rule updated successfully." });
    }

    [HttpDelete("trigger-rules/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteOutputTriggerRule(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The rule is tracked without its conditions; a missing id returns 404 and success returns
        // an empty 200.
        var rule = await db.OutputSensorTriggerRules.FirstOrDefaultAsync(r => r.OutputSensorTriggerRuleId == id);
        if (rule == null) return NotFound(new { message = "Trigger rule not found." });

        db.OutputSensorTriggerRules.Remove(rule);
        await db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// NormalizePaging is given 200 as its cap. The cache key then uses the normalized values, with
    /// an empty segment for a null role. Example: no role, skip 0, take 100 gives
    /// "mobile:video-feeds::0:100".
    /// </summary>
    [HttpGet("video-feeds")]
    public async Task<IActionResult> GetVideoFeeds([FromQuery] int? roleId, [FromQuery] int skip = 0, [FromQuery] int take = 100)
    {
        (skip, take) = NormalizePaging(skip, take, 200);
        string cacheKey = $"mobile:video-feeds:{roleId}:{skip}:{take}";
        // A hit returns the earlier list as stored, so feed or board edits may not show until the
        // entry expires.
        if (_cache.TryGetValue(cacheKey, out object? cached))
            return Ok(cached);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var query = db.VideoFeeds.AsNoTracking().AsQueryable();
        if (roleId.HasValue) query = query.Where(v => v.RoleId == roleId.Value);

        // Sorting happens before Skip and Take, so each page is cut from the list ordered by role
        // and then by SortOrder.
        var feeds = await query
            .OrderBy(v => v.RoleId).ThenBy(v => v.SortOrder)
            .Skip(skip).Take(take)
            .ToListAsync();

        // Boards for every role on the page are fetched in one query instead of one query per
        // feed.
        var feedRoleIds = feeds.Select(f => f.RoleId).Distinct().ToList();
        var boardDevices = await db.BoardDevices.AsNoTracking().Where(b => feedRoleIds.Contains(b.RoleId)).ToListAsync();

        var resolved = feeds.Select(f =>
        {
            // If several boards share a role, the first one in the loaded list is used.
            var board = boardDevices.FirstOrDefault(b => b.RoleId == f.RoleId);
            // URLs are built from the board only when AutoBuildUrls is set and the board has an
            // IpAddress. Otherwise the stored StreamUrl and SnapshotUrl are returned as they are,
            // null included.
            return new
            {
                f.VideoFeedId, f.RoleId, f.Name, f.IsEnabled, f.FeedType,
                f.StreamPort, f.StreamPath, f.SnapshotPort, f.SnapshotPath,
                f.UseProxy,
                FlashLedEnabled      = f.FlashLedEnabled,
                FlashLedManualState  = f.FlashLedManualState,
                FlashLedActiveDuringCapture = f.FlashLedActiveDuringCapture,
                FlashLedGpioPin       = f.FlashLedGpioPin,
                RecordingEnabled     = f.RecordingEnabled,
                StreamUrl    = f.AutoBuildUrls && board?.IpAddress != null ? VideoFeedUrlBuilder.BuildStreamUrl(f, board)    : f.StreamUrl,
                SnapshotUrl  = f.AutoBuildUrls && board?.IpAddress != null ? VideoFeedUrlBuilder.BuildSnapshotUrl(f, board) : f.SnapshotUrl
            };
        }).ToList();

        // The projected list itself is cached, so later hits return exactly this shape.
        _cache.Set(cacheKey, resolved, ListCacheDuration);
        return Ok(resolved);
    }

    [HttpPost("video-feeds/{id:int}/flash")]
    public async Task<IActionResult> ToggleFlashLed(int id, [FromBody] FlashRequest req)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var f = await db.VideoFeeds.FirstOrDefaultAsync(v => v.VideoFeedId == id);
        if (f == null) return NotFound(new { message = "Feed not found." });
        // The state is saved before publishing so that the outputs sent to the board include the
        // new value.
        f.FlashLedManualState = req.State;
        f.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        // As the output toggle: the board gets its outputs, the flash LED pin among them, again.
        _ = _mqttBroker.PublishOutputsForBoardAsync(f.RoleId);
        return Ok();
    }

    [HttpPost("video-feeds/{id:int}/recording")]
    public async Task<IActionResult> ToggleRecording(int id, [FromBody] RecordingRequest req)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var f = await db.VideoFeeds.FirstOrDefaultAsync(v => v.VideoFeedId == id);
        if (f == null) return NotFound(new { message = "Feed not found." });
        f.RecordingEnabled = req.Enabled;
        f.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        // The publish is not awaited, so the response follows the save and publish errors never
        // reach the caller.
        _ = _mqttBroker.PublishOutputsForBoardAsync(f.RoleId);
        return Ok();
    }

    [HttpPost("video-feeds/{id:int}/capture")]
    public async Task<IActionResult> CaptureSnapshot(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var f = await db.VideoFeeds.FirstOrDefaultAsync(v => v.VideoFeedId == id);
        if (f == null) return NotFound(new { message = "Feed not found." });

        // Without flash enabled, the endpoint changes nothing and just returns the message.
        if (f.FlashLedEnabled)
        {
            // The flash window lasts the warmup plus 2000 ms. Example: a warmup of 500 keeps the
            // flash active until 2500 ms from now.
            f.FlashLedCaptureUntilUtc = DateTime.UtcNow.AddMilliseconds(f.FlashWarmupMilliseconds + 2000);
            f.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            // The first publish switches the flash on. The delayed one runs at warmup + 2100 ms,
            // 100 ms after the window ends; with a warmup of 500 that is 2600 ms against 2500.
            _ = _mqttBroker.PublishOutputsForBoardAsync(f.RoleId);
            // Published again once the window is over, so MQTT boards switch the flash off.
            _ = Task.Delay(f.FlashWarmupMilliseconds + 2100).ContinueWith(_ => _mqttBroker.PublishOutputsForBoardAsync(f.RoleId));
        }

        return Ok(new { message = "Snapshot capture triggered." });
    }

    /// <summary>
    /// Frames come newest first and are projected to VideoRecordingDto inside the query, so only
    /// those columns are read.
    /// </summary>
    [HttpGet("video-feeds/{videoFeedId:int}/recordings")]
    public async Task<IActionResult> GetRecordingsByFeed(int videoFeedId, [FromQuery] int skip = 0, [FromQuery] int take = 50)
    {
        await using var mediaDb = await _mediaDbFactory.CreateDbContextAsync();
        var recordings = await mediaDb.VideoRecordingFrames.AsNoTracking().Where(r => r.VideoFeedId == videoFeedId)
            .OrderByDescending(r => r.CapturedAtUtc).Skip(skip).Take(take)
            .Select(r => new VideoRecordingDto
            {
                VideoRecordingFrameId = r.VideoRecordingFrameId, VideoFeedId = r.VideoFeedId,
                RoleId = r.RoleId, FeedName = r.FeedName, FrameType = r.FrameType,
                CapturedAtUtc = r.CapturedAtUtc, RelativePath = r.RelativePath,
                ContentType = r.ContentType, SizeBytes = r.SizeBytes, IsSuccess = r.IsSuccess
            }).ToListAsync();
        return Ok(recordings);
    }

    [HttpGet("video-recordings")]
    public async Task<IActionResult> GetRecordings([FromQuery] int? roleId, [FromQuery] int skip = 0, [FromQuery] int take = 50)
    {
        await using var mediaDb = await _mediaDbFactory.CreateDbContextAsync();
        // The same newest-first projection is used across all feeds, optionally narrowed to one
        // role.
        var query = mediaDb.VideoRecordingFrames.AsNoTracking().AsQueryable();
        if (roleId.HasValue) query = query.Where(r => r.RoleId == roleId.Value);
        var recordings = await query.OrderByDescending(r => r.CapturedAtUtc).Skip(skip).Take(take)
            .Select(r => new VideoRecordingDto
            {
                VideoRecordingFrameId = r.VideoRecordingFrameId, VideoFeedId = r.VideoFeedId,
                RoleId = r.RoleId, FeedName = r.FeedName, FrameType = r.FrameType,
                CapturedAtUtc = r.CapturedAtUtc, RelativePath = r.RelativePath,
                ContentType = r.ContentType, SizeBytes = r.SizeBytes, IsSuccess = r.IsSuccess
            }).ToListAsync();
        return Ok(recordings);
    }

    [HttpDelete("video-recordings/{recordingId:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteRecording(int recordingId)
    {
        await using var mediaDb = await _mediaDbFactory.CreateDbContextAsync();
        // The row is tracked so Remove below can delete it.
        var recording = await mediaDb.VideoRecordingFrames.FirstOrDefaultAsync(r => r.VideoRecordingFrameId == recordingId);
        if (recording == null) return NotFound(new { message = "Recording not found." });
        // Deleting the file is best-effort: any exception is logged as a warning and the database
        // row is still removed.
        try
        {
            // A blank path or a file that no longer exists skips the file step without error.
            if (!string.IsNullOrWhiteSpace(recording.FilePath) && System.IO.File.Exists(recording.FilePath))
                System.IO.File.Delete(recording.FilePath);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete recording file: {FilePath}", recording.FilePath); }

        mediaDb.VideoRecordingFrames.Remove(recording);
        await mediaDb.SaveChangesAsync();
        return Ok(new { message = "Recording deleted successfully." });
    }

    [HttpDelete("video-feeds/{videoFeedId:int}/recordings")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteRecordingsOlderThan(int videoFeedId, [FromQuery] int daysOld = 30)
    {
        await using var mediaDb = await _mediaDbFactory.CreateDbContextAsync();
        // The cutoff is the current UTC time minus daysOld days. Example: 30 selects frames
        // captured more than 30 days before the request.
        var cutoffDate = DateTime.UtcNow.AddDays(-daysOld);
        var recordings = await mediaDb.VideoRecordingFrames
            .Where(r => r.VideoFeedId == videoFeedId && r.CapturedAtUtc < cutoffDate)
            .ToListAsync();

        int deletedCount = 0;
        long freedBytes = 0;

        foreach (var recording in recordings)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(recording.FilePath) && System.IO.File.Exists(recording.FilePath))
                {
                    // The size is read before the delete, so freedBytes counts only files that
                    // existed on disk.
                    var fileInfo = new System.IO.FileInfo(recording.FilePath);
                    freedBytes += fileInfo.Length;
                    System.IO.File.Delete(recording.FilePath);
                }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete recording file: {FilePath}", recording.FilePath); }
            // The row is removed even if its file could not be deleted, and all removals are saved
            // in one call below.
            mediaDb.VideoRecordingFrames.Remove(recording);
            deletedCount++;
        }
        // When nothing matched, no save happens and the response reports 0 recordings and 0 bytes.
        if (deletedCount > 0) await mediaDb.SaveChangesAsync();
        return Ok(new { deletedCount, freedBytes, message = $"Deleted {deletedCount} recordings, freed {freedBytes} bytes." });
    }

    [HttpGet("settings/email")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetEmailSettings()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var settings = await db.EmailSettings.AsNoTracking().FirstOrDefaultAsync();
        if (settings == null)
            return NotFound(new { message = "Email settings not configured." });
        // Only the listed fields are returned; the stored Secret is not part of the response.
        return Ok(new { settings.SmtpHost, settings.SmtpPort, settings.EncryptionMode, settings.AuthMode, settings.SenderName, settings.SenderEmail, settings.Username, settings.NotificationEmail, settings.IsEnabled });
    }

    [HttpPut("settings/email")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> SaveEmailSettings([FromBody] MobileEmailSettingsRequest req)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // No record is created here, so saving requires an existing row and otherwise returns 404.
        var rec = await db.EmailSettings.FirstOrDefaultAsync();
        if (rec == null) return NotFound(new { message = "Email settings record not found." });
        // A null field keeps its stored value, but whitespace trims to an empty string that is
        // stored. Example: Host "  " becomes "".
        rec.SmtpHost = req.Host?.Trim() ?? rec.SmtpHost;
        // A port of zero or below keeps the current port.
        rec.SmtpPort = req.Port > 0 ? req.Port : rec.SmtpPort;
        rec.EncryptionMode = req.EncryptionMode?.Trim() ?? rec.EncryptionMode;
        rec.AuthMode = req.AuthMode?.Trim() ?? rec.AuthMode;
        rec.SenderName = req.SenderName?.Trim() ?? rec.SenderName;
        rec.SenderEmail = req.SenderEmail?.Trim() ?? rec.SenderEmail;
        rec.Username = req.Username?.Trim() ?? rec.Username;
        rec.NotificationEmail = req.NotificationEmail?.Trim() ?? rec.NotificationEmail;
        // IsEnabled is assigned unconditionally, unlike the fields above.
        rec.IsEnabled = req.IsEnabled;
        rec.UpdatedAtUtc = DateTime.UtcNow;
        // A blank or missing password keeps the stored secret, so clients can save the other
        // settings without resending it.
        if (!string.IsNullOrWhiteSpace(req.Password)) rec.Secret = req.Password;
        await db.SaveChangesAsync();
        return Ok();
    }
}
