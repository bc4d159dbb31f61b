/*
 * Drives the dashboard page through bUnit against the real services and database from AppFactory.
 * Each test first clears all widget configs and adds a new sensor with temperature readings. It
 * then renders the page in a context from SensorRows.PageContext and uses OpenAsync to wait until
 * loading is over and rendering has gone quiet before it clicks or changes elements. Results are
 * checked in the database, in the markup, or in the arguments of recorded JS interop calls, which
 * InvocationWait waits for.
 */
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Models;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Tests;

/// <summary>
/// The /dashboard page rendered with the program's services and database; the Chart.js calls are
/// answered by bUnit (drawing is checked in a browser).
/// </summary>
public class DashboardTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public DashboardTests(AppFactory factory) => _factory = factory;

    [Theory]
    [InlineData(WidgetType.LineChart, "line")]
    [InlineData(WidgetType.BarChart, "bar")]
    [InlineData(WidgetType.Gauge, null)]
    [InlineData(WidgetType.ValueCard, null)]
    public async Task Adding_a_widget_on_a_channel_saves_it_and_shows_the_readings(string type, string? chartType)
    {
        // Readings 20.5 and 21.5 lie 60 and 30 minutes back, so 21.5 is the latest.
        var (sensor, channelId) = await SensorWithTemperaturesAsync("Add " + type, 20.5, 21.5);
        using var ctx = SensorRows.PageContext(_factory);
        // renderChart is answered with true, so the page treats the chart as drawn.
        ctx.JSInterop.Setup<bool>("ahapDashboard.renderChart", _ => true).SetResult(true);
        var page = await OpenAsync(ctx);

        await page.InvokeAsync(() => page.Find("button.btn-primary").ClickAsync(new MouseEventArgs()));
        // The three selects are taken by position: sensor, then channel, then widget type, changed
        // in that order.
        await page.InvokeAsync(() => page.FindAll("select")[0].ChangeAsync(new() { Value = sensor.SensorId.ToString() }));
        await page.InvokeAsync(() => page.FindAll("select")[1].ChangeAsync(new() { Value = channelId.ToString() }));
        await page.InvokeAsync(() => page.FindAll("select")[2].ChangeAsync(new() { Value = type }));
        await page.InvokeAsync(() => page.Find("input[placeholder='Auto from sensor name']").ChangeAsync(new() { Value = "My widget" }));
        // Gauge and value card are the types with no chart type in this test; for them the two
        // number inputs are filled with the warning threshold 21 and then the critical threshold
        // 30.
        if (chartType == null)
        {
            await page.InvokeAsync(() => page.FindAll("input[type=number]")[0].ChangeAsync(new() { Value = "21" }));
            await page.InvokeAsync(() => page.FindAll("input[type=number]")[1].ChangeAsync(new() { Value = "30" }));
        }
        await page.InvokeAsync(() => page.Find("button.btn-success").ClickAsync(new MouseEventArgs()));

        await using var db = _factory.CreateDb();
        // SingleAsync holds because SensorWithTemperaturesAsync deleted every widget config at the
        // start.
        var config = await db.DashboardWidgetConfigs.SingleAsync();
        Assert.Equal((type, channelId, "My widget"), (config.WidgetType, config.SensorChannelId, config.Title));
        if (chartType != null)
        {
            // The latest renderChart call is used, so a redraw after saving is the one checked.
            var call = page.WaitForInvocation(ctx, "ahapDashboard.renderChart");
            // Argument 1 is the chart type and argument 3 holds the reading values, oldest first.
            Assert.Equal(chartType, call.Arguments[1]);
            Assert.Equal(new[] { 20.5, 21.5 }, (double[])call.Arguments[3]!);
        }
        else
        {
            Assert.Equal((21.0, 30.0), (config.WarnThreshold, config.CriticalThreshold));
            // 21.5 is past the warning threshold and under the critical one: amber.
            page.WaitForAssertion(() => Assert.Contains("#ffc107", page.Markup));
            Assert.Contains("21.5", page.Markup);
        }
    }

    [Fact]
    public async Task Saving_a_widget_with_no_channel_adds_nothing()
    {
        var (sensor, _) = await SensorWithTemperaturesAsync("No channel", 20);
        using var ctx = SensorRows.PageContext(_factory);
        var page = await OpenAsync(ctx);

        await page.InvokeAsync(() => page.Find("button.btn-primary").ClickAsync(new MouseEventArgs()));
        await page.InvokeAsync(() => page.FindAll("select")[0].ChangeAsync(new() { Value = sensor.SensorId.ToString() }));
        var save = page.Find("button.btn-success");
        // With a sensor but no channel chosen, the save button is disabled; the click is still
        // sent, and the checks below show that no row is added and the empty-dashboard text
        // remains.
        Assert.True(save.HasAttribute("disabled"));
        await save.ClickAsync(new MouseEventArgs());

        await using var db = _factory.CreateDb();
        Assert.False(await db.DashboardWidgetConfigs.AnyAsync());
        Assert.Contains("No widgets added yet", page.Markup);
    }

    [Fact]
    public async Task Edit_reorder_and_remove_persist_across_a_reload()
    {
        var (sensor, channelId) = await SensorWithTemperaturesAsync("Layout", 20);
        await using (var db = _factory.CreateDb())
        {
            // Three value cards A, B and C with sort orders 0, 1 and 2, so they render in that
            // order.
            foreach (var (title, order) in new[] { ("A", 0), ("B", 1), ("C", 2) })
                db.DashboardWidgetConfigs.Add(new DashboardWidgetConfig
                {
                    SensorId = sensor.SensorId, SensorChannelId = channelId, WidgetType = WidgetType.ValueCard,
                    Title = title, Hours = 24, SortOrder = order, AccentColor = "#0d6efd", CreatedAtUtc = DateTime.UtcNow
                });
            await db.SaveChangesAsync();
        }
        using var ctx = SensorRows.PageContext(_factory);
        var page = await OpenAsync(ctx);

        // The first edit button belongs to A, which has the lowest sort order.
        await page.InvokeAsync(() => page.FindAll("button[title='Edit widget']")[0].ClickAsync(new MouseEventArgs()));
        await page.InvokeAsync(() => page.Find("input[placeholder='Auto from sensor name']").ChangeAsync(new() { Value = "A edited" }));
        await page.InvokeAsync(() => page.Find("button.btn-success").ClickAsync(new MouseEventArgs()));
        // Drag A's header over C's card and drop it there: B, C, A.
        await page.FindAll(".card-header[draggable]")[0].DragStartAsync(new DragEventArgs());
        await page.FindAll(".card.h-100")[2].DragOverAsync(new DragEventArgs());
        await page.FindAll(".card.h-100")[2].DropAsync(new DragEventArgs());
        // After the drop the order is B, C, A, so the first remove button removes B, leaving C and
        // then A edited.
        await page.InvokeAsync(() => page.FindAll("button[title='Remove widget']")[0].ClickAsync(new MouseEventArgs()));

        // A fresh context and render read the layout back from the database, so the check sees the
        // stored order and titles rather than state kept in the first page.
        using var reloadCtx = SensorRows.PageContext(_factory);
        var reloaded = await OpenAsync(reloadCtx);
        Assert.Equal(new[] { "C", "A edited" }, reloaded.FindAll(".card-header > span").Select(s => s.TextContent.Trim()));
    }

    [Fact]
    public async Task A_reading_captured_before_the_page_opened_but_stored_later_reaches_the_chart()
    {
        // Readings 20 and 21 lie 60 and 30 minutes back.
        var (sensor, channelId) = await SensorWithTemperaturesAsync("Late reading", 20, 21);
        await AddWidgetAsync(sensor, channelId, WidgetType.LineChart, "Chart");
        using var ctx = SensorRows.PageContext(_factory);
        ctx.JSInterop.Setup<bool>("ahapDashboard.renderChart", _ => true).SetResult(true);
        ctx.JSInterop.Setup<bool>("ahapDashboard.updateChartData", _ => true).SetResult(true);
        var page = await OpenAsync(ctx);
        // The chart has to be drawn once before a refresh can send an update to it.
        page.WaitForInvocation(ctx, "ahapDashboard.renderChart");

        // Captured ten minutes ago (after the last point, before the page loaded), stored only now.
        await SensorRows.AddReadingsAsync(_factory, sensor, "temperature", (DateTime.UtcNow.AddMinutes(-10), 22));
        await page.InvokeAsync(() => page.Find("button[title='Refresh now']").ClickAsync(new MouseEventArgs()));

        var update = page.WaitForInvocation(ctx, "ahapDashboard.updateChartData");
        // Argument 2 of updateChartData is the whole series: the late reading at minus 10 minutes
        // comes after 21 at minus 30 minutes.
        Assert.Equal(new[] { 20.0, 21, 22 }, (double[])update.Arguments[2]!);
    }

    [Fact]
    public async Task A_gauge_at_the_middle_of_its_range_points_straight_up()
    {
        // The gauge's range is the recent readings' 0 to 100; the latest is 50.
        var (sensor, channelId) = await SensorWithTemperaturesAsync("Gauge", 0, 100, 50);
        await AddWidgetAsync(sensor, channelId, WidgetType.Gauge, "Gauge");
        using var ctx = SensorRows.PageContext(_factory);
        var page = await OpenAsync(ctx);

        var needle = page.Find(".dashboard-gauge-wrap line");
        // The needle's end points are compared as text formatted with one decimal.
        Assert.Equal(("100.0", "30.0"), (needle.GetAttribute("x2"), needle.GetAttribute("y2")));
    }

    [Fact]
    public async Task Dashboard_left_during_its_first_load_refreshes_no_widget()
    {
        var (sensor, channelId) = await SensorWithTemperaturesAsync("Left early", 20);
        await AddWidgetAsync(sensor, channelId, WidgetType.ValueCard, "Card");
        using var ctx = SensorRows.PageContext(_factory);
        // The page's database contexts go through HeldDbFactory; Open is completed only after the
        // components are disposed, and Made is read at the end.
        var db = HeldDbFactory.For(ctx, _factory);
        ctx.Render<Dashboard>();

        // The page is disposed while its first load is still waiting on Open, and only then is the
        // load allowed to go on.
        await ctx.DisposeComponentsAsync();
        db.Open.SetResult();

        // Past the card's first ten-second tick: the first load's two contexts are the only ones.
        await Task.Delay(TimeSpan.FromSeconds(11.5));
        // A count above 2 would mean a widget refresh ran on a page that had already been left.
        Assert.Equal(2, db.Made);
    }

    /// <summary>A widget of the type on the sensor's channel, over the last 24 hours.</summary>
    private async Task AddWidgetAsync(Sensor sensor, int channelId, string type, string title)
    {
        await using var db = _factory.CreateDb();
        db.DashboardWidgetConfigs.Add(new DashboardWidgetConfig
        {
            SensorId = sensor.SensorId, SensorChannelId = channelId, WidgetType = type,
            Title = title, Hours = 24, AccentColor = "#0d6efd", CreatedAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
    }

    /// <summary>A new sensor whose temperature channel has the given readings, the last 30 minutes ago.</summary>
    private async Task<(Sensor Sensor, int ChannelId)> SensorWithTemperaturesAsync(string alias, params double[] values)
    {
        // Every widget config is deleted, so each test starts from an empty dashboard whatever
        // earlier tests in the shared factory added.
        await using (var db = _factory.CreateDb())
            await db.DashboardWidgetConfigs.ExecuteDeleteAsync();
        var sensor = await SensorRows.AddBme280Async(_factory, alias);
        // The readings are 30 minutes apart and the start is set so the last lands 30 minutes ago;
        // with two values they fall 60 and 30 minutes back.
        var start = DateTime.UtcNow.AddMinutes(-30 * values.Length);
        await SensorRows.AddReadingsAsync(_factory, sensor, "temperature",
            values.Select((v, i) => (start.AddMinutes(30 * i), v)).ToArray());
        // The temperature channel's id is taken from the Channels of the sensor returned by
        // AddBme280Async.
        return (sensor, sensor.Channels.Single(c => c.ChannelKey == "temperature").SensorChannelId);
    }

    private static async Task<IRenderedComponent<Dashboard>> OpenAsync(BunitContext ctx)
    {
        var page = ctx.Render<Dashboard>();
        // Waits up to 15 seconds until neither the loading text nor a spinner is left in the
        // markup.
        await page.WaitForStateAsync(() => !page.Markup.Contains("Loading dashboard") && !page.Markup.Contains("spinner-border"),
            TimeSpan.FromSeconds(15));
        // The hub connection attempt ends the page's start-up with one more render; wait it out so
        // the buttons found next keep their handlers.
        int renders;
        // Repeats until no render happens during a 500 ms pause.
        do
        {
            renders = page.RenderCount;
            await Task.Delay(500);
        }
        while (renders != page.RenderCount);
        return page;
    }
}

internal static class InvocationWait
{
    public static JSRuntimeInvocation WaitForInvocation<T>(this IRenderedComponent<T> page, BunitContext ctx, string identifier)
        where T : Microsoft.AspNetCore.Components.IComponent
    {
        // Waits up to 10 seconds for at least one call with the identifier, then returns the
        // latest one.
        page.WaitForState(() => ctx.JSInterop.Invocations[identifier].Count > 0, TimeSpan.FromSeconds(10));
        return ctx.JSInterop.Invocations[identifier][^1];
    }
}
