using System.Threading.Channels;

namespace EvdeLia.Services.Queues;

/// <summary>
/// Hands sensor channels that received readings from the telemetry paths to the rule evaluation worker.
/// </summary>
public sealed class RuleEvaluationQueue
{
    private readonly Channel<RuleEvaluationWorkItem> _channel = Channel.CreateUnbounded<RuleEvaluationWorkItem>();

    public ValueTask EnqueueAsync(RuleEvaluationWorkItem item) => _channel.Writer.WriteAsync(item);

    public IAsyncEnumerable<RuleEvaluationWorkItem> ReadAllAsync(CancellationToken cancellationToken) =>
        _channel.Reader.ReadAllAsync(cancellationToken);
}

/// <summary>
/// One batch of sensor channel ids whose rules are to be evaluated.
/// </summary>
public sealed record RuleEvaluationWorkItem(IReadOnlyList<int> SensorChannelIds)
{
    public static RuleEvaluationWorkItem ForSensorChannels(IEnumerable<int> sensorChannelIds) =>
        new(sensorChannelIds.Distinct().ToList());
}
