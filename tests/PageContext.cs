/*
 * Builds bUnit render contexts that take any service they do not register themselves from a new
 * scope of the application's own provider, so pages run against the real database and mail
 * services. A context can also be signed in as a seeded user. Helpers seed, look up and sign in
 * users against the factory's database. HeldDbFactory can replace the context factory in one
 * render context, so that every async context creation waits on a shared gate. A test can then
 * decide when a page's first query runs and count how many contexts were created.
 */
using System.Security.Claims;
using Bunit;
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvdeLia.Tests;

/// <summary>
/// Renders the program's pages with its own services (database, email, password reset), signed in as
/// the given user, and fills their fields.
/// </summary>
public static class PageContext
{
    public static BunitContext Create(AppFactory factory, AppUser? user = null)
    {
        var ctx = new BunitContext();
        // Services registered directly on ctx.Services take precedence. Everything else comes from
        // one new application scope, so components rendered in the same context share its scoped
        // instances, while separate contexts do not.
        ctx.Services.AddFallbackServiceProvider(factory.Services.CreateScope().ServiceProvider);
        var auth = ctx.AddAuthorization();
        // Without a user the context stays unauthenticated. With one, the NameIdentifier claim
        // carries the user's numeric id as a string.
        if (user != null)
        {
            auth.SetAuthorized(user.Username);
            auth.SetClaims(new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()));
        }
        return ctx;
    }

    public static async Task FillAsync<T>(this IRenderedComponent<T> page, params (string Selector, string Value)[] fields)
        where T : IComponent
    {
        // Fields are filled in the given order, and each one waits for a matching element before
        // its change event is raised, so an element that appears only after an earlier change is
        // still found.
        foreach (var (selector, value) in fields)
            await page.WaitForElement(selector).ChangeAsync(new ChangeEventArgs { Value = value });
    }

    public static async Task<AppUser> AddUserAsync(AppFactory factory, string username, string password)
    {
        await using var db = factory.CreateDb();
        var user = new AppUser { Username = username, Email = username + "@example.test", Role = "Admin", IsActive = true,
            PasswordHash = EvdeLia.Services.PasswordService.HashPassword(password), CreatedAt = DateTime.UtcNow };
        db.AppUsers.Add(user);
        await db.SaveChangesAsync();
        return user;
    }

    public static async Task<AppUser?> FindUserAsync(AppFactory factory, string username)
    {
        await using var db = factory.CreateDb();
        // Returns null when no user has that username. AsNoTracking keeps the result detached from
        // the short-lived context.
        return await db.AppUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Username == username);
    }

    /// <summary>
    /// Logs in through a fresh HTTP client and counts only a redirect to "/" as success. Any other
    /// Location header, or none at all, yields false.
    /// </summary>
    public static async Task<bool> SignsInAsync(AppFactory factory, string username, string password) =>
        (await WebClient.PostLoginAsync(WebClient.Create(factory), username, password)).Headers.Location?.OriginalString == "/";
}

/// <summary>
/// The program's context factory for a page, holding each context until <see cref="Open"/> is set, as a slow database
/// would, and counting the contexts made.
/// </summary>
public sealed class HeldDbFactory(IDbContextFactory<AppDbContext> inner) : IDbContextFactory<AppDbContext>
{
    /// <summary>
    /// Incremented with Interlocked because contexts may be created from more than one thread.
    /// </summary>
    private int _made;

    /// <summary>
    /// RunContinuationsAsynchronously keeps SetResult from running the waiting page's continuation
    /// inline on the test's thread.
    /// </summary>
    public TaskCompletionSource Open { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public int Made => _made;

    public static HeldDbFactory For(BunitContext ctx, AppFactory factory)
    {
        var held = new HeldDbFactory(factory.Services.GetRequiredService<IDbContextFactory<AppDbContext>>());
        // Registered only in this render context, so it overrides the fallback provider's factory
        // for pages rendered there and leaves the application's own services untouched.
        ctx.Services.AddSingleton<IDbContextFactory<AppDbContext>>(held);
        return held;
    }

    public AppDbContext CreateDbContext()
    {
        // Synchronous creation is counted but never held back.
        Interlocked.Increment(ref _made);
        return inner.CreateDbContext();
    }

    public async Task<AppDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
        // Every async creation waits here until Open completes and is counted only afterwards, so
        // a creation that is never released adds nothing to Made.
        await Open.Task;
        return CreateDbContext();
    }
}
