/*
 * Tests that the home page licence gate follows the stored licence row. SetLicenseStateAsync
 * empties LicenseStates and, for every state except "none", writes a single row describing that
 * state. A signed-in client then fetches pages, and the test checks both the rendered markers and
 * ILicenseService's verdict.
 */
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvdeLia.Tests;

public class LicenseGateTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public LicenseGateTests(AppFactory factory) => _factory = factory;

    /// <summary>
    /// Each state name maps to whether the gate should let the home page through; only an activated
    /// licence or a running trial opens it.
    /// </summary>
    public static TheoryData<string, bool> States => new()
    {
        { "none", false },
        { "not-started", false },
        { "trial-active", true },
        { "trial-expired", false },
        { "activated", true }
    };

    [Theory]
    [MemberData(nameof(States))]
    public async Task Home_page_opens_only_while_activated_or_in_trial(string state, bool opens)
    {
        await SetLicenseStateAsync(state);
        var client = await WebClient.SignedInAsync(_factory);

        var html = await client.GetStringAsync("/");

        // The gate message and the normal home content are exclusive: exactly one of them must
        // appear.
        Assert.Equal(!opens, html.Contains("License required"));
        Assert.Equal(opens, html.Contains("Recent Roles"));
        // The service's own check must agree with what the page showed.
        Assert.Equal(opens, await _factory.Services.GetRequiredService<ILicenseService>().IsLicensedOrTrialActiveAsync());
    }

    [Fact]
    public async Task About_page_is_exempt_from_the_gate()
    {
        await SetLicenseStateAsync("trial-expired");
        var client = await WebClient.SignedInAsync(_factory);

        var html = await client.GetStringAsync("/about");

        Assert.DoesNotContain("License required", html);
        Assert.Contains("Trial expired", html);
    }

    private async Task SetLicenseStateAsync(string state)
    {
        await using var db = _factory.CreateDb();
        // Clearing the table first means each test sees only the row it writes.
        await db.LicenseStates.ExecuteDeleteAsync();
        if (state == "none")
            return;

        var now = DateTime.UtcNow;
        // Trials span seven days, starting three days ago and ending in four; an expired trial
        // ended a day ago, and a trial that has not started has no dates at all.
        db.LicenseStates.Add(new LicenseState
        {
            InstallationId = Guid.NewGuid().ToString("N"),
            IsActivated = state == "activated",
            TrialStartedAtUtc = state == "not-started" ? null : now.AddDays(-3),
            TrialExpiresAtUtc = state switch { "not-started" => null, "trial-expired" => now.AddDays(-1), _ => now.AddDays(4) },
            UpdatedAtUtc = now
        });
        await db.SaveChangesAsync();
    }
}
