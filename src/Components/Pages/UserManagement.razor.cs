/*
 * Shows the signed-in user a page listing every application user, with search, column sorting and
 * a two-step delete. On initialisation it reads the current user's name and numeric ID from the
 * authentication state, then loads all users through a short-lived database context into UserRow
 * view models with precomputed display text and delete permissions. BuildRenderTree draws a
 * desktop table and a set of mobile cards, both from the filtered and sorted FilteredUsers view.
 * Delete first marks one row as pending, and a second click re-checks the database row before
 * removing it and reloading the list.
 */
using EvdeLia.Components;
using EvdeLia.Services;
using EvdeLia.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace EvdeLia.Components.Pages
{
    [Microsoft.AspNetCore.Components.Route("/settings/user-management")]
    [UserManagement.InteractiveServerRenderMode]
    [Authorize]
    public class UserManagement : ComponentBase
    {
        /// <summary>
        /// Null when no authentication state is cascaded. LoadCurrentUserAsync then returns early,
        /// and no row is marked as the current user.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
        [Inject] private TimeFormattingService TimeFormat { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// Compared case-insensitively in both LoadUsersAsync and ConfirmDeleteUserAsync, so
        /// "Admin" or "ADMIN" is protected as well.
        /// </summary>
        private const string ProtectedAdminUsername = "admin";

        /// <summary>
        /// Replaced as a whole on each load, and set to an empty list when loading fails.
        /// </summary>
        private List<UserRow> Users = new();
        private string SearchText = string.Empty;
        /// <summary>
        /// Must match a key in the FilteredUsers switch and in the header columns array. An unknown
        /// value falls back to Username ascending.
        /// </summary>
        private string SortColumn = "Username";
        private bool SortAscending = true;
        private bool IsLoading;
        /// <summary>
        /// A single status line. LoadUsersAsync and PromptDeleteUser clear it before doing their
        /// own work.
        /// </summary>
        private string? Message;

        /// <summary>
        /// Set only when the NameIdentifier claim parses as an int. It drives IsCurrentUser and the
        /// self-delete check in ConfirmDeleteUserAsync.
        /// </summary>
        private int? CurrentUserId;
        private string CurrentUsername = string.Empty;

        /// <summary>
        /// At most one row is in the confirm state at a time. PromptDeleteUser sets it, and
        /// CancelDelete and every normally returning path of ConfirmDeleteUserAsync clear it.
        /// </summary>
        private int? PendingDeleteUserId;
        /// <summary>
        /// Kept apart from Users so the success message can still name the user after the reload
        /// has replaced every row.
        /// </summary>
        private string PendingDeleteUsername = string.Empty;

        /// <summary>
        /// A view model for one row. The first six fields come from the query, and the rest are
        /// filled in by LoadUsersAsync after the query returns.
        /// </summary>
        private sealed class UserRow
        {
            public int UserId { get; set; }
            public string Username { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string Role { get; set; } = "Admin";
            public bool IsActive { get; set; }
            public DateTime CreatedAt { get; set; }
            public string CreatedAtText { get; set; } = string.Empty;
            public bool IsCurrentUser { get; set; }
            public bool IsProtectedAdmin { get; set; }
            /// <summary>
            /// DeleteBlockedReason also serves as the Delete button's tooltip, so it holds text
            /// even when deletion is allowed.
            /// </summary>
            public bool CanDelete { get; set; }
            public string DeleteBlockedReason { get; set; } = string.Empty;
        }

        /// <summary>
        /// Lets the class apply interactive server rendering through an attribute, without a Razor
        /// directive.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }

        /// <summary>
        /// Recomputed on every access. A render evaluates it up to four times: Any and foreach, for
        /// both the table and the cards. Search text is trimmed and matched case-insensitively
        /// against username, email and role. The ID is matched as a substring of its decimal text,
        /// so "1" matches IDs 1, 10 and 21.
        /// </summary>
        private IEnumerable<UserRow> FilteredUsers
        {
            get
            {
                var items = Users.AsEnumerable();

                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    var search = SearchText.Trim();
                    items = items.Where(x =>
                        x.Username.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.Email.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.Role.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.UserId.ToString().Contains(search));
                }

                // Strings sort with the default comparer. Booleans sort false first, so ascending
                // by Status lists inactive users before active ones.
                items = SortColumn switch
                {
                    "UserId" => SortAscending ? items.OrderBy(x => x.UserId) : items.OrderByDescending(x => x.UserId),
                    "Username" => SortAscending ? items.OrderBy(x => x.Username) : items.OrderByDescending(x => x.Username),
                    "Email" => SortAscending ? items.OrderBy(x => x.Email) : items.OrderByDescending(x => x.Email),
                    "Role" => SortAscending ? items.OrderBy(x => x.Role) : items.OrderByDescending(x => x.Role),
                    "IsActive" => SortAscending ? items.OrderBy(x => x.IsActive) : items.OrderByDescending(x => x.IsActive),
                    "CreatedAt" => SortAscending ? items.OrderBy(x => x.CreatedAt) : items.OrderByDescending(x => x.CreatedAt),
                    _ => items.OrderBy(x => x.Username)
                };

                // Returns a materialised list, so the Any and foreach that follow within one
                // render section do not re-run the sort between them.
                return items.ToList();
            }
        }

        /// <summary>
        /// Sequence numbers are fixed literals tied to each source position, which Blazor's diffing
        /// relies on. Gaps are allowed, but a number must not be reused at another position or
        /// computed at runtime. Rows in loops repeat the same numbers on each iteration.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The page title's child content is built with its own builder, so sequence 2 there
            // does not clash with the outer sequence numbers.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "User Management")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "user-management-page");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "user-management-card");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "header");
            // Emitted as one static markup frame, so none of this text can hold bound values
            // without being split into separate frames.
            builder.AddMarkupContent(9,
                "<div><div class=\"breadcrumb\"><a href=\"/\">Home</a> <span class=\"sep\">›</span> " +
                "<a href=\"/settings\">Settings</a> <span class=\"sep\">›</span> <span>User Management</span></div>" +
                "<h1>User Management</h1>" +
                "<p class=\"subtitle\">View and manage application users. All users are administrators in this version.</p></div>");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "top-action-btn");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToAddUser));
            builder.AddContent(13, "Add New User");
            builder.CloseElement();
            builder.CloseElement();

            // The message box is rendered only when Message has non-whitespace text.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "message");
                builder.AddContent(16, Message);
                builder.CloseElement();
            }

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "toolbar");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "class", "search-box");
            builder.AddAttribute(21, "placeholder", "Search by username or email...");
            // Together with the next two lines this forms a two-way binding. The value is written
            // out, each keystroke updates SearchText and triggers a re-render, and the renderer is
            // told that oninput changes the value attribute, so it does not overwrite what the
            // user is typing.
            builder.AddAttribute(22, "value", BindConverter.FormatValue(SearchText));
            builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, value => SearchText = value, SearchText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "back-btn");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBackToSettings));
            builder.AddContent(27, "Back to Settings");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "desktop-user-list");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "table-wrapper");
            builder.OpenElement(34, "table");
            builder.AddAttribute(35, "class", "users-table");

            builder.OpenElement(36, "thead");
            builder.OpenElement(37, "tr");
            // Each tuple pairs a sort key, which must match a case in the FilteredUsers switch,
            // with its header text.
            var columns = new[]
            {
                ("UserId", "User ID"),
                ("Username", "Username"),
                ("Email", "Email"),
                ("Role", "Role"),
                ("IsActive", "Status"),
                ("CreatedAt", "Created")
            };
            foreach (var (column, label) in columns)
            {
                builder.OpenElement(38, "th");
                // Each iteration of foreach declares a fresh deconstructed variable, so each
                // header's lambda sorts by its own column and not by the last one.
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(column)));
                builder.AddContent(40, label + " ");
                builder.AddContent(41, SortIndicator(column));
                builder.CloseElement();
            }
            // The Manage header is static markup and has no sort handler.
            builder.AddMarkupContent(42, "<th>Manage</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(43, "tbody");
            if (IsLoading)
            {
                // The colspan of 7 covers the six sortable columns plus Manage; adding a column
                // means changing this and the columns array above.
                builder.AddMarkupContent(44, "<tr><td colspan=\"7\" class=\"empty-cell\">Loading users...</td></tr>");
            }
            else if (!FilteredUsers.Any())
            {
                builder.AddMarkupContent(45, "<tr><td colspan=\"7\" class=\"empty-cell\">No users found.</td></tr>");
            }
            else
            {
                // Each row's handlers capture that row's user, so Edit and Delete act on the
                // clicked row even after a re-sort.
                foreach (var user in FilteredUsers)
                {
                    builder.OpenElement(46, "tr");

                    builder.OpenElement(47, "td");
                    builder.AddContent(48, user.UserId);
                    builder.CloseElement();

                    builder.OpenElement(49, "td");
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "user-name");
                    builder.AddContent(52, user.Username);
                    builder.CloseElement();
                    // A protected admin who is also the current user shows only the
                    // protected-admin hint, matching the order of checks in LoadUsersAsync.
                    if (user.IsProtectedAdmin)
                        builder.AddMarkupContent(53, "<div class=\"user-hint\">Default protected admin</div>");
                    else if (user.IsCurrentUser)
                        builder.AddMarkupContent(54, "<div class=\"user-hint\">Currently signed in</div>");
                    builder.CloseElement();

                    builder.OpenElement(55, "td");
                    builder.AddContent(56, user.Email);
                    builder.CloseElement();

                    builder.OpenElement(57, "td");
                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "class", "role-badge");
                    builder.AddContent(60, user.Role);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(61, "td");
                    builder.OpenElement(62, "span");
                    builder.AddAttribute(63, "class", "status-badge " + (user.IsActive ? "active" : "inactive"));
                    builder.AddContent(64, user.IsActive ? "Active" : "Inactive");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(65, "td");
                    builder.AddContent(66, user.CreatedAtText);
                    builder.CloseElement();

                    builder.OpenElement(67, "td");
                    builder.OpenElement(68, "div");
                    builder.AddAttribute(69, "class", "action-row");
                    builder.OpenElement(70, "button");
                    builder.AddAttribute(71, "class", "manage-btn");
                    builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUser(user.UserId)));
                    builder.AddContent(73, "Edit");
                    builder.CloseElement();
                    // Only the pending row swaps its Delete button for Confirm and Cancel, and the
                    // same test is applied again in the mobile cards.
                    if (PendingDeleteUserId == user.UserId)
                    {
                        builder.OpenElement(74, "button");
                        builder.AddAttribute(75, "class", "confirm-delete-btn");
                        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteUserAsync));
                        builder.AddContent(77, "Confirm Delete");
                        builder.CloseElement();
                        builder.OpenElement(78, "button");
                        builder.AddAttribute(79, "class", "cancel-delete-btn");
                        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                        builder.AddContent(81, "Cancel");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(82, "button");
                        builder.AddAttribute(83, "class", "delete-btn");
                        // With a value of false Blazor leaves the attribute out. When true the
                        // browser suppresses clicks, and PromptDeleteUser checks CanDelete again.
                        builder.AddAttribute(84, "disabled", !user.CanDelete);
                        builder.AddAttribute(85, "title", user.DeleteBlockedReason);
                        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PromptDeleteUser(user)));
                        builder.AddContent(87, "Delete");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The cards are built on every render alongside the table, from the same FilteredUsers
            // and pending-delete state, so both views always show the same rows and confirm state.
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "mobile-cards");
            if (IsLoading)
            {
                builder.AddMarkupContent(92, "<div class=\"user-mobile-card empty-card\">Loading users...</div>");
            }
            else if (!FilteredUsers.Any())
            {
                builder.AddMarkupContent(93, "<div class=\"user-mobile-card empty-card\">No users found.</div>");
            }
            else
            {
                foreach (var user in FilteredUsers)
                {
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "user-mobile-card");

                    builder.OpenElement(96, "div");
                    builder.AddAttribute(97, "class", "user-mobile-top");
                    builder.OpenElement(98, "div");
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "mobile-user-id");
                    builder.AddContent(101, "User ID: ");
                    builder.AddContent(102, user.UserId);
                    builder.CloseElement();
                    builder.OpenElement(103, "div");
                    builder.AddAttribute(104, "class", "mobile-user-name");
                    builder.AddContent(105, user.Username);
                    builder.CloseElement();
                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "mobile-user-email");
                    builder.AddContent(108, user.Email);
                    builder.CloseElement();
                    // Uses the same hint order as the table: protected admin first, then current
                    // user.
                    if (user.IsProtectedAdmin)
                        builder.AddMarkupContent(109, "<div class=\"mobile-user-note\">Default protected admin</div>");
                    else if (user.IsCurrentUser)
                        builder.AddMarkupContent(110, "<div class=\"mobile-user-note\">Currently signed in</div>");
                    builder.CloseElement();
                    builder.OpenElement(111, "span");
                    builder.AddAttribute(112, "class", "status-badge " + (user.IsActive ? "active" : "inactive"));
                    builder.AddContent(113, user.IsActive ? "Active" : "Inactive");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(114, "div");
                    builder.AddAttribute(115, "class", "mobile-user-grid");
                    builder.OpenElement(116, "div");
                    builder.AddAttribute(117, "class", "mobile-item");
                    builder.AddMarkupContent(118, "<span class=\"mobile-label\">Role</span>");
                    builder.OpenElement(119, "span");
                    builder.AddAttribute(120, "class", "mobile-value");
                    builder.AddContent(121, user.Role);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(122, "div");
                    builder.AddAttribute(123, "class", "mobile-item");
                    builder.AddMarkupContent(124, "<span class=\"mobile-label\">Created</span>");
                    builder.OpenElement(125, "span");
                    builder.AddAttribute(126, "class", "mobile-value");
                    builder.AddContent(127, user.CreatedAtText);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(128, "div");
                    builder.AddAttribute(129, "class", "mobile-action-row");
                    builder.OpenElement(130, "button");
                    builder.AddAttribute(131, "class", "manage-btn full-width-btn");
                    builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUser(user.UserId)));
                    builder.AddContent(133, "Edit User");
                    builder.CloseElement();
                    // The pending check matches the table's, so confirming from either view acts
                    // on the same PendingDeleteUserId.
                    if (PendingDeleteUserId == user.UserId)
                    {
                        builder.OpenElement(134, "button");
                        builder.AddAttribute(135, "class", "confirm-delete-btn full-width-btn");
                        builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteUserAsync));
                        builder.AddContent(137, "Confirm Delete");
                        builder.CloseElement();
                        builder.OpenElement(138, "button");
                        builder.AddAttribute(139, "class", "cancel-delete-btn full-width-btn");
                        builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                        builder.AddContent(141, "Cancel");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(142, "button");
                        builder.AddAttribute(143, "class", "delete-btn full-width-btn");
                        builder.AddAttribute(144, "disabled", !user.CanDelete);
                        builder.AddAttribute(145, "title", user.DeleteBlockedReason);
                        builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PromptDeleteUser(user)));
                        builder.AddContent(147, "Delete User");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The current user must load first, because LoadUsersAsync uses CurrentUserId to set
        /// IsCurrentUser and CanDelete. If awaiting the auth task yields, the interim render shows
        /// "No users found", because IsLoading is set only inside LoadUsersAsync.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadCurrentUserAsync();
            await LoadUsersAsync();
        }

        private async Task LoadCurrentUserAsync()
        {
            // Missing or unauthenticated state leaves CurrentUsername empty and CurrentUserId
            // null.
            if (AuthenticationStateTask == null)
                return;

            var authState = await AuthenticationStateTask;
            var user = authState.User;

            if (user.Identity?.IsAuthenticated != true)
                return;

            CurrentUsername = user.Identity.Name ?? string.Empty;

            // A missing or non-numeric claim leaves CurrentUserId null. Then no row is marked
            // current, and neither the load nor the confirm path can match the signed-in user by
            // ID.
            var userIdText = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (int.TryParse(userIdText, out var userId))
                CurrentUserId = userId;
        }

        /// <summary>
        /// Drives IsLoading around the query. Callers that want to show a message must set it after
        /// this returns, because Message is cleared here.
        /// </summary>
        private async Task LoadUsersAsync()
        {
            IsLoading = true;
            Message = null;

            try
            {
                // A new context is created for each operation and disposed at the end of the
                // block, so no context is held across renders.
                await using var db = await DbFactory.CreateDbContextAsync();

                // The query is untracked and projects straight into UserRow. Its username order is
                // only the initial order, because FilteredUsers re-sorts on every render.
                Users = await db.AppUsers
                    .AsNoTracking()
                    .Select(x => new UserRow
                    {
                        UserId = x.UserId,
                        Username = x.Username,
                        Email = x.Email,
                        Role = x.Role,
                        IsActive = x.IsActive,
                        CreatedAt = x.CreatedAt
                    })
                    .OrderBy(x => x.Username)
                    .ToListAsync();

                foreach (var item in Users)
                {
                    // The text is computed once per load. Sorting by Created uses the raw
                    // CreatedAt value, not this string.
                    item.CreatedAtText = TimeFormat.Format(item.CreatedAt, "dd MMM yyyy hh:mm tt");
                    item.IsCurrentUser = CurrentUserId.HasValue && item.UserId == CurrentUserId.Value;
                    item.IsProtectedAdmin = string.Equals(item.Username, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase);

                    // Checks run in precedence order. A protected admin who is also signed in gets
                    // the protected-admin reason.
                    if (item.IsProtectedAdmin)
                    {
                        item.CanDelete = false;
                        item.DeleteBlockedReason = "The default admin account cannot be deleted.";
                    }
                    else if (item.IsCurrentUser)
                    {
                        item.CanDelete = false;
                        item.DeleteBlockedReason = "You cannot delete the account you are currently signed in with.";
                    }
                    else
                    {
                        item.CanDelete = true;
                        // This text is shown as the tooltip on an enabled Delete button.
                        item.DeleteBlockedReason = "Delete this user";
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text is shown to the user, and the list is emptied so no stale
                // rows stay on screen.
                Message = "Failed to load users: " + ex.Message;
                Users = new();
            }
            finally
            {
                // Runs on success and failure alike, so the loading placeholder never stays on
                // screen after the load.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Clicking the active column flips its direction. A new column starts ascending only for
        /// Username. For example, from Username ascending, a click on Username gives descending, a
        /// click on Email gives Email descending, and a second click on Email gives ascending.
        /// </summary>
        private void SortBy(string columnName)
        {
            if (SortColumn == columnName)
            {
                SortAscending = !SortAscending;
                return;
            }

            SortColumn = columnName;
            SortAscending = columnName == "Username";
        }

        /// <summary>
        /// Inactive columns show a two-way arrow. The active column shows up or down according to
        /// SortAscending.
        /// </summary>
        private string SortIndicator(string columnName)
        {
            if (SortColumn != columnName)
                return "↕";

            return SortAscending ? "▲" : "▼";
        }

        private void GoBackToSettings()
        {
            Nav.NavigateTo("/settings");
        }

        private void GoToAddUser()
        {
            Nav.NavigateTo("/settings/user-management/add");
        }

        /// <summary>
        /// The edit route carries the numeric user ID as its last path segment.
        /// </summary>
        private void EditUser(int userId)
        {
            Nav.NavigateTo($"/settings/user-management/edit/{userId}");
        }

        /// <summary>
        /// This is the first step of deletion. A blocked row only shows its reason. An allowed row
        /// becomes the single pending row, which moves the confirm buttons away from any row that
        /// was pending before.
        /// </summary>
        private void PromptDeleteUser(UserRow user)
        {
            Message = null;

            if (!user.CanDelete)
            {
                Message = user.DeleteBlockedReason;
                return;
            }

            PendingDeleteUserId = user.UserId;
            PendingDeleteUsername = user.Username;
            Message = $"Click 'Confirm Delete' to permanently remove user '{user.Username}'.";
        }

        /// <summary>
        /// Clearing the pending ID makes every row show its normal Delete button again on the next
        /// render.
        /// </summary>
        private void CancelDelete()
        {
            PendingDeleteUserId = null;
            PendingDeleteUsername = string.Empty;
            Message = "Delete cancelled.";
        }

        /// <summary>
        /// Looks up the pending ID in the database again and repeats the protected-admin and
        /// self-delete checks against that row, not the possibly stale UserRow. Each outcome clears
        /// the pending state and reloads before setting its message.
        /// </summary>
        private async Task ConfirmDeleteUserAsync()
        {
            if (!PendingDeleteUserId.HasValue)
            {
                Message = "No user selected for deletion.";
                return;
            }

            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();

                // The entity is loaded with tracking, because Remove and SaveChangesAsync need a
                // tracked instance.
                var user = await db.AppUsers.FirstOrDefaultAsync(x => x.UserId == PendingDeleteUserId.Value);
                if (user == null)
                {
                    PendingDeleteUserId = null;
                    PendingDeleteUsername = string.Empty;
                    // Reloading drops a row that no longer exists. It also clears Message, so the
                    // message is set after it.
                    await LoadUsersAsync();
                    Message = "User not found.";
                    return;
                }

                // The protected-admin rule is checked again against the stored username, so a
                // rename after the list was loaded is still caught.
                if (string.Equals(user.Username, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase))
                {
                    PendingDeleteUserId = null;
                    PendingDeleteUsername = string.Empty;
                    await LoadUsersAsync();
                    Message = "The default admin account cannot be deleted.";
                    return;
                }

                if (CurrentUserId.HasValue && user.UserId == CurrentUserId.Value)
                {
                    PendingDeleteUserId = null;
                    PendingDeleteUsername = string.Empty;
                    await LoadUsersAsync();
                    Message = "You cannot delete the account you are currently signed in with.";
                    return;
                }

                db.AppUsers.Remove(user);
                await db.SaveChangesAsync();

                // The username is captured before the pending fields are cleared, because the
                // success message is built after the reload.
                var deletedUsername = PendingDeleteUsername;
                PendingDeleteUserId = null;
                PendingDeleteUsername = string.Empty;

                await LoadUsersAsync();
                Message = $"User '{deletedUsername}' deleted successfully.";
            }
            catch (Exception ex)
            {
                // If the lookup or save throws, PendingDeleteUserId and Users keep their values,
                // so the confirm buttons stay on that row.
                Message = "Failed to delete user: " + ex.Message;
            }
        }
    }
}
