/*
 * Drives sign-in over HTTP against the shared AppFactory host. Each test gets a cookie-holding
 * client from WebClient, posts to /login or /logout, and reads the redirect Location instead of
 * following it. The lockout test seeds its own account in the database first, so its failed
 * attempts never lock the admin account that the other tests sign in with.
 */
using System.Net;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Tests;

public class SignInTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public SignInTests(AppFactory factory) => _factory = factory;

    [Fact]
    public async Task Admin_signs_in_with_the_configured_password_and_logout_returns_to_login()
    {
        // The client is signed in with the configured admin password, so the logout below ends a
        // live session.
        var client = await WebClient.SignedInAsync(_factory);

        var logout = await client.PostAsync("/logout", null);
        Assert.Equal("/login", logout.Headers.Location?.OriginalString);

        // Signed out, a page sends the user back to the sign-in form.
        var page = await client.GetAsync("/");
        Assert.StartsWith("/login", page.Headers.Location?.PathAndQuery);
    }

    [Fact]
    public async Task An_unknown_page_address_shows_the_NotFound_page_while_the_API_keeps_its_own_answer()
    {
        var client = await WebClient.SignedInAsync(_factory);

        var page = await client.GetAsync("/no-such-page");
        Assert.Equal(HttpStatusCode.NotFound, page.StatusCode);
        Assert.Contains("Go to Home", await page.Content.ReadAsStringAsync());

        // This is a fresh client with no cookie: the API answers 401 with an empty body, not the
        // NotFound page or a login redirect.
        var api = await WebClient.Create(_factory).GetAsync("/api/mobile/roles");
        Assert.Equal(HttpStatusCode.Unauthorized, api.StatusCode);
        Assert.Empty(await api.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Wrong_password_comes_back_to_login_with_error()
    {
        var response = await WebClient.PostLoginAsync(WebClient.Create(_factory), "admin", "not-the-password");
        Assert.Equal("/login?error=invalid", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Five_failures_lock_the_account_even_for_the_right_password()
    {
        await using (var db = _factory.CreateDb())
        {
            db.AppUsers.Add(new AppUser { Username = "lockme", Email = "lockme@example.test", Role = "Admin", IsActive = true,
                PasswordHash = EvdeLia.Services.PasswordService.HashPassword("Right-Pass-1"), CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        var client = WebClient.Create(_factory);
        // Five wrong attempts use the username. The sixth uses the email with the right password
        // and is still refused, so the lock belongs to the account whichever identifier is given.
        for (var i = 0; i < 5; i++)
            await WebClient.PostLoginAsync(client, "lockme", "wrong");

        var response = await WebClient.PostLoginAsync(client, "lockme@example.test", "Right-Pass-1");
        Assert.Equal("/login?error=invalid", response.Headers.Location?.OriginalString);

        await using var check = _factory.CreateDb();
        var user = await check.AppUsers.SingleAsync(u => u.Username == "lockme");
        // The lockout end lies more than 14 minutes ahead, so the lock lasts at least that long
        // after the fifth failure.
        Assert.True(user.LockoutEndUtc > DateTime.UtcNow.AddMinutes(14));
    }
}
