using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;

namespace EvdeLia.Tests;

public class VideoFeedTests : IClassFixture<VideoFeedTests.Fixture>
{
    /// <summary>The program with a running trial, and the camera stand-in on two free ports.</summary>
    public class Fixture : AppFactory
    {
        private readonly Process _camera;

        public int CapturePort { get; } = FreePort();
        public int StreamPort { get; } = FreePort();

        public Fixture()
        {
            _camera = Process.Start(new ProcessStartInfo("python3",
                $"camera_board.py --capture-port {CapturePort} --stream-port {StreamPort}")
            { WorkingDirectory = StandIns.StubsDir, RedirectStandardOutput = true })!;
            _camera.StandardOutput.ReadLine();
            // Runs synchronously because a constructor cannot await.
            StartTrialAsync().GetAwaiter().GetResult();
        }

        public override async ValueTask DisposeAsync()
        {
            _camera.Kill();
            await base.DisposeAsync();
        }
    }

    private readonly Fixture _f;

    public VideoFeedTests(Fixture f) => _f = f;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Grid_shows_the_feed_direct_or_through_the_proxy_that_relays_the_camera(bool useProxy)
    {
        var feed = await AddFeedAsync(f => f.UseProxy = useProxy);
        var client = await WebClient.SignedInAsync(_f);

        var html = await client.GetStringAsync($"/video-feeds/{feed.RoleId}");
        Assert.Contains(useProxy
            ? $"src=\"/api/video-feeds/{feed.VideoFeedId}/stream?refresh="
            : $"src=\"http://127.0.0.1:{_f.StreamPort}/stream?refresh=", html);

        // ResponseHeadersRead returns as soon as the headers arrive, so the endless multipart body
        // is read in part instead of buffered whole.
        using (var stream = await client.GetAsync($"/api/video-feeds/{feed.VideoFeedId}/stream", HttpCompletionOption.ResponseHeadersRead))
        {
            Assert.Equal("multipart/x-mixed-replace", stream.Content.Headers.ContentType?.MediaType);
            var body = await stream.Content.ReadAsStreamAsync();
            var buffer = new byte[200];
            var read = 0;
            // ReadAsync may return fewer bytes than asked for, so reading loops until all 200
            // bytes are filled, which reaches the first part's headers.
            while (read < buffer.Length)
                read += await body.ReadAsync(buffer.AsMemory(read));
            Assert.Contains("Content-Type: image/jpeg\r\n", System.Text.Encoding.ASCII.GetString(buffer));
        }

        var snapshot = await client.GetAsync($"/api/video-feeds/{feed.VideoFeedId}/snapshot");
        Assert.Equal("image/jpeg", snapshot.Content.Headers.ContentType?.MediaType);
        // The snapshot is checked only by its media type and its first two bytes.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await snapshot.Content.ReadAsByteArrayAsync())[..2]);

        var anonymous = await WebClient.Create(_f).GetAsync($"/api/video-feeds/{feed.VideoFeedId}/snapshot");
        // Without a session, the API either refuses or redirects to login; the test accepts both.
        Assert.Contains(anonymous.StatusCode, new[] { HttpStatusCode.Unauthorized, HttpStatusCode.Redirect });
    }

    [Fact]
    public async Task Capture_image_flashes_and_writes_a_frame_shown_in_the_counts_and_on_the_recordings_page()
    {
        var feed = await AddFeedAsync();
        // Subscribing before the click means the flash messages sent during the capture land in
        // the queue.
        var (mqtt, outputs) = await WatchOutputsAsync(feed.RoleId);
        await using var ctx = PageContext.Create(_f);
        var page = RenderPage(ctx, feed);

        await ClickAsync(page, "CAPTURE IMAGE");

        Assert.Equal("Image captured.", page.Find(".save-message").TextContent);
        // The counts line on the page now shows one image.
        Assert.Contains("images 1,", page.Markup);
        await using var mediaDb = _f.Services.GetRequiredService<IDbContextFactory<MediaDbContext>>().CreateDbContext();
        var frame = await mediaDb.VideoRecordingFrames.SingleAsync(f => f.VideoFeedId == feed.VideoFeedId);
        Assert.Equal("ImageCapture", frame.FrameType);
        Assert.StartsWith(_f.Services.GetRequiredService<MediaStorageOptions>().MediaRootPath, frame.FilePath);
        // The feed's default flash pin is 4 with flash during capture turned on, so the outputs
        // end with pin 4 switched on and then off around the capture.
        await WaitForAsync(() => string.Join(",", outputs).EndsWith("{\"4\":1},{\"4\":0}"));
        await mqtt.DisconnectAsync();

        var client = await WebClient.SignedInAsync(_f);
        // The recordings page lists the frame by its relative path, and the image endpoint returns
        // exactly the bytes of the stored file.
        Assert.Contains(frame.RelativePath, await client.GetStringAsync("/video-recordings"));
        Assert.Equal(await File.ReadAllBytesAsync(frame.FilePath),
            await client.GetByteArrayAsync($"/api/video-recordings/{frame.VideoRecordingFrameId}/image"));
    }

    [Fact]
    public async Task Capture_from_an_unreachable_camera_reports_failure_and_stores_nothing()
    {
        // A fresh free port has nothing listening on it, so the snapshot request fails.
        var feed = await AddFeedAsync(f => f.SnapshotPort = AppFactory.FreePort());
        await using var ctx = PageContext.Create(_f);
        var page = RenderPage(ctx, feed);

        await ClickAsync(page, "CAPTURE IMAGE");

        Assert.StartsWith("Image capture failed:", page.Find(".save-message").TextContent);
        await using var mediaDb = _f.Services.GetRequiredService<IDbContextFactory<MediaDbContext>>().CreateDbContext();
        // A failed capture leaves no frame row at all, not even one marked unsuccessful.
        Assert.False(await mediaDb.VideoRecordingFrames.AnyAsync(f => f.VideoFeedId == feed.VideoFeedId));
    }

    [Fact]
    public async Task Flash_on_and_off_publishes_the_pin_on_the_outputs_topic()
    {
        // Pin 12 replaces the default pin 4, so the payload keys show which pin the page sends.
        var feed = await AddFeedAsync(f => f.FlashLedGpioPin = 12);
        var (mqtt, outputs) = await WatchOutputsAsync(feed.RoleId);
        await using var ctx = PageContext.Create(_f);
        var page = RenderPage(ctx, feed);

        await ClickAsync(page, "FLASH ON");
        await WaitForAsync(() => outputs.LastOrDefault() == "{\"12\":1}");
        await ClickAsync(page, "FLASH OFF");
        await WaitForAsync(() => outputs.LastOrDefault() == "{\"12\":0}");
        await mqtt.DisconnectAsync();
    }

    [Theory]
    [InlineData("RECORD VIDEO", "STOP VIDEO RECORDING", "Recording")]
    [InlineData("TIME-LAPSE", "STOP TIME-LAPSE", "Timelapse")]
    public async Task Recording_and_timelapse_store_frames_at_their_interval_until_switched_off(string start, string stop, string frameType)
    {
        // Both intervals are set to 2 s, so either mode is tested with the same timings.
        var feed = await AddFeedAsync(f => f.RecordingIntervalSeconds = f.TimelapseIntervalSeconds = 2);
        await using var ctx = PageContext.Create(_f);
        var page = RenderPage(ctx, feed);
        await using var mediaDb = _f.Services.GetRequiredService<IDbContextFactory<MediaDbContext>>().CreateDbContext();
        // Built once as a query; each count runs it afresh against the database.
        var frames = mediaDb.VideoRecordingFrames.Where(f => f.VideoFeedId == feed.VideoFeedId && f.FrameType == frameType);

        await ClickAsync(page, start);
        await WaitForAsync(() => frames.Count() >= 2);
        await ClickAsync(page, stop);

        var times = await frames.OrderBy(f => f.CapturedAtUtc).Select(f => f.CapturedAtUtc).Take(2).ToListAsync();
        // The first two frames lie about one 2 s interval apart; the range of 1.4 to 3 s allows
        // for timer and capture jitter.
        Assert.InRange((times[1] - times[0]).TotalSeconds, 1.4, 3);
        // The first pause lets a capture already under way finish before the baseline count. The
        // second pause is longer than the 2 s interval, so a loop still running would add a frame.
        await Task.Delay(1500);
        var count = await frames.CountAsync();
        await Task.Delay(2500);
        Assert.Equal(count, await frames.CountAsync());
    }

    [Fact]
    public async Task Frames_past_the_retention_days_are_removed_with_their_files()
    {
        // Retention 0 keeps a 30-day-old frame, so 0 means no age limit. With 2 days, the
        // 3-day-old frame is removed and the 1-day-old one stays.
        var kept = await AddFeedAsync(f => f.MediaRetentionDays = 0);
        var feed = await AddFeedAsync(f => f.MediaRetentionDays = 2);
        await using var mediaDb = _f.Services.GetRequiredService<IDbContextFactory<MediaDbContext>>().CreateDbContext();
        var frames = new[] { (feed, -3), (feed, -1), (kept, -30) }.Select(x =>
        {
            var path = Path.Combine(_f.AppDataPath, Guid.NewGuid() + ".jpg");
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8 });
            // Each frame points at a real file, so its removal from disk can be checked.
            return new VideoRecordingFrame { VideoFeedId = x.Item1.VideoFeedId, RoleId = x.Item1.RoleId, FrameType = "Recording",
                CapturedAtUtc = DateTime.UtcNow.AddDays(x.Item2), FilePath = path, IsSuccess = true };
        }).ToList();
        mediaDb.VideoRecordingFrames.AddRange(frames);
        await mediaDb.SaveChangesAsync();

        await _f.Services.GetRequiredService<VideoRecordingService>().RemoveExpiredFramesAsync();

        // AsNoTracking reads the table fresh instead of returning the entities this context
        // already tracks from the insert.
        var left = await mediaDb.VideoRecordingFrames.AsNoTracking().Select(f => f.VideoRecordingFrameId).ToListAsync();
        // The order follows the array: 3 days old on the 2-day feed, 1 day old on the same feed,
        // and 30 days old on the 0-day feed.
        Assert.Equal(new[] { false, true, true }, frames.Select(f => left.Contains(f.VideoRecordingFrameId)));
        Assert.Equal(new[] { false, true, true }, frames.Select(f => File.Exists(f.FilePath)));
    }

    private async Task<VideoFeed> AddFeedAsync(Action<VideoFeed>? change = null)
    {
        await using var db = _f.CreateDb();
        var now = DateTime.UtcNow;
        // Eight hex characters of a new GUID keep role names distinct across tests that share the
        // database.
        var role = new Role { Name = "Cam " + Guid.NewGuid().ToString("N")[..8], Status = "Online" };
        db.BoardDevices.Add(new BoardDevice { Role = role, DeviceName = role.Name, IpAddress = "127.0.0.1", IsOnline = true, CreatedAt = now, LastSeen = now });
        var feed = new VideoFeed
        {
            Role = role, Name = role.Name + " camera", FeedType = VideoFeedTypes.Mjpeg, AutoBuildUrls = true, IsEnabled = true,
            StreamPort = _f.StreamPort, StreamPath = "/stream", SnapshotPort = _f.CapturePort, SnapshotPath = "/capture",
            RecordingIntervalSeconds = 10, TimelapseIntervalSeconds = 60, MediaRetentionDays = 30,
            FlashLedEnabled = true, FlashLedGpioPin = 4, FlashLedActiveDuringCapture = true, CreatedAtUtc = now, UpdatedAtUtc = now
        };
        // The change runs before saving, so any overrides go into the database in the same insert.
        change?.Invoke(feed);
        db.VideoFeeds.Add(feed);
        await db.SaveChangesAsync();
        return feed;
    }

    private static IRenderedComponent<VideoFeeds> RenderPage(BunitContext ctx, VideoFeed feed)
    {
        var page = ctx.Render<VideoFeeds>(p => p.Add(c => c.RoleId, feed.RoleId));
        // Waits up to 10 s for the page to load the feed and show its name.
        page.WaitForAssertion(() => Assert.Contains(feed.Name, page.Markup), TimeSpan.FromSeconds(10));
        return page;
    }

    private static Task ClickAsync(IRenderedComponent<VideoFeeds> page, string text) =>
        page.FindAll("button").Single(b => b.TextContent == text).ClickAsync(new MouseEventArgs());

    private async Task<(IMqttClient, ConcurrentQueue<string>)> WatchOutputsAsync(int roleId)
    {
        var outputs = new ConcurrentQueue<string>();
        var mqtt = new MqttClientFactory().CreateMqttClient();
        // The handler runs on the MQTT client's threads while the test reads the queue, hence the
        // concurrent queue.
        mqtt.ApplicationMessageReceivedAsync += e =>
        {
            outputs.Enqueue(e.ApplicationMessage.ConvertPayloadToString());
            return Task.CompletedTask;
        };
        await mqtt.ConnectAsync(_f.MqttOptions("watcher-" + roleId));
        // The program publishes the role's output changes on this topic.
        await mqtt.SubscribeAsync($"ahap/board/{roleId}/outputs");
        return (mqtt, outputs);
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls up to 100 times at 100 ms, about 10 s, then asserts once more, so a timeout fails
        // the test.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
