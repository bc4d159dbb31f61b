/*
 * Serves the page for one role, where a signed-in user edits the role's name, description and
 * e-mail alert flag, its camera feed settings, its board's variant, poll interval, static IP and
 * LCD layout, and its outputs. Loading reads several tables into plain fields, and each save
 * handler opens its own context, copies values onto tracked entities and saves them. A five-second
 * timer refreshes only status, board and outputs on the renderer's context. A semaphore keeps that
 * refresh apart from the single-field board writes. The markup is built by hand with
 * RenderTreeBuilder, one helper per section.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using EvdeLia.Data;
using EvdeLia.Services;

namespace EvdeLia.Components.Pages;

/// <summary>
/// Only authenticated users reach the page. The :int constraint means a path such as
/// /manage-role/abc does not match this route at all, so Id is always a parsed integer here, though
/// it may name no row.
/// </summary>
[Authorize]
[Route("/manage-role/{id:int}")]
[ManageRole.InteractiveServerRenderMode]
public class ManageRole : ComponentBase, IDisposable
{
    /// <summary>
    /// Scope attribute added to every element so the page's isolated styles match. The same name is
    /// also written literally inside many AddMarkupContent strings, so changing it here without
    /// changing those strings would leave those fragments unstyled.
    /// </summary>
    private const string CssScope = "b-bep6t7mc8h";

    /// <summary>
    /// Route value. Every query uses it as the role key, and it also finds the board, outputs and
    /// video feeds through their RoleId columns.
    /// </summary>
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Used after an output toggle and after a role save to publish the role's outputs to its
    /// board. The returned tasks are discarded, so the page never waits on them.
    /// </summary>
    [Inject] private EvdeLia.Services.MqttBrokerService MqttBroker { get; set; } = null!;

    /// <summary>
    /// Each load and save creates and disposes its own context, so timer work and user events never
    /// share one.
    /// </summary>
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = null!;
    /// <summary>
    /// Queues firmware builds for the Sync Board button.
    /// </summary>
    [Inject] private FirmwareBuildService FirmwareBuildSvc { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Loaded without tracking. Text boxes and checkboxes write straight into it, and SaveRole
    /// copies those values onto a tracked copy. The silent refresh only overwrites Status, so
    /// unsaved edits to name, description and the e-mail flag survive a timer tick.
    /// </summary>
    private Models.Role? Role;
    /// <summary>
    /// The board row whose RoleId equals Id, or null when none exists. The full load includes the
    /// variant navigation, and the silent refresh replaces it with a row fetched without that
    /// include.
    /// </summary>
    private Models.BoardDevice? BoardDevice;
    /// <summary>
    /// Only enabled variants, in SortOrder, used as the dropdown's options.
    /// </summary>
    private List<Models.BoardVariant> BoardVariants = [];
    /// <summary>
    /// Enabled sensors of this board with their channels. They fill the channel picker of
    /// sensor-reading LCD slots.
    /// </summary>
    private List<Models.Sensor> BoardSensors = [];
    /// <summary>
    /// Variant id shown in the dropdown. 0 stands for the "Select board variant..." option and is
    /// saved as a null variant.
    /// </summary>
    private int SelectedBoardVariantId;
    /// <summary>
    /// Disables the Sync Board button and shows a spinner while a build is being queued.
    /// </summary>
    private bool isSyncingBoard;

    private List<Models.RoleOutput> Outputs = [];
    private List<Models.VideoFeed> VideoFeeds = [];
    private VideoFeedForm VideoForm = new();
    /// <summary>
    /// Starts true, so the first render shows the loading text instead of reading a null Role.
    /// </summary>
    private bool IsLoading = true;
    /// <summary>
    /// Status line shown under the header. Any blank value hides it.
    /// </summary>
    private string? Message = string.Empty;
    private bool IsSaving;
    private bool IsDeleting;
    private bool IsTogglingOutput;
    private bool ShowDeleteConfirm;
    /// <summary>
    /// Replaced by StartRefreshTimer and disposed in Dispose.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// One-slot semaphore held by the silent refresh and by the poll interval, static IP toggle and
    /// static IP field saves. A refresh therefore reads the board row either wholly before or
    /// wholly after such a write.
    /// </summary>
    private readonly SemaphoreSlim _boardDbLock = new(1, 1);

    /// <summary>
    /// Null when nothing is selected (id 0) or when the board points at a variant that is not
    /// enabled, since only enabled variants are in the list. The description and warnings under the
    /// dropdown are then hidden.
    /// </summary>
    private Models.BoardVariant? SelectedVariant =>
        BoardVariants.FirstOrDefault(v => v.BoardVariantId == SelectedBoardVariantId);

    /// <summary>
    /// The timer starts before the first load, but its first tick comes five seconds later and is
    /// skipped while IsLoading is still true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        StartRefreshTimer();
        await LoadRoleData();
    }

    /// <summary>
    /// Blazor calls this after OnInitializedAsync and again whenever the route Id changes on the
    /// same component. The first visit therefore loads twice, and moving to another role reloads
    /// everything for that role.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadRoleData();
    }

    /// <summary>
    /// Disposing any earlier timer first keeps a single timer per component if this runs again.
    /// </summary>
    private void StartRefreshTimer()
    {
        _refreshTimer?.Dispose();
        // The callback runs on a thread-pool thread, so it moves onto the renderer's context with
        // InvokeAsync before touching component state. The lambda is async void, and the empty
        // catch stops an exception, such as one raised after the circuit is gone, from escaping to
        // the thread pool and ending the process.
        _refreshTimer = new System.Threading.Timer(async _ =>
        {
            try
            {
                await InvokeAsync(async () =>
                {
                    // Ticks are skipped while a load, save, delete or output toggle is in progress,
                    // so the refresh does not replace state those operations are changing. The
                    // flags are read here, on the circuit's context where those operations set them.
                    if (IsLoading || IsSaving || IsDeleting || IsTogglingOutput) return;
                    // A silent load changes only status, board and outputs. StateHasChanged is
                    // needed because a timer tick is not a UI event that would re-render on its
                    // own.
                    await LoadRoleData(silent: true);
                    StateHasChanged();
                });
            }
            catch { }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// With silent set, hands off to the light refresh and leaves the loading flag, message and
    /// delete prompt alone. Otherwise it reloads every section and clears the message and any open
    /// delete confirmation.
    /// </summary>
    private async Task LoadRoleData(bool silent = false)
    {
        if (silent)
        {
            await RefreshLiveRoleDataOnly();
            return;
        }

        IsLoading = true;
        Message = string.Empty;
        ShowDeleteConfirm = false;

        // One context serves every query of the full load. All queries are no-tracking because the
        // results are only displayed and edited in memory.
        await using var db = await DbFactory.CreateDbContextAsync();

        // A missing role leaves Role null, which the render shows as the not-found panel.
        Role = await db.Roles
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.RoleId == Id);

        if (Role is not null)
        {
            // Includes the variant navigation. Only the first board whose RoleId matches is used.
            BoardDevice = await db.BoardDevices
                .AsNoTracking()
                .Include(b => b.BoardVariant)
                .FirstOrDefaultAsync(b => b.RoleId == Id);

            // Load board variants for dropdown
            BoardVariants = await db.BoardVariants
                .AsNoTracking()
                .Where(v => v.IsEnabled)
                .OrderBy(v => v.SortOrder)
                .ToListAsync();

            // Set current selection
            SelectedBoardVariantId = BoardDevice?.BoardVariantId ?? 0;

            // Load sensors for LCD content slot pickers
            if (BoardDevice is not null)
            {
                // Only enabled sensors of this board, ordered by their local number. The slot
                // picker later also keeps only enabled channels.
                BoardSensors = await db.Sensors
                    .AsNoTracking()
                    .Include(s => s.Channels)
                    .Where(s => s.BoardId == BoardDevice.BoardId && s.IsEnabled)
                    .OrderBy(s => s.LocalSensorNo)
                    .ToListAsync();

                // LCD settings with their slots. FromModel turns a missing row into the default
                // form.
                var lcdConfig = await db.BoardLcdConfigs
                    .AsNoTracking()
                    .Include(l => l.ContentSlots)
                    .FirstOrDefaultAsync(l => l.BoardId == BoardDevice.BoardId);
                LcdForm = LcdConfigForm.FromModel(lcdConfig);
            }
            else
            {
                // No board row: no sensors and the default LCD form, not those of a role shown before.
                BoardSensors = [];
                LcdForm = new LcdConfigForm();
            }
            // The preset select shows the loaded size.
            LcdResolutionPreset = $"{LcdForm.ScreenWidth}x{LcdForm.ScreenHeight}";

            // Ordering key: LocalOutputNo when positive, else OutputId, with OutputId breaking
            // ties. Outputs (id 7, no 2), (id 3, no 0) and (id 9, no 1) get keys 2, 3 and 1, so
            // the list reads id 9, id 7, id 3.
            Outputs = await db.RoleOutputs
                .AsNoTracking()
                .Where(o => o.RoleId == Id)
                .OrderBy(o => o.LocalOutputNo <= 0 ? o.OutputId : o.LocalOutputNo)
                .ThenBy(o => o.OutputId)
                .ToListAsync();

            // Feeds in SortOrder then id. The form shows only the first, and
            // SaveVideoFeedSettingsAsync picks the same first feed when saving.
            VideoFeeds = await db.VideoFeeds
                .AsNoTracking()
                .Where(v => v.RoleId == Id)
                .OrderBy(v => v.SortOrder)
                .ThenBy(v => v.VideoFeedId)
                .ToListAsync();

            // Runs after Role and VideoFeeds are set, since the form's fallback name uses the role
            // name.
            LoadVideoForm();
        }
        else
        {
            // Clears board, outputs and feeds so a not-found role shows nothing left over from a
            // role loaded earlier by the same component.
            BoardDevice = null;
            Outputs = [];
            VideoFeeds = [];
            // Role is null here, so the default name falls back to the fixed camera name.
            VideoForm = CreateDefaultVideoForm();
        }

        IsLoading = false;
    }

    /// <summary>
    /// Light refresh used by the timer and after saves. It rereads the role's Status, the board row
    /// and the outputs, and leaves the form fields, LCD settings, variants and video feed
    /// untouched.
    /// </summary>
    private async Task RefreshLiveRoleDataOnly()
    {
        // Nothing to refresh before a role has loaded or when it was not found.
        if (Role is null)
        {
            return;
        }

        // Holds the board lock across the whole read so it cannot interleave with the single-field
        // board saves.
        await _boardDbLock.WaitAsync();
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var freshRole = await db.Roles
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.RoleId == Id);

            // If the role row has disappeared, the page keeps showing the last loaded data rather
            // than switching to not found.
            if (freshRole is not null)
            {
                // Only Status is copied, so edits typed into the other role fields are kept.
                Role.Status = freshRole.Status;
                // Fetched without the variant include. The variant description on the page comes
                // from BoardVariants and SelectedBoardVariantId, which this refresh leaves alone.
                // A null result sets the board to null.
                BoardDevice = await db.BoardDevices
                    .AsNoTracking()
                    .FirstOrDefaultAsync(b => b.RoleId == Id);

                // Same ordering as the full load, so rows do not jump between ticks.
                Outputs = await db.RoleOutputs
                    .AsNoTracking()
                    .Where(o => o.RoleId == Id)
                    .OrderBy(o => o.LocalOutputNo <= 0 ? o.OutputId : o.LocalOutputNo)
                    .ThenBy(o => o.OutputId)
                    .ToListAsync();
            }
        }
        finally
        {
            // Released in finally so a failed query cannot leave later refreshes and board saves
            // waiting forever.
            _boardDbLock.Release();
        }
    }

    /// <summary>
    /// Fills the form from the first feed and replaces blank or non-positive stored values with
    /// defaults: a StreamPort of 0 becomes 81, and a blank SnapshotPath becomes /capture.
    /// FlashWarmupMilliseconds replaces only negatives, so a stored 0 shows as 0 and -1 shows as
    /// 800.
    /// </summary>
    private void LoadVideoForm()
    {
        // VideoFeeds is already sorted, so this is the lowest SortOrder, then the lowest id.
        var feed = VideoFeeds.FirstOrDefault();
        if (feed is null)
        {
            // No feed yet. The defaults have the feed disabled, so the settings fields stay hidden
            // until the checkbox is ticked.
            VideoForm = CreateDefaultVideoForm();
            return;
        }

        VideoForm = new VideoFeedForm
        {
            VideoFeedId = feed.VideoFeedId,
            Name = string.IsNullOrWhiteSpace(feed.Name) ? Role?.Name + " camera" : feed.Name,
            FeedType = NormalizeFeedType(feed.FeedType),
            StreamPort = feed.StreamPort > 0 ? feed.StreamPort : 81,
            StreamPath = string.IsNullOrWhiteSpace(feed.StreamPath) ? "/stream" : feed.StreamPath,
            SnapshotPort = feed.SnapshotPort > 0 ? feed.SnapshotPort : 80,
            SnapshotPath = string.IsNullOrWhiteSpace(feed.SnapshotPath) ? "/capture" : feed.SnapshotPath,
            Description = feed.Description,
            UseProxy = feed.UseProxy,
            IsEnabled = feed.IsEnabled,
            SortOrder = feed.SortOrder,
            RecordingEnabled = feed.RecordingEnabled,
            TimelapseEnabled = feed.TimelapseEnabled,
            FlashLedEnabled = feed.FlashLedEnabled,
            FlashLedGpioPin = feed.FlashLedGpioPin > 0 ? feed.FlashLedGpioPin : 4,
            FlashLedActiveDuringCapture = feed.FlashLedActiveDuringCapture,
            FlashLedManualState = feed.FlashLedManualState,
            FlashWarmupMilliseconds = feed.FlashWarmupMilliseconds >= 0 ? feed.FlashWarmupMilliseconds : 800,
            RecordingIntervalSeconds = feed.RecordingIntervalSeconds > 0 ? feed.RecordingIntervalSeconds : 10,
            TimelapseIntervalSeconds = feed.TimelapseIntervalSeconds > 0 ? feed.TimelapseIntervalSeconds : 60,
            MediaRetentionDays = feed.MediaRetentionDays > 0 ? feed.MediaRetentionDays : 30
        };
    }

    /// <summary>
    /// Defaults for a role without a feed. A blank role name gives the fixed camera name, and a
    /// role named "Garage" gives "Garage camera".
    /// </summary>
    private VideoFeedForm CreateDefaultVideoForm()
    {
        return new VideoFeedForm
        {
            Name = string.IsNullOrWhiteSpace(Role?.Name) ? "ESP32-CAM" : Role.Name + " camera",
            FeedType = "Mjpeg",
            StreamPort = 81,
            StreamPath = "/stream",
            SnapshotPort = 80,
            SnapshotPath = "/capture",
            UseProxy = true,
            IsEnabled = false,
            SortOrder = 0,
            RecordingEnabled = false,
            TimelapseEnabled = false,
            FlashLedEnabled = false,
            FlashLedGpioPin = 4,
            FlashLedActiveDuringCapture = true,
            FlashLedManualState = false,
            FlashWarmupMilliseconds = 800,
            RecordingIntervalSeconds = 10,
            TimelapseIntervalSeconds = 60,
            MediaRetentionDays = 30
        };
    }

    /// <summary>
    /// Saves role and video settings first, then the LCD config. SaveRole returns normally when the
    /// name is blank, so the LCD save still runs in that case; only an exception from SaveRole
    /// stops it.
    /// </summary>
    private async Task SaveAllChanges()
    {
        await SaveRole();
        await SaveLcdConfig();
    }

    /// <summary>
    /// Copies the edited fields onto a tracked role and stages the video feed changes in the same
    /// context. One SaveChangesAsync commits both, then the method publishes outputs and refreshes
    /// live data.
    /// </summary>
    private async Task SaveRole()
    {
        // The name check comes before IsSaving is set, so a blank name only shows a message and
        // the buttons stay enabled.
        if (Role is null) return;

        if (string.IsNullOrWhiteSpace(Role.Name))
        {
            Message = "Role name is required.";
            return;
        }

        IsSaving = true;
        Message = string.Empty;

        try
        {
            // The role is loaded tracked here, unlike the display copy, so assigning properties is
            // enough for SaveChangesAsync to write them.
            await using var db = await DbFactory.CreateDbContextAsync();

            var existingRole = await db.Roles.FirstOrDefaultAsync(r => r.RoleId == Role.RoleId);
            if (existingRole is null)
            {
                // The row was deleted after loading. Nothing is written, and finally still clears
                // IsSaving.
                Message = "Role not found.";
                return;
            }

            existingRole.Name = Role.Name;
            existingRole.Description = Role.Description;
            existingRole.EmailNotificationsEnabled = Role.EmailNotificationsEnabled;
            // Turning alerts off also clears the last alert status stored for the role.
            if (!Role.EmailNotificationsEnabled)
            {
                existingRole.LastEmailAlertStatus = string.Empty;
            }

            // Called before SaveChangesAsync because it only changes or adds entities in this
            // context. The single save writes the role and the feed together.
            await SaveVideoFeedSettingsAsync(db, existingRole.RoleId, existingRole.Name);

            await db.SaveChangesAsync();
            // The board's flash pin follows the saved video feed settings.
            _ = MqttBroker.PublishOutputsForBoardAsync(existingRole.RoleId);
            // A silent refresh rereads status, board and outputs. The video form is not reloaded,
            // so it keeps the normalized values SaveVideoFeedSettingsAsync wrote into it.
            await LoadRoleData(silent: true);
            // Set after the refresh. The silent path never touches Message, so the text stays
            // visible.
            Message = "Role updated successfully.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Maps VideoForm onto the role's first feed inside the caller's context without saving. A
    /// disabled form only switches an existing feed off. An enabled form gets its defaults filled
    /// in place, so the page shows what is stored, and then every field is written.
    /// </summary>
    private async Task SaveVideoFeedSettingsAsync(AppDbContext db, int roleId, string roleName)
    {
        // The same order as LoadRoleData, so this is the feed the form loaded and shows.
        var existing = await db.VideoFeeds
            .OrderBy(v => v.SortOrder)
            .ThenBy(v => v.VideoFeedId)
            .FirstOrDefaultAsync(v => v.RoleId == roleId);

        // Disabling leaves the other stored settings as they are and creates no row when none
        // exists.
        if (!VideoForm.IsEnabled)
        {
            if (existing is not null)
            {
                existing.IsEnabled = false;
                existing.UpdatedAtUtc = DateTime.UtcNow;
            }
            return;
        }

        // A blank feed name gets the role name plus " camera", or the fixed camera name when the
        // role name is blank too.
        if (string.IsNullOrWhiteSpace(VideoForm.Name))
        {
            VideoForm.Name = string.IsNullOrWhiteSpace(roleName) ? "ESP32-CAM" : roleName + " camera";
        }

        // Each non-positive or blank value is reset to its default. Warm-up is bounded on both
        // sides: -5 becomes 800 and 7000 becomes 5000, while 0 through 5000 are kept.
        if (VideoForm.StreamPort <= 0) VideoForm.StreamPort = 81;
        if (VideoForm.SnapshotPort <= 0) VideoForm.SnapshotPort = 80;
        if (string.IsNullOrWhiteSpace(VideoForm.StreamPath)) VideoForm.StreamPath = "/stream";
        if (string.IsNullOrWhiteSpace(VideoForm.SnapshotPath)) VideoForm.SnapshotPath = "/capture";
        if (VideoForm.FlashLedGpioPin <= 0) VideoForm.FlashLedGpioPin = 4;
        if (VideoForm.FlashWarmupMilliseconds < 0) VideoForm.FlashWarmupMilliseconds = 800;
        if (VideoForm.FlashWarmupMilliseconds > 5000) VideoForm.FlashWarmupMilliseconds = 5000;
        if (VideoForm.RecordingIntervalSeconds <= 0) VideoForm.RecordingIntervalSeconds = 10;
        if (VideoForm.TimelapseIntervalSeconds <= 0) VideoForm.TimelapseIntervalSeconds = 60;
        if (VideoForm.MediaRetentionDays <= 0) VideoForm.MediaRetentionDays = 30;

        // A new feed gets the creation time; an existing one keeps its own.
        var videoFeed = existing ?? new Models.VideoFeed { RoleId = roleId, CreatedAtUtc = DateTime.UtcNow };
        if (existing is null)
        {
            db.VideoFeeds.Add(videoFeed);
        }

        videoFeed.RoleId = roleId;
        videoFeed.Name = VideoForm.Name.Trim();
        videoFeed.FeedType = NormalizeFeedType(VideoForm.FeedType);
        // URLs are not stored. AutoBuildUrls is set and both URL columns are emptied. This matches
        // the preview, which hands VideoFeedUrlBuilder an auto-build feed together with the board.
        videoFeed.AutoBuildUrls = true;
        videoFeed.StreamPort = VideoForm.StreamPort;
        // NormalizePath adds a leading slash, so "stream" is stored as "/stream".
        videoFeed.StreamPath = NormalizePath(VideoForm.StreamPath, "/stream");
        videoFeed.SnapshotPort = VideoForm.SnapshotPort;
        videoFeed.SnapshotPath = NormalizePath(VideoForm.SnapshotPath, "/capture");
        videoFeed.StreamUrl = string.Empty;
        videoFeed.SnapshotUrl = string.Empty;
        videoFeed.Description = VideoForm.Description?.Trim() ?? string.Empty;
        videoFeed.UseProxy = VideoForm.UseProxy;
        // This path runs only for an enabled form, so the feed is always stored enabled here.
        videoFeed.IsEnabled = true;
        videoFeed.RecordingEnabled = VideoForm.RecordingEnabled;
        videoFeed.TimelapseEnabled = VideoForm.TimelapseEnabled;
        videoFeed.FlashLedEnabled = VideoForm.FlashLedEnabled;
        videoFeed.FlashLedGpioPin = VideoForm.FlashLedGpioPin;
        videoFeed.FlashLedActiveDuringCapture = VideoForm.FlashLedActiveDuringCapture;
        videoFeed.FlashWarmupMilliseconds = VideoForm.FlashWarmupMilliseconds;
        // The manual flash state is never copied from the form. It is only forced off, with the
        // capture-until time cleared, when the flash is disabled.
        if (!VideoForm.FlashLedEnabled)
        {
            videoFeed.FlashLedManualState = false;
            videoFeed.FlashLedCaptureUntilUtc = null;
        }
        videoFeed.RecordingIntervalSeconds = VideoForm.RecordingIntervalSeconds;
        videoFeed.TimelapseIntervalSeconds = VideoForm.TimelapseIntervalSeconds;
        videoFeed.MediaRetentionDays = VideoForm.MediaRetentionDays;
        videoFeed.SortOrder = VideoForm.SortOrder;
        videoFeed.UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// First step of the two-step delete. The action row swaps the delete button for confirm and
    /// cancel.
    /// </summary>
    private void ShowDeleteConfirmation()
    {
        Message = string.Empty;
        ShowDeleteConfirm = true;
    }

    private void CancelDelete()
    {
        ShowDeleteConfirm = false;
        Message = string.Empty;
    }

    /// <summary>
    /// Deletes the role row through a tracked entity. Navigation back to the list comes after
    /// finally, so it happens when the role was removed or was already gone, but not when
    /// SaveChangesAsync throws.
    /// </summary>
    private async Task DeleteRole()
    {
        if (Role is null) return;

        IsDeleting = true;
        Message = string.Empty;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var existingRole = await db.Roles.FirstOrDefaultAsync(r => r.RoleId == Role.RoleId);
            if (existingRole is not null)
            {
                db.Roles.Remove(existingRole);
                await db.SaveChangesAsync();
            }
        }
        finally
        {
            // Reset even when SaveChanges throws, so the buttons and the timer refresh come back.
            IsDeleting = false;
        }
        Nav.NavigateTo("/all-roles", forceLoad: false);
    }

    /// <summary>
    /// Flips one output's status, stamps the write time, saves, asks the broker service to publish
    /// the role's outputs, and then refreshes.
    /// </summary>
    private async Task ToggleOutputStatus(int outputId)
    {
        IsTogglingOutput = true;
        Message = string.Empty;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            // A missing output is skipped without a message. The refresh still runs, so a row
            // deleted elsewhere disappears from the table.
            var output = await db.RoleOutputs.FirstOrDefaultAsync(o => o.OutputId == outputId);
            if (output is not null)
            {
                output.Status = !output.Status;
                output.LastStatusWrittenAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                // Published after the save so the board gets the new status. The role id comes
                // from the output row, not from Id.
                _ = MqttBroker.PublishOutputsForBoardAsync(output.RoleId);
            }

            await LoadRoleData(silent: true);
        }
        finally
        {
            // Reset even when a query or SaveChanges throws.
            IsTogglingOutput = false;
        }
    }

    private void AddNewOutput()
    {
        Nav.NavigateTo($"/add-output/{Id}");
    }

    private void GoToVideoFeeds()
    {
        Nav.NavigateTo($"/video-feeds/{Id}");
    }

    /// <summary>
    /// Display label for the status table. Blank or unknown types are normalized to Mjpeg first, so
    /// the fallback "Video" is reached only for a type in VideoFeedTypes.All that is not listed
    /// here.
    /// </summary>
    private static string GetFeedTypeLabel(string? feedType)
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
    /// Any value that is blank or not in VideoFeedTypes.All becomes Mjpeg, so such a stored type
    /// loads, saves and displays as Mjpeg.
    /// </summary>
    private static string NormalizeFeedType(string? feedType)
    {
        if (string.IsNullOrWhiteSpace(feedType))
        {
            return "Mjpeg";
        }

        return Models.VideoFeedTypes.All.Contains(feedType)
            ? feedType
            : "Mjpeg";
    }

    /// <summary>
    /// Trims the path and ensures a leading slash: " capture " becomes "/capture", "/stream" stays
    /// as it is, and blank input uses the fallback.
    /// </summary>
    private static string NormalizePath(string? path, string fallback)
    {
        var trimmed = string.IsNullOrWhiteSpace(path) ? fallback : path.Trim();
        return trimmed.StartsWith('/') ? trimmed : "/" + trimmed;
    }

    /// <summary>
    /// Built from the current, possibly unsaved, form and the loaded board, so the preview follows
    /// edits. The render shows waiting text when the result is blank.
    /// </summary>
    private string GetVideoStreamUrl()
    {
        return Services.VideoFeedUrlBuilder.BuildStreamUrl(BuildPreviewFeed(), BoardDevice);
    }

    private string GetVideoSnapshotUrl()
    {
        return Services.VideoFeedUrlBuilder.BuildSnapshotUrl(BuildPreviewFeed(), BoardDevice);
    }

    /// <summary>
    /// Unsaved feed used only for the URL preview. Ports and paths get the same defaults and path
    /// normalization as a save, so the previewed addresses use what saving would store.
    /// </summary>
    private Models.VideoFeed BuildPreviewFeed()
    {
        return new Models.VideoFeed
        {
            RoleId = Id,
            Name = VideoForm.Name ?? string.Empty,
            FeedType = NormalizeFeedType(VideoForm.FeedType),
            AutoBuildUrls = true,
            StreamPort = VideoForm.StreamPort > 0 ? VideoForm.StreamPort : 81,
            StreamPath = NormalizePath(VideoForm.StreamPath, "/stream"),
            SnapshotPort = VideoForm.SnapshotPort > 0 ? VideoForm.SnapshotPort : 80,
            SnapshotPath = NormalizePath(VideoForm.SnapshotPath, "/capture"),
            UseProxy = VideoForm.UseProxy,
            IsEnabled = VideoForm.IsEnabled,
            RecordingEnabled = VideoForm.RecordingEnabled,
            TimelapseEnabled = VideoForm.TimelapseEnabled,
            FlashLedEnabled = VideoForm.FlashLedEnabled,
            FlashLedGpioPin = VideoForm.FlashLedGpioPin,
            FlashLedActiveDuringCapture = VideoForm.FlashLedActiveDuringCapture,
            FlashLedManualState = VideoForm.FlashLedManualState,
            FlashWarmupMilliseconds = VideoForm.FlashWarmupMilliseconds,
            RecordingIntervalSeconds = VideoForm.RecordingIntervalSeconds,
            TimelapseIntervalSeconds = VideoForm.TimelapseIntervalSeconds,
            MediaRetentionDays = VideoForm.MediaRetentionDays
        };
    }

    /// <summary>
    /// Number shown for an output: a positive LocalOutputNo as it is, otherwise the 1-based
    /// position in Outputs. In the list id 9, id 7, id 3, the output with id 3 and no local number
    /// shows 3. OutputId is used only when the output is not in the list.
    /// </summary>
    private int GetOutputNo(Models.RoleOutput output)
    {
        if (output.LocalOutputNo > 0)
        {
            return output.LocalOutputNo;
        }

        var index = Outputs.FindIndex(o => o.OutputId == output.OutputId);
        return index < 0 ? output.OutputId : index + 1;
    }

    private void ManageOutput(int outputId)
    {
        Nav.NavigateTo($"/manage-output/{outputId}");
    }

    /// <summary>
    /// Saves the dropdown choice. With no board row it creates one linked to the role, named after
    /// the role or "Board {id}", marked offline with a minimum last-seen time. Otherwise it updates
    /// the variant on the existing row.
    /// </summary>
    private async Task SaveBoardVariant()
    {
        if (Role is null) return;

        await using var db = await DbFactory.CreateDbContextAsync();

        if (BoardDevice is null)
        {
            // LastSeen is the earliest DateTime, marked as UTC, so the new row holds no real
            // sighting time.
            var placeholder = new Models.BoardDevice
            {
                RoleId = Role.RoleId,
                DeviceName = string.IsNullOrWhiteSpace(Role.Name) ? $"Board {Role.RoleId}" : Role.Name,
                BoardVariantId = SelectedBoardVariantId > 0 ? SelectedBoardVariantId : (int?)null,
                CreatedAt = DateTime.UtcNow,
                LastSeen = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc),
                IsOnline = false
            };
            db.BoardDevices.Add(placeholder);
            await db.SaveChangesAsync();
            // The new entity becomes the page's board, so later field saves and LCD saves have a
            // board to work on.
            BoardDevice = placeholder;
            Message = "Board variant saved.";
            return;
        }

        // FindAsync by the known key. If the row has vanished since loading, nothing is saved and
        // no message is shown.
        var board = await db.BoardDevices.FindAsync(BoardDevice.BoardId);
        if (board is null) return;

        board.BoardVariantId = SelectedBoardVariantId > 0 ? SelectedBoardVariantId : (int?)null;
        await db.SaveChangesAsync();
        BoardDevice = board;
        Message = "Board variant saved.";
    }

    /// <summary>
    /// Parses the typed interval. Anything unparsable or below 500 is stored as 1000, so "1500"
    /// stays 1500 while "250" and "abc" both become 1000.
    /// </summary>
    private async Task SaveOutputPollMs(ChangeEventArgs e)
    {
        if (BoardDevice is null) return;
        // The id is captured before awaiting, because the silent refresh may replace BoardDevice
        // while this method waits or saves.
        var boardId = BoardDevice.BoardId;
        var pollMs = int.TryParse(e.Value?.ToString(), out var v) && v >= 500 ? v : 1000;
        await _boardDbLock.WaitAsync();
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            var board = await db.BoardDevices.FindAsync(boardId);
            if (board is null) return;
            board.OutputPollMs = pollMs;
            await db.SaveChangesAsync();
        }
        finally
        {
            _boardDbLock.Release();
        }
        // The local copy is updated only if the page still shows the same board. The refresh may
        // already have loaded the new value, and setting it again does no harm.
        if (BoardDevice?.BoardId == boardId)
            BoardDevice.OutputPollMs = pollMs;
    }

    /// <summary>
    /// A checkbox change event can carry a bool or a string, so all three forms of true are
    /// accepted. Anything else means off.
    /// </summary>
    private async Task ToggleStaticIp(ChangeEventArgs e)
    {
        if (BoardDevice is null) return;
        var boardId = BoardDevice.BoardId;
        var enabled = e.Value is true || e.Value is "true" || e.Value is "True";
        await _boardDbLock.WaitAsync();
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            var board = await db.BoardDevices.FindAsync(boardId);
            if (board is null) return;
            board.WifiStaticIpEnabled = enabled;
            await db.SaveChangesAsync();
        }
        finally
        {
            _boardDbLock.Release();
        }
        if (BoardDevice?.BoardId == boardId)
            BoardDevice.WifiStaticIpEnabled = enabled;
    }

    /// <summary>
    /// Writes one static IP setting chosen by field name. The trimmed text is stored as it is, so a
    /// cleared box stores an empty string, not null. An unknown field name changes nothing but
    /// still calls SaveChangesAsync.
    /// </summary>
    private async Task SaveStaticIpField(string field, string? value)
    {
        if (BoardDevice is null) return;
        var boardId = BoardDevice.BoardId;
        var trimmed = value?.Trim();
        await _boardDbLock.WaitAsync();
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            var board = await db.BoardDevices.FindAsync(boardId);
            if (board is null) return;
            switch (field)
            {
                case "WifiStaticIp":  board.WifiStaticIp = trimmed; break;
                case "WifiGateway":   board.WifiGateway = trimmed; break;
                case "WifiSubnet":    board.WifiSubnet = trimmed; break;
            }
            await db.SaveChangesAsync();
        }
        finally
        {
            _boardDbLock.Release();
        }
        // The same board check as the other field saves, applied before mirroring the value
        // locally.
        if (BoardDevice?.BoardId != boardId) return;
        switch (field)
        {
            case "WifiStaticIp":  BoardDevice.WifiStaticIp = trimmed; break;
            case "WifiGateway":   BoardDevice.WifiGateway = trimmed; break;
            case "WifiSubnet":    BoardDevice.WifiSubnet = trimmed; break;
        }
    }

    /// <summary>
    /// Text and alert class of the sync result. The class switches between info, success and
    /// danger.
    /// </summary>
    private string syncMessage = string.Empty;
    private string syncMessageClass = "alert-info";

    /// <summary>
    /// Queues a firmware build for the board and reports the outcome. The success text replaces the
    /// queued text only after QueueBuildAsync returns. A failure shows the exception message
    /// instead.
    /// </summary>
    private async Task SyncBoard()
    {
        if (BoardDevice is null) { syncMessage = "Board not found."; syncMessageClass = "alert-danger"; return; }
        isSyncingBoard = true;
        syncMessage = "Build queued — the log will appear in the OTA Manager below.";
        syncMessageClass = "alert-info";
        try
        {
            // Passes the board id, a trigger name and a description naming the device.
            await FirmwareBuildSvc.QueueBuildAsync(BoardDevice.BoardId, "ManualSync", "Manual sync for board " + BoardDevice.DeviceName);
            syncMessage = "✓ Build queued. Use \"View in OTA Manager\" above to track live progress.";
            syncMessageClass = "alert-success";
        }
        catch (Exception ex)
        {
            syncMessage = "Failed to queue build: " + ex.Message;
            syncMessageClass = "alert-danger";
        }
        finally { isSyncingBoard = false; }
    }

    // ─── LCD config ───────────────────────────────────────────────────────────

    private LcdConfigForm LcdForm = new();
    /// <summary>
    /// Preset text shown by the resolution select. It must read width, lowercase x, height for
    /// ResolutionPresetChanged to parse it.
    /// </summary>
    private string LcdResolutionPreset = "128x64";

    /// <summary>
    /// Picking a driver resets connection type and size from that driver's own defaults. This also
    /// decides whether SPI pins or I2C settings are rendered, and any custom resolution is
    /// overwritten.
    /// </summary>
    private void LcdDriverChanged()
    {
        // Auto-pick resolution + connection type from driver
        LcdForm.ConnectionType = Models.LcdDriver.IsSpi(LcdForm.Driver) ? "SPI" : "I2C";
        var (w, h) = Models.LcdDriver.DefaultResolution(LcdForm.Driver);
        LcdForm.ScreenWidth = w;
        LcdForm.ScreenHeight = h;
        LcdResolutionPreset = $"{w}x{h}";
    }

    /// <summary>
    /// Splits the preset on "x", so "240x135" sets 240 by 135. Anything that does not split into
    /// two integers leaves the size unchanged.
    /// </summary>
    private void ResolutionPresetChanged()
    {
        var parts = LcdResolutionPreset.Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h))
        {
            LcdForm.ScreenWidth = w;
            LcdForm.ScreenHeight = h;
        }
    }

    /// <summary>
    /// Saves the LCD form for the current board and does nothing when there is no board. The config
    /// row is loaded tracked with its slots, created if missing and overwritten from the form, and
    /// its slots are replaced.
    /// </summary>
    private async Task SaveLcdConfig()
    {
        if (BoardDevice is null) return;
        await using var db = await DbFactory.CreateDbContextAsync();
        var existing = await db.BoardLcdConfigs
            .Include(l => l.ContentSlots)
            .FirstOrDefaultAsync(l => l.BoardId == BoardDevice.BoardId);

        if (existing is null)
        {
            existing = new Models.BoardLcdConfig { BoardId = BoardDevice.BoardId, CreatedAtUtc = DateTime.UtcNow };
            db.BoardLcdConfigs.Add(existing);
        }
        // ApplyTo bounds the refresh rate: 100 becomes 250 and 90000 becomes 60000.
        LcdForm.ApplyTo(existing);
        existing.UpdatedAtUtc = DateTime.UtcNow;

        // Replace content slots wholesale
        db.BoardLcdContentSlots.RemoveRange(existing.ContentSlots);
        // New slots are numbered by list position from 0, and FromModel sorts by this index on
        // load, so the stored order matches the form's order.
        foreach (var (slot, i) in LcdForm.Slots.Select((s, i) => (s, i)))
        {
            existing.ContentSlots.Add(new Models.BoardLcdContentSlot
            {
                SlotIndex = i,
                ContentType = slot.ContentType,
                SensorChannelId = slot.SensorChannelId,
                CustomText = slot.CustomText ?? string.Empty,
                Label = slot.Label ?? string.Empty
            });
        }

        // Mirror LcdEnabled on BoardDevice
        var board = await db.BoardDevices.FindAsync(BoardDevice.BoardId);
        // The board's LcdEnabled flag is kept equal to the config's IsEnabled and written in the
        // same save.
        if (board is not null) board.LcdEnabled = existing.IsEnabled;

        await db.SaveChangesAsync();
    }

    private void GoBack()
    {
        Nav.NavigateTo("/all-roles");
    }

    /// <summary>
    /// Stops the timer and frees the semaphore when the component is removed.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Dispose();
        _boardDbLock.Dispose();
    }

    // ─── Rendering ────────────────────────────────────────────────────────────

    private static readonly (string Value, string Text)[] FeedTypeOptions =
    [
        ("Mjpeg", "MJPEG stream"),
        ("Snapshot", "Snapshot image"),
        ("Hls", "HLS video"),
        ("ExternalPage", "Camera web page"),
        ("Rtsp", "RTSP address reference")
    ];

    /// <summary>
    /// Values are decimal addresses so they bind to the int I2cAddress. The default 0x3C is 60 and
    /// selects the first option.
    /// </summary>
    private static readonly (string Value, string Text)[] I2cAddressOptions =
    [
        ("60", "0x3C (60) — SSD1306 default"),
        ("61", "0x3D (61) — SSD1306 alt"),
        ("118", "0x76 — BME/BMP"),
        ("119", "0x77 — BME/BMP alt")
    ];

    /// <summary>
    /// Values are in the width-x-height form that ResolutionPresetChanged parses.
    /// </summary>
    private static readonly (string Value, string Text)[] ResolutionOptions =
    [
        ("128x64", "128 × 64"),
        ("128x32", "128 × 32"),
        ("240x135", "240 × 135 (ST7789)"),
        ("320x240", "320 × 240 (ILI9341)"),
        ("128x160", "128 × 160 (ST7735)"),
        ("128x128", "128 × 128")
    ];

    /// <summary>
    /// Values parse into the int Rotation through the select's binder.
    /// </summary>
    private static readonly (string Value, string Text)[] RotationOptions =
    [
        ("0", "0° (portrait)"),
        ("90", "90° (landscape)"),
        ("180", "180°"),
        ("270", "270°")
    ];

    private static readonly (string Value, string Text)[] ThemeOptions =
    [
        ("Dark", "Dark"),
        ("Light", "Light")
    ];

    /// <summary>
    /// Sequence numbers must stay fixed for each source position so diffing matches frames. Helpers
    /// are wrapped in OpenRegion, so each one can number its own frames from 0 without clashing
    /// with this method's numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Manage Role")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "manage-role-page");
        builder.AddAttribute(6, CssScope);
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "manage-role-card");
        builder.AddAttribute(9, CssScope);

        // While loading, nothing else renders. Once this check and the null check pass, the
        // sections below can rely on Role being set.
        if (IsLoading)
        {
            builder.AddMarkupContent(10, "<div class=\"loading-text\" b-bep6t7mc8h>Loading role...</div>");
        }
        else if (Role is null)
        {
            builder.OpenRegion(11);
            RenderNotFound(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(12);
            RenderHeader(builder);
            builder.CloseRegion();

            if (!string.IsNullOrWhiteSpace(Message))
            {
                // Only shown for a loaded role; blank messages render nothing.
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "save-message");
                builder.AddAttribute(15, "role", "status");
                builder.AddAttribute(16, CssScope);
                builder.AddContent(17, Message);
                builder.CloseElement();
            }

            builder.OpenRegion(18);
            RenderDetails(builder);
            builder.CloseRegion();

            builder.OpenRegion(19);
            RenderVideoSettings(builder);
            builder.CloseRegion();

            builder.OpenRegion(20);
            RenderLcdSection(builder);
            builder.CloseRegion();

            builder.OpenRegion(21);
            RenderActions(builder);
            builder.CloseRegion();

            // Follows the form's current checkbox, not the saved state, so ticking the box shows
            // the status table before saving.
            if (VideoForm.IsEnabled)
            {
                builder.OpenRegion(22);
                RenderVideoStatus(builder);
                builder.CloseRegion();
            }

            builder.OpenRegion(23);
            RenderOutputs(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shown when no role has the route id.
    /// </summary>
    private void RenderNotFound(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "not-found-section");
        b.AddAttribute(2, CssScope);
        b.AddMarkupContent(3, "<h1 b-bep6t7mc8h>ROLE NOT FOUND</h1>\n");
        b.AddMarkupContent(4, "<p b-bep6t7mc8h>The requested role could not be found.</p>\n");
        b.OpenElement(5, "button");
        b.AddAttribute(6, "class", "back-btn");
        b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        b.AddAttribute(8, CssScope);
        b.AddContent(9, "BACK TO ALL ROLES");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Header with a breadcrumb and a back button. The link's default navigation is prevented, so
    /// GoBack handles the click through the navigation manager.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "manage-role-header");
        b.AddAttribute(2, CssScope);
        b.OpenElement(3, "div");
        b.AddAttribute(4, CssScope);

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "breadcrumb");
        b.AddAttribute(7, CssScope);
        b.OpenElement(8, "a");
        b.AddAttribute(9, "href", "/all-roles");
        b.AddEventPreventDefaultAttribute(10, "onclick", true);
        b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        b.AddAttribute(12, CssScope);
        b.AddContent(13, "All Roles");
        b.CloseElement();
        b.AddMarkupContent(14, "\n<span class=\"sep\" b-bep6t7mc8h>›</span>\n<span b-bep6t7mc8h>Manage</span>");
        b.CloseElement();

        b.AddMarkupContent(15, "\n<h1 b-bep6t7mc8h>MANAGE ROLE</h1>\n");
        b.OpenElement(16, "p");
        b.AddAttribute(17, "class", "subtitle");
        b.AddAttribute(18, CssScope);
        b.AddContent(19, !string.IsNullOrWhiteSpace(Role?.Name) ? Role.Name : "Edit and manage this automation role");
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(20, "\n\n");
        b.OpenElement(21, "button");
        b.AddAttribute(22, "type", "button");
        b.AddAttribute(23, "class", "back-btn");
        b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        b.AddAttribute(25, "aria-label", "Back to all roles");
        b.AddAttribute(26, CssScope);
        b.AddContent(27, "BACK TO ALL ROLES");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Details grid. Name and description edit Role in memory until Save, while the variant, poll
    /// interval and static IP controls save to the board row as soon as they change.
    /// </summary>
    private void RenderDetails(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "details-grid");
        b.AddAttribute(2, CssScope);

        // Role ID
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "detail-box");
        b.AddAttribute(5, CssScope);
        b.AddMarkupContent(6, "<label b-bep6t7mc8h>Role ID</label>\n");
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "detail-value");
        b.AddAttribute(9, CssScope);
        b.AddContent(10, Role!.RoleId);
        b.CloseElement();
        b.CloseElement();

        // Name
        b.OpenRegion(11);
        // The setter writes into the loaded Role; nothing is stored until SaveRole.
        RenderTextBox(b, "roleName", "Name", null, Role!.Name, value => Role!.Name = value);
        b.CloseRegion();

        // Current status
        b.AddMarkupContent(12, "\n\n");
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "detail-box");
        b.AddAttribute(15, CssScope);
        b.AddMarkupContent(16, "<label b-bep6t7mc8h>Current Status</label>\n");
        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "detail-value");
        b.AddAttribute(19, CssScope);
        b.OpenElement(20, "span");
        // Only the exact text "Online" gets the online style; every other status, blank included,
        // shows as offline.
        b.AddAttribute(21, "class", "status-badge " + (Role!.Status == "Online" ? "online" : "offline"));
        b.AddAttribute(22, CssScope);
        b.AddContent(23, Role!.Status);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Detected board IP
        b.AddMarkupContent(24, "\n\n");
        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "detail-box");
        b.AddAttribute(27, CssScope);
        b.AddMarkupContent(28, "<label b-bep6t7mc8h>Detected Board IP</label>\n");
        b.OpenElement(29, "div");
        b.AddAttribute(30, "class", "detail-value");
        b.AddAttribute(31, CssScope);
        b.AddContent(32, string.IsNullOrWhiteSpace(BoardDevice?.IpAddress) ? "Waiting for board heartbeat" : BoardDevice!.IpAddress);
        b.CloseElement();
        b.CloseElement();

        // Board variant
        b.AddMarkupContent(33, "\n\n");
        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "detail-box");
        b.AddAttribute(36, CssScope);
        b.AddMarkupContent(37, "<label b-bep6t7mc8h>Board Variant</label>\n");
        b.OpenElement(38, "select");
        b.AddAttribute(39, "class", "form-select");
        b.AddAttribute(40, "value", BindConverter.FormatValue(SelectedBoardVariantId));
        // The binder parses the option value to int before the handler runs. The variant is saved
        // at once, and choosing the placeholder option saves a null variant.
        b.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            SelectedBoardVariantId = value;
            await SaveBoardVariant();
        }, SelectedBoardVariantId));
        // Marks value as the attribute this onchange updates, so the renderer keeps the DOM value
        // in step with the bound field.
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(42, CssScope);
        b.OpenElement(43, "option");
        b.AddAttribute(44, "value", "0");
        b.AddAttribute(45, CssScope);
        b.AddContent(46, "Select board variant...");
        b.CloseElement();
        foreach (var variant in BoardVariants)
        {
            b.OpenElement(47, "option");
            b.AddAttribute(48, "value", variant.BoardVariantId);
            b.AddAttribute(49, CssScope);
            b.AddContent(50, variant.Name);
            b.CloseElement();
        }
        b.CloseElement();
        // Read once so the lookup runs a single time for the description and both warnings.
        var selectedVariant = SelectedVariant;
        if (selectedVariant is not null)
        {
            b.OpenElement(51, "small");
            b.AddAttribute(52, "class", "text-muted");
            b.AddAttribute(53, CssScope);
            b.AddContent(54, selectedVariant.Description);
            b.CloseElement();
            // A board without WiFi shows the danger note. Otherwise a compatibility note, when
            // present, shows as a warning.
            if (selectedVariant.WifiIncompatible)
            {
                b.AddMarkupContent(55, "<div class=\"alert alert-danger mt-1 py-1 small\" b-bep6t7mc8h>⚠ This board has no WiFi — OTA push will not work.</div>");
            }
            else if (!string.IsNullOrWhiteSpace(selectedVariant.CompatibilityNote))
            {
                b.OpenElement(56, "div");
                b.AddAttribute(57, "class", "alert alert-warning mt-1 py-1 small");
                b.AddAttribute(58, CssScope);
                b.AddContent(59, selectedVariant.CompatibilityNote);
                b.CloseElement();
            }
        }
        b.CloseElement();

        // Output poll interval
        b.AddMarkupContent(60, "\n\n");
        b.OpenElement(61, "div");
        b.AddAttribute(62, "class", "detail-box");
        b.AddAttribute(63, CssScope);
        b.AddMarkupContent(64, "<label b-bep6t7mc8h>Output Poll Interval (ms)</label>\n");
        b.OpenElement(65, "input");
        b.AddAttribute(66, "type", "number");
        b.AddAttribute(67, "class", "form-control form-control-sm");
        b.AddAttribute(68, "min", "100");
        b.AddAttribute(69, "step", "100");
        // Not bound. The shown value comes from the board row, or 1000 with no board, and changes
        // go to SaveOutputPollMs.
        b.AddAttribute(70, "value", BoardDevice?.OutputPollMs ?? 1000);
        b.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SaveOutputPollMs));
        b.AddAttribute(72, CssScope);
        b.CloseElement();
        b.AddMarkupContent(73, "\n<small class=\"text-muted\" b-bep6t7mc8h>How often the board checks for output changes. Lower = faster response, higher = less network traffic. Default: 1000ms.</small>");
        b.CloseElement();

        // Static IP
        b.AddMarkupContent(74, "\n\n");
        b.OpenElement(75, "div");
        b.AddAttribute(76, "class", "detail-box");
        b.AddAttribute(77, CssScope);
        b.AddMarkupContent(78, "<label b-bep6t7mc8h>Board Static IP</label>\n");
        b.OpenElement(79, "div");
        b.AddAttribute(80, "class", "mb-2");
        b.AddAttribute(81, CssScope);
        b.OpenElement(82, "label");
        b.AddAttribute(83, "class", "checkbox-label");
        b.AddAttribute(84, CssScope);
        b.OpenElement(85, "input");
        b.AddAttribute(86, "type", "checkbox");
        b.AddAttribute(87, "checked", BoardDevice?.WifiStaticIpEnabled ?? false);
        b.AddAttribute(88, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleStaticIp));
        b.AddAttribute(89, CssScope);
        b.CloseElement();
        b.AddMarkupContent(90, "\nUse static IP for this board\n");
        b.CloseElement();
        b.CloseElement();
        // The three address boxes appear only while static IP is on, and each saves its own field
        // on change.
        if (BoardDevice?.WifiStaticIpEnabled ?? false)
        {
            b.OpenRegion(91);
            RenderStaticIpInput(b, "IP address (e.g. 192.168.1.50)", BoardDevice?.WifiStaticIp ?? "", "WifiStaticIp");
            b.CloseRegion();
            b.OpenRegion(92);
            RenderStaticIpInput(b, "Gateway (e.g. 192.168.1.1)", BoardDevice?.WifiGateway ?? "", "WifiGateway");
            b.CloseRegion();
            b.OpenRegion(93);
            RenderStaticIpInput(b, "Subnet (e.g. 255.255.255.0)", BoardDevice?.WifiSubnet ?? "255.255.255.0", "WifiSubnet");
            b.CloseRegion();
        }
        b.AddMarkupContent(94, "<small class=\"text-muted\" b-bep6t7mc8h>Applied when firmware is pushed to this board. Leave off for DHCP.</small>");
        b.CloseElement();

        // Firmware
        b.AddMarkupContent(95, "\n\n");
        b.OpenElement(96, "div");
        b.AddAttribute(97, "class", "detail-box");
        b.AddAttribute(98, CssScope);
        b.AddMarkupContent(99, "<label b-bep6t7mc8h>Firmware</label>\n");
        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "detail-value");
        b.AddAttribute(102, CssScope);
        b.AddContent(103, string.IsNullOrWhiteSpace(BoardDevice?.FirmwareVersion) ? "Unknown" : BoardDevice!.FirmwareVersion);
        // The badge follows the board row's pending-build flag, which the timer refresh rereads.
        if (BoardDevice?.PendingFirmwareBuild ?? false)
        {
            b.AddMarkupContent(104, "<span class=\"badge bg-warning text-dark ms-2\" b-bep6t7mc8h>Build pending</span>");
        }
        b.CloseElement();
        b.AddMarkupContent(105, "\n");
        b.OpenElement(106, "div");
        b.AddAttribute(107, "class", "mt-2");
        b.AddAttribute(108, CssScope);
        b.OpenElement(109, "button");
        b.AddAttribute(110, "class", "btn btn-sm btn-outline-primary");
        b.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncBoard));
        b.AddAttribute(112, "disabled", isSyncingBoard);
        b.AddAttribute(113, CssScope);
        if (isSyncingBoard)
        {
            b.AddMarkupContent(114, "<span class=\"spinner-border spinner-border-sm me-1\" b-bep6t7mc8h></span>");
        }
        b.AddMarkupContent(115, " Sync Board (Rebuild &amp; Push Firmware)\n");
        b.CloseElement();
        b.AddMarkupContent(116, "\n");
        b.OpenElement(117, "a");
        b.AddAttribute(118, "class", "btn btn-sm btn-outline-secondary ms-2");
        // This link uses the role id. The OTA link uses the board id and is shown only when a
        // board row exists.
        b.AddAttribute(119, "href", "/boards/firmware/" + Role?.RoleId + "/base-sketch");
        b.AddAttribute(120, CssScope);
        b.AddMarkupContent(121, "\nDownload Base Sketch\n");
        b.CloseElement();
        if (BoardDevice is not null)
        {
            b.OpenElement(122, "a");
            b.AddAttribute(123, "class", "btn btn-sm btn-outline-secondary ms-2");
            b.AddAttribute(124, "href", "/boards/ota?boardId=" + BoardDevice.BoardId);
            b.AddAttribute(125, CssScope);
            b.AddMarkupContent(126, "\nView in OTA Manager\n");
            b.CloseElement();
        }
        b.CloseElement();
        if (!string.IsNullOrWhiteSpace(syncMessage))
        {
            b.OpenElement(127, "div");
            b.AddAttribute(128, "class", "alert " + syncMessageClass + " mt-2 py-2 small mb-0");
            b.AddAttribute(129, CssScope);
            b.AddContent(130, syncMessage);
            b.CloseElement();
        }
        b.CloseElement();

        // Description
        b.AddMarkupContent(131, "\n\n");
        b.OpenElement(132, "div");
        b.AddAttribute(133, "class", "detail-box full-width");
        b.AddAttribute(134, CssScope);
        b.AddMarkupContent(135, "<label for=\"roleDescription\" b-bep6t7mc8h>Description</label>\n");
        b.OpenElement(136, "textarea");
        b.AddAttribute(137, "id", "roleDescription");
        b.AddAttribute(138, "class", "form-textarea");
        b.AddAttribute(139, "value", BindConverter.FormatValue(Role!.Description));
        // Description edits go into Role and are saved only by SaveRole.
        b.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, value => Role!.Description = value, Role!.Description));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(141, CssScope);
        b.CloseElement();
        b.CloseElement();

        // E-mail alerts
        b.AddMarkupContent(142, "\n\n");
        b.OpenElement(143, "div");
        b.AddAttribute(144, "class", "detail-box full-width");
        b.AddAttribute(145, CssScope);
        b.OpenRegion(146);
        // Turning this off and saving also clears the stored last alert status.
        RenderCheckbox(b, "roleEmailNotifications", "Enable email alerts when this role goes online or offline",
            Role!.EmailNotificationsEnabled, value => Role!.EmailNotificationsEnabled = value);
        b.CloseRegion();
        b.AddMarkupContent(147, "\n");
        b.AddMarkupContent(148, "<div class=\"field-hint\" b-bep6t7mc8h>\nAlerts will be sent to the mailbox configured under Email Settings → Test / Notification Mailbox.\n</div>");
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// One static IP text box that saves its field on change. The field name must match a case in
    /// SaveStaticIpField.
    /// </summary>
    private void RenderStaticIpInput(RenderTreeBuilder b, string placeholder, string value, string field)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mb-2");
        b.AddAttribute(2, CssScope);
        b.OpenElement(3, "input");
        b.AddAttribute(4, "type", "text");
        b.AddAttribute(5, "class", "form-control form-control-sm");
        b.AddAttribute(6, "placeholder", placeholder);
        b.AddAttribute(7, "value", value);
        // Each box captures its own field name, which is how three boxes share this helper.
        b.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SaveStaticIpField(field, e.Value?.ToString())));
        b.AddAttribute(9, CssScope);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Video section. The enable checkbox is always shown, and the detail fields only while it is
    /// ticked.
    /// </summary>
    private void RenderVideoSettings(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "outputs-section video-settings-section");
        b.AddAttribute(2, CssScope);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "outputs-header");
        b.AddAttribute(5, CssScope);
        b.AddMarkupContent(6, "<div b-bep6t7mc8h><h2 b-bep6t7mc8h>VIDEO FEED SETTINGS</h2>\n<p b-bep6t7mc8h>Enable live video for this role. A-HAP automatically builds the camera URLs from the board IP learned by heartbeat/output polling.</p></div>\n\n");
        b.OpenElement(7, "button");
        b.AddAttribute(8, "type", "button");
        b.AddAttribute(9, "class", "top-action-btn");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToVideoFeeds));
        b.AddAttribute(11, "aria-label", "Open central video feeds page");
        b.AddAttribute(12, CssScope);
        b.AddMarkupContent(13, "\nVIEW ALL VIDEO FEEDS\n");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(14, "\n\n");

        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "details-grid compact-grid");
        b.AddAttribute(17, CssScope);
        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "detail-box full-width");
        b.AddAttribute(20, CssScope);
        b.OpenRegion(21);
        RenderCheckbox(b, "videoEnabled", "Enable video feed for this role", VideoForm.IsEnabled, value => VideoForm.IsEnabled = value);
        b.CloseRegion();
        b.AddMarkupContent(22, "\n");
        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "field-hint");
        b.AddAttribute(25, CssScope);
        b.AddMarkupContent(26, "\nESP32-CAM should call ");
        b.OpenElement(27, "strong");
        b.AddAttribute(28, CssScope);
        b.AddContent(29, "/api/esp/heartbeat?board=");
        // Shows the heartbeat path with this role's id as the board parameter.
        b.AddContent(30, Role!.RoleId);
        b.CloseElement();
        b.AddMarkupContent(31, " so A-HAP can mark this role online and build the stream URLs automatically.\n");
        b.CloseElement();
        b.CloseElement();

        if (VideoForm.IsEnabled)
        {
            b.OpenRegion(32);
            RenderVideoFields(b);
            b.CloseRegion();
        }

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Every field binds into VideoForm. Nothing is stored until Save, where
    /// SaveVideoFeedSettingsAsync normalizes the values.
    /// </summary>
    private void RenderVideoFields(RenderTreeBuilder b)
    {
        b.OpenRegion(0);
        RenderTextBox(b, "videoName", "Feed name", null, VideoForm.Name, value => VideoForm.Name = value);
        b.CloseRegion();

        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "detail-box");
        b.AddAttribute(3, CssScope);
        b.AddMarkupContent(4, "<label for=\"videoType\" b-bep6t7mc8h>Feed type</label>\n");
        b.OpenElement(5, "select");
        b.AddAttribute(6, "id", "videoType");
        b.AddAttribute(7, "class", "form-select");
        b.AddAttribute(8, "value", BindConverter.FormatValue(VideoForm.FeedType));
        // Any option value is taken as is here. NormalizeFeedType maps unknown values to Mjpeg on
        // save and in labels.
        b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, value => VideoForm.FeedType = value, VideoForm.FeedType));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(10, CssScope);
        b.OpenRegion(11);
        RenderOptions(b, FeedTypeOptions);
        b.CloseRegion();
        b.CloseElement();
        b.CloseElement();

        b.OpenRegion(12);
        RenderNumberBox(b, "streamPort", "Stream port", "1", "65535", false, VideoForm.StreamPort, value => VideoForm.StreamPort = value);
        b.CloseRegion();
        b.OpenRegion(13);
        RenderTextBox(b, "streamPath", "Stream path", "/stream", VideoForm.StreamPath, value => VideoForm.StreamPath = value);
        b.CloseRegion();
        b.OpenRegion(14);
        RenderNumberBox(b, "snapshotPort", "Snapshot port", "1", "65535", false, VideoForm.SnapshotPort, value => VideoForm.SnapshotPort = value);
        b.CloseRegion();
        b.OpenRegion(15);
        RenderTextBox(b, "snapshotPath", "Snapshot path", "/capture", VideoForm.SnapshotPath, value => VideoForm.SnapshotPath = value);
        b.CloseRegion();
        b.OpenRegion(16);
        RenderNumberBox(b, "videoSortOrder", "Sort order", null, null, false, VideoForm.SortOrder, value => VideoForm.SortOrder = value);
        b.CloseRegion();

        // Proxy
        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "detail-box");
        b.AddAttribute(19, CssScope);
        b.OpenRegion(20);
        RenderCheckbox(b, "videoUseProxy", "Proxy stream through A-HAP", VideoForm.UseProxy, value => VideoForm.UseProxy = value);
        b.CloseRegion();
        b.AddMarkupContent(21, "\n<div class=\"field-hint\" b-bep6t7mc8h>Recommended for MJPEG/snapshot HTTP feeds.</div>");
        b.CloseElement();

        // Auto-built URLs
        var streamUrl = GetVideoStreamUrl();
        // Both URLs are recomputed on each render, and a blank result shows as waiting text.
        var snapshotUrl = GetVideoSnapshotUrl();
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "detail-box full-width");
        b.AddAttribute(24, CssScope);
        b.AddMarkupContent(25, "<label b-bep6t7mc8h>Auto-built URLs</label>\n");
        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "video-url-preview");
        b.AddAttribute(28, CssScope);
        b.OpenElement(29, "div");
        b.AddAttribute(30, CssScope);
        b.AddMarkupContent(31, "<span b-bep6t7mc8h>Stream:</span> ");
        b.AddContent(32, string.IsNullOrWhiteSpace(streamUrl) ? "Waiting for board IP" : streamUrl);
        b.CloseElement();
        b.AddMarkupContent(33, "\n");
        b.OpenElement(34, "div");
        b.AddAttribute(35, CssScope);
        b.AddMarkupContent(36, "<span b-bep6t7mc8h>Snapshot:</span> ");
        b.AddContent(37, string.IsNullOrWhiteSpace(snapshotUrl) ? "Waiting for board IP" : snapshotUrl);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Flash LED
        b.OpenElement(38, "div");
        b.AddAttribute(39, "class", "detail-box full-width recording-box");
        b.AddAttribute(40, CssScope);
        b.AddMarkupContent(41, "<label b-bep6t7mc8h>Flash LED</label>\n");
        b.OpenElement(42, "div");
        b.AddAttribute(43, "class", "recording-grid");
        b.AddAttribute(44, CssScope);
        b.OpenRegion(45);
        RenderCheckbox(b, "flashLedEnabled", "Enable flash LED for this video feed", VideoForm.FlashLedEnabled, value => VideoForm.FlashLedEnabled = value);
        b.CloseRegion();
        // The capture option, the pin box and the warm-up box appear only while the flash is on.
        if (VideoForm.FlashLedEnabled)
        {
            b.OpenRegion(46);
            RenderCheckbox(b, "flashDuringCapture", "Turn flash on during recording and image capture", VideoForm.FlashLedActiveDuringCapture, value => VideoForm.FlashLedActiveDuringCapture = value);
            b.CloseRegion();
        }
        b.CloseElement();
        b.AddMarkupContent(47, "\n<div class=\"field-hint\" b-bep6t7mc8h>ESP32-CAM onboard white flash is normally GPIO 4. You can also use another GPIO if you wire a separate flash/output.</div>");
        b.CloseElement();

        if (VideoForm.FlashLedEnabled)
        {
            b.OpenRegion(48);
            // Saving replaces 0 or less with pin 4.
            RenderNumberBox(b, "flashLedGpioPin", "Flash GPIO pin", "0", "39", false, VideoForm.FlashLedGpioPin, value => VideoForm.FlashLedGpioPin = value);
            b.CloseRegion();
            b.OpenRegion(49);
            // Saving bounds this to 0 through 5000, the same as the box's own limits.
            RenderNumberBox(b, "flashWarmup", "Flash warm-up milliseconds", "0", "5000", false, VideoForm.FlashWarmupMilliseconds, value => VideoForm.FlashWarmupMilliseconds = value);
            b.CloseRegion();
        }

        // Recording / time-lapse
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "detail-box full-width recording-box");
        b.AddAttribute(52, CssScope);
        b.AddMarkupContent(53, "<label b-bep6t7mc8h>Video recording / time-lapse</label>\n");
        b.OpenElement(54, "div");
        b.AddAttribute(55, "class", "recording-grid");
        b.AddAttribute(56, CssScope);
        b.OpenRegion(57);
        RenderCheckbox(b, "recordingEnabled", "Enable video recording", VideoForm.RecordingEnabled, value => VideoForm.RecordingEnabled = value);
        b.CloseRegion();
        b.AddMarkupContent(58, "\n");
        b.OpenRegion(59);
        RenderCheckbox(b, "timelapseEnabled", "Enable time-lapse capture", VideoForm.TimelapseEnabled, value => VideoForm.TimelapseEnabled = value);
        b.CloseRegion();
        b.CloseElement();
        b.AddMarkupContent(60, "\n<div class=\"field-hint\" b-bep6t7mc8h>A-HAP captures frames from the board snapshot URL and stores files under the media folder. Metadata is stored in a separate encrypted media DB. The Video Feeds page has quick buttons for record video, capture image, time-lapse, and flash.</div>");
        b.CloseElement();

        // Interval and retention boxes appear when either feature is on. Each interval box is
        // disabled while its own feature is off, and retention applies to both.
        if (VideoForm.RecordingEnabled || VideoForm.TimelapseEnabled)
        {
            b.OpenRegion(61);
            RenderNumberBox(b, "recordingInterval", "Video recording frame interval seconds", "1", "86400", !VideoForm.RecordingEnabled, VideoForm.RecordingIntervalSeconds, value => VideoForm.RecordingIntervalSeconds = value);
            b.CloseRegion();
            b.OpenRegion(62);
            RenderNumberBox(b, "timelapseInterval", "Time-lapse interval seconds", "1", "86400", !VideoForm.TimelapseEnabled, VideoForm.TimelapseIntervalSeconds, value => VideoForm.TimelapseIntervalSeconds = value);
            b.CloseRegion();
            b.OpenRegion(63);
            RenderNumberBox(b, "mediaRetention", "Media retention days", "1", "3650", false, VideoForm.MediaRetentionDays, value => VideoForm.MediaRetentionDays = value);
            b.CloseRegion();
        }

        // Notes
        b.OpenElement(64, "div");
        b.AddAttribute(65, "class", "detail-box full-width");
        b.AddAttribute(66, CssScope);
        b.AddMarkupContent(67, "<label for=\"videoDescription\" b-bep6t7mc8h>Video notes</label>\n");
        b.OpenElement(68, "textarea");
        b.AddAttribute(69, "id", "videoDescription");
        b.AddAttribute(70, "class", "form-textarea");
        b.AddAttribute(71, "value", BindConverter.FormatValue(VideoForm.Description));
        b.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, value => VideoForm.Description = value, VideoForm.Description));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(73, CssScope);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// LCD section. The enable checkbox comes first, and the detail fields appear only while it is
    /// on.
    /// </summary>
    private void RenderLcdSection(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "outputs-section video-settings-section mt-3");
        b.AddAttribute(2, CssScope);
        b.AddMarkupContent(3, "<div class=\"outputs-header\" b-bep6t7mc8h><h2 b-bep6t7mc8h>LCD Display</h2></div>\n");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "field-group");
        b.AddAttribute(6, CssScope);
        b.OpenRegion(7);
        RenderCheckbox(b, "lcdEnabled", "Enable LCD display for this board", LcdForm.IsEnabled, value => LcdForm.IsEnabled = value);
        b.CloseRegion();
        b.AddMarkupContent(8, "\n");
        b.AddMarkupContent(9, "<div class=\"field-hint\" b-bep6t7mc8h>\nConfigure a display connected to this ESP32. Supported drivers:\nSSD1306, SH1106, ST7789, ST7735, ILI9341, SSD1327, MAX7219.\nThe firmware is rebuilt and pushed when you save.\n</div>");
        b.CloseElement();

        if (LcdForm.IsEnabled)
        {
            b.OpenRegion(10);
            RenderLcdFields(b);
            b.CloseRegion();
        }

        b.CloseElement();
    }

    /// <summary>
    /// LCD detail fields: driver, read-only connection type and refresh rate, then SPI pins or I2C
    /// settings by connection type, colour settings for colour drivers, and one row per slot.
    /// </summary>
    private void RenderLcdFields(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "field-group");
        b.AddAttribute(2, CssScope);

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "row");
        b.AddAttribute(5, CssScope);

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "col-md-4 mb-3");
        b.AddAttribute(8, CssScope);
        b.AddMarkupContent(9, "<label class=\"form-label\" b-bep6t7mc8h>Display Driver</label>\n");
        b.OpenElement(10, "select");
        b.AddAttribute(11, "class", "form-select");
        b.AddAttribute(12, "value", BindConverter.FormatValue(LcdForm.Driver));
        // Changing the driver runs LcdDriverChanged, which resets connection type and resolution
        // for the new driver.
        b.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            LcdForm.Driver = value!;
            LcdDriverChanged();
        }, LcdForm.Driver));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(14, CssScope);
        foreach (var driver in Models.LcdDriver.All)
        {
            b.OpenElement(15, "option");
            b.AddAttribute(16, "value", driver);
            b.AddAttribute(17, CssScope);
            b.AddContent(18, driver);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(19, "\n");
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "col-md-4 mb-3");
        b.AddAttribute(22, CssScope);
        b.AddMarkupContent(23, "<label class=\"form-label\" b-bep6t7mc8h>Connection</label>\n");
        b.OpenElement(24, "input");
        b.AddAttribute(25, "class", "form-control");
        b.AddAttribute(26, "value", LcdForm.ConnectionType);
        // Read-only because the connection type follows the driver.
        b.AddAttribute(27, "readonly");
        b.AddAttribute(28, CssScope);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(29, "\n");
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "col-md-4 mb-3");
        b.AddAttribute(32, CssScope);
        b.AddMarkupContent(33, "<label class=\"form-label\" b-bep6t7mc8h>Refresh Rate (ms)</label>\n");
        b.OpenElement(34, "input");
        b.AddAttribute(35, "type", "number");
        b.AddAttribute(36, "class", "form-control");
        b.AddAttribute(37, "min", "250");
        b.AddAttribute(38, "max", "60000");
        // Invariant culture keeps the number format the same whatever the server culture. The 250
        // to 60000 bounds are enforced by ApplyTo on save.
        b.AddAttribute(39, "value", BindConverter.FormatValue(LcdForm.RefreshRateMs, CultureInfo.InvariantCulture));
        b.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, value => LcdForm.RefreshRateMs = value, LcdForm.RefreshRateMs, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(41, CssScope);
        b.CloseElement();
        b.AddMarkupContent(42, "\n<small class=\"text-muted\" b-bep6t7mc8h>Min 250ms · Default 1000ms · Max 60000ms</small>");
        b.CloseElement();

        b.CloseElement();

        // ConnectionType is either the value set by LcdDriverChanged or the stored one. A stored
        // value other than SPI or I2C shows neither pin block.
        if (LcdForm.ConnectionType == "SPI")
        {
            b.OpenRegion(43);
            RenderSpiPins(b);
            b.CloseRegion();
        }

        if (LcdForm.ConnectionType == "I2C")
        {
            b.OpenRegion(44);
            RenderI2cSettings(b);
            b.CloseRegion();
        }

        if (Models.LcdDriver.IsColour(LcdForm.Driver))
        {
            b.OpenRegion(45);
            RenderColourSettings(b);
            b.CloseRegion();
        }

        b.AddMarkupContent(46, "<h6 class=\"mt-3\" b-bep6t7mc8h>Display Content Slots</h6>\n");
        b.AddMarkupContent(47, "<p class=\"text-muted small\" b-bep6t7mc8h>\nEach slot is one row on the display.\nSensor readings must come from sensors on <strong b-bep6t7mc8h>this board only</strong>.\n</p>");
        // Every slot in the form is rendered, and FromModel ensures there are at least four.
        for (var index = 0; index < LcdForm.Slots.Count; index++)
        {
            b.OpenRegion(48);
            RenderLcdSlot(b, index);
            b.CloseRegion();
        }

        b.CloseElement();
    }

    /// <summary>
    /// SPI pin boxes. Each binds to a nullable pin, so an empty box stores null.
    /// </summary>
    private void RenderSpiPins(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row");
        b.AddAttribute(2, CssScope);
        b.OpenRegion(3);
        RenderPinInput(b, "col-md-2 mb-3", "CS Pin", LcdForm.SpiCsPin, value => LcdForm.SpiCsPin = value);
        b.CloseRegion();
        b.OpenRegion(4);
        RenderPinInput(b, "col-md-2 mb-3", "DC Pin", LcdForm.SpiDcPin, value => LcdForm.SpiDcPin = value);
        b.CloseRegion();
        b.OpenRegion(5);
        RenderPinInput(b, "col-md-2 mb-3", "RST Pin", LcdForm.SpiRstPin, value => LcdForm.SpiRstPin = value);
        b.CloseRegion();
        b.OpenRegion(6);
        RenderPinInput(b, "col-md-2 mb-3", "SCL/CLK Pin", LcdForm.SpiSclPin, value => LcdForm.SpiSclPin = value);
        b.CloseRegion();
        b.OpenRegion(7);
        RenderPinInput(b, "col-md-2 mb-3", "MOSI/SDA Pin", LcdForm.SpiMosiPin, value => LcdForm.SpiMosiPin = value);
        b.CloseRegion();
        b.CloseElement();
    }

    /// <summary>
    /// I2C pins, address and resolution. The resolution select appears only here, so an SPI display
    /// keeps its driver default or stored size.
    /// </summary>
    private void RenderI2cSettings(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row");
        b.AddAttribute(2, CssScope);
        b.OpenRegion(3);
        RenderPinInput(b, "col-md-3 mb-3", "SDA Pin", LcdForm.I2cSdaPin, value => LcdForm.I2cSdaPin = value);
        b.CloseRegion();
        b.OpenRegion(4);
        RenderPinInput(b, "col-md-3 mb-3", "SCL Pin", LcdForm.I2cSclPin, value => LcdForm.I2cSclPin = value);
        b.CloseRegion();

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "col-md-3 mb-3");
        b.AddAttribute(7, CssScope);
        b.AddMarkupContent(8, "<label class=\"form-label\" b-bep6t7mc8h>I2C Address (hex)</label>\n");
        b.OpenElement(9, "select");
        b.AddAttribute(10, "class", "form-select");
        b.AddAttribute(11, "value", BindConverter.FormatValue(LcdForm.I2cAddress));
        b.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value => LcdForm.I2cAddress = value, LcdForm.I2cAddress));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(13, CssScope);
        b.OpenRegion(14);
        RenderOptions(b, I2cAddressOptions);
        b.CloseRegion();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "col-md-3 mb-3");
        b.AddAttribute(17, CssScope);
        b.AddMarkupContent(18, "<label class=\"form-label\" b-bep6t7mc8h>Resolution</label>\n");
        b.OpenElement(19, "select");
        b.AddAttribute(20, "class", "form-select");
        b.AddAttribute(21, "value", BindConverter.FormatValue(LcdResolutionPreset));
        // The chosen preset is parsed into width and height at once.
        b.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            LcdResolutionPreset = value!;
            ResolutionPresetChanged();
        }, LcdResolutionPreset));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(23, CssScope);
        b.OpenRegion(24);
        RenderOptions(b, ResolutionOptions);
        b.CloseRegion();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Rotation and theme, shown only for drivers the model marks as colour.
    /// </summary>
    private void RenderColourSettings(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row");
        b.AddAttribute(2, CssScope);

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "col-md-4 mb-3");
        b.AddAttribute(5, CssScope);
        b.AddMarkupContent(6, "<label class=\"form-label\" b-bep6t7mc8h>Rotation</label>\n");
        b.OpenElement(7, "select");
        b.AddAttribute(8, "class", "form-select");
        b.AddAttribute(9, "value", BindConverter.FormatValue(LcdForm.Rotation));
        b.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, value => LcdForm.Rotation = value, LcdForm.Rotation));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(11, CssScope);
        b.OpenRegion(12);
        RenderOptions(b, RotationOptions);
        b.CloseRegion();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "col-md-4 mb-3");
        b.AddAttribute(15, CssScope);
        b.AddMarkupContent(16, "<label class=\"form-label\" b-bep6t7mc8h>Theme</label>\n");
        b.OpenElement(17, "select");
        b.AddAttribute(18, "class", "form-select");
        b.AddAttribute(19, "value", BindConverter.FormatValue(LcdForm.Theme));
        b.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, value => LcdForm.Theme = value, LcdForm.Theme));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(21, CssScope);
        b.OpenRegion(22);
        RenderOptions(b, ThemeOptions);
        b.CloseRegion();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// One slot row. The closures capture the slot object, so edits change the entry in
    /// LcdForm.Slots directly. The extra controls depend on the slot's content type.
    /// </summary>
    private void RenderLcdSlot(RenderTreeBuilder b, int index)
    {
        var slot = LcdForm.Slots[index];

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row align-items-center mb-2");
        b.AddAttribute(2, CssScope);

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "col-auto");
        b.AddAttribute(5, CssScope);
        b.OpenElement(6, "small");
        b.AddAttribute(7, "class", "text-muted");
        b.AddAttribute(8, CssScope);
        b.AddContent(9, "Slot ");
        b.AddContent(10, index + 1);
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(11, "\n");
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "col-md-3");
        b.AddAttribute(14, CssScope);
        b.OpenElement(15, "select");
        b.AddAttribute(16, "class", "form-select form-select-sm");
        b.AddAttribute(17, "value", BindConverter.FormatValue(slot.ContentType));
        b.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, value => slot.ContentType = value, slot.ContentType));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(19, CssScope);
        foreach (var content in Models.LcdSlotContent.All)
        {
            b.OpenElement(20, "option");
            b.AddAttribute(21, "value", content);
            b.AddAttribute(22, CssScope);
            b.AddContent(23, content);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        // Sensor slots pick a channel from this board's enabled sensors, grouped by sensor alias
        // with enabled channels in SortOrder. They also take an optional label.
        if (slot.ContentType == "SensorReading")
        {
            b.OpenElement(24, "div");
            b.AddAttribute(25, "class", "col-md-3");
            b.AddAttribute(26, CssScope);
            b.OpenElement(27, "select");
            b.AddAttribute(28, "class", "form-select form-select-sm");
            b.AddAttribute(29, "value", BindConverter.FormatValue(slot.SensorChannelId));
            b.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, value => slot.SensorChannelId = value, slot.SensorChannelId));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(31, CssScope);
            b.OpenElement(32, "option");
            // The empty value binds to null through the int? binder, meaning no channel.
            b.AddAttribute(33, "value");
            b.AddAttribute(34, CssScope);
            b.AddContent(35, "Select channel...");
            b.CloseElement();
            foreach (var sensor in BoardSensors)
            {
                b.OpenElement(36, "optgroup");
                b.AddAttribute(37, "label", sensor.AliasName);
                b.AddAttribute(38, CssScope);
                foreach (var channel in sensor.Channels.Where(c => c.IsEnabled).OrderBy(c => c.SortOrder))
                {
                    b.OpenElement(39, "option");
                    b.AddAttribute(40, "value", channel.SensorChannelId);
                    b.AddAttribute(41, CssScope);
                    b.AddContent(42, channel.DisplayName);
                    b.AddContent(43, " (");
                    b.AddContent(44, channel.Unit);
                    b.AddContent(45, ")");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(46, "\n");
            b.OpenElement(47, "div");
            b.AddAttribute(48, "class", "col-md-3");
            b.AddAttribute(49, CssScope);
            b.OpenElement(50, "input");
            b.AddAttribute(51, "class", "form-control form-control-sm");
            b.AddAttribute(52, "placeholder", "Label (optional)");
            b.AddAttribute(53, "value", BindConverter.FormatValue(slot.Label));
            b.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, value => slot.Label = value, slot.Label));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(55, CssScope);
            b.CloseElement();
            b.CloseElement();
        }
        else if (slot.ContentType == "CustomText")
        {
            b.OpenElement(56, "div");
            b.AddAttribute(57, "class", "col-md-5");
            b.AddAttribute(58, CssScope);
            b.OpenElement(59, "input");
            b.AddAttribute(60, "class", "form-control form-control-sm");
            b.AddAttribute(61, "placeholder", "Text to display");
            // Limits custom text to 64 characters in the browser.
            b.AddAttribute(62, "maxlength", "64");
            b.AddAttribute(63, "value", BindConverter.FormatValue(slot.CustomText));
            b.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value => slot.CustomText = value, slot.CustomText));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(65, CssScope);
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Action row. Save and delete controls are disabled while any save, delete or toggle runs, and
    /// deleting needs a second click on the confirm button.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        var busy = IsSaving || IsDeleting || IsTogglingOutput;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "action-row");
        b.AddAttribute(2, CssScope);

        b.OpenElement(3, "a");
        b.AddAttribute(4, "class", "btn btn-success me-2");
        b.AddAttribute(5, "href", "/sensors/add?roleId=" + Role?.RoleId);
        b.AddAttribute(6, CssScope);
        b.AddMarkupContent(7, "\n+ Add Sensor\n");
        b.CloseElement();
        b.AddMarkupContent(8, "\n");
        b.AddMarkupContent(9, "<a class=\"btn btn-outline-secondary me-3\" href=\"/sensors\" b-bep6t7mc8h>\nView Sensors\n</a>\n");

        b.OpenElement(10, "button");
        b.AddAttribute(11, "type", "button");
        b.AddAttribute(12, "class", "save-btn");
        // Saves role, video and LCD settings, in that order.
        b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAllChanges));
        b.AddAttribute(14, "disabled", busy);
        b.AddAttribute(15, "aria-disabled", busy);
        b.AddAttribute(16, CssScope);
        b.AddContent(17, IsSaving ? "SAVING..." : "SAVE CHANGES");
        b.CloseElement();

        if (!ShowDeleteConfirm)
        {
            b.OpenElement(18, "button");
            b.AddAttribute(19, "class", "delete-btn");
            b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeleteConfirmation));
            b.AddAttribute(21, "disabled", busy);
            b.AddAttribute(22, CssScope);
            b.AddMarkupContent(23, "\nDELETE ROLE\n");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(24, "button");
            b.AddAttribute(25, "type", "button");
            b.AddAttribute(26, "class", "delete-confirm-btn");
            b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteRole));
            b.AddAttribute(28, "disabled", busy);
            b.AddAttribute(29, "aria-label", "Confirm delete role");
            b.AddAttribute(30, CssScope);
            b.AddContent(31, IsDeleting ? "DELETING..." : "CONFIRM DELETE");
            b.CloseElement();

            b.OpenElement(32, "button");
            b.AddAttribute(33, "type", "button");
            b.AddAttribute(34, "class", "delete-cancel-btn");
            b.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            b.AddAttribute(36, "disabled", busy);
            b.AddAttribute(37, CssScope);
            b.AddMarkupContent(38, "\nCANCEL\n");
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Status table with one row for this role's feed, built from the form, the board's online flag
    /// and the current stream URL.
    /// </summary>
    private void RenderVideoStatus(RenderTreeBuilder b)
    {
        // A missing board counts as offline.
        var isOnline = BoardDevice?.IsOnline ?? false;
        var streamUrl = GetVideoStreamUrl();

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "outputs-section video-feeds-section");
        b.AddAttribute(2, CssScope);
        b.AddMarkupContent(3, "<div class=\"outputs-header\" b-bep6t7mc8h><div b-bep6t7mc8h><h2 b-bep6t7mc8h>VIDEO FEED STATUS</h2>\n<p b-bep6t7mc8h>This role's live feed is configured above. The central Video Feeds page is for viewing feeds across all roles.</p></div></div>\n\n");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "table-wrapper desktop-table");
        b.AddAttribute(6, CssScope);
        b.OpenElement(7, "table");
        b.AddAttribute(8, "class", "roles-table video-feed-table");
        b.AddAttribute(9, CssScope);
        b.AddMarkupContent(10, "<thead b-bep6t7mc8h><tr b-bep6t7mc8h><th b-bep6t7mc8h>Feed</th>\n<th b-bep6t7mc8h>Name</th>\n<th b-bep6t7mc8h>Type</th>\n<th b-bep6t7mc8h>Status</th>\n<th b-bep6t7mc8h>Detected stream</th>\n<th b-bep6t7mc8h>View</th></tr></thead>\n");
        b.OpenElement(11, "tbody");
        b.AddAttribute(12, CssScope);
        b.OpenElement(13, "tr");
        b.AddAttribute(14, CssScope);

        b.OpenElement(15, "td");
        b.AddAttribute(16, CssScope);
        b.AddContent(17, "#");
        b.AddContent(18, Role!.RoleId);
        b.CloseElement();

        b.OpenElement(19, "td");
        b.AddAttribute(20, CssScope);
        b.AddContent(21, VideoForm.Name);
        b.CloseElement();

        b.OpenElement(22, "td");
        b.AddAttribute(23, CssScope);
        b.AddContent(24, GetFeedTypeLabel(VideoForm.FeedType));
        b.CloseElement();

        b.OpenElement(25, "td");
        b.AddAttribute(26, CssScope);
        b.OpenElement(27, "span");
        b.AddAttribute(28, "class", "status-badge " + (isOnline ? "online" : "offline"));
        b.AddAttribute(29, CssScope);
        b.AddContent(30, isOnline ? "Board online" : "Waiting for board");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(31, "td");
        b.AddAttribute(32, CssScope);
        b.AddContent(33, string.IsNullOrWhiteSpace(streamUrl) ? "Waiting for board IP" : streamUrl);
        b.CloseElement();

        b.OpenElement(34, "td");
        b.AddAttribute(35, CssScope);
        b.OpenElement(36, "button");
        b.AddAttribute(37, "type", "button");
        b.AddAttribute(38, "class", "manage-btn");
        b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToVideoFeeds));
        b.AddAttribute(40, CssScope);
        b.AddMarkupContent(41, "\nVIEW\n");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Outputs in two layouts, a table and mobile cards, both built from Outputs. Each shows the
    /// same number, name, pin, type and toggle.
    /// </summary>
    private void RenderOutputs(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "outputs-section");
        b.AddAttribute(2, CssScope);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "outputs-header");
        b.AddAttribute(5, CssScope);
        b.AddMarkupContent(6, "<div b-bep6t7mc8h><h2 b-bep6t7mc8h>OUTPUTS</h2>\n<p b-bep6t7mc8h>View and manage outputs assigned to this role</p></div>\n\n");
        b.OpenElement(7, "button");
        b.AddAttribute(8, "type", "button");
        b.AddAttribute(9, "class", "top-action-btn");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewOutput));
        b.AddAttribute(11, "aria-label", "Add new output");
        b.AddAttribute(12, CssScope);
        b.AddMarkupContent(13, "\nADD NEW OUTPUT\n");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(14, "\n\n");

        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "table-wrapper desktop-table");
        b.AddAttribute(17, CssScope);
        b.OpenElement(18, "table");
        b.AddAttribute(19, "class", "roles-table");
        b.AddAttribute(20, CssScope);
        b.AddMarkupContent(21, "<thead b-bep6t7mc8h><tr b-bep6t7mc8h><th b-bep6t7mc8h>Output No</th>\n<th b-bep6t7mc8h>Name</th>\n<th b-bep6t7mc8h>GPIO Pin</th>\n<th b-bep6t7mc8h>Type</th>\n<th b-bep6t7mc8h>Status</th>\n<th b-bep6t7mc8h>Manage</th></tr></thead>\n");
        b.OpenElement(22, "tbody");
        b.AddAttribute(23, CssScope);
        // An empty list shows a single row spanning all six columns, with an add button.
        if (Outputs.Count == 0)
        {
            b.OpenElement(24, "tr");
            b.AddAttribute(25, CssScope);
            b.OpenElement(26, "td");
            b.AddAttribute(27, "colspan", "6");
            b.AddAttribute(28, "class", "empty-cell");
            b.AddAttribute(29, CssScope);
            b.AddMarkupContent(30, "<div b-bep6t7mc8h>No outputs added yet.</div>\n");
            b.OpenElement(31, "div");
            b.AddAttribute(32, "style", "margin-top:10px;");
            b.AddAttribute(33, CssScope);
            b.OpenElement(34, "button");
            b.AddAttribute(35, "type", "button");
            b.AddAttribute(36, "class", "top-action-btn");
            b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewOutput));
            b.AddAttribute(38, CssScope);
            b.AddContent(39, "ADD FIRST OUTPUT");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            foreach (var output in Outputs)
            {
                b.OpenElement(40, "tr");
                b.AddAttribute(41, CssScope);

                b.OpenElement(42, "td");
                b.AddAttribute(43, CssScope);
                b.AddContent(44, GetOutputNo(output));
                b.CloseElement();

                b.OpenElement(45, "td");
                b.AddAttribute(46, CssScope);
                b.AddContent(47, output.Name);
                b.CloseElement();

                b.OpenElement(48, "td");
                b.AddAttribute(49, CssScope);
                b.AddContent(50, output.GpioPin);
                b.CloseElement();

                b.OpenElement(51, "td");
                b.AddAttribute(52, CssScope);
                b.AddContent(53, output.Type);
                b.CloseElement();

                b.OpenElement(54, "td");
                b.AddAttribute(55, CssScope);
                b.OpenElement(56, "button");
                b.AddAttribute(57, "type", "button");
                b.AddAttribute(58, "class", "toggle-status-btn " + (output.Status ? "status-on" : "status-off"));
                // The foreach variable is fresh on each iteration, so each button's lambda keeps
                // its own OutputId.
                b.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOutputStatus(output.OutputId)));
                // Disabled while a toggle is running, so no row can be toggled again until it
                // finishes.
                b.AddAttribute(60, "disabled", IsTogglingOutput);
                b.AddAttribute(61, CssScope);
                b.AddContent(62, output.Status ? "ON" : "OFF");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(63, "td");
                b.AddAttribute(64, CssScope);
                b.OpenElement(65, "button");
                b.AddAttribute(66, "type", "button");
                b.AddAttribute(67, "class", "manage-btn");
                b.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageOutput(output.OutputId)));
                b.AddAttribute(69, CssScope);
                b.AddMarkupContent(70, "\nMANAGE\n");
                b.CloseElement();
                b.CloseElement();

                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(71, "div");
        b.AddAttribute(72, "class", "mobile-cards");
        b.AddAttribute(73, CssScope);
        if (Outputs.Count == 0)
        {
            b.AddMarkupContent(74, "<div class=\"output-card empty-card\" b-bep6t7mc8h>No outputs added yet.</div>");
        }
        else
        {
            foreach (var output in Outputs)
            {
                b.OpenElement(75, "div");
                b.AddAttribute(76, "class", "output-card");
                b.AddAttribute(77, CssScope);

                b.OpenElement(78, "div");
                b.AddAttribute(79, "class", "output-card-top");
                b.AddAttribute(80, CssScope);
                b.OpenElement(81, "div");
                b.AddAttribute(82, CssScope);
                b.OpenElement(83, "div");
                b.AddAttribute(84, "class", "mobile-output-id");
                b.AddAttribute(85, CssScope);
                b.AddContent(86, "Output No: ");
                b.AddContent(87, GetOutputNo(output));
                b.CloseElement();
                b.AddMarkupContent(88, "\n");
                b.OpenElement(89, "div");
                b.AddAttribute(90, "class", "mobile-output-name");
                b.AddAttribute(91, CssScope);
                b.AddContent(92, output.Name);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(93, "\n\n");
                b.OpenElement(94, "button");
                b.AddAttribute(95, "type", "button");
                b.AddAttribute(96, "class", "toggle-status-btn " + (output.Status ? "status-on" : "status-off"));
                b.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOutputStatus(output.OutputId)));
                b.AddAttribute(98, "disabled", IsTogglingOutput);
                b.AddAttribute(99, CssScope);
                b.AddContent(100, output.Status ? "ON" : "OFF");
                b.CloseElement();
                b.CloseElement();

                b.AddMarkupContent(101, "\n\n");
                b.OpenElement(102, "div");
                b.AddAttribute(103, "class", "mobile-grid");
                b.AddAttribute(104, CssScope);
                b.OpenElement(105, "div");
                b.AddAttribute(106, "class", "mobile-item");
                b.AddAttribute(107, CssScope);
                b.AddMarkupContent(108, "<span class=\"mobile-label\" b-bep6t7mc8h>GPIO</span>\n");
                b.OpenElement(109, "span");
                b.AddAttribute(110, "class", "mobile-value");
                b.AddAttribute(111, CssScope);
                b.AddContent(112, output.GpioPin);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(113, "\n\n");
                b.OpenElement(114, "div");
                b.AddAttribute(115, "class", "mobile-item");
                b.AddAttribute(116, CssScope);
                b.AddMarkupContent(117, "<span class=\"mobile-label\" b-bep6t7mc8h>Type</span>\n");
                b.OpenElement(118, "span");
                b.AddAttribute(119, "class", "mobile-value");
                b.AddAttribute(120, CssScope);
                b.AddContent(121, output.Type);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                b.AddMarkupContent(122, "\n\n");
                b.OpenElement(123, "button");
                b.AddAttribute(124, "class", "manage-btn full-width-btn");
                b.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageOutput(output.OutputId)));
                b.AddAttribute(126, CssScope);
                b.AddMarkupContent(127, "\nMANAGE OUTPUT\n");
                b.CloseElement();

                b.CloseElement();
            }
        }
        b.CloseElement();
    }

    /// <summary>
    /// Labelled text input bound to a string through the setter, with value updated on change.
    /// </summary>
    private void RenderTextBox(RenderTreeBuilder b, string id, string label, string? placeholder, string? value, Action<string?> setter)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "detail-box");
        b.AddAttribute(2, CssScope);
        b.AddMarkupContent(3, $"<label for=\"{id}\" b-bep6t7mc8h>{label}</label>\n");
        b.OpenElement(4, "input");
        b.AddAttribute(5, "id", id);
        b.AddAttribute(6, "class", "form-input");
        b.AddAttribute(7, "placeholder", placeholder);
        b.AddAttribute(8, "value", BindConverter.FormatValue(value));
        b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(10, CssScope);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Labelled number input bound to an int with invariant culture. The disabled flag greys it out
    /// without clearing the value.
    /// </summary>
    private void RenderNumberBox(RenderTreeBuilder b, string id, string label, string? min, string? max, bool disabled, int value, Action<int> setter)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "detail-box");
        b.AddAttribute(2, CssScope);
        b.AddMarkupContent(3, $"<label for=\"{id}\" b-bep6t7mc8h>{label}</label>\n");
        b.OpenElement(4, "input");
        b.AddAttribute(5, "id", id);
        b.AddAttribute(6, "type", "number");
        b.AddAttribute(7, "min", min);
        b.AddAttribute(8, "max", max);
        b.AddAttribute(9, "class", "form-input");
        b.AddAttribute(10, "disabled", disabled);
        b.AddAttribute(11, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        b.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(13, CssScope);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Checkbox bound to a bool, with checked marked as the updated attribute.
    /// </summary>
    private void RenderCheckbox(RenderTreeBuilder b, string id, string text, bool value, Action<bool> setter)
    {
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "checkbox-label");
        b.AddAttribute(2, "for", id);
        b.AddAttribute(3, CssScope);
        b.OpenElement(4, "input");
        b.AddAttribute(5, "id", id);
        b.AddAttribute(6, "type", "checkbox");
        b.AddAttribute(7, "checked", value);
        b.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        b.SetUpdatesAttributeName("checked");
        b.AddAttribute(9, CssScope);
        b.CloseElement();
        b.AddContent(10, " " + text + " ");
        b.CloseElement();
    }

    /// <summary>
    /// Nullable integer input: an empty box binds to null, and digits bind with invariant culture.
    /// </summary>
    private void RenderPinInput(RenderTreeBuilder b, string cssClass, string label, int? value, Action<int?> setter)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", cssClass);
        b.AddAttribute(2, CssScope);
        b.AddMarkupContent(3, $"<label class=\"form-label\" b-bep6t7mc8h>{label}</label>\n");
        b.OpenElement(4, "input");
        b.AddAttribute(5, "type", "number");
        b.AddAttribute(6, "class", "form-control");
        b.AddAttribute(7, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        b.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(9, CssScope);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Writes one option per value and text pair. The select's bound value decides which one shows
    /// as selected.
    /// </summary>
    private static void RenderOptions(RenderTreeBuilder b, (string Value, string Text)[] options)
    {
        foreach (var (value, text) in options)
        {
            b.OpenElement(0, "option");
            b.AddAttribute(1, "value", value);
            b.AddAttribute(2, CssScope);
            b.AddContent(3, text);
            b.CloseElement();
        }
    }

    /// <summary>
    /// Editable copy of one video feed's settings. Its defaults match CreateDefaultVideoForm except
    /// for the name, which is empty here.
    /// </summary>
    private class VideoFeedForm
    {
        /// <summary>
        /// Id of the loaded feed, or 0 when there is none. Saving finds the feed by role, not by
        /// this id.
        /// </summary>
        public int VideoFeedId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FeedType { get; set; } = "Mjpeg";
        public int StreamPort { get; set; } = 81;
        public string StreamPath { get; set; } = "/stream";
        public int SnapshotPort { get; set; } = 80;
        public string SnapshotPath { get; set; } = "/capture";
        public string Description { get; set; } = string.Empty;
        public bool UseProxy { get; set; } = true;
        public bool IsEnabled { get; set; }
        public bool RecordingEnabled { get; set; }
        public bool TimelapseEnabled { get; set; }
        public bool FlashLedEnabled { get; set; }
        public bool FlashLedManualState { get; set; }
        public int FlashLedGpioPin { get; set; } = 4;
        public bool FlashLedActiveDuringCapture { get; set; } = true;
        public int FlashWarmupMilliseconds { get; set; } = 800;
        public int RecordingIntervalSeconds { get; set; } = 10;
        public int TimelapseIntervalSeconds { get; set; } = 60;
        public int MediaRetentionDays { get; set; } = 30;
        public int SortOrder { get; set; }
    }

    // ─── LCD sub-form types ────────────────────────────────────────────────────

    private class LcdConfigForm
    {
        /// <summary>
        /// Editable copy of a board's LCD config. The defaults describe an I2C display at 0x3C, 128
        /// by 64, refreshing every second.
        /// </summary>
        public bool IsEnabled { get; set; }
        public string Driver { get; set; } = "SSD1306";
        public string ConnectionType { get; set; } = "I2C";
        public int? SpiCsPin { get; set; }
        public int? SpiDcPin { get; set; }
        public int? SpiRstPin { get; set; }
        public int? SpiSclPin { get; set; }
        public int? SpiMosiPin { get; set; }
        public int? I2cSdaPin { get; set; }
        public int? I2cSclPin { get; set; }
        /// <summary>
        /// 0x3C equals 60, the value of the first I2C address option.
        /// </summary>
        public int I2cAddress { get; set; } = 0x3C;
        public int ScreenWidth { get; set; } = 128;
        public int ScreenHeight { get; set; } = 64;
        public int Rotation { get; set; }
        public string Theme { get; set; } = "Dark";
        public int RefreshRateMs { get; set; } = 1000;
        /// <summary>
        /// A new form starts with the four default slots, which FromModel replaces.
        /// </summary>
        public List<LcdSlotForm> Slots { get; set; } = DefaultSlots();

        private static List<LcdSlotForm> DefaultSlots() =>
        [
            new() { ContentType = "WifiInfo" },
            new() { ContentType = "ServerStatus" },
            new() { ContentType = "Clock" },
            new() { ContentType = "Empty" }
        ];

        /// <summary>
        /// With no row, returns the default form and its four default slots. Otherwise slots come
        /// in SlotIndex order and are padded with Empty slots to four: a row with two slots loads
        /// as those two plus two Empty, and a row with six keeps all six.
        /// </summary>
        public static LcdConfigForm FromModel(Models.BoardLcdConfig? model)
        {
            if (model is null) return new LcdConfigForm();
            var f = new LcdConfigForm
            {
                IsEnabled = model.IsEnabled,
                Driver = model.Driver,
                ConnectionType = model.ConnectionType,
                SpiCsPin = model.SpiCsPin,
                SpiDcPin = model.SpiDcPin,
                SpiRstPin = model.SpiRstPin,
                SpiSclPin = model.SpiSclPin,
                SpiMosiPin = model.SpiMosiPin,
                I2cSdaPin = model.I2cSdaPin,
                I2cSclPin = model.I2cSclPin,
                I2cAddress = model.I2cAddress,
                ScreenWidth = model.ScreenWidth,
                ScreenHeight = model.ScreenHeight,
                Rotation = model.Rotation,
                Theme = model.Theme,
                RefreshRateMs = model.RefreshRateMs
            };
            f.Slots = model.ContentSlots
                .OrderBy(s => s.SlotIndex)
                .Select(s => new LcdSlotForm { ContentType = s.ContentType, SensorChannelId = s.SensorChannelId, CustomText = s.CustomText, Label = s.Label })
                .ToList();
            while (f.Slots.Count < 4) f.Slots.Add(new LcdSlotForm());
            return f;
        }

        public void ApplyTo(Models.BoardLcdConfig model)
        {
            model.IsEnabled = IsEnabled;
            model.Driver = Driver;
            model.ConnectionType = ConnectionType;
            model.SpiCsPin = SpiCsPin;
            model.SpiDcPin = SpiDcPin;
            model.SpiRstPin = SpiRstPin;
            model.SpiSclPin = SpiSclPin;
            model.SpiMosiPin = SpiMosiPin;
            model.I2cSdaPin = I2cSdaPin;
            model.I2cSclPin = I2cSclPin;
            model.I2cAddress = I2cAddress;
            model.ScreenWidth = ScreenWidth;
            model.ScreenHeight = ScreenHeight;
            model.Rotation = Rotation;
            model.Theme = Theme;
            // The refresh rate is bounded here, so any typed value is stored between 250 and
            // 60000.
            model.RefreshRateMs = Math.Clamp(RefreshRateMs, 250, 60000);
        }
    }

    /// <summary>
    /// One display row: a content type, plus a channel and label for sensor readings or text for
    /// custom text.
    /// </summary>
    private class LcdSlotForm
    {
        public string ContentType { get; set; } = "Empty";
        public int? SensorChannelId { get; set; }
        public string? CustomText { get; set; }
        public string? Label { get; set; }
    }

    /// <summary>
    /// Attribute applied to the class at the top, selecting interactive server rendering.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
