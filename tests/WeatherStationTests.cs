/*
 * Tests the weather-station page and the forecast worker against the program's own services,
 * database and MQTT broker. The tests share one database, so each first clears the weather-station
 * flag on every sensor, then adds sensors that feed the station with readings written straight
 * into the database. Only the page test publishes real telemetry and waits for the program to
 * derive sea-level pressure from it. The page is rendered with bUnit and read once its loading
 * text disappears.
 */
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;

namespace EvdeLia.Tests;

/// <summary>
/// The /weather-station page and the forecast worker, with the program's services, database and
/// MQTT broker.
/// </summary>
public class WeatherStationTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public WeatherStationTests(AppFactory factory) => _factory = factory;

    [Fact]
    public async Task A_feeding_sensor_with_the_station_altitude_shows_sea_level_pressure_from_telemetry()
    {
        // Clears the flag on all earlier sensors, so only this one feeds the station.
        await StopAllFeedsAsync();
        var sensor = await SensorRows.AddBme280Async(_factory, "Roof BME280");
        using var ctx = SensorRows.PageContext(_factory);
        var page = await OpenAsync(ctx);

        var row = page.FindAll("tbody tr").Single(r => r.TextContent.Contains("Roof BME280"));
        // Ticking the row's checkbox makes this sensor feed the station.
        await row.QuerySelector("input.weather-feed-checkbox")!.ChangeAsync(new ChangeEventArgs { Value = true });
        var altitudeCard = page.FindAll(".card").Single(c => c.TextContent.Contains("Station Altitude"));
        await altitudeCard.QuerySelector("input")!.ChangeAsync(new ChangeEventArgs { Value = "100" });
        // The card is looked up again after the change event has re-rendered the page, instead of
        // reusing the earlier element.
        await page.FindAll(".card").Single(c => c.TextContent.Contains("Station Altitude"))
            .QuerySelector("button")!.ClickAsync(new MouseEventArgs());
        Assert.Contains("Altitude saved", page.Markup);

        // Sent as raw telemetry; the helper waits until a sea-level pressure value for this sensor
        // is stored.
        await PublishTelemetryAsync(sensor, """{"values":{"pressure":1000,"temperature":20,"humidity":50}}""");
        // InvokeAsync runs the click on the renderer's dispatcher.
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Refresh")).ClickAsync(new MouseEventArgs()));

        // 1000 hPa measured 100 m up is 1011.94 hPa at sea level.
        var pressureCard = page.FindAll(".card").Last(c => c.QuerySelector(".card-header")?.TextContent.Contains("Pressure") == true);
        // The page shows the value to one decimal place.
        Assert.Contains("1011.9 hPa", pressureCard.TextContent);
    }

    [Fact]
    public async Task Cards_show_each_sensors_current_value_its_changes_and_the_average()
    {
        await StopAllFeedsAsync();
        var now = DateTime.UtcNow;
        // Garden has 18 about 25 h ago and 20 five minutes ago. Its 24h change is therefore ▲ 2.0,
        // and the longer spans have no reading to compare against, so they show n/a.
        await FeedingSensorAsync("Garden", "temperature", (now.AddHours(-25), 18), (now.AddMinutes(-5), 20));
        // Shed has a single reading, so its 24h change is n/a. The average of 20 and 24 is 22.0.
        await FeedingSensorAsync("Shed", "temperature", (now.AddMinutes(-5), 24));
        using var ctx = SensorRows.PageContext(_factory);
        var page = await OpenAsync(ctx);

        var card = page.FindAll(".card").Single(c => c.QuerySelector(".card-header")?.TextContent.Contains("Temperature") == true);
        // Joins the trimmed text of leaf elements only, so each label and value from nested markup
        // appears once, in page order.
        var text = string.Join(" ", card.QuerySelectorAll("*").Where(e => e.ChildElementCount == 0 && e.TextContent.Trim() != "")
            .Select(e => e.TextContent.Trim()));
        Assert.Contains("Average (2 sensors) 22.0 °C", text);
        Assert.Contains("Garden 20.0 °C 24h: ▲ 2.0 3d: n/a 7d: n/a 1mo: n/a", text);
        Assert.Contains("Shed 24.0 °C 24h: n/a", text);
    }

    [Theory]
    [InlineData("rising", 0.5, 0.5, 1.5, "Pressure rising")]
    [InlineData("rising then falling", 0.5, -0.5, -1.5, "Pressure falling")]
    [InlineData("steady", 0.01, -0.01, 0, "Pressure steady")]
    public async Task The_forecast_follows_the_recent_pressure_trend(string history, double firstSlope, double lastSlope,
        double trend, string outlook)
    {
        // 72 hourly points: the first 48 hours at one slope (hPa per hour), the last 24 at another.
        var points = Enumerable.Range(0, 72)
            .Select(i => 1010 + firstSlope * Math.Min(i, 47) + lastSlope * Math.Max(i - 47, 0))
            .ToArray();
        // For example, in the rising case pressure starts at 1010 and climbs 0.5 per hour to
        // 1033.5 at hour 47, then on to 1045.5 at hour 71; the expected trend is 3 × 0.5 = 1.5
        // hPa. In the steady case it is 3 × -0.01 = -0.03, within 0.1 of 0.
        await PressureHistoryAsync(history, points);

        var result = await _factory.Services.GetRequiredService<WeatherPredictionWorker>().TriggerForecastNowAsync();

        Assert.True(result.Success, result.Message);
        await using var db = _factory.CreateDb();
        // The forecast with the highest id is the one this run just wrote.
        var forecast = await db.WeatherForecasts.OrderByDescending(f => f.WeatherForecastId).FirstAsync();
        Assert.StartsWith(outlook, forecast.OutlookText);
        Assert.Contains(forecast.OutlookText, result.Message);
        // The trend is the change over the next 3 hours at the recent rate.
        Assert.Equal(trend, forecast.PredictedPressureTrendHpa!.Value, 0.1);
        Assert.InRange(forecast.ConfidenceScore!.Value, 0.5, 1);
    }

    [Fact]
    public async Task With_too_little_history_the_page_shows_readiness_and_run_now_writes_nothing()
    {
        // Twelve hourly readings, well short of the 48 the page asks for.
        await PressureHistoryAsync("short", Enumerable.Range(0, 12).Select(i => 1010.0 + i).ToArray());
        await using (var db = _factory.CreateDb())
            await db.WeatherForecasts.ExecuteDeleteAsync();
        using var ctx = SensorRows.PageContext(_factory);
        var page = await OpenAsync(ctx);
        Assert.Contains("12 / 48 hours", page.Markup);

        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent.Contains("Run Forecast Now")).ClickAsync(new MouseEventArgs()));

        Assert.Contains("Not enough pressure history yet: 12 of 48 hourly readings collected.", page.Markup);
        await using var check = _factory.CreateDb();
        Assert.False(await check.WeatherForecasts.AnyAsync());
    }

    /// <summary>The only feeding sensor, with one sea-level pressure reading per hour up to now.</summary>
    private async Task PressureHistoryAsync(string alias, double[] hourly)
    {
        await StopAllFeedsAsync();
        // For example, 72 readings start 71 h ago, and the last one falls at the current time.
        var start = DateTime.UtcNow.AddHours(1 - hourly.Length);
        await FeedingSensorAsync(alias, SensorDerivedTelemetryService.SeaLevelPressureKey,
            hourly.Select((v, i) => (start.AddHours(i), v)).ToArray());
    }

    private async Task<Sensor> FeedingSensorAsync(string alias, string channelKey, params (DateTime, double)[] readings)
    {
        var sensor = await SensorRows.AddBme280Async(_factory, alias);
        await _factory.Services.GetRequiredService<WeatherStationService>().SetFeedsWeatherStationAsync(sensor.SensorId, true);
        await SensorRows.AddReadingsAsync(_factory, sensor, channelKey, readings);
        return sensor;
    }

    private async Task StopAllFeedsAsync()
    {
        await using var db = _factory.CreateDb();
        // Updates every config row in one statement without loading them.
        await db.SensorDerivedConfigs.ExecuteUpdateAsync(s => s.SetProperty(c => c.FeedsWeatherStation, false));
    }

    private async Task PublishTelemetryAsync(Sensor sensor, string payload)
    {
        using var client = new MqttClientFactory().CreateMqttClient();
        await client.ConnectAsync(_factory.MqttOptions("weather-test"));
        await client.PublishStringAsync($"ahap/board/{sensor.Board!.RoleId}/telemetry", payload);
        await client.DisconnectAsync();

        await using var db = _factory.CreateDb();
        // Polls up to 50 times at 200 ms, about 10 s, for the derived sea-level value. If none
        // arrives, it goes on without failing.
        for (var i = 0; i < 50 && !await db.SensorReadingValues.AnyAsync(v =>
                 v.SensorChannel!.SensorId == sensor.SensorId && v.SensorChannel.ChannelKey == SensorDerivedTelemetryService.SeaLevelPressureKey); i++)
            await Task.Delay(200);
    }

    private static async Task<IRenderedComponent<WeatherStation>> OpenAsync(BunitContext ctx)
    {
        var page = ctx.Render<WeatherStation>();
        // Waits up to 15 s for the loading text to disappear.
        await page.WaitForStateAsync(() => !page.Markup.Contains("Loading..."), TimeSpan.FromSeconds(15));
        return page;
    }
}
