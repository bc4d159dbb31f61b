using EvdeLia.Data;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Controllers;

/// <summary>
/// Relays a camera's MJPEG stream and snapshot through the server for feeds that CanProxy, so the
/// browser needs no route to the board's address (the Video Feeds page links here when the feed
/// uses the proxy), and serves the stored frames the Recordings page lists.
/// </summary>
[ApiController]
[Authorize]
public class VideoFeedProxyController : ControllerBase
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IDbContextFactory<MediaDbContext> _mediaDbFactory;
    private readonly IHttpClientFactory _httpClientFactory;

    public VideoFeedProxyController(
        IDbContextFactory<AppDbContext> dbFactory,
        IDbContextFactory<MediaDbContext> mediaDbFactory,
        IHttpClientFactory httpClientFactory)
    {
        _dbFactory = dbFactory;
        _mediaDbFactory = mediaDbFactory;
        _httpClientFactory = httpClientFactory;
    }

    [HttpGet("api/video-feeds/{id:int}/stream")]
    public Task<IActionResult> Stream(int id) => RelayAsync(id, snapshot: false);

    [HttpGet("api/video-feeds/{id:int}/snapshot")]
    public Task<IActionResult> Snapshot(int id) => RelayAsync(id, snapshot: true);

    [HttpGet("api/video-recordings/{id:int}/image")]
    public async Task<IActionResult> FrameImage(int id)
    {
        await using var mediaDb = await _mediaDbFactory.CreateDbContextAsync();
        var frame = await mediaDb.VideoRecordingFrames.AsNoTracking().FirstOrDefaultAsync(f => f.VideoRecordingFrameId == id);
        if (frame == null || !System.IO.File.Exists(frame.FilePath))
            return NotFound();

        return PhysicalFile(frame.FilePath, string.IsNullOrWhiteSpace(frame.ContentType) ? "image/jpeg" : frame.ContentType);
    }

    /// <summary>
    /// Passes the camera's answer through as it arrives, with its content type (the multipart
    /// boundary of an MJPEG stream included), until the camera or the browser closes it. As on the
    /// page, a snapshot falls back to the stream URL when the feed has no snapshot URL.
    /// </summary>
    private async Task<IActionResult> RelayAsync(int id, bool snapshot)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var feed = await db.VideoFeeds.AsNoTracking().FirstOrDefaultAsync(v => v.VideoFeedId == id);
        if (feed == null)
            return NotFound();

        var board = await db.BoardDevices.AsNoTracking().FirstOrDefaultAsync(b => b.RoleId == feed.RoleId);
        if (!VideoFeedUrlBuilder.CanProxy(feed, board))
            return NotFound();

        var snapshotUrl = VideoFeedUrlBuilder.BuildSnapshotUrl(feed, board);
        var url = snapshot && !string.IsNullOrWhiteSpace(snapshotUrl) ? snapshotUrl : VideoFeedUrlBuilder.BuildStreamUrl(feed, board);

        var client = _httpClientFactory.CreateClient();
        client.Timeout = snapshot ? TimeSpan.FromSeconds(12) : Timeout.InfiniteTimeSpan;
        HttpResponseMessage response;
        try
        {
            response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, HttpContext.RequestAborted);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return StatusCode(StatusCodes.Status502BadGateway, "Camera not reachable: " + ex.Message);
        }

        HttpContext.Response.RegisterForDispose(response);
        if (!response.IsSuccessStatusCode)
            return StatusCode(StatusCodes.Status502BadGateway, $"Camera answered {(int)response.StatusCode}.");

        return new FileStreamResult(await response.Content.ReadAsStreamAsync(HttpContext.RequestAborted),
            response.Content.Headers.ContentType?.ToString() ?? "image/jpeg");
    }
}
