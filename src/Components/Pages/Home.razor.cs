/*
 * Backs the home dashboard. It reads the signed-in user's name, then loads roles, board devices,
 * outputs and schedules and joins them in memory into one summary row per role. After the first
 * load, a timer reloads the rows every five seconds on the component's dispatcher and re-renders.
 * FilteredAndSortedRoles derives the visible rows from RoleRows, SearchText and the sort state set
 * by SortBy. Dispose sets a flag and stops the timer, and the flag also stops a timer from being
 * created if the page is left during the first load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using EvdeLia.Data;
using EvdeLia.Services;

namespace EvdeLia.Components.Pages
{
    public partial class Home : IDisposable
    {
        [CascadingParameter]
        private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthenticationStateTask { get; set; }

        [Inject] private TimeFormattingService TimeFormat { get; set; } = default!;
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        private string DisplayUsername { get; set; } = "User";
        private List<RoleSummaryRow> RoleRows = new();
        private string SearchText = string.Empty;
        private string SortColumn = "RoleName";
        private bool SortAscending = true;
        /// <summary>
        /// Uses the first non-space character, uppercased, so " ana" gives "A"; a blank name gives
        /// "U".
        /// </summary>
        private string UserInitial =>
            string.IsNullOrWhiteSpace(DisplayUsername)
                ? "U"
                : DisplayUsername.Trim()[0].ToString().ToUpperInvariant();

        private IEnumerable<RoleSummaryRow> FilteredAndSortedRoles
        {
            get
            {
                IEnumerable<RoleSummaryRow> query = RoleRows;

                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // Matching is case-insensitive through OrdinalIgnoreCase. RoleId is matched as
                    // decimal text, so "12" matches roles 12 and 112.
                    var search = SearchText.Trim().ToLowerInvariant();

                    query = query.Where(x =>
                        x.RoleName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.RoleStatus.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.BoardStatusText.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.IpAddress.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.RoleId.ToString().Contains(search));
                }

                // An unrecognised column falls back to RoleName ascending. When sorting
                // LastSeenSortValue ascending, rows with no board have a null value and come
                // first.
                query = SortColumn switch
                {
                    "RoleId" => SortAscending ? query.OrderBy(x => x.RoleId) : query.OrderByDescending(x => x.RoleId),
                    "RoleName" => SortAscending ? query.OrderBy(x => x.RoleName) : query.OrderByDescending(x => x.RoleName),
                    "RoleStatus" => SortAscending ? query.OrderBy(x => x.RoleStatus) : query.OrderByDescending(x => x.RoleStatus),
                    "BoardStatusText" => SortAscending ? query.OrderBy(x => x.BoardStatusText) : query.OrderByDescending(x => x.BoardStatusText),
                    "OutputCount" => SortAscending ? query.OrderBy(x => x.OutputCount) : query.OrderByDescending(x => x.OutputCount),
                    "EnabledScheduleCount" => SortAscending ? query.OrderBy(x => x.EnabledScheduleCount) : query.OrderByDescending(x => x.EnabledScheduleCount),
                    "LastSeenSortValue" => SortAscending ? query.OrderBy(x => x.LastSeenSortValue) : query.OrderByDescending(x => x.LastSeenSortValue),
                    "IpAddress" => SortAscending ? query.OrderBy(x => x.IpAddress) : query.OrderByDescending(x => x.IpAddress),
                    _ => query.OrderBy(x => x.RoleName)
                };

                // The rows are copied to a list, and every read of this property filters and sorts
                // them again.
                return query.ToList();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            await LoadCurrentUserAsync();
            await LoadDashboardDataAsync();
            // The page may have been left while the loads ran; then no timer is started.
            if (_disposed)
                return;

            // The first tick comes five seconds after start, then one every five seconds. The
            // callback runs on a pool thread, so InvokeAsync moves the reload and render onto the
            // component's dispatcher.
            _refreshTimer = new Timer(async _ =>
            {
                try
                {
                    await InvokeAsync(async () =>
                    {
                        await LoadDashboardDataAsync();
                        StateHasChanged();
                    });
                }
                catch (Exception ex)
                {
                    // The lambda is async void, so an exception escaping it would be rethrown on
                    // the thread pool; catching it here keeps it to a console line.
                    Console.WriteLine($"Home dashboard auto-refresh error: {ex}");
                }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        private async Task LoadCurrentUserAsync()
        {
            if (AuthenticationStateTask == null)
                return;

            var authState = await AuthenticationStateTask;
            var user = authState.User;

            if (user?.Identity?.IsAuthenticated == true)
            {
                // Prefers the Name claim, then Identity.Name, then "User". An unauthenticated user
                // keeps the default "User".
                DisplayUsername =
                    user.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value
                    ?? user.Identity.Name
                    ?? "User";
            }
        }

        private async Task LoadDashboardDataAsync()
        {
            // A tick that arrives while a load is still running returns at once, so two loads
            // never overlap.
            if (IsLoading)
                return;

            IsLoading = true;
            try
            {
                // Each load gets its own context from the factory, which is disposed when the load
                // ends.
                await using var db = await DbFactory.CreateDbContextAsync();

                // All four tables are read in full without tracking, then joined in memory below.
                var roles = await db.Roles
                    .AsNoTracking()
                    .ToListAsync();

                var boards = await db.BoardDevices
                    .AsNoTracking()
                    .ToListAsync();

                var outputs = await db.RoleOutputs
                    .AsNoTracking()
                    .ToListAsync();

                var schedules = await db.OutputSchedules
                    .AsNoTracking()
                    .ToListAsync();

                RoleRows = roles.Select(role =>
                {
                    // Only the first board with this RoleId counts. With no board, the row shows
                    // "Unassigned".
                    var board = boards.FirstOrDefault(b => b.RoleId == role.RoleId);

                    var roleOutputs = outputs
                        .Where(o => o.RoleId == role.RoleId)
                        .ToList();

                    // A schedule counts only if it is enabled and belongs to one of this role's
                    // outputs. For example, with outputs 3 and 7, enabled schedules on 3, 3 and 7
                    // plus a disabled one on 7 give 3.
                    var outputIds = roleOutputs
                        .Select(o => o.OutputId)
                        .ToHashSet();

                    var enabledScheduleCount = schedules.Count(s =>
                        s.IsEnabled && outputIds.Contains(s.OutputId));

                    // Nulls become empty strings, so the search filter's Contains calls never see
                    // null. A missing board gives IP "-" and a null LastSeenSortValue.
                    return new RoleSummaryRow
                    {
                        RoleId = role.RoleId,
                        RoleName = role.Name ?? string.Empty,
                        Description = role.Description ?? string.Empty,
                        RoleStatus = string.IsNullOrWhiteSpace(role.Status) ? "Unknown" : role.Status,
                        IsOnline = board?.IsOnline ?? false,
                        BoardStatusText = board == null ? "Unassigned" : board.IsOnline ? "Online" : "Offline",
                        OutputCount = roleOutputs.Count,
                        EnabledScheduleCount = enabledScheduleCount,
                        IpAddress = board?.IpAddress ?? "-",
                        LastSeenSortValue = board?.LastSeen,
                        LastSeenText = board == null ? "-" : FormatRelativeTime(board.LastSeen)
                    };
                })
                .OrderBy(x => x.RoleName)
                .ToList();
            }
            finally
            {
                // Runs even when a query throws, so later ticks can load again.
                IsLoading = false;
            }
        }

        private string FormatRelativeTime(DateTime lastSeen)
        {
            // The difference is taken from UtcNow, so lastSeen is read as UTC. A time in the
            // future gives a negative difference and shows "Just now".
            var diff = DateTime.UtcNow - lastSeen;

            if (diff.TotalSeconds < 60)
                return "Just now";

            if (diff.TotalMinutes < 60)
                return $"{(int)diff.TotalMinutes} min ago";

            // Each bucket truncates. For example, 90 minutes fails the minutes test, and
            // TotalHours 1.5 gives "1 hr ago".
            if (diff.TotalHours < 24)
                return $"{(int)diff.TotalHours} hr ago";

            if (diff.TotalDays < 7)
                return $"{(int)diff.TotalDays} day(s) ago";

            // Times seven days old or more are shown as a formatted date plus the service's
            // suffix.
            return TimeFormat.Format(lastSeen, "dd MMM yyyy hh:mm tt") + TimeFormat.Suffix;
        
        }

        private void SortBy(string columnName)
        {
            // Clicking the current column flips the direction. A new column starts ascending only
            // for RoleName; every other column starts descending, so OutputCount first shows the
            // largest counts.
            if (SortColumn == columnName)
                SortAscending = !SortAscending;
            else
            {
                SortColumn = columnName;
                SortAscending = columnName == "RoleName";
            }
        }

        private string SortIndicator(string columnName)
        {
            // Shows the neutral arrow on every column except the one being sorted.
            if (SortColumn != columnName)
                return "↕";

            return SortAscending ? "▲" : "▼";
        }

        private void OpenSettings()
        {
            Nav.NavigateTo("/settings");
        }

        private void OpenProfile()
        {
            Nav.NavigateTo("/settings/my-security");
        }

        private void GoToAddNewRole()
        {
            Nav.NavigateTo("/add-new-role");
        }

        private void GoToAllRoles()
        {
            Nav.NavigateTo("/all-roles");
        }

        private void GoToManageRole(int roleId)
        {
            Nav.NavigateTo($"/manage-role/{roleId}");
        }
        private Timer? _refreshTimer;
        private bool _disposed;
        /// <summary>
        /// Shared by the first load and the timer ticks, which all run on the dispatcher.
        /// </summary>
        private bool IsLoading = false;
        public void Dispose()
        {
            // The flag is set first, so an OnInitializedAsync still awaiting its loads sees it and
            // never starts the timer.
            _disposed = true;
            _refreshTimer?.Dispose();
        }
    }
}
