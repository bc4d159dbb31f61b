using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace EvdeLia.Data
{
    /// <summary>
    /// Gives <c>dotnet ef</c> a non-production connection string only for its
    /// migration commands. Normal runtime uses Program.cs against
    /// the host Postgres DefaultConnection connection string.
    /// </summary>
    public class AppDbContextDesignTimeFactory : IDesignTimeDbContextFactory<AppDbContext>
    {
        /// <summary>
        /// Called only by dotnet ef tooling, and args are ignored. Set A_HAP_DESIGN_TIME_CONNECTION
        /// to point commands at a disposable database; when it is unset, the fallback is a local
        /// Postgres connection.
        /// </summary>
        public AppDbContext CreateDbContext(string[] args)
        {
            // Destructive dev/test commands can set this to the disposable
            // database without overriding the Postgres app connection.
            var connectionString = System.Environment
                .GetEnvironmentVariable("A_HAP_DESIGN_TIME_CONNECTION")
                ?? "Host=127.0.0.1;Port=55432;Database=ahap;Username=ahap_app;Password=design-time";

            var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
            // Npgsql, so the commands target Postgres as the runtime does.
            optionsBuilder.UseNpgsql(connectionString);

            // The caller owns the returned context and disposes it.
            return new AppDbContext(optionsBuilder.Options);
        }
    }
}
