/*
 * Ties a DI scope to a DbContext built by that scope's context factory, so the two share one
 * lifetime. Callers obtain an instance only through CreateAsync and must dispose it
 * asynchronously.
 */
using EvdeLia.Data;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

public sealed class ScopedAppDbContext : IAsyncDisposable
{
    private readonly IServiceScope _scope;

    public AppDbContext Db { get; }

    private ScopedAppDbContext(IServiceScope scope, AppDbContext db)
    {
        _scope = scope;
        Db = db;
    }

    public static async Task<ScopedAppDbContext> CreateAsync(IServiceScopeFactory scopeFactory)
    {
        var scope = scopeFactory.CreateScope();
        var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>();
        var db = await factory.CreateDbContextAsync();
        return new ScopedAppDbContext(scope, db);
    }

    /// <summary>
    /// The context is disposed first, and only then the scope that supplied its factory.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Db.DisposeAsync();
        _scope.Dispose();
    }
}
