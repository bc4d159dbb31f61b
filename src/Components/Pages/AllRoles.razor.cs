/*
 * Renders an authorized page that lists automation roles, showing each role's ID, name,
 * description and an online or offline badge taken from a linked board device. OnInitializedAsync
 * loads the rows once, then starts a five-second timer that reloads them and re-renders on the
 * component's dispatcher. LoadRolesAsync builds a fresh RoleRow list from the Roles and
 * BoardDevices tables, and BuildRenderTree draws that list twice, as a table and as stacked cards.
 * Manage and add buttons only navigate to other routes, and Dispose stops the timer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using EvdeLia.Data;

namespace EvdeLia.Components.Pages
{
    [Authorize]
    [Route("/all-roles")]
    [AllRoles.InteractiveServerRenderModeAttribute]
    public class AllRoles : ComponentBase, IDisposable
    {
        /// <summary>
        /// Added as a valueless attribute to every element opened through OpenScoped and written
        /// into each raw markup string, so hand-built markup carries the same marker as
        /// builder-made elements.
        /// </summary>
        private const string Scope = "b-pb9zegrr2g";

        /// <summary>
        /// The injection properties are filled by the framework before any lifecycle method runs,
        /// so null! only silences the compiler.
        /// </summary>
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = null!;
        [Inject] private NavigationManager Nav { get; set; } = null!;

        /// <summary>
        /// LoadRolesAsync replaces this list rather than changing it in place, so a render never
        /// sees a half-built list.
        /// </summary>
        private List<RoleRow> RoleRows = new();
        /// <summary>
        /// Guards LoadRolesAsync against overlap, for example when a timer tick arrives while an
        /// earlier load is still awaiting the database.
        /// </summary>
        private bool _isLoading;
        private System.Threading.Timer? _refreshTimer;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "All Roles")));
            builder.CloseComponent();

            // Sequence numbers advance in steps of three because OpenScoped uses sequence,
            // sequence+1 and sequence+2.
            OpenScoped(builder, 10, "div", "roles-page");
            OpenScoped(builder, 13, "div", "roles-card");

            OpenScoped(builder, 16, "div", "roles-header");
            builder.AddMarkupContent(19,
                $"<div class=\"roles-header-text\" {Scope}><span class=\"roles-eyebrow\" {Scope}>Automation Dashboard</span>" +
                $"<h1 {Scope}>All Roles</h1>" +
                $"<p {Scope}>View and manage all automation roles across your enrolled devices.</p></div>");
            OpenScoped(builder, 20, "button", "top-action-btn");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToAddNewRole));
            builder.AddContent(24, "+ Add New Role");
            builder.CloseElement();
            builder.CloseElement();

            // RoleRows starts empty, so this panel also shows while the first load is still
            // awaiting.
            if (RoleRows == null || RoleRows.Count == 0)
            {
                builder.AddMarkupContent(25,
                    $"<div class=\"empty-state-panel\" {Scope}><div class=\"empty-state\" {Scope}>" +
                    $"<div class=\"empty-state-title\" {Scope}>No roles added yet</div>" +
                    $"<div class=\"empty-state-text\" {Scope}>Create your first automation role to get started.</div></div></div>");
            }
            else
            {
                OpenScoped(builder, 30, "div", "table-wrapper desktop-table-view");
                OpenScoped(builder, 33, "table", "roles-table");
                builder.AddMarkupContent(36,
                    $"<thead {Scope}><tr {Scope}><th {Scope}>Role ID</th>" +
                    $"<th {Scope}>Name</th>" +
                    $"<th {Scope}>Description</th>" +
                    $"<th {Scope}>Status</th>" +
                    $"<th class=\"manage-col\" {Scope}>Manage</th></tr></thead>");
                OpenScoped(builder, 37, "tbody", null);

                // Each pass reuses the same literal sequence numbers, so rows are matched by
                // position when re-rendered.
                foreach (var role in RoleRows)
                {
                    OpenScoped(builder, 40, "tr", null);

                    OpenScoped(builder, 43, "td", null);
                    OpenScoped(builder, 46, "span", "role-id-pill");
                    builder.AddContent(49, "#");
                    builder.AddContent(50, role.RoleId);
                    builder.CloseElement();
                    builder.CloseElement();

                    OpenScoped(builder, 51, "td", null);
                    OpenScoped(builder, 54, "div", "role-name");
                    builder.AddContent(57, role.Name);
                    builder.CloseElement();
                    builder.CloseElement();

                    OpenScoped(builder, 58, "td", null);
                    OpenScoped(builder, 61, "div", "role-description");
                    // Puts the full description in a tooltip as well as in the cell.
                    builder.AddAttribute(64, "title", role.Description);
                    builder.AddContent(65, role.Description);
                    builder.CloseElement();
                    builder.CloseElement();

                    OpenScoped(builder, 66, "td", null);
                    // AddStatusBadge takes four numbers, so 69 covers span 69, class 70, marker 71
                    // and text 72, and the next cell starts at 73.
                    AddStatusBadge(builder, 69, role.IsOnline);
                    builder.CloseElement();

                    OpenScoped(builder, 73, "td", "manage-cell");
                    OpenScoped(builder, 76, "button", "manage-btn");
                    // The lambda captures this iteration's role, so each button passes its own
                    // RoleId.
                    builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageRole(role.RoleId)));
                    builder.AddContent(80, "Manage");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Draws the same rows again as cards. Both layouts are always emitted together.
                OpenScoped(builder, 81, "div", "mobile-roles-list");

                foreach (var role in RoleRows)
                {
                    OpenScoped(builder, 84, "div", "role-mobile-card");

                    OpenScoped(builder, 87, "div", "role-mobile-top");
                    OpenScoped(builder, 90, "div", "role-mobile-title-wrap");
                    OpenScoped(builder, 93, "div", "role-mobile-id");
                    builder.AddContent(96, "Role ID: ");
                    builder.AddContent(97, role.RoleId);
                    builder.CloseElement();
                    OpenScoped(builder, 98, "div", "role-mobile-name");
                    builder.AddContent(101, role.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    AddStatusBadge(builder, 102, role.IsOnline);
                    builder.CloseElement();

                    builder.AddMarkupContent(106, $"<div class=\"role-mobile-description-label\" {Scope}>Description</div>");
                    OpenScoped(builder, 107, "div", "role-mobile-description");
                    // Unlike the table, a blank or whitespace description gets a placeholder here.
                    builder.AddContent(110, string.IsNullOrWhiteSpace(role.Description) ? "No description provided." : role.Description);
                    builder.CloseElement();

                    OpenScoped(builder, 111, "button", "manage-btn mobile-manage-btn");
                    builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageRole(role.RoleId)));
                    builder.AddContent(115, "Manage Role");
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence for the element, sequence+1 for the class (only when cssClass is non-null)
        /// and sequence+2 for the marker, so callers must leave a gap of three.
        /// </summary>
        private static void OpenScoped(RenderTreeBuilder builder, int sequence, string tag, string? cssClass)
        {
            builder.OpenElement(sequence, tag);
            if (cssClass != null)
                builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, Scope);
        }

        private static void AddStatusBadge(RenderTreeBuilder builder, int sequence, bool isOnline)
        {
            // The class is "status-badge online" or "status-badge offline", matching the text
            // below.
            OpenScoped(builder, sequence, "span", "status-badge " + (isOnline ? "online" : "offline"));
            builder.AddContent(sequence + 3, isOnline ? "Online" : "Offline");
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // The first load runs before the timer exists, so no tick can race it.
            await LoadRolesAsync();

            // Ticks start five seconds after initialization and repeat every five seconds.
            _refreshTimer = new System.Threading.Timer(async _ =>
            {
                try
                {
                    // Timer callbacks run on a thread-pool thread, so the load and StateHasChanged
                    // go through InvokeAsync to run on the component's dispatcher. A tick skipped
                    // by the _isLoading guard still re-renders with the old rows.
                    await InvokeAsync(async () =>
                    {
                        await LoadRolesAsync();
                        StateHasChanged();
                    });
                }
                catch (Exception ex)
                {
                    // Any failure is only written to the console, so one bad tick does not stop
                    // later ticks.
                    Console.WriteLine($"AllRoles auto-refresh error: {ex}");
                }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        private async Task LoadRolesAsync()
        {
            // A second call while a load is in progress returns at once and does not wait for the
            // first.
            if (_isLoading)
                return;

            _isLoading = true;

            try
            {
                // A short-lived context per load keeps reads from concurrent ticks apart.
                await using var db = await DbFactory.CreateDbContextAsync();

                var roles = await db.Roles
                    .AsNoTracking()
                    .OrderBy(r => r.RoleId)
                    .ToListAsync();

                // All board devices are read at once and matched in memory below.
                var boards = await db.BoardDevices
                    .AsNoTracking()
                    .ToListAsync();

                RoleRows = roles.Select(role =>
                {
                    // Takes the first board whose RoleId matches, and a role with none gets null
                    // here.
                    var board = boards.FirstOrDefault(b => b.RoleId == role.RoleId);

                    return new RoleRow
                    {
                        RoleId = role.RoleId,
                        Name = role.Name ?? string.Empty,
                        Description = role.Description ?? string.Empty,
                        IsOnline = board?.IsOnline == true
                    };
                }).ToList();
            }
            finally
            {
                // Runs even when a query throws, so a failed load does not block later ticks. In
                // that case RoleRows keeps its previous value.
                _isLoading = false;
            }
        }

        private void GoToAddNewRole()
        {
            Nav.NavigateTo("/add-new-role");
        }

        private void ManageRole(int roleId)
        {
            Nav.NavigateTo($"/manage-role/{roleId}");
        }

        public void Dispose()
        {
            // Stops further ticks once the page leaves the render tree.
            _refreshTimer?.Dispose();
        }

        /// <summary>
        /// A flattened view of one role with null text already turned into empty strings.
        /// </summary>
        private class RoleRow
        {
            public int RoleId { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public bool IsOnline { get; set; }
        }

        /// <summary>
        /// Makes the page run in interactive server mode, which the buttons and timer-driven
        /// re-renders need.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
