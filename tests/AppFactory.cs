using EvdeLia.Data;
using EvdeLia.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MQTTnet;

namespace EvdeLia.Tests;

/// <summary>
/// Starts the real program against its own new PostgreSQL database and temporary data folder;
/// both are removed when the factory is disposed.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public const string AdminPassword = "Admin-Test-Pass1";

    internal static readonly string ServerConnection =
        Environment.GetEnvironmentVariable("AHAP_TEST_CONNECTION") ?? "Host=127.0.0.1;Port=5432;Username=ahap;Password=ahap";

    public string ConnectionString { get; } = ServerConnection + $";Database=ahap_test_{Guid.NewGuid():N}";

    /// <summary>A free port for this instance's embedded MQTT broker.</summary>
    public int MqttPort { get; } = FreePort();

    public string AppDataPath { get; } = Path.Combine(Path.GetTempPath(), "ahap-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>Options of an MQTT client that signs in to this instance's broker with the board key, as a board does.</summary>
    public MqttClientOptions MqttOptions(string clientId) => new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", MqttPort)
        .WithClientId(clientId).WithCredentials(BoardKeyService.UserName, Services.GetRequiredService<BoardKeyService>().Key).Build();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", ConnectionString);
        builder.UseSetting("Admin:InitialPassword", AdminPassword);
        builder.UseSetting("MediaStorage:AppDataPath", AppDataPath);
        builder.UseSetting("MediaStorage:MediaRootPath", Path.Combine(AppDataPath, "media"));
        builder.UseSetting("Mqtt:Port", MqttPort.ToString());
    }

    private static int _lastPort = 20000 + Random.Shared.Next(10000);

    /// <summary>
    /// A port free on every interface, below the kernel's ephemeral range and never handed out twice in a run,
    /// so no other listener of the run or outgoing connection takes it before its user binds it.
    /// </summary>
    internal static int FreePort()
    {
        while (true)
        {
            var port = Interlocked.Increment(ref _lastPort);
            try
            {
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
        }
    }

    /// <summary>
    /// Replaces the licence row with a running trial, as tries and tests begin behind the licence check, or with
    /// one that expired yesterday.
    /// </summary>
    public async Task StartTrialAsync(bool active = true)
    {
        await using var db = CreateDb();
        // In one transaction, so a licence check running meanwhile (an output publish) never finds no row and adds
        // one without a trial, which as the lowest id would win over the trial added here.
        await using var transaction = await db.Database.BeginTransactionAsync();
        await db.LicenseStates.ExecuteDeleteAsync();
        db.LicenseStates.Add(new EvdeLia.Models.LicenseState
        {
            InstallationId = Guid.NewGuid().ToString("N"), TrialStartedAtUtc = DateTime.UtcNow.AddDays(-1),
            TrialExpiresAtUtc = DateTime.UtcNow.AddDays(active ? 6 : -1), UpdatedAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    public AppDbContext CreateDb() => Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();

    public override async ValueTask DisposeAsync()
    {
        // The program's own Run stops the host when the application stops, and the factory stops it as well:
        // the program's stop ends first, so the hosted services are never stopped twice at once.
        var lifetime = Services.GetRequiredService<IHostApplicationLifetime>();
        var stopped = new TaskCompletionSource();
        using (lifetime.ApplicationStopped.Register(() => stopped.TrySetResult()))
        {
            lifetime.StopApplication();
            await stopped.Task;
        }
        await base.DisposeAsync();
        await using (var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(ConnectionString).Options))
        {
            await db.Database.EnsureDeletedAsync();
        }
        if (Directory.Exists(AppDataPath))
            Directory.Delete(AppDataPath, recursive: true);
    }
}
