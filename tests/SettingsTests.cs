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
}
