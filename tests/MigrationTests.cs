/*
 * Applies every migration to a freshly named, empty PostgreSQL database and checks that nothing is
 * left pending and the tables start empty. The test then migrates back to the initial state and
 * checks that no table remains; the database is always dropped at the end.
 */
using EvdeLia.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace EvdeLia.Tests;

public class MigrationTests
{
    [Fact]
    public async Task Initial_schema_applies_to_an_empty_database_and_rolls_back_to_none()
    {
        // A GUID in the database name keeps parallel or repeated runs from sharing a database.
        var connection = AppFactory.ServerConnection + $";Database=ahap_migrate_{Guid.NewGuid():N}";
        await using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(connection).Options);
        try
        {
            await db.Database.MigrateAsync();

            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            Assert.Equal(0, await db.AppUsers.CountAsync());
            Assert.Equal(0, await db.WeatherForecasts.CountAsync());

            // Down drops every table Up created.
            await db.GetService<IMigrator>().MigrateAsync(Migration.InitialDatabase);
            // The migrations history table is excluded, since the migrator keeps it after rolling
            // everything back.
            var tables = await db.Database.SqlQueryRaw<string>(
                "SELECT table_name AS \"Value\" FROM information_schema.tables WHERE table_schema = 'public' AND table_name <> '__EFMigrationsHistory'").ToListAsync();
            Assert.Empty(tables);
        }
        finally
        {
            // This runs even when an assertion fails, so no test database is left behind.
            await db.Database.EnsureDeletedAsync();
        }
    }
}
