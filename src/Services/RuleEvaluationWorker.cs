using EvdeLia.Data;
using EvdeLia.Services.Queues;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

/// <summary>
/// Takes the channel batches of RuleEvaluationQueue and runs the sensor alerts and the output
/// trigger rules on them; a timer runs the alerts whose state can change with time alone
/// (warm-up, schedule windows). One evaluation runs at a time, so a rule is never sent twice by
/// overlapping passes.
/// </summary>
public class RuleEvaluationWorker : BackgroundService
{
    private static readonly TimeSpan PendingRulesInterval = TimeSpan.FromSeconds(5);

    private readonly RuleEvaluationQueue _queue;
    private readonly SensorAlertEvaluator _alertEvaluator;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly MqttBrokerService _mqttBroker;
    private readonly ILogger<RuleEvaluationWorker> _logger;
    private readonly SemaphoreSlim _evaluationLock = new(1, 1);

    public RuleEvaluationWorker(
        RuleEvaluationQueue queue,
        SensorAlertEvaluator alertEvaluator,
        IDbContextFactory<AppDbContext> dbFactory,
        MqttBrokerService mqttBroker,
        ILogger<RuleEvaluationWorker> logger)
    {
        _queue = queue;
        _alertEvaluator = alertEvaluator;
        _dbFactory = dbFactory;
        _mqttBroker = mqttBroker;
        _logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(ReadQueueAsync(stoppingToken), RunPendingRulesAsync(stoppingToken));

    private async Task ReadQueueAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var item in _queue.ReadAllAsync(stoppingToken))
            {
                await RunExclusiveAsync("sensor alerts", () => _alertEvaluator.EvaluateForSensorChannelsAsync(item.SensorChannelIds), stoppingToken);
                await RunExclusiveAsync("output trigger rules", () => ApplyOutputTriggerRulesAsync(item.SensorChannelIds), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RunPendingRulesAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(PendingRulesInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await RunExclusiveAsync("pending sensor alerts", _alertEvaluator.EvaluatePendingRulesAsync, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A failing pass is logged and does not stop later ones.
    /// </summary>
    private async Task RunExclusiveAsync(string what, Func<Task> evaluation, CancellationToken stoppingToken)
    {
        await _evaluationLock.WaitAsync(stoppingToken);
        try
        {
            await evaluation();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Evaluating {What} failed.", what);
        }
        finally
        {
            _evaluationLock.Release();
        }
    }

    /// <summary>
    /// Acts only when a rule's conditions change between met and not met. Becoming met applies
    /// the Action ("TurnOff" switches off, anything else on); no longer met reverses it for the
    /// "LiveCondition" mode and leaves the output as it is for any other mode. A switch is held back
    /// while the output's last switch is younger than CooldownSeconds; the rule then keeps its old
    /// state, so the next reading tries again. Changed roles get their outputs published.
    /// </summary>
    private async Task ApplyOutputTriggerRulesAsync(IReadOnlyList<int> sensorChannelIds)
    {
        var channelIds = sensorChannelIds.Where(id => id > 0).Distinct().ToList();
        if (channelIds.Count == 0)
        {
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var rules = await db.OutputSensorTriggerRules
            .Include(r => r.Output)
            .Include(r => r.Conditions)
            .ThenInclude(c => c.SensorChannel)
            .Where(r => r.IsEnabled && r.Output != null && r.Conditions.Any(c => channelIds.Contains(c.SensorChannelId)))
            .OrderBy(r => r.OutputSensorTriggerRuleId)
            .ToListAsync();

        if (rules.Count == 0)
        {
            return;
        }

        var latestValues = await SensorRuleConditionEvaluator.LoadLatestValuesAsync(
            db,
            rules.SelectMany(r => r.Conditions).Select(c => c.SensorChannelId));
        var nowUtc = DateTime.UtcNow;
        var changedRoleIds = new HashSet<int>();

        foreach (var rule in rules)
        {
            var conditionsMet = SensorRuleConditionEvaluator.AreTriggerConditionsMet(rule, latestValues);
            if (conditionsMet == rule.IsCurrentlyActive)
            {
                continue;
            }

            var output = rule.Output!;
            var turnOn = !string.Equals(rule.Action, "TurnOff", StringComparison.OrdinalIgnoreCase);
            bool? targetStatus = conditionsMet
                ? turnOn
                : string.Equals(rule.TriggerMode, "LiveCondition", StringComparison.OrdinalIgnoreCase) ? !turnOn : null;

            if (targetStatus != null && targetStatus != output.Status)
            {
                if (rule.CooldownSeconds > 0 && output.LastStatusWrittenAt.AddSeconds(rule.CooldownSeconds) > nowUtc)
                {
                    continue;
                }

                output.Status = targetStatus.Value;
                output.LastStatusWrittenAt = nowUtc;
                changedRoleIds.Add(output.RoleId);
                _logger.LogInformation(
                    "Output trigger rule {RuleId} switched output {OutputId} {State}.",
                    rule.OutputSensorTriggerRuleId,
                    output.OutputId,
                    output.Status ? "on" : "off");
            }

            rule.IsCurrentlyActive = conditionsMet;
        }

        if (db.ChangeTracker.HasChanges())
        {
            await db.SaveChangesAsync();
        }

        foreach (var roleId in changedRoleIds)
        {
            await _mqttBroker.PublishOutputsForBoardAsync(roleId);
        }
    }
}
