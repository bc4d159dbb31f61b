/*
 * Tests the About page's licence display and its activate and release actions against a licence
 * server that refuses every key. RefusingLicenseServerFactory starts that server and points both
 * licence URLs at it. SetLicenseRowAsync replaces the single licence row before each case. The
 * page is then checked both as fetched HTML and as a bUnit component that the test clicks through.
 */
using System.Text.RegularExpressions;
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvdeLia.Tests;

/// <summary>The program with its licence server settings pointed at the refusing stand-in in stubs/.</summary>
public class RefusingLicenseServerFactory : AppFactory
{
    /// <summary>
    /// Disposed only after the host, so the licence server outlives any request still in flight.
    /// </summary>
    private readonly StandIns _standIns = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // The server starts while the host is being configured, so its port is known before the
        // two URLs are set.
        var port = _standIns.StartLicenseServer();
        builder.UseSetting("LicenseServer:ActivationUrl", $"http://127.0.0.1:{port}/api/license/activate");
        builder.UseSetting("LicenseServer:ReleaseUrl", $"http://127.0.0.1:{port}/api/license/release");
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        _standIns.Dispose();
    }
}

public class LicenseTests : IClassFixture<RefusingLicenseServerFactory>
{
    private readonly RefusingLicenseServerFactory _factory;

    public LicenseTests(RefusingLicenseServerFactory factory) => _factory = factory;

    /// <summary>
    /// Columns: activated, days until the trial expires, the expected status, and the expected days
    /// text. The shown days round up: 2.1 days left shows 3, and an expiry 0.01 days ago shows 0.
    /// </summary>
    public static TheoryData<bool, double?, string, string> Rows => new()
    {
        { true, 4, "Activated", "Activated" },
        { false, null, "Trial not started", "Not started" },
        { false, 2.1, "Trial active", "3" },
        { false, -0.01, "Trial expired", "0" }
    };

    [Theory]
    [MemberData(nameof(Rows))]
    public async Task About_shows_the_status_and_trial_days_of_the_licence_row(bool activated, double? expiresInDays, string status, string days)
    {
        await SetLicenseRowAsync(activated, expiresInDays);
        var client = await WebClient.SignedInAsync(_factory);

        var html = await client.GetStringAsync("/about");

        Assert.Equal(status, InfoValue(html, "License Status"));
        Assert.Equal(days, InfoValue(html, "Trial Days Remaining"));
    }

    [Theory]
    [InlineData(false, "Activate License", "Please enter a license key first.", "is not valid for product A-HAP")]
    [InlineData(true, "Release License From This Machine", "Please enter the current license key", "nothing to release")]
    public async Task About_refuses_an_empty_key_and_shows_the_licence_servers_refusal(bool activated, string button, string emptyKeyMessage, string refusal)
    {
        // Four days remain, so the unactivated case reads as an active trial.
        await SetLicenseRowAsync(activated, 4);
        await using var ctx = PageContext.Create(_factory);
        var about = ctx.Render<About>();
        // Waits for the page to load the licence row before clicking, so the click acts on the
        // loaded state.
        about.WaitForAssertion(() => Assert.Contains(activated ? "Activated" : "Trial active", about.Find("h3").TextContent));

        // A click with no key must stop at the page's own message and never reach the server.
        about.FindAll("button").Single(b => b.TextContent.Trim() == button).Click();
        about.WaitForAssertion(() => Assert.StartsWith(emptyKeyMessage, about.Find(".activation-message").TextContent));

        // The key is padded with spaces; the refusal must quote it trimmed as 'KEY-1234'.
        about.Find("#licenseKeyInput").Input(" KEY-1234 ");
        about.FindAll("button").Single(b => b.TextContent.Trim() == button).Click();
        about.WaitForAssertion(() => Assert.Contains(refusal, about.Find(".activation-message").TextContent));
        Assert.Contains("'KEY-1234'", about.Find(".activation-message").TextContent);

        await using var db = _factory.CreateDb();
        // A refused request leaves the stored activation flag unchanged.
        Assert.Equal(activated, (await db.LicenseStates.SingleAsync()).IsActivated);
    }

    /// <summary>
    /// Reads the text inside the div that follows a label with the given text, with surrounding
    /// whitespace trimmed.
    /// </summary>
    private static string InfoValue(string html, string label) =>
        Regex.Match(html, $@"<label[^>]*>{label}</label>\s*<div[^>]*>\s*([^<]*?)\s*</div>").Groups[1].Value;

    /// <summary>
    /// The trial start is set seven days before expiry, and a null expiresInDays leaves both dates
    /// empty.
    /// </summary>
    private async Task SetLicenseRowAsync(bool activated, double? expiresInDays)
    {
        await using var db = _factory.CreateDb();
        await db.LicenseStates.ExecuteDeleteAsync();
        var now = DateTime.UtcNow;
        db.LicenseStates.Add(new LicenseState
        {
            InstallationId = Guid.NewGuid().ToString("N"),
            IsActivated = activated,
            TrialStartedAtUtc = expiresInDays.HasValue ? now.AddDays(expiresInDays.Value - 7) : null,
            TrialExpiresAtUtc = expiresInDays.HasValue ? now.AddDays(expiresInDays.Value) : null,
            UpdatedAtUtc = now
        });
        await db.SaveChangesAsync();
    }
}
