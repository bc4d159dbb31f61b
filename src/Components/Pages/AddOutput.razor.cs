/*
 * Renders a form that adds one output (name, GPIO pin, type and active-low flag) to the role named
 * in the route and stores it as a RoleOutput row. On initialization it finds the role's next free
 * output number, shows it, and stamps it on the pending Output; SaveOutput computes the number
 * again just before inserting, so the stored value reflects the rows present at save time. The
 * inputs bind straight to the Output field's properties through change binders. IsSaving blocks
 * repeated submits and drives the save button's label and disabled state, and both a successful
 * save and cancelling return to the role's manage page.
 */
using System.Globalization;
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages
{
    /// <summary>
    /// The int constraint on roleId means a non-numeric route segment does not match this page at
    /// all.
    /// </summary>
    [Authorize]
    [Route("/add-output/{roleId:int}")]
    [AddOutput.InteractiveServerMode]
    public class AddOutput : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to every element built here and also written literally
        /// into the markup strings, so the isolated stylesheet matches only this page; the literal
        /// copies must change together with this value.
        /// </summary>
        private const string CssScope = "b-bl4tz6la6h";

        /// <summary>
        /// Filled from the route segment; it filters the outputs that are counted, is stamped onto
        /// the new row, and builds the back-link URL.
        /// </summary>
        [Parameter]
        public int RoleId { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private AppDbContext Db { get; set; } = default!;

        /// <summary>
        /// The same entity the form edits is the one passed to Db.RoleOutputs.Add, so there is no
        /// separate view model to copy from.
        /// </summary>
        private RoleOutput Output = new();
        /// <summary>
        /// True only between passing validation and finishing the save.
        /// </summary>
        private bool IsSaving;
        /// <summary>
        /// Used only for display; it reads 1 until OnInitializedAsync replaces it with the computed
        /// value.
        /// </summary>
        private int NextOutputNo = 1;
        private string Message = string.Empty;

        /// <summary>
        /// Sequence numbers rise through the method and must stay fixed and unique so the renderer
        /// can match elements between renders, including the message block that appears only on
        /// some renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Add Output")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "add-output-page");
            builder.AddAttribute(6, CssScope);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "add-output-card");
            builder.AddAttribute(9, CssScope);

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "header");
            builder.AddAttribute(12, CssScope);

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, CssScope);

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "breadcrumb");
            builder.AddAttribute(17, CssScope);

            builder.OpenElement(18, "a");
            builder.AddAttribute(19, "href", $"/manage-role/{RoleId}");
            builder.AddEventPreventDefaultAttribute(20, "onclick", true);
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(22, CssScope);
            builder.AddContent(23, "Back to Role");
            builder.CloseElement();

            builder.AddMarkupContent(24, "\n                    ");
            builder.AddMarkupContent(25, "<span class=\"sep\" b-bl4tz6la6h>›</span>\n                    ");
            builder.AddMarkupContent(26, "<span b-bl4tz6la6h>Add Output</span>");
            builder.CloseElement();

            builder.AddMarkupContent(27, "\n\n                ");
            builder.AddMarkupContent(28, "<h1 b-bl4tz6la6h>ADD NEW OUTPUT</h1>\n                ");
            builder.AddMarkupContent(29, "<p class=\"subtitle\" b-bl4tz6la6h>Create a new output for this role</p>");
            builder.CloseElement();

            builder.AddMarkupContent(30, "\n\n            ");

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "back-btn");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(34, CssScope);
            builder.AddContent(35, "CANCEL");
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "message");
                builder.AddAttribute(38, CssScope);
                builder.AddContent(39, Message);
                builder.CloseElement();
            }

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "details-grid");
            builder.AddAttribute(42, CssScope);

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "detail-box");
            builder.AddAttribute(45, CssScope);
            builder.AddMarkupContent(46, "<label b-bl4tz6la6h>Output No</label>\n                ");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "detail-value");
            builder.AddAttribute(49, CssScope);
            builder.AddContent(50, NextOutputNo);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(51, "\n\n            ");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "detail-box");
            builder.AddAttribute(54, CssScope);
            builder.AddMarkupContent(55, "<label b-bl4tz6la6h>Name</label>\n                ");
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "class", "form-input");
            // Binding on change updates Output.Name when the browser fires change, usually on blur
            // or Enter, rather than on every keystroke.
            builder.AddAttribute(58, "value", BindConverter.FormatValue(Output.Name));
            builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Output.Name = value, Output.Name));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(60, CssScope);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(61, "\n\n            ");

            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "detail-box");
            builder.AddAttribute(64, CssScope);
            builder.AddMarkupContent(65, "<label b-bl4tz6la6h>GPIO Pin</label>\n                ");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "type", "number");
            builder.AddAttribute(68, "class", "form-input");
            // Formatting and parsing use the invariant culture, so the numeric value is read the
            // same way whatever the server's culture is.
            builder.AddAttribute(69, "value", BindConverter.FormatValue(Output.GpioPin, CultureInfo.InvariantCulture));
            builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => Output.GpioPin = value, Output.GpioPin, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(71, CssScope);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(72, "\n\n            ");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "detail-box");
            builder.AddAttribute(75, CssScope);
            builder.AddMarkupContent(76, "<label b-bl4tz6la6h>Type</label>\n                ");
            builder.OpenElement(77, "select");
            builder.AddAttribute(78, "class", "form-select");
            // The select shows the option whose value equals Output.Type, and choosing an option
            // stores that option's literal value string in Type.
            builder.AddAttribute(79, "value", BindConverter.FormatValue(Output.Type));
            builder.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Output.Type = value, Output.Type));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(81, CssScope);

            builder.OpenElement(82, "option");
            builder.AddAttribute(83, "value", "Relay");
            builder.AddAttribute(84, CssScope);
            builder.AddContent(85, "Relay");
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n                    ");

            builder.OpenElement(87, "option");
            builder.AddAttribute(88, "value", "PWM");
            builder.AddAttribute(89, CssScope);
            builder.AddContent(90, "PWM");
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n                    ");

            builder.OpenElement(92, "option");
            builder.AddAttribute(93, "value", "Sensor");
            builder.AddAttribute(94, CssScope);
            builder.AddContent(95, "Sensor");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(96, "\n\n            ");

            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "detail-box full-width");
            builder.AddAttribute(99, CssScope);
            builder.OpenElement(100, "label");
            builder.AddAttribute(101, "class", "checkbox-label");
            builder.AddAttribute(102, CssScope);
            builder.OpenElement(103, "input");
            builder.AddAttribute(104, "type", "checkbox");
            // A checkbox binds through its checked attribute instead of value, which is why the
            // attribute name given for updates differs from the other inputs.
            builder.AddAttribute(105, "checked", BindConverter.FormatValue(Output.IsActiveLow));
            builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => Output.IsActiveLow = value, Output.IsActiveLow));
            builder.SetUpdatesAttributeName("checked");
            builder.AddAttribute(107, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n                    Active Low (inverted signal)\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n                ");
            builder.AddMarkupContent(110, "<div class=\"hint-text\" b-bl4tz6la6h>\n                    Enable for relay modules (LOW = on). Disable for onboard LEDs and active-high devices (HIGH = on).\n                </div>");
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(111, "\n\n        ");

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "action-row");
            builder.AddAttribute(114, CssScope);

            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "class", "save-btn");
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveOutput));
            // Disables the button while a save is in flight. SaveOutput drops a second click that
            // arrives before this render has reached the browser.
            builder.AddAttribute(118, "disabled", IsSaving);
            builder.AddAttribute(119, CssScope);
            // The label is chosen in the same render as the disabled flag, so the text and the
            // disabled state always change together.
            builder.AddContent(120, IsSaving ? "SAVING..." : "CREATE OUTPUT");
            builder.CloseElement();

            builder.AddMarkupContent(121, "\n\n            ");

            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "delete-cancel-btn");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(125, CssScope);
            builder.AddMarkupContent(126, "\n                CANCEL\n            ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Runs after RoleId has been set from the route, so the count query and the RoleId stamped
        /// on Output both use the requested role.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Output.RoleId = RoleId;
            NextOutputNo = await GetNextOutputNoAsync();
            Output.LocalOutputNo = NextOutputNo;
        }

        private async Task SaveOutput()
        {
            // Checked first so that a repeated click returns before it can set a validation
            // message or touch the database.
            if (IsSaving)
                return;

            // A name made only of whitespace counts as missing; nothing is saved and IsSaving
            // stays false, so the user can correct the name and try again.
            if (string.IsNullOrWhiteSpace(Output.Name))
            {
                Message = "Output name is required.";
                return;
            }

            IsSaving = true;
            Message = string.Empty;

            // The number is computed again here instead of reusing the value from initialization;
            // for example, if the page loaded when only output 1 existed and showed 2, but output
            // 2 was saved in the meantime, this save receives 3.
            Output.RoleId = RoleId;
            Output.LocalOutputNo = await GetNextOutputNoAsync();

            Db.RoleOutputs.Add(Output);
            await Db.SaveChangesAsync();

            // Cleared before leaving the page, so the component does not stay in the saving state.
            IsSaving = false;
            Nav.NavigateTo($"/manage-role/{RoleId}");
        }

        /// <summary>
        /// Returns the smallest positive number not yet used by this role's outputs, filling gaps:
        /// used numbers 1, 2 and 4 give 3, and a role with no outputs gets 1.
        /// </summary>
        private async Task<int> GetNextOutputNoAsync()
        {
            // AsNoTracking keeps these read-only rows out of the change tracker of the same
            // context that later inserts Output.
            var usedOutputNos = await Db.RoleOutputs
                .AsNoTracking()
                .Where(o => o.RoleId == RoleId)
                .Select(o => o.LocalOutputNo)
                .ToListAsync();

            // Zero and negative numbers are left out of the gap search and treated as unnumbered.
            var usedPositiveOutputNos = usedOutputNos
                .Where(n => n > 0)
                .ToHashSet();

            var nextOutputNo = 1;
            while (usedPositiveOutputNos.Contains(nextOutputNo))
                nextOutputNo++;

            // Applies when the role has outputs but none with a positive number: the next number
            // becomes the row count plus one, so three rows all numbered 0 give 4 instead of 1.
            if (usedPositiveOutputNos.Count == 0 && usedOutputNos.Any(n => n <= 0))
            {
                nextOutputNo = await Db.RoleOutputs
                    .AsNoTracking()
                    .CountAsync(o => o.RoleId == RoleId) + 1;
            }

            return nextOutputNo;
        }

        /// <summary>
        /// Used by the breadcrumb link and both cancel buttons, and it leaves without saving
        /// anything.
        /// </summary>
        private void GoBack()
        {
            Nav.NavigateTo($"/manage-role/{RoleId}");
        }

        /// <summary>
        /// Supplies InteractiveServer as the render mode for the class-level attribute, so the
        /// click and change handlers run on the server.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
