/*
 * Renders a signed-in dashboard of enabled video feeds grouped by role, with a role filter, live
 * previews, board status, saved-media counts and quick action buttons. LoadAsync reads roles,
 * enabled feeds and board devices from the app database, and per-feed frame counts from the media
 * database, into lists that BuildRenderTree reads through GetVisibleFeedRows. A five-second timer
 * reloads quietly. A state signature bumps RefreshVersion, which is appended to preview image URLs
 * so browsers refetch only when board or feed settings change or the user asks for a refresh.
 * Action buttons write the feed row, ask the broker service to republish the board's outputs, and
 * reload. The shared _isActionRunning and _isRefreshing flags disable buttons and make timer ticks
 * skip while work is running.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;

namespace EvdeLia.Components.Pages;

/// <summary>
/// Without a role segment RoleId stays 0, which GetVisibleFeedRows treats as all roles, and the int
/// constraint rejects non-numeric segments. The render mode comes from the nested attribute at the
/// end of the class.
/// </summary>
[Authorize]
[Route("/video-feeds")]
[Route("/video-feeds/{RoleId:int}")]
[VideoFeeds.ServerRenderMode]
public class VideoFeeds : ComponentBase, IDisposable
{
    /// <summary>
    /// The injector sets these services before OnInitializedAsync runs. The default! initializers
    /// only silence nullable warnings.
    /// </summary>
    [Inject] private TimeFormattingService TimeFormat { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private MediaStorageOptions MediaOptions { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    /// <summary>
    /// Context factories are used rather than one shared context. Each load, action and flash
    /// update creates and disposes its own short-lived context, so timer reloads and click handlers
    /// never share a context instance.
    /// </summary>
    [Inject] private IDbContextFactory<MediaDbContext> MediaDbFactory { get; set; } = default!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
    [Inject] private VideoRecordingService VideoRecording { get; set; } = default!;
    [Inject] private MqttBrokerService MqttBroker { get; set; } = default!;

    /// <summary>
    /// LoadAsync replaces these lists wholesale on every load. Row records and render closures keep
    /// references to the previous objects, and the toggle handlers rely on that to read pre-toggle
    /// values.
    /// </summary>
    private List<Role> Roles = new List<Role>();
    private List<VideoFeed> Feeds = new List<VideoFeed>();
    private List<BoardDevice> BoardDevices = new List<BoardDevice>();
    /// <summary>
    /// Holds one entry per feed that has any frame row, successful or not. A feed with only failed
    /// frames gets zero counts and a null latest time. A feed with no frames has no entry and shows
    /// "No media yet".
    /// </summary>
    private List<VideoFeedMediaSummary> MediaSummaries = new List<VideoFeedMediaSummary>();

    /// <summary>
    /// True only around a non-silent load, so the first render shows the loading panel. Silent
    /// timer and action reloads leave the current grid on screen.
    /// </summary>
    private bool IsLoading = true;
    /// <summary>
    /// Set for the length of every LoadAsync and disables the REFRESH buttons. _isActionRunning is
    /// set by the action handlers and disables their buttons. The timer skips its tick while either
    /// flag is set.
    /// </summary>
    private bool _isRefreshing;
    private bool _isActionRunning;
    /// <summary>
    /// Cache-busting counter appended as refresh=N to preview image URLs. It only increases: from
    /// RefreshNow, from successful actions, and when the state signature changes.
    /// </summary>
    private int RefreshVersion;
    /// <summary>
    /// Starts empty, and a built signature always contains "||", so the first load always counts as
    /// a change and moves RefreshVersion from 0 to 1.
    /// </summary>
    private string _lastFeedStateSignature = string.Empty;
    private string Message = string.Empty;
    /// <summary>
    /// Filter value bound to the select, where 0 or less means all roles. OnParametersSetAsync
    /// overwrites it from the RoleId route parameter.
    /// </summary>
    private int SelectedRoleId;
    /// <summary>
    /// Created only after the first load completes in OnInitializedAsync, so it can still be null
    /// when Dispose runs.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;

    [Parameter] public int RoleId { get; set; }

    /// <summary>
    /// Hand-written render tree. Each sequence number is a constant tied to its source position so
    /// the renderer can diff renders; new elements need their own fresh literal constants. Exactly
    /// one of three panels renders: loading, no roles, or the filter plus the feeds section.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Video Feeds")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "video-page");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "video-card");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "video-header");
        builder.AddMarkupContent(13, "<div><div class=\"breadcrumb\"><a href=\"/all-roles\">All Roles</a>\n<span class=\"sep\">›</span>\n<span>Video Feeds</span></div>\n<span class=\"video-eyebrow\">Central live view</span>\n<h1>VIDEO FEEDS</h1>\n<p>View enabled live feeds across roles. Quick buttons can start/stop video recording, capture a still image, toggle time-lapse, and control the configured flash LED.</p></div>\n");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "top-action-btn");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToAllRoles));
        builder.AddContent(19, "MANAGE ROLES");
        builder.CloseElement();
        builder.CloseElement();

        // Message holds the outcome of the last action. Each action clears it first, so a blank
        // value hides the status box.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "save-message");
            builder.AddAttribute(22, "role", "status");
            builder.AddContent(24, Message);
            builder.CloseElement();
        }

        // The loading panel takes priority. The no-roles panel appears only after a load has
        // finished with an empty Roles list.
        if (IsLoading)
        {
            builder.AddMarkupContent(25, "<div class=\"loading-panel\">Loading video feeds...</div>");
        }
        else if (!Roles.Any())
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "empty-state-panel");
            builder.AddMarkupContent(29, "<h2>No roles found</h2>\n");
            builder.AddMarkupContent(30, "<p>Create a role first, then enable video under that role's Manage Role page.</p>\n");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "button");
            builder.AddAttribute(33, "class", "top-action-btn");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToAddRole));
            builder.AddContent(36, "ADD NEW ROLE");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "filter-row");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "filter-box");
            builder.AddMarkupContent(43, "<label for=\"roleFilter\">View feeds for</label>\n");
            builder.OpenElement(44, "select");
            builder.AddAttribute(45, "id", "roleFilter");
            builder.AddAttribute(46, "class", "form-select");
            // Manual two-way binding. FormatValue writes the current id as the select value, and
            // CreateBinder parses the chosen option back to an int. SetUpdatesAttributeName tells
            // the renderer that onchange updates "value", so it does not overwrite the browser's
            // selection. The handler only navigates; the reload happens when the new route
            // parameter reaches OnParametersSetAsync.
            builder.AddAttribute(47, "value", BindConverter.FormatValue(SelectedRoleId));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder<int>(this, value =>
            {
                SelectedRoleId = value;
                OnRoleFilterChanged();
            }, SelectedRoleId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(50, "option");
            // Option value "0" maps to the all-roles case, matching SelectedRoleId <= 0 in
            // GetVisibleFeedRows.
            builder.AddAttribute(51, "value", "0");
            builder.AddContent(53, "All roles");
            builder.CloseElement();
            // Every role is listed, including roles with no enabled feed. Choosing one of those
            // shows the "no video feeds" panel.
            foreach (var role in Roles)
            {
                builder.OpenElement(54, "option");
                builder.AddAttribute(55, "value", role.RoleId);
                builder.AddContent(57, "#");
                builder.AddContent(58, role.RoleId);
                builder.AddContent(59, " - ");
                builder.AddContent(60, role.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Rows are rebuilt on every render from the current lists and filter, so built URLs
            // follow the latest board IPs without extra state.
            var rows = GetVisibleFeedRows();

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "feeds-section");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "feeds-section-header");
            builder.OpenElement(67, "div");
            builder.AddMarkupContent(69, "<h2>LIVE FEEDS</h2>\n");
            builder.OpenElement(70, "p");
            builder.AddContent(72, SelectedRoleId > 0
                ? "Showing the selected role's video feed."
                : "Showing all enabled video feeds across roles.");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Empty when no enabled feed matches the filter, or when every matching feed belongs
            // to a role missing from Roles.
            if (!rows.Any())
            {
                builder.AddMarkupContent(73, "<div class=\"empty-state-panel compact\"><h2>No video feeds enabled</h2>\n<p>Open a role, tick <strong>Enable video feed for this role</strong>, then save it. A-HAP will build the URLs from the board IP after the board heartbeat arrives.</p></div>");
            }
            else
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "feed-grid");
                foreach (var row in rows)
                {
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "class", "feed-card " + (row.Feed.IsEnabled ? string.Empty : "disabled"));

                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "feed-card-top");
                    builder.OpenElement(83, "div");
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "class", "feed-role");
                    builder.AddContent(88, "Role #");
                    builder.AddContent(89, row.Role.RoleId);
                    builder.AddContent(90, " - ");
                    builder.AddContent(91, row.Role.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(92, "\n");
                    builder.OpenElement(93, "h3");
                    builder.AddContent(95, row.Feed.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(96, "\n");
                    builder.OpenElement(97, "span");
                    builder.AddAttribute(98, "class", "feed-type");
                    builder.AddContent(100, GetFeedTypeLabel(row.Feed.FeedType));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(101, "\n");

                    builder.OpenElement(102, "div");
                    builder.AddAttribute(103, "class", "feed-preview");
                    if (!row.Feed.IsEnabled)
                    {
                        builder.AddMarkupContent(105, "<div class=\"feed-placeholder\">Feed disabled</div>");
                    }
                    else if (string.IsNullOrWhiteSpace(row.StreamUrl) && string.IsNullOrWhiteSpace(row.SnapshotUrl))
                    {
                        builder.OpenElement(106, "div");
                        builder.AddAttribute(107, "class", "feed-placeholder");
                        builder.AddMarkupContent(109, "\nWaiting for board IP.<br>\nESP32-CAM must call /api/esp/heartbeat?board=");
                        builder.AddContent(110, row.Role.RoleId);
                        builder.CloseElement();
                    }
                    else if (row.Feed.FeedType == "Mjpeg")
                    {
                        builder.OpenElement(111, "img");
                        // MJPEG and snapshot images go through the display-URL helpers, which may
                        // swap in the proxy endpoint and always add the refresh token to a
                        // non-blank URL. The HLS and page branches below use the raw stream URL
                        // without a token.
                        builder.AddAttribute(112, "src", GetStreamDisplayUrl(row));
                        builder.AddAttribute(113, "alt", row.Feed.Name);
                        builder.CloseElement();
                    }
                    else if (row.Feed.FeedType == "Snapshot")
                    {
                        builder.OpenElement(115, "img");
                        builder.AddAttribute(116, "src", GetSnapshotDisplayUrl(row));
                        builder.AddAttribute(117, "alt", row.Feed.Name);
                        builder.CloseElement();
                    }
                    else if (row.Feed.FeedType == "Hls")
                    {
                        builder.OpenElement(119, "video");
                        builder.AddAttribute(120, "src", row.StreamUrl);
                        // Attributes added without a value render as present, so the video shows
                        // controls, starts muted and plays inline.
                        builder.AddAttribute(121, "controls");
                        builder.AddAttribute(122, "muted");
                        builder.AddAttribute(123, "playsinline");
                        builder.CloseElement();
                    }
                    else if (row.Feed.FeedType == "ExternalPage")
                    {
                        builder.OpenElement(125, "iframe");
                        builder.AddAttribute(126, "src", row.StreamUrl);
                        builder.AddAttribute(127, "title", row.Feed.Name);
                        builder.CloseElement();
                    }
                    else if (row.Feed.FeedType == "Rtsp")
                    {
                        builder.AddMarkupContent(129, "<div class=\"feed-placeholder\">\nRTSP cannot be shown directly in most browsers.<br>\nUse an MJPEG/HLS gateway URL for live browser preview.\n</div>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(130, "\n");

                    builder.OpenElement(131, "div");
                    builder.AddAttribute(132, "class", "feed-details");
                    if (!string.IsNullOrWhiteSpace(row.Feed.Description))
                    {
                        builder.OpenElement(134, "p");
                        builder.AddContent(136, row.Feed.Description);
                        builder.CloseElement();
                    }
                    builder.OpenElement(137, "div");
                    builder.AddAttribute(138, "class", "url-row");
                    builder.AddMarkupContent(140, "<span>Board status:</span> ");
                    // A missing board device counts as offline.
                    builder.AddContent(141, (row.BoardDevice?.IsOnline ?? false) ? "Online" : "Offline / waiting");
                    builder.CloseElement();
                    builder.AddMarkupContent(142, "\n");
                    builder.OpenElement(143, "div");
                    builder.AddAttribute(144, "class", "url-row");
                    builder.AddMarkupContent(146, "<span>Detected IP:</span> ");
                    // The null-forgiving operator is reached only when IpAddress is non-blank,
                    // which means BoardDevice is not null.
                    builder.AddContent(147, string.IsNullOrWhiteSpace(row.BoardDevice?.IpAddress)
                        ? "Waiting for heartbeat"
                        : row.BoardDevice!.IpAddress);
                    builder.CloseElement();
                    builder.AddMarkupContent(148, "\n");
                    builder.OpenElement(149, "div");
                    builder.AddAttribute(150, "class", "url-row");
                    builder.AddMarkupContent(152, "<span>Stream:</span> ");
                    builder.AddContent(153, Shorten(row.StreamUrl));
                    builder.CloseElement();
                    builder.AddMarkupContent(154, "\n");
                    builder.OpenElement(155, "div");
                    builder.AddAttribute(156, "class", "url-row");
                    builder.AddMarkupContent(158, "<span>Snapshot:</span> ");
                    builder.AddContent(159, Shorten(row.SnapshotUrl));
                    builder.CloseElement();
                    builder.AddMarkupContent(160, "\n");
                    builder.OpenElement(161, "div");
                    builder.AddAttribute(162, "class", "url-row");
                    builder.AddMarkupContent(164, "<span>Mode:</span> ");
                    // Shows the configured proxy preference. The preview itself uses the proxy
                    // only when CanProxy also allows it for this board.
                    builder.AddContent(165, row.Feed.UseProxy ? "A-HAP proxy" : "Direct browser load");
                    builder.CloseElement();
                    builder.AddMarkupContent(166, "\n");
                    builder.OpenElement(167, "div");
                    builder.AddAttribute(168, "class", "url-row");
                    builder.AddMarkupContent(170, "<span>Video recording:</span> ");
                    builder.AddContent(171, GetRecordingText(row.Feed));
                    builder.CloseElement();
                    builder.AddMarkupContent(172, "\n");
                    builder.OpenElement(173, "div");
                    builder.AddAttribute(174, "class", "url-row");
                    builder.AddMarkupContent(176, "<span>Time-lapse:</span> ");
                    builder.AddContent(177, GetTimelapseText(row.Feed));
                    builder.CloseElement();
                    builder.AddMarkupContent(178, "\n");
                    builder.OpenElement(179, "div");
                    builder.AddAttribute(180, "class", "url-row");
                    builder.AddMarkupContent(182, "<span>Flash LED:</span> ");
                    builder.AddContent(183, GetFlashText(row.Feed));
                    builder.CloseElement();
                    builder.AddMarkupContent(184, "\n");
                    builder.OpenElement(185, "div");
                    builder.AddAttribute(186, "class", "url-row");
                    builder.AddMarkupContent(188, "<span>Saved media:</span> ");
                    builder.AddContent(189, GetMediaSummaryText(row.Feed.VideoFeedId));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(190, "\n");

                    builder.OpenElement(191, "div");
                    builder.AddAttribute(192, "class", "feed-actions quick-actions");

                    builder.OpenElement(194, "button");
                    builder.AddAttribute(195, "type", "button");
                    builder.AddAttribute(196, "class", "toggle-btn " + (row.Feed.RecordingEnabled ? "enabled" : "disabled"));
                    // Each lambda captures this iteration's row, so a click acts on the feed of
                    // its own card.
                    builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleRecording(row)));
                    builder.AddAttribute(198, "disabled", _isActionRunning);
                    builder.AddContent(200, row.Feed.RecordingEnabled ? "STOP VIDEO RECORDING" : "RECORD VIDEO");
                    builder.CloseElement();
                    builder.AddMarkupContent(201, "\n");

                    builder.OpenElement(202, "button");
                    builder.AddAttribute(203, "type", "button");
                    builder.AddAttribute(204, "class", "toggle-btn enabled");
                    builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CaptureImageNow(row)));
                    // Capture also needs a snapshot URL. CaptureImageNow checks it again in case
                    // the click comes from an older render.
                    builder.AddAttribute(206, "disabled", _isActionRunning || string.IsNullOrWhiteSpace(row.SnapshotUrl));
                    builder.AddContent(208, "CAPTURE IMAGE");
                    builder.CloseElement();
                    builder.AddMarkupContent(209, "\n");

                    builder.OpenElement(210, "button");
                    builder.AddAttribute(211, "type", "button");
                    builder.AddAttribute(212, "class", "toggle-btn " + (row.Feed.TimelapseEnabled ? "enabled" : "disabled"));
                    builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleTimelapse(row)));
                    builder.AddAttribute(214, "disabled", _isActionRunning);
                    builder.AddContent(216, row.Feed.TimelapseEnabled ? "STOP TIME-LAPSE" : "TIME-LAPSE");
                    builder.CloseElement();

                    // The flash toggle appears only when flash LED is enabled on the feed.
                    // ToggleFlash still rechecks the flag before writing.
                    if (row.Feed.FlashLedEnabled)
                    {
                        builder.OpenElement(217, "button");
                        builder.AddAttribute(218, "type", "button");
                        builder.AddAttribute(219, "class", "toggle-btn " + (row.Feed.FlashLedManualState ? "enabled" : "disabled"));
                        builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlash(row)));
                        builder.AddAttribute(221, "disabled", _isActionRunning);
                        builder.AddContent(223, row.Feed.FlashLedManualState ? "FLASH OFF" : "FLASH ON");
                        builder.CloseElement();
                    }

                    builder.OpenElement(224, "button");
                    builder.AddAttribute(225, "type", "button");
                    builder.AddAttribute(226, "class", "manage-btn");
                    builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageRole(row.Role.RoleId)));
                    builder.AddContent(229, "MANAGE ROLE");
                    builder.CloseElement();
                    builder.AddMarkupContent(230, "\n");

                    builder.OpenElement(231, "button");
                    builder.AddAttribute(232, "type", "button");
                    builder.AddAttribute(233, "class", "toggle-btn enabled");
                    // Every card has its own REFRESH button, but each one reloads the whole page
                    // state and bumps the version for all previews.
                    builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshNow));
                    builder.AddAttribute(235, "disabled", _isRefreshing);
                    builder.AddContent(237, _isRefreshing ? "REFRESHING" : "REFRESH");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first load runs here, and OnParametersSetAsync runs afterwards on the first render as
    /// well, so an opening page performs two non-silent loads. The polling timer is created only
    /// after the first load returns.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();

        // LAN-friendly polling: Video Feeds shows detected board IPs and enabled
        // feed state without forcing the browser to reconnect to 10.x.x.x media URLs.
        _refreshTimer = new System.Threading.Timer(async _ =>
        {
            // A tick that finds a load or action in progress is dropped, not queued, so the next
            // attempt comes five seconds later.
            if (_isRefreshing || _isActionRunning)
                return;

            try
            {
                await InvokeAsync(async () =>
                {
                    await LoadAsync(silent: true);
                    StateHasChanged();
                });
            }
            catch
            {
                // Swallow stale-render callbacks during navigation/disposal.
            }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Runs on the first render and whenever the route parameter changes. For example, picking role
    /// 3 navigates to /video-feeds/3, which sets RoleId to 3; that value is copied into
    /// SelectedRoleId and the page reloads with the loading panel.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        SelectedRoleId = RoleId;
        await LoadAsync();
    }

    /// <summary>
    /// Silent loads keep the current grid visible, while non-silent loads show the loading panel.
    /// The finally block clears the flags even when a query throws, but the exception still
    /// propagates to the caller.
    /// </summary>
    private async Task LoadAsync(bool silent = false)
    {
        try
        {
            if (!silent)
                IsLoading = true;
            _isRefreshing = true;

            // The app and media data use separate contexts, each disposed at the end of the method
            // by await using.
            await using var db = await DbFactory.CreateDbContextAsync();

            // These are no-tracking reads because the objects are only displayed. UpdateFeedAsync
            // and SetFlashCaptureStateAsync load their own tracked copies to change.
            Roles = await db.Roles
                .AsNoTracking()
                .OrderBy(r => r.RoleId)
                .ToListAsync();

            // Only enabled feeds are loaded, ordered by role, then sort order, then id, so ties in
            // sort order still give a stable order.
            Feeds = await db.VideoFeeds
                .AsNoTracking()
                .Where(v => v.IsEnabled)
                .OrderBy(v => v.RoleId)
                .ThenBy(v => v.SortOrder)
                .ThenBy(v => v.VideoFeedId)
                .ToListAsync();

            // All board devices are loaded. Each row takes the first one in this list whose RoleId
            // matches the feed's role.
            BoardDevices = await db.BoardDevices
                .AsNoTracking()
                .ToListAsync();

            await using var mediaDb = await MediaDbFactory.CreateDbContextAsync();
            // The ids are materialised into a list so EF Core can translate Contains into a
            // set-membership filter. With no feeds the media query is skipped entirely.
            var feedIds = Feeds.Select(f => f.VideoFeedId).ToList();
            // Each group counts only successful frames per type. For example, 3 successful
            // Recording frames, 1 failed Recording frame and 2 successful ImageCapture frames give
            // (id, 3, 0, 2, latest successful time). The nullable cast lets Max yield null when a
            // group has no successful frame.
            MediaSummaries = feedIds.Count == 0
                ? new List<VideoFeedMediaSummary>()
                : await mediaDb.VideoRecordingFrames
                    .AsNoTracking()
                    .Where(f => feedIds.Contains(f.VideoFeedId))
                    .GroupBy(f => f.VideoFeedId)
                    .Select(g => new VideoFeedMediaSummary(
                        g.Key,
                        g.Count(f => f.IsSuccess && f.FrameType == "Recording"),
                        g.Count(f => f.IsSuccess && f.FrameType == "Timelapse"),
                        g.Count(f => f.IsSuccess && f.FrameType == "ImageCapture"),
                        g.Where(f => f.IsSuccess)
                            .Max(f => (DateTime?)f.CapturedAtUtc)))
                    .ToListAsync();

            // Runs after all lists are replaced, so the signature reflects the newly loaded data.
            UpdateRefreshVersionWhenFeedStateChanges();
        }
        finally
        {
            _isRefreshing = false;
            if (!silent)
                IsLoading = false;
        }
    }

    /// <summary>
    /// Joins feeds to roles and boards in memory. A feed whose role is missing from Roles is
    /// dropped. A feed without a board keeps a null board, which the URL builder receives as is.
    /// </summary>
    private List<VideoFeedRow> GetVisibleFeedRows()
    {
        return Feeds
            .Where(v => SelectedRoleId <= 0 || v.RoleId == SelectedRoleId)
            .Select(feed =>
            {
                var role = Roles.FirstOrDefault(r => r.RoleId == feed.RoleId);
                var board = BoardDevices.FirstOrDefault(b => b.RoleId == feed.RoleId);
                if (role == null)
                    return null;

                var streamUrl = VideoFeedUrlBuilder.BuildStreamUrl(feed, board);
                var snapshotUrl = VideoFeedUrlBuilder.BuildSnapshotUrl(feed, board);

                return new VideoFeedRow(role, feed, board, streamUrl, snapshotUrl);
            })
            .Where(row => row != null)
            .Cast<VideoFeedRow>()
            .OrderBy(row => row.Role.RoleId)
            .ThenBy(row => row.Feed.SortOrder)
            .ThenBy(row => row.Feed.VideoFeedId)
            .ToList();
    }

    /// <summary>
    /// The proxy is used only when the feed asks for it and CanProxy agrees for this board;
    /// otherwise the browser loads the board URL directly. For example, feed 7 with the proxy and
    /// RefreshVersion 4 gives /api/video-feeds/7/stream?refresh=4.
    /// </summary>
    private string GetStreamDisplayUrl(VideoFeedRow row)
    {
        var baseUrl = row.Feed.UseProxy && VideoFeedUrlBuilder.CanProxy(row.Feed, row.BoardDevice)
            ? $"/api/video-feeds/{row.Feed.VideoFeedId}/stream"
            : row.StreamUrl;

        return AddRefreshToken(baseUrl);
    }

    /// <summary>
    /// Fallback order is the proxy snapshot endpoint, then the snapshot URL, then the stream URL.
    /// So a Snapshot-type feed that only has a stream URL still gets an image source.
    /// </summary>
    private string GetSnapshotDisplayUrl(VideoFeedRow row)
    {
        var baseUrl = row.Feed.UseProxy && VideoFeedUrlBuilder.CanProxy(row.Feed, row.BoardDevice)
            ? $"/api/video-feeds/{row.Feed.VideoFeedId}/snapshot"
            : !string.IsNullOrWhiteSpace(row.SnapshotUrl)
                ? row.SnapshotUrl
                : row.StreamUrl;

        return AddRefreshToken(baseUrl);
    }

    /// <summary>
    /// Blank URLs are returned unchanged, so an empty src stays empty. The joiner keeps an existing
    /// query valid: /cap?x=1 becomes /cap?x=1&amp;refresh=2, while /snap becomes /snap?refresh=2.
    /// </summary>
    private string AddRefreshToken(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return url;

        var joiner = url.Contains('?') ? "&" : "?";
        return $"{url}{joiner}refresh={RefreshVersion}";
    }

    /// <summary>
    /// Builds a text fingerprint from each board's role, IP and online flag and each loaded feed's
    /// display-relevant settings. Both parts are sorted so database row order does not matter. Only
    /// a changed fingerprint bumps RefreshVersion, so a poll that finds nothing new leaves image
    /// src values untouched and the browser keeps its current connections.
    /// </summary>
    private void UpdateRefreshVersionWhenFeedStateChanges()
    {
        var boardSignature = string.Join("|", BoardDevices
            .OrderBy(b => b.RoleId)
            .Select(b => $"{b.RoleId}:{b.IpAddress}:{b.IsOnline}"));

        var feedSignature = string.Join("|", Feeds
            .OrderBy(f => f.VideoFeedId)
            .Select(f => $"{f.VideoFeedId}:{f.RoleId}:{f.IsEnabled}:{f.UpdatedAtUtc:O}:{f.StreamPort}:{f.StreamPath}:{f.SnapshotPort}:{f.SnapshotPath}:{f.UseProxy}:{f.RecordingEnabled}:{f.TimelapseEnabled}:{f.FlashLedEnabled}:{f.FlashLedManualState}:{f.FlashLedGpioPin}"));

        // The "||" separator keeps the board part apart from the feed part. A board flipping from
        // online True to False changes the string and triggers exactly one bump.
        var signature = boardSignature + "||" + feedSignature;
        if (string.Equals(_lastFeedStateSignature, signature, StringComparison.Ordinal))
            return;

        _lastFeedStateSignature = signature;
        RefreshVersion += 1;
    }

    /// <summary>
    /// replace: true swaps the current history entry, so the back button does not step through
    /// every filter choice. Loading happens afterwards in OnParametersSetAsync.
    /// </summary>
    private void OnRoleFilterChanged()
    {
        if (SelectedRoleId > 0)
            Nav.NavigateTo($"/video-feeds/{SelectedRoleId}", replace: true);
        else
            Nav.NavigateTo("/video-feeds", replace: true);
    }

    /// <summary>
    /// Bumps the version even when nothing changed, forcing every preview to refetch, then reloads
    /// silently before re-rendering.
    /// </summary>
    private async Task RefreshNow()
    {
        RefreshVersion += 1;
        await LoadAsync(silent: true);
        StateHasChanged();
    }


    private async Task ToggleRecording(VideoFeedRow row)
    {
        // A feed that was not found keeps the message set by UpdateFeedAsync.
        if (!await UpdateFeedAsync(row.Feed.VideoFeedId, feed => feed.RecordingEnabled = !feed.RecordingEnabled))
            return;
        // row.Feed is the object from before the toggle, since LoadAsync swapped in new lists. So
        // true here means recording was on and is now stopped.
        Message = row.Feed.RecordingEnabled
            ? "Video recording stopped."
            : "Video recording started.";
    }

    /// <summary>
    /// Same pattern as ToggleRecording: row.Feed holds the pre-toggle value, so true here means
    /// time-lapse was running and is now stopped.
    /// </summary>
    private async Task ToggleTimelapse(VideoFeedRow row)
    {
        if (!await UpdateFeedAsync(row.Feed.VideoFeedId, feed => feed.TimelapseEnabled = !feed.TimelapseEnabled))
            return;
        Message = row.Feed.TimelapseEnabled
            ? "Time-lapse stopped."
            : "Time-lapse started.";
    }

    /// <summary>
    /// The guard reads the displayed copy. When flash is enabled, FlashLedManualState being true
    /// before the toggle means the flash was on and is now off.
    /// </summary>
    private async Task ToggleFlash(VideoFeedRow row)
    {
        if (!row.Feed.FlashLedEnabled)
        {
            Message = "Flash LED is not enabled for this role. Enable it under Manage Role → Video Feed Settings.";
            return;
        }

        if (!await UpdateFeedAsync(row.Feed.VideoFeedId, feed => feed.FlashLedManualState = !feed.FlashLedManualState))
            return;
        Message = row.Feed.FlashLedManualState
            ? "Flash turned off."
            : "Flash turned on.";
    }

    /// <summary>
    /// Loads a tracked copy, applies the change, and stamps UpdatedAtUtc. The stamp is part of the
    /// feed signature, so the following load bumps the version. The busy flag is cleared in finally
    /// even when the feed is missing or saving throws. Exceptions are not caught here and reach the
    /// caller. Returns false when the feed was not found.
    /// </summary>
    private async Task<bool> UpdateFeedAsync(int videoFeedId, Action<VideoFeed> updateAction)
    {
        // Set before the first await, so the render that happens while awaiting shows the action
        // buttons disabled and the timer skips its ticks.
        _isActionRunning = true;
        Message = string.Empty;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var feed = await db.VideoFeeds
                .FirstOrDefaultAsync(v => v.VideoFeedId == videoFeedId);

            if (feed == null)
            {
                Message = "Video feed was not found.";
                return false;
            }

            // The action runs against the tracked entity, so it flips the current database value
            // rather than the displayed one.
            updateAction(feed);
            feed.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            // Flash and recording decide the flash LED pin, so the board gets its outputs again.
            await MqttBroker.PublishOutputsForBoardAsync(feed.RoleId);

            // The explicit bump makes previews refetch even when the signature alone would already
            // change through UpdatedAtUtc.
            RefreshVersion += 1;
            await LoadAsync(silent: true);
            return true;
        }
        finally
        {
            _isActionRunning = false;
        }
    }

    /// <summary>
    /// Turns the flash on if requested, waits for warm-up, saves a snapshot under the
    /// "ImageCapture" frame type, turns the flash off and reloads. The media summary counts these
    /// frames as images. Any exception, including one from the flash steps, becomes the status
    /// message instead of escaping the handler.
    /// </summary>
    private async Task CaptureImageNow(VideoFeedRow row)
    {
        if (string.IsNullOrWhiteSpace(row.SnapshotUrl))
        {
            Message = "Snapshot URL is not available yet. Wait for the board heartbeat/IP.";
            return;
        }

        _isActionRunning = true;
        Message = string.Empty;

        try
        {
            // The flash is used only when it is enabled, set to run during capture, and given a
            // pin greater than zero.
            var flashRequested = row.Feed.FlashLedEnabled
                && row.Feed.FlashLedActiveDuringCapture
                && row.Feed.FlashLedGpioPin > 0;

            if (flashRequested)
            {
                await SetFlashCaptureStateAsync(row.Feed.VideoFeedId, turnOn: true);

                // Give the LED/infrared source a moment before the ESP32-CAM grabs the frame.
                var warmupMs = Math.Clamp(row.Feed.FlashWarmupMilliseconds, 0, 5000);
                // The warm-up is clamped to 0..5000 ms, so 12000 becomes 5000 and -50 becomes 0,
                // and zero skips the delay.
                if (warmupMs > 0)
                    await Task.Delay(warmupMs);
            }

            try
            {
                // Passes the built snapshot URL, not the proxy path used for display.
                await VideoRecording.CaptureSnapshotToMediaAsync(row.Feed, row.SnapshotUrl, "ImageCapture");
                Message = "Image captured.";
            }
            finally
            {
                // This inner finally turns the flash off even when the capture throws, and the
                // outer catch then reports the capture error. If turning off also throws, that
                // exception replaces the capture one.
                if (flashRequested)
                {
                    await SetFlashCaptureStateAsync(row.Feed.VideoFeedId, turnOn: false);
                }
            }

            // Reached only after a successful capture and flash-off, so a failed capture skips the
            // reload.
            RefreshVersion += 1;
            await LoadAsync(silent: true);
        }
        catch (Exception ex)
        {
            Message = "Image capture failed: " + ex.Message;
        }
        finally
        {
            _isActionRunning = false;
        }
    }

    /// <summary>
    /// Turning on sets a capture deadline ten seconds ahead, and turning off clears it. Each call
    /// stamps UpdatedAtUtc, saves, and asks the broker to republish the board's outputs. A missing
    /// feed is ignored without a message.
    /// </summary>
    private async Task SetFlashCaptureStateAsync(int videoFeedId, bool turnOn)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        var feed = await db.VideoFeeds.FirstOrDefaultAsync(v => v.VideoFeedId == videoFeedId);
        if (feed == null)
            return;

        // A short hard-off window lets the ESP32 controller turn the LED off even if
        // the browser disconnects, without leaving the flash permanently stuck on.
        feed.FlashLedCaptureUntilUtc = turnOn
            ? DateTime.UtcNow.AddSeconds(10)
            : null;

        feed.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await MqttBroker.PublishOutputsForBoardAsync(feed.RoleId);
    }

    /// <summary>
    /// These navigations push a history entry, unlike the filter change, which replaces one.
    /// </summary>
    private void GoToAddRole()
    {
        Nav.NavigateTo("/add-new-role");
    }

    private void GoToAllRoles()
    {
        Nav.NavigateTo("/all-roles");
    }

    private void ManageRole(int roleId)
    {
        Nav.NavigateTo($"/manage-role/{roleId}");
    }

    /// <summary>
    /// NormalizeFeedType maps blank or unknown types to "Mjpeg", so the default arm is reached only
    /// if VideoFeedTypes.All holds a name not listed here.
    /// </summary>
    private static string GetFeedTypeLabel(string feedType)
    {
        return NormalizeFeedType(feedType) switch
        {
            "Mjpeg" => "MJPEG",
            "Snapshot" => "Snapshot",
            "Hls" => "HLS",
            "ExternalPage" => "Web page",
            "Rtsp" => "RTSP",
            _ => "Video"
        };
    }

    /// <summary>
    /// Any value that VideoFeedTypes.All does not contain falls back to "Mjpeg".
    /// </summary>
    private static string NormalizeFeedType(string feedType)
    {
        if (string.IsNullOrWhiteSpace(feedType))
            return "Mjpeg";

        return VideoFeedTypes.All.Contains(feedType)
            ? feedType
            : "Mjpeg";
    }

    /// <summary>
    /// A 120-character URL shows its first 90 characters plus "...", 93 in all, while 90 characters
    /// or fewer pass through unchanged.
    /// </summary>
    private static string Shorten(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Not available yet";

        return value.Length > 90
            ? value.Substring(0, 90) + "..."
            : value;
    }

    /// <summary>
    /// Intervals below 1 display as 1, so 0 shows "frame every 1 sec". This affects only the text.
    /// </summary>
    private static string GetRecordingText(VideoFeed feed)
    {
        if (!feed.RecordingEnabled)
            return "Disabled";

        return $"Enabled, frame every {Math.Max(1, feed.RecordingIntervalSeconds)} sec";
    }

    private static string GetTimelapseText(VideoFeed feed)
    {
        if (!feed.TimelapseEnabled)
            return "Disabled";

        return $"Enabled every {Math.Max(1, feed.TimelapseIntervalSeconds)} sec";
    }

    /// <summary>
    /// For example, pin 4 with manual on and auto capture gives "GPIO 4 · manual ON, auto during
    /// capture".
    /// </summary>
    private static string GetFlashText(VideoFeed feed)
    {
        if (!feed.FlashLedEnabled)
            return "Disabled";

        var manualState = feed.FlashLedManualState ? "manual ON" : "manual OFF";
        var automaticCapture = feed.FlashLedActiveDuringCapture ? ", auto during capture" : string.Empty;
        return $"GPIO {feed.FlashLedGpioPin} · {manualState}{automaticCapture}";
    }

    /// <summary>
    /// Counts include successful frames only. The latest time is formatted by TimeFormat with the
    /// "g" pattern, and the text lists video, images, then time-lapse.
    /// </summary>
    private string GetMediaSummaryText(int videoFeedId)
    {
        var summary = MediaSummaries.FirstOrDefault(s => s.VideoFeedId == videoFeedId);
        if (summary == null)
            return "No media yet";

        var latest = summary.LatestCaptureUtc.HasValue
            ? ", latest " + TimeFormat.Format(summary.LatestCaptureUtc.Value, "g")
            : string.Empty;
        return $"video {summary.RecordingFrames}, images {summary.ImageFrames}, timelapse {summary.TimelapseFrames}{latest}";
    }

    /// <summary>
    /// Stops further polling ticks. A tick already inside InvokeAsync may still finish, and its
    /// empty catch absorbs a failure.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Dispose();
    }

    /// <summary>
    /// Per-render view model that pairs a feed with its role, its optional board and the URLs built
    /// for it.
    /// </summary>
    private sealed record VideoFeedRow(
        Role Role,
        VideoFeed Feed,
        BoardDevice? BoardDevice,
        string StreamUrl,
        string SnapshotUrl);

    /// <summary>
    /// Positional order matters: the projection in LoadAsync passes the Recording, then Timelapse,
    /// then ImageCapture counts.
    /// </summary>
    private sealed record VideoFeedMediaSummary(
        int VideoFeedId,
        int RecordingFrames,
        int TimelapseFrames,
        int ImageFrames,
        DateTime? LatestCaptureUtc);

    /// <summary>
    /// Lets the class carry its render mode as an attribute. InteractiveServer keeps the component
    /// live on the server, so the timer and click handlers run there and re-render over the
    /// circuit.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
