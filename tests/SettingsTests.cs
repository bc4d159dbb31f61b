using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvdeLia.Tests;

public class SettingsTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public SettingsTests(AppFactory factory) => _factory = factory;

    [Fact]
    public async Task Theme_and_time_mode_chosen_on_settings_are_saved_and_shown_by_the_next_page_load()
    {
        await using var ctx = PageContext.Create(_factory);
        var settings = ctx.Render<Settings>();
        // Loading ends with the Arduino CLI check; clicks before then would hit buttons that the last render replaces.
        settings.WaitForAssertion(() => Assert.Contains("arduino-cli not found", settings.Markup), TimeSpan.FromSeconds(10));

        settings.FindAll(".theme-choice-btn").Single(b => b.TextContent.Trim() == "Blue").Click();
        settings.WaitForAssertion(() => Assert.Contains("Colour scheme changed to Blue.", settings.Markup));
        settings.FindAll(".theme-choice-btn").Single(b => b.TextContent.Trim() == "UTC").Click();
        settings.WaitForAssertion(() => Assert.Contains("Time display changed to UTC.", settings.Markup));
        // The circuit's shared state changes at once, so the layout re-renders with the new class and clock.
        Assert.Equal("theme-blue", ctx.Services.GetRequiredService<AppThemeState>().CssClass);
        Assert.True(ctx.Services.GetRequiredService<TimeDisplayState>().IsUtc);

        await _factory.StartTrialAsync();
        var html = await (await WebClient.SignedInAsync(_factory)).GetStringAsync("/");
        Assert.Contains("class=\"page theme-blue\"", html);
        Assert.Contains("UTC Time", html);
    }

    [Fact]
    public async Task Core_install_output_reaches_the_log_only_through_the_renderer()
    {
        var cliDir = Path.Combine(_factory.AppDataPath, "arduino-cli");
        Directory.CreateDirectory(cliDir);
        File.Copy(Path.Combine(StandIns.StubsDir, "arduino-cli"), Path.Combine(cliDir, "arduino-cli"));
        try
        {
            await using var ctx = PageContext.Create(_factory);
            var settings = ctx.Render<Settings>();
            settings.WaitForAssertion(() => Assert.Contains("ESP32 core not installed", settings.Markup), TimeSpan.FromSeconds(10));

            // The tool's output lines arrive on another thread while the renderer is busy with this turn,
            // in which a status refresh renders the log: they must wait for the renderer, not change the log under it.
            await settings.InvokeAsync(() =>
            {
                settings.FindAll("button").Single(b => b.TextContent.Contains("Install ESP32 Core")).Click();
                Thread.Sleep(2000);
                settings.FindAll("button").Single(b => b.TextContent.Contains("Refresh Status")).Click();
                Assert.DoesNotContain("Downloading index", settings.Find("pre").TextContent);
            });
            settings.WaitForAssertion(() => Assert.Contains("Downloading index", settings.Find("pre").TextContent), TimeSpan.FromSeconds(10));
            settings.WaitForAssertion(() => Assert.Contains("ESP32 core installed.", settings.Find("pre").TextContent), TimeSpan.FromSeconds(10));
        }
        finally
        {
            Directory.Delete(cliDir, recursive: true);
        }
    }
}
