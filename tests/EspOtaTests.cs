/*
 * Exercises the board-facing API: fetching the sensor config with a version check, listing
 * packages, and recording an acknowledgement. AddBoardAsync creates a board with its role, a
 * sensor config at version 3 and a pending package install in one save. The tests call the
 * endpoints with the role id as the board parameter, then read the rows back through new
 * AsNoTracking contexts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Tests;

/// <summary>The board endpoints serve and record the rows the database holds (no page writes them).</summary>
public class EspOtaTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public EspOtaTests(AppFactory factory) => _factory = factory;

    [Fact]
    public async Task Board_gets_its_sensor_config_then_304_while_unchanged()
    {
        // Each test adds its own board, so rows left by other tests in the shared factory do not
        // interfere.
        var board = await AddBoardAsync();
        var client = _factory.CreateClient();

        // The board is addressed by its RoleId, not its BoardId.
        using var config = JsonDocument.Parse(await client.GetStringAsync($"/api/esp/sensor-config?board={board.RoleId}"));
        // Version 3 equals the stored ConfigVersion and gets 304; version 2 is older and gets the
        // full answer again.
        var unchanged = await client.GetAsync($"/api/esp/sensor-config?board={board.RoleId}&version=3");
        var older = await client.GetAsync($"/api/esp/sensor-config?board={board.RoleId}&version=2");

        Assert.Equal(3, config.RootElement.GetProperty("version").GetInt32());
        // Pin 4 comes from the first entry of the stored ConfigJson.
        Assert.Equal(4, config.RootElement.GetProperty("configs")[0].GetProperty("pin").GetInt32());
        Assert.Equal(HttpStatusCode.NotModified, unchanged.StatusCode);
        Assert.Equal(HttpStatusCode.OK, older.StatusCode);
    }

    [Fact]
    public async Task Board_pulls_its_packages_and_its_acknowledgement_is_recorded()
    {
        var board = await AddBoardAsync();
        var client = _factory.CreateClient();

        using var packages = JsonDocument.Parse(await client.GetStringAsync($"/api/esp/packages?board={board.RoleId}"));
        Assert.Equal("DHT sensor library", packages.RootElement.GetProperty("packages").EnumerateArray().Single().GetProperty("arduinoLibraryName").GetString());
        // Fetching the packages alone moves the install from Pending to Pushed.
        Assert.Equal("Pushed", await InstallStatusAsync(board.BoardId));

        // The acknowledgement carries the firmware version and config version 3, the version that
        // was served.
        var ack = await client.PostAsJsonAsync("/api/esp/ota/acknowledge", new { board = board.RoleId, firmwareVersion = "3.1.0", configVersion = 3 });

        ack.EnsureSuccessStatusCode();
        Assert.Equal("Acknowledged", await InstallStatusAsync(board.BoardId));
        await using var db = _factory.CreateDb();
        // A new context with AsNoTracking reads the row as the request left it.
        var config = await db.BoardSensorConfigs.AsNoTracking().SingleAsync(c => c.BoardId == board.BoardId);
        Assert.NotNull(config.AcknowledgedAtUtc);
        Assert.Equal("3.1.0", config.AcknowledgedFirmwareVersion);
    }

    private async Task<string> InstallStatusAsync(int boardId)
    {
        await using var db = _factory.CreateDb();
        // SingleAsync expects exactly one install per board, as AddBoardAsync creates.
        return (await db.BoardPackageInstalls.AsNoTracking().SingleAsync(i => i.BoardId == boardId)).Status;
    }

    private async Task<BoardDevice> AddBoardAsync()
    {
        await using var db = _factory.CreateDb();
        // Each board gets a new role; the id generated for the role is the value the endpoints
        // take as board.
        var role = new Role { Name = "Board", Status = "Online" };
        var board = new BoardDevice { Role = role, DeviceName = "Board", CreatedAt = DateTime.UtcNow, LastSeen = DateTime.UtcNow };
        db.BoardDevices.Add(board);
        db.BoardSensorConfigs.Add(new BoardSensorConfig
        {
            Board = board, ConfigJson = "[{\"no\":1,\"type\":\"DHT22\",\"pin\":4}]", ConfigVersion = 3, PushedAtUtc = DateTime.UtcNow
        });
        db.BoardPackageInstalls.Add(new BoardPackageInstall
        {
            Board = board, Status = "Pending",
            Package = new EspPackage { Name = "DHT", ArduinoLibraryName = "DHT sensor library", Version = "1.4.6", PackageType = "Library" }
        });
        // One SaveChangesAsync inserts role, board, config, package and install together, with
        // their keys set through the navigation properties.
        await db.SaveChangesAsync();
        return board;
    }
}
