/*
 * Blazor page that lists every board device with its online state and newest firmware build, and
 * lets the user queue a firmware build, cancel a running one, and edit a board's static IP
 * settings. OnInitializedAsync loads the rows, picks the selected board from the BoardId query
 * value or the first row, and starts a 1.5-second timer that reloads while any listed build is
 * queued, building or pushing. The component's own loads and database writes are serialized by the
 * one-slot semaphore _dbLock. Writes then patch the in-memory row, so the page shows the new value
 * without a reload. BuildRenderTree draws everything from boardRows, selectedRow and busyBoardIds.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages;

[Authorize]
[Route("/boards/ota")]
[BoardOta.InteractiveServerRenderMode]
public class BoardOta : ComponentBase, IDisposable
{
    /// <summary>
    /// Read from the query string, as in /boards/ota?BoardId=5, and used only once in
    /// OnInitializedAsync to choose the initial selection.
    /// </summary>
    [SupplyParameterFromQuery]
    public int? BoardId { get; set; }

    [Inject]
    private TimeFormattingService TimeFormat { get; set; } = default!;

    [Inject]
    private FirmwareBuildService FirmwareBuildSvc { get; set; } = default!;

    [Inject]
    private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Replaced wholesale by each load; selectedRow must be looked up again afterwards because it
    /// would otherwise point into the old list.
    /// </summary>
    private List<BoardRow> boardRows = new();
    /// <summary>
    /// Holds boards with a ForcePush in flight; it disables both Force Push buttons for that board
    /// and shows the spinner.
    /// </summary>
    private readonly HashSet<int> busyBoardIds = new();
    private BoardRow? selectedRow;
    /// <summary>
    /// Can be non-zero while selectedRow is null, when the requested id matches no loaded board; 0
    /// means no boards were found.
    /// </summary>
    private int selectedBoardId;
    private bool isLoading = true;
    private System.Threading.Timer? _logPollTimer;
    /// <summary>
    /// Initial and maximum count of 1, so only one holder at a time runs a load or a write.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _dbLock = new(1, 1);

    /// <summary>
    /// Hand-written render tree: each sequence number is a fixed constant tied to its call site so
    /// the renderer can diff reliably, and a new element needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "OTA Manager")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<h1>OTA Manager</h1>\n\n");
        builder.AddMarkupContent(4, "<p>\n    Track and control firmware builds for every board — force-push firmware (with or without\n    sensors registered), cancel an in-progress build, and edit static IP settings without going\n    through Add Sensor or Manage Role first.\n</p>");

        // Until the first load finishes, only the title, heading and intro text are drawn.
        if (isLoading)
        {
            builder.AddMarkupContent(5, "<p>Loading...</p>");
            return;
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row");

        // Board list
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-lg-6");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card mb-4");
        builder.AddMarkupContent(12, "<div class=\"card-header\"><span class=\"bi bi-cpu me-1\"></span> Boards</div>");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "table-responsive");
        builder.OpenElement(15, "table");
        builder.AddAttribute(16, "class", "table table-hover mb-0 align-middle");
        builder.AddMarkupContent(17, "<thead><tr><th>Board</th><th>Status</th><th>Latest Build</th><th></th></tr></thead>");
        builder.OpenElement(18, "tbody");
        foreach (var row in boardRows)
        {
            builder.OpenElement(19, "tr");
            // Highlights the row whose board is the current selection.
            builder.AddAttribute(20, "class", selectedBoardId == row.Board.BoardId ? "table-active" : "");
            builder.AddAttribute(21, "style", "cursor:pointer");
            // Clicking anywhere on the row selects its board; the lambda captures this iteration's
            // row.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBoard(row.Board.BoardId)));

            builder.OpenElement(23, "td");
            builder.OpenElement(24, "strong");
            builder.AddContent(25, row.Board.DeviceName);
            builder.CloseElement();
            builder.AddMarkupContent(26, "<br>");
            builder.OpenElement(27, "small");
            builder.AddAttribute(28, "class", "text-muted");
            builder.AddContent(29, "Role ");
            builder.AddContent(30, row.Board.RoleId);
            builder.AddContent(31, " — ");
            builder.AddContent(32, row.Board.BoardVariant?.Name ?? "no variant");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(33, "td");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "badge " + (row.Board.IsOnline ? "bg-success" : "bg-secondary"));
            builder.AddContent(36, row.Board.IsOnline ? "Online" : "Offline");
            builder.CloseElement();
            // Flag read straight from the board record, shown beside the online badge.
            if (row.Board.PendingFirmwareBuild)
            {
                builder.AddMarkupContent(37, "<br>");
                builder.AddMarkupContent(38, "<span class=\"badge bg-warning text-dark mt-1\">Build pending</span>");
            }
            builder.CloseElement();

            builder.OpenElement(39, "td");
            if (row.LatestBuild == null)
            {
                builder.AddMarkupContent(40, "<span class=\"text-muted\">No builds yet</span>");
            }
            else
            {
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "badge " + GetBuildStatusBadge(row.LatestBuild.Status));
                builder.AddContent(43, row.LatestBuild.Status);
                builder.CloseElement();
                builder.AddMarkupContent(44, "<br>");
                builder.OpenElement(45, "small");
                builder.AddAttribute(46, "class", "text-muted");
                builder.AddContent(47, TimeFormat.Format(row.LatestBuild.QueuedAtUtc, "g"));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(48, "td");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "btn btn-sm btn-outline-primary");
            // Stops the click from bubbling to the row's onclick, so Force Push does not change
            // the selection.
            builder.AddEventStopPropagationAttribute(51, "onclick", true);
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ForcePush(row.Board.BoardId)));
            // A board without a variant cannot be built, and a busy board is blocked until its
            // queue call returns.
            builder.AddAttribute(53, "disabled", !row.Board.BoardVariantId.HasValue || busyBoardIds.Contains(row.Board.BoardId));
            builder.AddContent(54, "Force Push");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Selected board details
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "col-lg-6");
        // selectedRow is null when there are no boards or the requested BoardId matched none.
        if (selectedRow == null)
        {
            builder.AddMarkupContent(57, "<div class=\"alert alert-info\">Select a board to view its build log and network settings.</div>");
        }
        else
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "card mb-4");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "card-header");
            builder.AddMarkupContent(62, "<span class=\"bi bi-wifi me-1\"></span> Network Settings — ");
            builder.AddContent(63, selectedRow.Board.DeviceName);
            builder.CloseElement();

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "card-body");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "mb-2");
            builder.OpenElement(68, "label");
            builder.AddAttribute(69, "class", "checkbox-label");
            builder.OpenElement(70, "input");
            builder.AddAttribute(71, "type", "checkbox");
            builder.AddAttribute(72, "checked", selectedRow.Board.WifiStaticIpEnabled);
            // Saved to the database at once; the IP fields below appear only while this is
            // checked.
            builder.AddAttribute(73, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleStaticIp));
            builder.CloseElement();
            builder.AddContent(74, " Use static IP for this board");
            builder.CloseElement();
            builder.CloseElement();

            if (selectedRow.Board.WifiStaticIpEnabled)
            {
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "mb-2");
                builder.OpenElement(77, "input");
                builder.AddAttribute(78, "type", "text");
                builder.AddAttribute(79, "class", "form-control form-control-sm");
                builder.AddAttribute(80, "placeholder", "IP address (e.g. 192.168.1.50)");
                builder.AddAttribute(81, "value", selectedRow.Board.WifiStaticIp);
                // onchange fires when the text is committed rather than on every keystroke, so
                // each commit is one database save of this single field.
                builder.AddAttribute(82, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SaveStaticIpField("WifiStaticIp", e.Value?.ToString())));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "mb-2");
                builder.OpenElement(85, "input");
                builder.AddAttribute(86, "type", "text");
                builder.AddAttribute(87, "class", "form-control form-control-sm");
                builder.AddAttribute(88, "placeholder", "Gateway (e.g. 192.168.1.1)");
                builder.AddAttribute(89, "value", selectedRow.Board.WifiGateway);
                builder.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SaveStaticIpField("WifiGateway", e.Value?.ToString())));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "mb-2");
                builder.OpenElement(93, "input");
                builder.AddAttribute(94, "type", "text");
                builder.AddAttribute(95, "class", "form-control form-control-sm");
                builder.AddAttribute(96, "placeholder", "Subnet (e.g. 255.255.255.0)");
                builder.AddAttribute(97, "value", selectedRow.Board.WifiSubnet ?? "255.255.255.0");
                builder.AddAttribute(98, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SaveStaticIpField("WifiSubnet", e.Value?.ToString())));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(99, "<small class=\"text-muted\">Applied the next time firmware is pushed to this board. Leave off for DHCP.</small>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "card mb-4");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(104, "span");
            builder.AddMarkupContent(105, "<span class=\"bi bi-terminal me-1\"></span>\n                            Build Log\n");
            if (selectedRow.LatestBuild != null)
            {
                builder.AddContent(106, " — Build #");
                builder.AddContent(107, selectedRow.LatestBuild.EspFirmwareBuildId);
            }
            builder.CloseElement();

            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "d-flex gap-2");
            // Cancel is offered only for Queued, Building or Pushing builds.
            if (selectedRow.LatestBuild != null && IsCancellable(selectedRow.LatestBuild.Status))
            {
                builder.OpenElement(110, "button");
                builder.AddAttribute(111, "class", "btn btn-sm btn-outline-danger");
                // Reads selectedRow when clicked, not when rendered; the button exists only while
                // a row is selected.
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelBuild(selectedRow!.Board.BoardId)));
                builder.AddContent(113, "Cancel");
                builder.CloseElement();
            }
            if (selectedRow.LatestBuild != null)
            {
                builder.OpenElement(114, "a");
                builder.AddAttribute(115, "class", "btn btn-sm btn-outline-secondary");
                // For build 42 this gives /boards/firmware/build/42/download-log.
                builder.AddAttribute(116, "href", "/boards/firmware/build/" + selectedRow.LatestBuild.EspFirmwareBuildId + "/download-log");
                builder.AddAttribute(117, "title", "Download the full build log plus server application log for this build's time window");
                builder.AddMarkupContent(118, "<span class=\"bi bi-download me-1\"></span> Download Full Log");
                builder.CloseElement();
            }
            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ForcePush(selectedRow!.Board.BoardId)));
            builder.AddAttribute(122, "disabled", !selectedRow.Board.BoardVariantId.HasValue || busyBoardIds.Contains(selectedRow.Board.BoardId));
            if (busyBoardIds.Contains(selectedRow.Board.BoardId))
            {
                builder.AddMarkupContent(123, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            }
            builder.AddContent(124, "Force Push Firmware");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The missing-variant warning takes precedence over showing any existing build log.
            if (!selectedRow.Board.BoardVariantId.HasValue)
            {
                builder.AddMarkupContent(125, "<div class=\"alert alert-warning mb-0\">\n                            No board variant selected. Go to Role settings and choose the correct ESP32 variant first.\n                        </div>");
            }
            else if (selectedRow.LatestBuild == null)
            {
                builder.AddMarkupContent(126, "<div class=\"card-body text-muted\">No builds yet for this board.</div>");
            }
            else
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "card-body p-0");
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "p-2 border-bottom");
                builder.OpenElement(131, "span");
                builder.AddAttribute(132, "class", "badge " + GetBuildStatusBadge(selectedRow.LatestBuild.Status));
                builder.AddContent(133, selectedRow.LatestBuild.Status);
                builder.CloseElement();
                builder.OpenElement(134, "small");
                builder.AddAttribute(135, "class", "text-muted ms-2");
                builder.AddContent(136, selectedRow.LatestBuild.TriggerDescription);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(137, "pre");
                builder.AddAttribute(138, "class", "build-log mb-0 p-3");
                builder.AddContent(139, selectedRow.LatestBuild.BuildLog);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadBoardsAsync();
        // Query value first, then the first row (alphabetical by DeviceName), then 0 when no
        // boards exist; e.g. boards "alpha" (id 7) and "beta" (id 3) with no query value select 7.
        selectedBoardId = BoardId ?? boardRows.FirstOrDefault()?.Board.BoardId ?? 0;
        selectedRow = boardRows.FirstOrDefault(r => r.Board.BoardId == selectedBoardId);
        isLoading = false;

        StartLogPolling();
    }

    private async Task LoadBoardsAsync()
    {
        await _dbLock.WaitAsync();
        try
        {
            // LoadBoardsCoreAsync must only run while _dbLock is held; this wrapper is its sole
            // caller.
            await LoadBoardsCoreAsync();
        }
        finally
        {
            _dbLock.Release();
        }
    }

    private async Task LoadBoardsCoreAsync()
    {
        // A fresh context per load, disposed at the end, so no tracked state carries over between
        // loads.
        await using var db = await DbFactory.CreateDbContextAsync();

        // AsNoTracking leaves these entities detached; later edits to them change only what the
        // page shows, never the database.
        var boards = await db.BoardDevices
            .Include(b => b.BoardVariant)
            .AsNoTracking()
            .OrderBy(b => b.DeviceName)
            .ToListAsync();

        // Only the 1000 most recently queued builds are examined, so a board whose newest build is
        // older than all of them shows "No builds yet".
        var builds = await db.EspFirmwareBuilds
            .AsNoTracking()
            .OrderByDescending(b => b.QueuedAtUtc)
            .Take(1000)
            .ToListAsync();

        // Groups keep the descending order, so First() is each board's newest build: builds queued
        // at 10:05 and 09:00 for board 3 map 3 to the 10:05 one.
        var latestByBoard = builds
            .GroupBy(b => b.BoardId)
            .ToDictionary(g => g.Key, g => g.First());

        boardRows = boards.Select(b => new BoardRow
        {
            Board = b,
            LatestBuild = latestByBoard.GetValueOrDefault(b.BoardId)
        }).ToList();
    }

    /// <summary>
    /// Only changes which row is shown; no database read happens on selection.
    /// </summary>
    private void SelectBoard(int boardId)
    {
        selectedBoardId = boardId;
        selectedRow = boardRows.FirstOrDefault(r => r.Board.BoardId == boardId);
    }

    private async Task ForcePush(int boardId)
    {
        // A second click while the first is still awaiting is ignored.
        if (busyBoardIds.Contains(boardId)) return;
        busyBoardIds.Add(boardId);
        try
        {
            // If queueing throws, finally still clears the busy flag and the exception propagates
            // to the event handler.
            await FirmwareBuildSvc.QueueBuildAsync(boardId, "ManualSync", "Force push from OTA Manager");
            await LoadBoardsAsync();
            // The row's button does not select its board, so the pane stays on the selected one.
            selectedRow = boardRows.FirstOrDefault(r => r.Board.BoardId == selectedBoardId);
        }
        finally
        {
            busyBoardIds.Remove(boardId);
        }
    }

    private async Task CancelBuild(int boardId)
    {
        // The service call is synchronous; the 300 ms pause comes before the reload, so the status
        // shown depends on what the service has written by then.
        FirmwareBuildSvc.CancelBuild(boardId);
        await Task.Delay(300);
        await LoadBoardsAsync();
        // Cancel is only rendered for the selected row, so boardId here is the current selection.
        selectedRow = boardRows.FirstOrDefault(r => r.Board.BoardId == boardId);
    }

    private async Task ToggleStaticIp(ChangeEventArgs e)
    {
        if (selectedRow == null) return;
        var boardId = selectedRow.Board.BoardId;
        // Accepts a bool true or the strings "true"/"True"; any other value, including null, means
        // disabled.
        var enabled = e.Value is true || (e.Value is string s && (s == "true" || s == "True"));
        await _dbLock.WaitAsync();
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            var dbBoard = await db.BoardDevices.FindAsync(boardId);
            // Returning inside try still releases the lock through finally.
            if (dbBoard == null) return;
            dbBoard.WifiStaticIpEnabled = enabled;
            await db.SaveChangesAsync();
        }
        finally
        {
            _dbLock.Release();
        }
        // The loaded rows are detached copies, so the flag is patched here to keep the checkbox
        // and field visibility in step without a full reload.
        selectedRow = boardRows.FirstOrDefault(r => r.Board.BoardId == boardId);
        if (selectedRow != null)
            selectedRow.Board.WifiStaticIpEnabled = enabled;
    }

    private async Task SaveStaticIpField(string field, string? value)
    {
        if (selectedRow == null) return;
        var boardId = selectedRow.Board.BoardId;
        var trimmed = value?.Trim();
        await _dbLock.WaitAsync();
        BoardDevice? dbBoard;
        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();
            dbBoard = await db.BoardDevices.FindAsync(boardId);
            if (dbBoard == null) return;
            // A field name outside these three sets nothing, and the save then writes no change.
            switch (field)
            {
                case "WifiStaticIp": dbBoard.WifiStaticIp = trimmed; break;
                case "WifiGateway":  dbBoard.WifiGateway = trimmed; break;
                case "WifiSubnet":   dbBoard.WifiSubnet = trimmed; break;
            }
            await db.SaveChangesAsync();
        }
        finally
        {
            _dbLock.Release();
        }
        // Refresh selectedRow so the UI reflects the saved value.
        selectedRow = boardRows.FirstOrDefault(r => r.Board.BoardId == boardId);
        if (selectedRow == null) return;
        // Same mapping as above, applied to the detached row so the input shows the saved, trimmed
        // value.
        switch (field)
        {
            case "WifiStaticIp": selectedRow.Board.WifiStaticIp = trimmed; break;
            case "WifiGateway":  selectedRow.Board.WifiGateway = trimmed; break;
            case "WifiSubnet":   selectedRow.Board.WifiSubnet = trimmed; break;
        }
    }

    /// <summary>
    /// These three statuses count as in progress: they enable Cancel and keep the poll timer
    /// reloading.
    /// </summary>
    private static bool IsCancellable(string status) =>
        status is "Queued" or "Building" or "Pushing";

    /// <summary>
    /// Maps a status to Bootstrap badge classes; any unlisted status gets the same grey as Queued.
    /// </summary>
    private static string GetBuildStatusBadge(string status) => status switch
    {
        "Queued"    => "bg-secondary",
        "Building"  => "bg-primary",
        "Pushing"   => "bg-info text-dark",
        "Success"   => "bg-success",
        "Failed"    => "bg-danger",
        "Cancelled" => "bg-dark",
        _ => "bg-secondary"
    };

    private void StartLogPolling()
    {
        // First tick after 1.5 s, then every 1.5 s until Dispose; ticks run on a thread-pool
        // thread.
        _logPollTimer = new System.Threading.Timer(async _ =>
        {
            // Only poll when there's an active build
            if (!boardRows.Any(r => r.LatestBuild != null && IsCancellable(r.LatestBuild.Status)))
                return;

            // As a TimerCallback this lambda is async void, so an exception escaping it would end
            // the process. A failed reload, or a tick that reaches the disposed lock, is caught
            // here and the next tick tries again.
            try
            {
                // InvokeAsync runs the reload on the component's dispatcher, where changing fields
                // and calling StateHasChanged is allowed.
                await InvokeAsync(async () =>
                {
                    await LoadBoardsAsync();
                    // Re-resolves the selection against the freshly loaded list so the log pane
                    // shows the new build text.
                    selectedRow = boardRows.FirstOrDefault(r => r.Board.BoardId == selectedBoardId);
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"BoardOta build log poll error: {ex}");
            }
        }, null, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(1.5));
    }

    /// <summary>
    /// Dispose the timer first so that no tick starts on the semaphore after it has been disposed.
    /// A tick that is already running can still reach it, and its exception ends in the timer
    /// callback's catch.
    /// </summary>
    public void Dispose()
    {
        _logPollTimer?.Dispose();
        _dbLock.Dispose();
    }

    /// <summary>
    /// One table row: a board and its newest build among those loaded, or null when none was found.
    /// </summary>
    private sealed class BoardRow
    {
        public BoardDevice Board { get; set; } = default!;
        public EspFirmwareBuild? LatestBuild { get; set; }
    }

    /// <summary>
    /// Supplies the interactive server render mode through the attribute form used on this class.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
