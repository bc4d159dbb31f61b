/*
 * Checks that the arduino-cli installer downloads from the configured address and reports why a
 * download fails. CliDownloadFactory starts the app with ArduinoCli:DownloadUrl pointed at a local
 * port where StandIns serves a temporary folder. ServeArchiveAsync writes a gzip tar into that
 * folder holding StandIns' arduino-cli file under a chosen entry name. The tests share one
 * factory, so each test first rewrites or deletes the served archive before calling
 * ArduinoCliService.
 */
using System.Formats.Tar;
using System.IO.Compression;
using EvdeLia.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace EvdeLia.Tests;

/// <summary>The program with its arduino-cli download address pointed at a local folder served over HTTP.</summary>
public class CliDownloadFactory : AppFactory
{
    public StandIns StandIns { get; } = new();
    /// <summary>
    /// A fresh temporary folder per factory, deleted recursively when the factory is disposed.
    /// </summary>
    public string ServedDir { get; } = Directory.CreateTempSubdirectory("ahap-cli-dl-").FullName;
    public int ServedPort { get; }

    /// <summary>
    /// The folder is served while the factory is constructed, before the host is built, so
    /// ConfigureWebHost can put the port into the download address.
    /// </summary>
    public CliDownloadFactory() => ServedPort = StandIns.ServeFolder(ServedDir);

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Applied after the base configuration, on the loopback address of the served folder.
        builder.UseSetting("ArduinoCli:DownloadUrl", $"http://127.0.0.1:{ServedPort}/arduino-cli.tar.gz");
    }

    /// <summary>Writes the served archive holding the named stand-in file under the given entry name.</summary>
    public async Task ServeArchiveAsync(string entryName)
    {
        // File.Create truncates any earlier archive, so each call leaves an archive with exactly
        // one entry.
        await using var file = File.Create(Path.Combine(ServedDir, "arduino-cli.tar.gz"));
        await using var gzip = new GZipStream(file, CompressionLevel.Fastest);
        // The streams are disposed in reverse order (tar writer, then gzip, then file), which
        // completes the archive and the gzip trailer before the file closes.
        await using var tar = new TarWriter(gzip);
        await tar.WriteEntryAsync(Path.Combine(StandIns.StubsDir, "arduino-cli"), entryName);
    }

    public override async ValueTask DisposeAsync()
    {
        StandIns.Dispose();
        Directory.Delete(ServedDir, recursive: true);
        await base.DisposeAsync();
    }
}

public class ArduinoCliTests : IClassFixture<CliDownloadFactory>
{
    private readonly CliDownloadFactory _factory;

    public ArduinoCliTests(CliDownloadFactory factory) => _factory = factory;

    [Fact]
    public async Task Cli_installs_from_the_configured_address_then_the_esp32_core()
    {
        // The entry sits inside a versioned folder, and the test expects 1.1.1 back from
        // GetInstalledVersionAsync.
        await _factory.ServeArchiveAsync("arduino-cli_1.1.1_Linux_64bit/arduino-cli");
        var cli = _factory.Services.GetRequiredService<ArduinoCliService>();
        var log = new List<string>();

        Assert.True(await cli.DownloadAndInstallAsync(log.Add));
        Assert.True(cli.IsInstalled);
        Assert.Equal("1.1.1", await cli.GetInstalledVersionAsync());
        // The core is confirmed absent first, so the later true can only come from
        // InstallEsp32CoreAsync.
        Assert.False(await cli.IsCoreInstalledAsync());

        await cli.InstallEsp32CoreAsync(log.Add);

        Assert.True(await cli.IsCoreInstalledAsync());
        Assert.Contains($"Downloading http://127.0.0.1:{_factory.ServedPort}/arduino-cli.tar.gz ...", log);
        Assert.Contains("ESP32 core installed.", log);
    }

    [Theory]
    [InlineData("missing", "Download failed: Response status code does not indicate success: 404")]
    [InlineData("no-cli", "The archive holds no arduino-cli.")]
    public async Task Failed_download_reports_why(string served, string expected)
    {
        // Deleting first makes the missing case answer 404; the no-cli case then writes an archive
        // whose only entry is README.md.
        File.Delete(Path.Combine(_factory.ServedDir, "arduino-cli.tar.gz"));
        if (served == "no-cli")
            await _factory.ServeArchiveAsync("README.md");
        var log = new List<string>();

        Assert.False(await _factory.Services.GetRequiredService<ArduinoCliService>().DownloadAndInstallAsync(log.Add));
        // Only the last log line is checked, and with StartsWith it may carry more text after the
        // expected prefix.
        Assert.StartsWith(expected, log.Last());
    }
}
