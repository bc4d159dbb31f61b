/*
 * Runs an MQTT broker inside the host and connects its own loopback client to that broker. The
 * loopback client turns board heartbeat, telemetry and status messages into database updates,
 * rule-evaluation work and SignalR notifications. It also publishes each board's desired GPIO
 * levels as retained messages. StartAsync must run before anything is published, because _server
 * and _internalClient stay null until then and every publish path returns early without a
 * connected client. Each message handler opens its own DI scope, so database contexts are never
 * shared between handlers.
 */
using EvdeLia.Controllers;
using EvdeLia.Data;
using EvdeLia.Hubs;
using EvdeLia.Models;
using EvdeLia.Services.Queues;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using MQTTnet.Server;
using System.Text.Json;

namespace EvdeLia.Services;

/// <summary>
/// Embedded MQTT broker (IHostedService). Starts MQTTnet MQTT server on port Mqtt:Port (default 1883).
/// Boards connect with the board key (<see cref="BoardKeyService"/>) and publish heartbeats/telemetry on structured topics:
///   ahap/board/{roleId}/heartbeat
///   ahap/board/{roleId}/telemetry
///   ahap/board/{roleId}/status
/// </summary>
public class MqttBrokerService : IHostedService, IDisposable
{
    /// <summary>
    /// Handlers run on MQTT event callbacks outside any request scope, so each one creates a scope
    /// to resolve AppDbContext, the context factory, the email service or the license service.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Receives the distinct channel ids saved from telemetry, so rules are evaluated only for
    /// channels that actually changed.
    /// </summary>
    private readonly RuleEvaluationQueue _ruleEvaluationQueue;
    private readonly IHubContext<AutomationHub> _hubContext;
    private readonly ILogger<MqttBrokerService> _logger;
    private readonly IConfiguration _config;
    private readonly BoardKeyService _boardKey;
    /// <summary>
    /// The broker and the loopback client that both subscribes to board topics and publishes output
    /// states. Both are created in StartAsync and released in Dispose.
    /// </summary>
    private MqttServer? _server;
    private IMqttClient? _internalClient;
    /// <summary>
    /// Makes Dispose idempotent, so a second call does not dispose the client and server again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Reassigned from configuration in StartAsync, and the loopback client connects to this same
    /// port. It keeps 1883 when Mqtt:Port is absent.
    /// </summary>
    public int MqttPort { get; private set; } = 1883;

    public MqttBrokerService(
        IServiceScopeFactory scopeFactory,
        RuleEvaluationQueue ruleEvaluationQueue,
        IHubContext<AutomationHub> hubContext,
        ILogger<MqttBrokerService> logger,
        IConfiguration config,
        BoardKeyService boardKey)
    {
        _scopeFactory = scopeFactory;
        _ruleEvaluationQueue = ruleEvaluationQueue;
        _hubContext = hubContext;
        _logger = logger;
        _config = config;
        _boardKey = boardKey;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // GetValue<int?> yields null when the key is missing, which makes the ?? fallback apply.
        MqttPort = _config.GetValue<int?>("Mqtt:Port") ?? 1883;

        var serverOptions = new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointPort(MqttPort)
            .Build();

        _server = new MqttServerFactory().CreateMqttServer(serverOptions);
        // Handlers are attached before the server starts, so even the first connection goes
        // through credential validation.
        _server.ValidatingConnectionAsync += OnValidatingConnectionAsync;
        _server.ClientConnectedAsync += OnClientConnectedAsync;
        _server.ClientDisconnectedAsync += OnClientDisconnectedAsync;

        await _server.StartAsync();
        _logger.LogInformation("MQTT broker started on port {Port}.", MqttPort);

        _internalClient = new MqttClientFactory().CreateMqttClient();
        // Connects with the same board user name and key, so OnValidatingConnectionAsync accepts
        // it. Its client id lacks the "ahap-board-" prefix, so connecting does not trigger an
        // output push.
        var clientOptions = new MqttClientOptionsBuilder()
            .WithTcpServer("127.0.0.1", MqttPort)
            .WithClientId("ahap-server-internal")
            .WithCredentials(BoardKeyService.UserName, _boardKey.Key)
            .WithCleanSession()
            .Build();

        await _internalClient.ConnectAsync(clientOptions, cancellationToken);

        // The handler is attached before subscribing, so messages delivered as soon as the
        // subscription is active, including retained ones, are not missed.
        _internalClient.ApplicationMessageReceivedAsync += OnMessageReceivedAsync;

        // "+" matches exactly one topic level, the role id segment, which OnMessageReceivedAsync
        // later parses as parts[2].
        var subscribeOptions = new MqttClientSubscribeOptionsBuilder()
            .WithTopicFilter("ahap/board/+/heartbeat", qualityOfServiceLevel: MqttQualityOfServiceLevel.AtMostOnce)
            .WithTopicFilter("ahap/board/+/telemetry", qualityOfServiceLevel: MqttQualityOfServiceLevel.AtMostOnce)
            .WithTopicFilter("ahap/board/+/status", qualityOfServiceLevel: MqttQualityOfServiceLevel.AtMostOnce)
            .Build();

        await _internalClient.SubscribeAsync(subscribeOptions, cancellationToken);
        _logger.LogInformation("MQTT internal subscriber connected and subscribed.");

        // Seeding runs in the background, so StartAsync returns without waiting for the two-second
        // delay and the database reads.
        _ = Task.Run(() => PublishAllBoardOutputsAsync(cancellationToken), cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The loopback client disconnects before the server stops, so it leaves cleanly rather
        // than being dropped by the server shutting down.
        if (_internalClient?.IsConnected == true)
            await _internalClient.DisconnectAsync(cancellationToken: cancellationToken);
        if (_server != null)
            await _server.StopAsync();
    }

    /// <summary>Refuses clients that do not sign in with the board user name and the installation's board key.</summary>
    private Task OnValidatingConnectionAsync(ValidatingConnectionEventArgs e)
    {
        // The connection is refused if either the user name or the password differs. If the reason
        // code is left untouched, the client is accepted.
        if (e.UserName != BoardKeyService.UserName || e.Password != _boardKey.Key)
            e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
        return Task.CompletedTask;
    }

    private async Task OnClientConnectedAsync(ClientConnectedEventArgs e)
    {
        var clientId = e.ClientId;
        _logger.LogInformation("MQTT client connected: {ClientId}", clientId);

        // For example, the client id "ahap-board-12" yields roleId 12. Because the prefix check
        // ignores case, "AHAP-BOARD-12" matches too. "ahap-board-x" fails the parse and gets no
        // push.
        if (clientId.StartsWith("ahap-board-", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(clientId["ahap-board-".Length..], out var roleId))
        {
            // The pause precedes the push. Since the outputs topic is retained, a board that
            // subscribes after the publish still receives the latest state.
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            await PublishOutputsForBoardAsync(roleId);
        }
    }

    private Task OnClientDisconnectedAsync(ClientDisconnectedEventArgs e)
    {
        _logger.LogInformation("MQTT client disconnected: {ClientId} ({Reason})", e.ClientId, e.ReasonCode);
        return Task.CompletedTask;
    }

    private async Task OnMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        var topic = e.ApplicationMessage.Topic;
        var payload = e.ApplicationMessage.ConvertPayloadToString();

        try
        {
            // For example, "ahap/board/7/telemetry" splits into four parts with roleId 7 and
            // category "telemetry". Topics with more or fewer levels, or a non-numeric role
            // segment, are silently ignored.
            var parts = topic.Split('/');
            if (parts.Length != 4) return;
            if (!int.TryParse(parts[2], out var roleId)) return;

            var category = parts[3];

            // Categories other than the three subscribed ones fall through without action.
            switch (category)
            {
                case "heartbeat":
                    await HandleHeartbeatAsync(roleId, payload);
                    break;
                case "telemetry":
                    await HandleTelemetryAsync(roleId, payload);
                    break;
                case "status":
                    // Only the exact payload "offline" marks the board offline. Any other status
                    // payload is ignored.
                    if (payload == "offline")
                        await HandleBoardOfflineAsync(roleId);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every handler failure is logged here, so no exception escapes into the MQTT client's
            // event dispatch.
            _logger.LogError(ex, "Error handling MQTT message on topic {Topic}.", topic);
        }
    }

    /// <summary>
    /// Marks the board and its role online and refreshes the board's IP address and firmware. A
    /// heartbeat for a role id with no Roles row is only logged.
    /// </summary>
    private async Task HandleHeartbeatAsync(int roleId, string payload)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var role = await db.Roles.FirstOrDefaultAsync(r => r.RoleId == roleId);
        if (role == null)
        {
            _logger.LogWarning("MQTT heartbeat from unknown role {RoleId}.", roleId);
            return;
        }

        string? ipAddress = null;
        string? firmwareVersion = null;
        // The payload is optional JSON such as {"ip":...,"firmware":...}. Malformed JSON leaves
        // both values null, so a bare or unparsable heartbeat still counts as a sign of life.
        if (!string.IsNullOrWhiteSpace(payload))
        {
            try
            {
                using var json = JsonDocument.Parse(payload);
                if (json.RootElement.TryGetProperty("ip", out var ipEl))
                    ipAddress = ipEl.GetString();
                if (json.RootElement.TryGetProperty("firmware", out var fwEl))
                    firmwareVersion = fwEl.GetString();
            }
            catch { }
        }

        var now = DateTime.UtcNow;
        var device = await db.BoardDevices.FirstOrDefaultAsync(b => b.RoleId == roleId);

        if (device == null)
        {
            // The first heartbeat creates the device record. If the role name is blank, role 7 is
            // named "Board 7".
            device = new BoardDevice
            {
                RoleId = roleId,
                DeviceName = string.IsNullOrWhiteSpace(role.Name) ? $"Board {roleId}" : role.Name,
                IpAddress = ipAddress,
                CreatedAt = now,
                LastSeen = now,
                IsOnline = true
            };
            if (!string.IsNullOrWhiteSpace(firmwareVersion))
                device.FirmwareVersion = firmwareVersion.Trim();
            db.BoardDevices.Add(device);
            _logger.LogInformation("Created board record for role {RoleId} via MQTT heartbeat.", roleId);
        }
        else
        {
            // The device name follows the role name, but a blank role name keeps the existing
            // device name. The IP address and firmware are only overwritten when the heartbeat
            // supplies them.
            device.DeviceName = string.IsNullOrWhiteSpace(role.Name) ? device.DeviceName : role.Name;
            if (!string.IsNullOrWhiteSpace(ipAddress))
                device.IpAddress = ipAddress;
            device.LastSeen = now;
            device.IsOnline = true;
            if (!string.IsNullOrWhiteSpace(firmwareVersion))
                device.FirmwareVersion = firmwareVersion.Trim();
        }

        role.Status = "Online";
        // Changes are saved before the alert helper is called, so it receives the role with its
        // status already persisted.
        await db.SaveChangesAsync();
        await RoleStatusAlerts.SendIfChangedAsync(db, scope.ServiceProvider.GetRequiredService<IEmailService>(), role, _logger);
    }

    /// <summary>
    /// Stores sensor readings from a telemetry payload and refreshes the board's online state. Only
    /// channels that are actually saved go on to rule evaluation and SignalR.
    /// </summary>
    private async Task HandleTelemetryAsync(int roleId, string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return;

        BoardSensorTelemetryRequest? request;
        try
        {
            // Property names match case-insensitively, so "capturedAtUtc" and "CapturedAtUtc" both
            // bind. Invalid JSON is logged and the message dropped.
            request = JsonSerializer.Deserialize<BoardSensorTelemetryRequest>(payload, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to parse MQTT telemetry from board {RoleId}: {Error}", roleId, ex.Message);
            return;
        }

        if (request == null)
            return;

        // Use topic-based roleId as fallback
        if (request.Board <= 0 && request.RoleId <= 0 && request.BoardId <= 0)
            request.Board = roleId;

        using var scope = _scopeFactory.CreateScope();
        // This handler uses a context from IDbContextFactory. The context is disposed with "await
        // using" when the method ends.
        await using var ctx = await scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();

        var role = await ctx.Roles.FirstOrDefaultAsync(r => r.RoleId == roleId);
        if (role == null) return;

        var boardDevice = await ctx.BoardDevices.FirstOrDefaultAsync(b => b.RoleId == roleId);
        // A new device is saved immediately, so the BoardId that the sensor query filters on is
        // populated.
        if (boardDevice == null)
        {
            var now = DateTime.UtcNow;
            boardDevice = new BoardDevice
            {
                RoleId = roleId,
                DeviceName = role.Name,
                CreatedAt = now,
                LastSeen = now,
                IsOnline = true
            };
            ctx.BoardDevices.Add(boardDevice);
            role.Status = "Online";
            await ctx.SaveChangesAsync();
        }
        else
        {
            // For an existing device, these online-state changes are persisted by a later
            // SaveChangesAsync on every remaining path.
            boardDevice.LastSeen = DateTime.UtcNow;
            boardDevice.IsOnline = true;
            role.Status = "Online";
        }

        // Load ALL enabled sensors for this board
        var boardSensors = await ctx.Sensors
            .Include(s => s.Channels)
            .Where(s => s.BoardId == boardDevice.BoardId && s.IsEnabled)
            .OrderBy(s => s.LocalSensorNo)
            .ToListAsync();

        // A board with no enabled sensors still has its online state saved.
        if (!boardSensors.Any())
        {
            await ctx.SaveChangesAsync();
            return;
        }

        var savedChannelIds = new List<int>();
        // A missing capture time falls back to the current UTC time. EnsureUtcKind is applied to
        // either value.
        var capturedAtUtc = SensorTelemetrySaver.EnsureUtcKind(request.CapturedAtUtc ?? DateTime.UtcNow);

        // Path A: per-sensor items (the 'sensors' array the generated firmware sends)
        if (request.Sensors?.Count > 0)
        {
            foreach (var item in request.Sensors)
            {
                // LocalSensorNo wins when positive. For example, LocalSensorNo 0 with SensorNo 3
                // targets sensor 3. Items with no positive number, no values, or no matching
                // enabled sensor are skipped.
                var localNo = item.LocalSensorNo > 0 ? item.LocalSensorNo : item.SensorNo;
                if (localNo <= 0 || item.Values == null || item.Values.Count == 0)
                    continue;

                var sensor = boardSensors.FirstOrDefault(s => s.LocalSensorNo == localNo);
                if (sensor == null) continue;

                var ids = await SensorTelemetrySaver.SaveAsync(ctx, sensor, item.Values, capturedAtUtc, payload);
                savedChannelIds.AddRange(ids);
            }
        }

        // Path B: board-level values: route each key to the single sensor that recognizes it
        if (request.Values?.Count > 0)
        {
            // Path B runs in addition to Path A rather than instead of it, so one payload can feed
            // both.
            var valuesBySensor = AssignBoardLevelValues(boardSensors, request.Values);

            foreach (var (sensor, sensorValues) in valuesBySensor)
            {
                var ids = await SensorTelemetrySaver.SaveAsync(ctx, sensor, sensorValues, capturedAtUtc, payload);
                savedChannelIds.AddRange(ids);
            }
        }

        // When nothing was saved, only the online state is persisted, and no rule evaluation or
        // SignalR event follows.
        if (savedChannelIds.Count == 0)
        {
            await ctx.SaveChangesAsync();
            return;
        }

        await ctx.SaveChangesAsync();

        // Distinct removes duplicates, since both paths may save the same channel.
        var distinctIds = savedChannelIds.Distinct().ToList();
        await _ruleEvaluationQueue.EnqueueAsync(RuleEvaluationWorkItem.ForSensorChannels(distinctIds));
        // The SignalR send is not awaited, so a slow hub does not delay MQTT message handling.
        _ = _hubContext.Clients.All.SendAsync("SensorReadingsChanged", distinctIds);
    }

    /// <summary>
    /// When board-level telemetry arrives with no 'sensors' array,
    /// distribute values to sensors by matching channel keys.
    /// Each value key is assigned only when exactly one sensor has a channel with that key.
    /// </summary>
    private static Dictionary<Sensor, Dictionary<string, JsonElement>> AssignBoardLevelValues(
        List<Sensor> sensors,
        Dictionary<string, JsonElement> values)
    {
        // For example, if "temp" matches only sensor A and "hum" matches sensors A and B, the
        // result is {A: {temp}}, and "hum" is dropped. Channels that are disabled or
        // server-derived never count as matches.
        var result = new Dictionary<Sensor, Dictionary<string, JsonElement>>();

        foreach (var (key, value) in values)
        {
            // Find sensors with a channel matching this key
            var matchingSensors = sensors
                .Where(s => s.Channels.Any(c => c.IsEnabled && !c.IsServerDerived
                    && string.Equals(c.ChannelKey, key, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            if (matchingSensors.Count == 1)
            {
                // Unambiguous match: assign to this sensor only
                var target = matchingSensors[0];
                if (!result.TryGetValue(target, out var perSensor))
                {
                    // The per-sensor dictionary ignores case, matching the case-insensitive
                    // ChannelKey comparison above.
                    perSensor = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                    result[target] = perSensor;
                }
                perSensor[key] = value;
            }
            // If 0 or 2+ sensors match, skip — ambiguous.
        }

        return result;
    }

    /// <summary>
    /// Marks the board offline and sets the role status to "Offline". A missing board or role row
    /// is tolerated, and the alert is sent only when the role exists.
    /// </summary>
    private async Task HandleBoardOfflineAsync(int roleId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var board = await db.BoardDevices.FirstOrDefaultAsync(b => b.RoleId == roleId);
        var role = await db.Roles.FirstOrDefaultAsync(r => r.RoleId == roleId);

        if (board != null)
        {
            board.IsOnline = false;
            _logger.LogInformation("Board {RoleId} went offline via MQTT LWT.", roleId);
        }
        if (role != null)
            role.Status = "Offline";

        await db.SaveChangesAsync();
        if (role != null)
            await RoleStatusAlerts.SendIfChangedAsync(db, scope.ServiceProvider.GetRequiredService<IEmailService>(), role, _logger);
    }

    /// <summary>
    /// Publish current output states to the board's retained outputs topic.
    /// Works both when the board is already subscribed and for immediate push
    /// after a toggle or rule execution.
    /// </summary>
    public async Task PublishOutputsForBoardAsync(int roleId)
    {
        // Always notify SignalR so dashboards update even without MQTT
        _ = _hubContext.Clients.All.SendAsync("OutputsChanged", roleId);

        // SignalR is notified before this check, so dashboards refresh even when the loopback
        // client is down and nothing is published.
        if (_internalClient is null || !_internalClient.IsConnected) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();

            var outputs = await db.RoleOutputs
                .Where(o => o.RoleId == roleId)
                .ToListAsync();

            // Only enabled feeds with flash LED enabled and a positive GPIO pin contribute a pin
            // entry.
            var videoFeeds = await db.VideoFeeds
                .AsNoTracking()
                .Where(v => v.RoleId == roleId && v.IsEnabled && v.FlashLedEnabled && v.FlashLedGpioPin > 0)
                .ToListAsync();

            // Keys are pin numbers as strings. If an output and a flash LED share a pin, the later
            // assignment overwrites the earlier one.
            var pinStates = new Dictionary<string, int>();
            // Without a license or active trial, every output is driven to its inactive level:
            // active-low pins get 1, others get 0. Flash LED pins are forced to 0 and the method
            // returns early.
            if (!await licenseService.IsLicensedOrTrialActiveAsync())
            {
                foreach (var o in outputs)
                    pinStates[o.GpioPin.ToString()] = o.IsActiveLow ? 1 : 0;

                foreach (var vf in videoFeeds)
                    pinStates[vf.FlashLedGpioPin.ToString()] = 0;

                await PublishRetainedAsync($"ahap/board/{roleId}/outputs", JsonSerializer.Serialize(pinStates));
                return;
            }

            foreach (var o in outputs)
                pinStates[o.GpioPin.ToString()] = ResolveGpioLevel(o.Status, o.IsActiveLow);

            var now = DateTime.UtcNow;
            foreach (var vf in videoFeeds)
            {
                // The LED is on (1) when it is manually on, when the capture deadline is still in
                // the future, or when it is set to stay on during capture and recording is
                // enabled. Otherwise it is 0.
                var captureWindow = vf.FlashLedCaptureUntilUtc.HasValue && vf.FlashLedCaptureUntilUtc.Value > now;
                var recordingActive = vf.FlashLedActiveDuringCapture && vf.RecordingEnabled;
                pinStates[vf.FlashLedGpioPin.ToString()] = vf.FlashLedManualState || captureWindow || recordingActive ? 1 : 0;
            }

            await PublishRetainedAsync($"ahap/board/{roleId}/outputs", JsonSerializer.Serialize(pinStates));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish outputs for board {RoleId}.", roleId);
        }
    }

    /// <summary>Publish output states from a pre-built payload dictionary.</summary>
    public async Task PublishOutputPayloadAsync(int roleId, Dictionary<string, int> pinStates)
    {
        // Unlike PublishOutputsForBoardAsync, this sends no SignalR notification and reads nothing
        // from the database. The caller's dictionary is serialized as given.
        if (_internalClient is null || !_internalClient.IsConnected) return;

        await PublishRetainedAsync($"ahap/board/{roleId}/outputs", JsonSerializer.Serialize(pinStates));
    }

    /// <summary>Publish any payload as a retained MQTT message.</summary>
    private async Task PublishRetainedAsync(string topic, string payload)
    {
        // Messages use QoS 1 with the retain flag, so the broker keeps the last state per topic
        // for boards that subscribe later.
        if (_internalClient is null || !_internalClient.IsConnected) return;
        var msg = new MQTTnet.MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithRetainFlag()
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
            .Build();
        await _internalClient.PublishAsync(msg);
    }

    /// <summary>
    /// Publishes outputs once for every board that has a device row. Cancellation during the delay
    /// or the query ends quietly, and other failures are logged.
    /// </summary>
    private async Task PublishAllBoardOutputsAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var roleIds = await db.BoardDevices.Select(b => b.RoleId).ToListAsync(ct);

            foreach (var roleId in roleIds)
            {
                // Cancellation is checked between boards, so a shutdown stops the loop before the
                // next publish.
                if (ct.IsCancellationRequested) return;
                await PublishOutputsForBoardAsync(roleId);
            }

            _logger.LogInformation("Seeded retained output states for {Count} board(s).", roleIds.Count);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to seed initial board output states.");
        }
    }

    /// <summary>
    /// Maps the logical on state to a pin level: active-high gives on→1 and off→0, active-low gives
    /// on→0 and off→1.
    /// </summary>
    private static int ResolveGpioLevel(bool isOn, bool isActiveLow)
    {
        if (!isActiveLow)
            return isOn ? 1 : 0;
        return isOn ? 0 : 1;
    }

    public void Dispose()
    {
        // Later calls return immediately, so the client and server are disposed at most once.
        if (_disposed) return;
        _disposed = true;
        _internalClient?.Dispose();
        _server?.Dispose();
    }
}
