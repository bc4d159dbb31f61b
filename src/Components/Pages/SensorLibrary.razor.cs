/*
 * Lists every sensor type in the database, grouped into one table per category, and opens the
 * add-sensor page for the type the user clicks. OnInitializedAsync loads the types with their
 * channels through a short-lived context from the factory and then clears isLoading. The render
 * method shows either a loading line, an empty notice, or the grouped tables. Each row's click
 * handler captures that row's SensorTypeId and navigates to /sensors/add with it in the query
 * string. The page requires an authorized user and uses interactive server rendering.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using EvdeLia.Services;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages
{
    partial class SensorLibrary
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Sensor Library");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n\n");
            __builder.AddMarkupContent(4, "<h1>Sensor Library</h1>\n\n");
            __builder.AddMarkupContent(5, "<p>Built-in raw ESP telemetry presets available for A-HAPv2. Click a sensor to add it. Server-side calculated values are configured on each sensor after adding it.</p>");

            // isLoading starts true, and the first render can happen before the query finishes, so
            // that render shows the loading line.
            if (isLoading)
            {

                __builder.AddMarkupContent(6, "<p>Loading sensor library...</p>");

            }
            else if (!sensorTypes.Any())
            {

                // Reached only after loading finishes, when the query returned no rows.
                __builder.AddMarkupContent(7, "<p>No sensor presets found.</p>");

            }
            else
            {
                // Grouping and ordering happen again here, so the headings and rows stay sorted
                // even though the query already sorted them. Example: categories "Air" and "Power"
                // produce the "Air" heading and table first.
                foreach (var group in sensorTypes.GroupBy(s => s.Category).OrderBy(g => g.Key))
                {

                    __builder.OpenElement(8, "h2");
                    __builder.AddContent(9, group.Key);
                    __builder.CloseElement();

                    __builder.OpenElement(10, "table");
                    __builder.AddAttribute(11, "class", "table table-hover sensor-library-table");
                    __builder.AddMarkupContent(12, "<thead><tr><th>Sensor</th>\n                    <th>Description</th>\n                    <th>Default Poll</th>\n                    <th>Channels</th></tr></thead>\n            ");
                    __builder.OpenElement(13, "tbody");

                    foreach (var sensor in group.OrderBy(s => s.Name))
                    {

                        __builder.OpenElement(14, "tr");
                        __builder.AddAttribute(15, "class", "sensor-library-row");
                        // foreach gives each iteration its own sensor variable, so every row's
                        // lambda navigates with that row's SensorTypeId.
                        __builder.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                        () => GoToAddSensor(sensor.SensorTypeId)
                            ));
                        __builder.AddAttribute(17, "style", "cursor:pointer;");
                        __builder.AddAttribute(18, "title", "Click to add this sensor");

                        __builder.OpenElement(19, "td");

                        __builder.OpenElement(20, "strong");
                        __builder.AddContent(21, sensor.Name);
                        __builder.CloseElement();

                        __builder.AddMarkupContent(22, "\n                            <br>\n                            ");
                        __builder.AddMarkupContent(23, "<small class=\"text-muted\"><span class=\"bi bi-plus-circle\"></span> Click to add</small>");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(24, "\n                        ");

                        __builder.OpenElement(25, "td");
                        __builder.AddContent(26, sensor.Description);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(27, "\n                        ");

                        __builder.OpenElement(28, "td");
                        // Written as the number followed by " sec", so 30 shows as "30 sec".
                        __builder.AddContent(29, sensor.DefaultPollSeconds);
                        __builder.AddContent(30, " sec");
                        __builder.CloseElement();

                        __builder.AddMarkupContent(31, "\n                        ");

                        __builder.OpenElement(32, "td");

                        // A type with no channels shows a "User-defined channels" note instead of
                        // an empty list.
                        if (sensor.Channels.Any())
                        {

                            __builder.OpenElement(33, "ul");

                            // Channels are ordered by SortOrder; ties keep their loaded order
                            // because LINQ OrderBy is stable.
                            foreach (var channel in sensor.Channels.OrderBy(c => c.SortOrder))
                            {

                                __builder.OpenElement(34, "li");

                                __builder.OpenElement(35, "strong");
                                __builder.AddContent(36, channel.DisplayName);
                                __builder.CloseElement();

                                __builder.AddMarkupContent(37, "\n                                            — ESP telemetry name: ");

                                __builder.OpenElement(38, "code");
                                __builder.AddContent(39, channel.ChannelKey);
                                __builder.CloseElement();

                                __builder.AddMarkupContent(40, "\n                                            - ");
                                __builder.AddContent(41, channel.DataType);

                                // The unit is appended after " / " only when it is not blank, so a
                                // channel without a unit shows just its data type.
                                if (!string.IsNullOrWhiteSpace(channel.Unit))
                                {

                                    __builder.OpenElement(42, "span");
                                    __builder.AddContent(43, " / ");
                                    __builder.AddContent(44, channel.Unit);
                                    __builder.CloseElement();
                                }

                                __builder.CloseElement();
                            }

                            __builder.CloseElement();

                        }
                        else
                        {

                            // This plain span takes the place of the channel list in the same
                            // table cell.
                            __builder.AddMarkupContent(45, "<span>User-defined channels</span>");
                        }

                        __builder.CloseElement();

                        __builder.CloseElement();
                    }

                    __builder.CloseElement();

                    __builder.CloseElement();
                }

            }
        }
    }
}

namespace EvdeLia.Components.Pages
{
    #pragma warning disable 1591

    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute]
    [Microsoft.AspNetCore.Components.RouteAttribute("/sensor-library")]
    [SensorLibrary.__PrivateComponentRenderModeAttribute]
    public partial class SensorLibrary : Microsoft.AspNetCore.Components.ComponentBase
    {
        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        private IDbContextFactory<AppDbContext> DbFactory { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so Any() and GroupBy can run before or without
        /// loaded data.
        /// </summary>
        private List<SensorType> sensorTypes = new();
        private bool isLoading = true;

        /// <summary>
        /// Each page instance creates its own context, and await using disposes it even if the
        /// query throws. If the query throws, isLoading is never cleared.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            // Include loads each type's channels in the same query, so the render loops read
            // sensor.Channels without going back to the database.
            sensorTypes = await db.SensorTypes
                .Include(s => s.Channels)
                .OrderBy(s => s.Category)
                .ThenBy(s => s.Name)
                .ToListAsync();

            // Cleared only after the list is assigned, so the empty notice appears only when the
            // query really returned nothing.
            isLoading = false;
        }

        private void GoToAddSensor(int sensorTypeId)
        {
            // An int id needs no URL encoding; id 7 navigates to /sensors/add?sensorTypeId=7.
            Navigation.NavigateTo($"/sensors/add?sensorTypeId={sensorTypeId}");
        }

        /// <summary>
        /// Supplies InteractiveServer as the render mode through the attribute on the class, which
        /// lets the row click handlers run over the server connection.
        /// </summary>
        private sealed class __PrivateComponentRenderModeAttribute : global::Microsoft.AspNetCore.Components.RenderModeAttribute
        {
            private static global::Microsoft.AspNetCore.Components.IComponentRenderMode ModeImpl { get; } = global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
            public override global::Microsoft.AspNetCore.Components.IComponentRenderMode Mode => ModeImpl;
        }
    }
}
#pragma warning restore 1591
