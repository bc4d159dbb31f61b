/*
 * Renders a form that creates an automation role and then a matching board device record, and
 * returns the user to the role list once both are stored. The two input components write into the
 * roleModel field through their ValueChanged callbacks, and EditForm hands that same object to
 * CreateRole on submit. CreateRole saves the role first so its RoleId can be copied into the board
 * record, then saves a second time. An exception from either save is caught and turned into
 * Message, which the next render shows under the form.
 */
using System.Linq.Expressions;
using EvdeLia.Data;
using EvdeLia.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages
{
    /// <summary>
    /// Requires an authenticated user, is reached at /add-new-role, and renders in interactive
    /// server mode through the nested attribute at the end of the class, so the click and submit
    /// handlers run on the server.
    /// </summary>
    [Authorize]
    [Route("/add-new-role")]
    [AddNewRole.InteractiveServerMode]
    public class AddNewRole : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to every element built here and also written literally
        /// into each markup string, so the isolated stylesheet matches only this component's
        /// elements; changing it means changing those literal copies too.
        /// </summary>
        private const string CssScope = "b-ygrck6ym9s";

        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private AppDbContext Db { get; set; } = default!;

        /// <summary>
        /// Shared form state: EditForm gets it as Model, the inputs read and write its properties,
        /// and CreateRole copies them into the new Role. The instance is never replaced.
        /// </summary>
        private RoleModel roleModel = new();
        /// <summary>
        /// Stays empty unless CreateRole fails; while it is blank or whitespace no result element
        /// is rendered.
        /// </summary>
        private string Message = string.Empty;

        public class RoleModel
        {
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// Each integer is a fixed sequence number the renderer uses to match frames between
        /// renders, so the numbers must stay unique and unchanged, including those inside the
        /// form's child content.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Create New Automation Role")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "role-page");
            builder.AddAttribute(6, CssScope);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "role-card");
            builder.AddAttribute(9, CssScope);

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "role-header");
            builder.AddAttribute(12, CssScope);

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "breadcrumb");
            builder.AddAttribute(15, CssScope);

            builder.OpenElement(16, "a");
            builder.AddAttribute(17, "href", "/all-roles");
            // Preventing the default keeps the browser from following href on its own, so the
            // click is handled by NavigateToAllRoles instead.
            builder.AddEventPreventDefaultAttribute(18, "onclick", true);
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToAllRoles));
            builder.AddAttribute(20, CssScope);
            builder.AddContent(21, "All Roles");
            builder.CloseElement();

            builder.AddMarkupContent(22, "\r\n                ");
            builder.AddMarkupContent(23, "<span class=\"sep\" b-ygrck6ym9s>›</span>\r\n                ");
            builder.AddMarkupContent(24, "<span b-ygrck6ym9s>Create</span>");
            builder.CloseElement();

            builder.AddMarkupContent(25, "\r\n\r\n            ");
            builder.AddMarkupContent(26, "<h1 b-ygrck6ym9s>CREATE NEW AUTOMATION ROLE</h1>\r\n            ");
            builder.AddMarkupContent(27, "<p class=\"subtitle\" b-ygrck6ym9s>Add a new role for your automation system</p>");
            builder.CloseElement();

            builder.AddMarkupContent(28, "\r\n\r\n        ");

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "form-center");
            builder.AddAttribute(31, CssScope);

            builder.OpenComponent<EditForm>(32);
            builder.AddComponentParameter(33, "Model", roleModel);
            // CreateRole is wired to OnValidSubmit, so it runs only when EditForm's validation of
            // roleModel succeeds.
            builder.AddComponentParameter(34, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, CreateRole));
            builder.AddAttribute(35, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenElement(36, "div");
                form.AddAttribute(37, "class", "detail-box");
                form.AddAttribute(38, CssScope);
                form.AddMarkupContent(39, "<label for=\"newRoleName\" b-ygrck6ym9s>Name</label>\r\n                ");
                form.OpenComponent<InputText>(40);
                form.AddComponentParameter(41, "id", "newRoleName");
                form.AddComponentParameter(42, "class", "form-input");
                // Value, ValueChanged and ValueExpression together make a two-way binding: each
                // edit is written back into roleModel.Name, and the expression tells EditForm
                // which model field the input belongs to.
                form.AddComponentParameter(43, "Value", roleModel.Name);
                form.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<string>(this, value => roleModel.Name = value));
                form.AddComponentParameter(45, "ValueExpression", (Expression<Func<string>>)(() => roleModel.Name));
                form.CloseComponent();
                form.CloseElement();

                form.AddMarkupContent(46, "\r\n\r\n            ");

                form.OpenElement(47, "div");
                form.AddAttribute(48, "class", "detail-box full-width");
                form.AddAttribute(49, "style", "margin-top:16px;");
                form.AddAttribute(50, CssScope);
                form.AddMarkupContent(51, "<label for=\"newRoleDescription\" b-ygrck6ym9s>Description</label>\r\n                ");
                form.OpenComponent<InputTextArea>(52);
                form.AddComponentParameter(53, "id", "newRoleDescription");
                form.AddComponentParameter(54, "class", "form-input textarea");
                form.AddComponentParameter(55, "Value", roleModel.Description);
                form.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<string>(this, value => roleModel.Description = value));
                form.AddComponentParameter(57, "ValueExpression", (Expression<Func<string>>)(() => roleModel.Description));
                form.CloseComponent();
                form.CloseElement();

                form.AddMarkupContent(58, "\r\n\r\n            ");
                form.AddMarkupContent(59, "<div class=\"action-row\" style=\"margin-top:22px;\" b-ygrck6ym9s><button type=\"submit\" class=\"save-btn\" b-ygrck6ym9s>CREATE ROLE</button></div>");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // The status element exists only while there is an error to report, so a successful
            // save leaves no leftover text behind.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "result-message");
                builder.AddAttribute(62, "role", "status");
                builder.AddAttribute(63, CssScope);
                builder.AddContent(64, Message);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void NavigateToAllRoles()
        {
            Nav.NavigateTo("/all-roles");
        }

        private async Task CreateRole()
        {
            try
            {
                var role = new Role
                {
                    Name = roleModel.Name,
                    Description = roleModel.Description,
                    Status = "Offline"
                };

                // This first save must finish before the board is built, because role.RoleId is
                // read from the saved entity and copied into the board record.
                Db.Roles.Add(role);
                await Db.SaveChangesAsync();

                // A blank role name falls back to a generated label; for example, a role saved
                // with RoleId 7 and the name "  " gets the device name "Board 7". LastSeen is set
                // to the earliest DateTime, tagged as UTC to match CreatedAt.
                var board = new BoardDevice
                {
                    RoleId = role.RoleId,
                    DeviceName = string.IsNullOrWhiteSpace(role.Name)
                        ? $"Board {role.RoleId}"
                        : role.Name,
                    CreatedAt = DateTime.UtcNow,
                    LastSeen = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc),
                    IsOnline = false
                };

                Db.BoardDevices.Add(board);
                await Db.SaveChangesAsync();

                // Navigation happens only after both saves succeed; after an exception the user
                // stays on the form with Message set.
                Nav.NavigateTo("/all-roles");
            }
            catch (Exception ex)
            {
                // Includes the inner exception's message when there is one, so an error wrapped by
                // Entity Framework shows as "Error: outer message (inner message)".
                Message = ex.InnerException == null
                    ? "Error: " + ex.Message
                    : $"Error: {ex.Message} ({ex.InnerException.Message})";
            }
        }

        /// <summary>
        /// Supplies InteractiveServer as the render mode for the class-level attribute that uses
        /// this type.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
