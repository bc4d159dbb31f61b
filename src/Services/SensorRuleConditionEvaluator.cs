using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

/// <summary>
/// Reads the latest stored value of sensor channels and checks alert, trigger and schedule
/// conditions against them. Operators are the names the pages and the API store: Equals,
/// NotEquals, GreaterThan, LessThan, GreaterThanOrEqual, LessThanOrEqual and Between.
/// </summary>
public static class SensorRuleConditionEvaluator
{
    /// <summary>
    /// The latest value of each given channel (the last one stored), with its channel loaded.
    /// Channels with no reading get no entry.
    /// </summary>
    public static async Task<Dictionary<int, SensorReadingValue>> LoadLatestValuesAsync(AppDbContext db, IEnumerable<int> sensorChannelIds)
    {
        var channelIds = sensorChannelIds.Where(id => id > 0).Distinct().ToList();
        if (channelIds.Count == 0)
        {
            return new Dictionary<int, SensorReadingValue>();
        }

        var latestIds = await db.SensorReadingValues
            .Where(v => channelIds.Contains(v.SensorChannelId))
            .GroupBy(v => v.SensorChannelId)
            .Select(g => g.Max(v => v.SensorReadingValueId))
            .ToListAsync();

        var values = await db.SensorReadingValues
            .AsNoTracking()
            .Include(v => v.SensorChannel)
            .Where(v => latestIds.Contains(v.SensorReadingValueId))
            .ToListAsync();

        return values.ToDictionary(v => v.SensorChannelId);
    }

    public static bool AreAlertConditionsMet(SensorAlertRule rule, IReadOnlyDictionary<int, SensorReadingValue> latestValues)
    {
        return AreConditionsMet(
            rule.MatchMode,
            rule.Conditions.Select(c => IsStoredConditionMatched(latestValues, c.SensorChannelId, c.SensorChannel, c.Operator, c.NumericValue, c.SecondNumericValue, c.BooleanValue, c.TextValue)));
    }

    public static bool AreTriggerConditionsMet(OutputSensorTriggerRule rule, IReadOnlyDictionary<int, SensorReadingValue> latestValues)
    {
        return AreConditionsMet(
            rule.MatchMode,
            rule.Conditions.Select(c => IsStoredConditionMatched(latestValues, c.SensorChannelId, c.SensorChannel, c.Operator, c.NumericValue, c.SecondNumericValue, c.BooleanValue, c.TextValue)));
    }

    /// <summary>
    /// Compares one reading with one condition by the channel's data type. A missing reading
    /// value, a missing condition value or an operator the data type does not offer is not a match.
    /// Between is inclusive and takes its two bounds in either order. Text compares trimmed and
    /// case-insensitively.
    /// </summary>
    public static bool IsConditionMatched(
        SensorReadingValue value,
        SensorChannel channel,
        string op,
        double? numericValue,
        double? secondNumericValue,
        bool? booleanValue,
        string? textValue)
    {
        if (channel.DataType.Equals("Number", StringComparison.OrdinalIgnoreCase))
        {
            if (value.NumericValue == null || numericValue == null)
            {
                return false;
            }

            var reading = value.NumericValue.Value;
            var target = numericValue.Value;
            switch (op)
            {
                case "Equals": return reading == target;
                case "NotEquals": return reading != target;
                case "GreaterThan": return reading > target;
                case "LessThan": return reading < target;
                case "GreaterThanOrEqual": return reading >= target;
                case "LessThanOrEqual": return reading <= target;
                case "Between":
                    if (secondNumericValue == null)
                    {
                        return false;
                    }

                    return reading >= Math.Min(target, secondNumericValue.Value)
                        && reading <= Math.Max(target, secondNumericValue.Value);
                default: return false;
            }
        }

        if (channel.DataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
        {
            if (value.BooleanValue == null || booleanValue == null)
            {
                return false;
            }

            return op switch
            {
                "Equals" => value.BooleanValue.Value == booleanValue.Value,
                "NotEquals" => value.BooleanValue.Value != booleanValue.Value,
                _ => false
            };
        }

        if (textValue == null)
        {
            return false;
        }

        var textMatches = string.Equals(value.TextValue?.Trim(), textValue.Trim(), StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            "Equals" => textMatches,
            "NotEquals" => !textMatches,
            _ => false
        };
    }

    /// <summary>
    /// Number with the channel's decimal places (2 when unset) and unit, True/False, or the text;
    /// a value with no data in its field shows "-". Without a loaded channel the filled field
    /// decides the type.
    /// </summary>
    public static string FormatReadingValue(SensorReadingValue value)
    {
        var channel = value.SensorChannel;
        var dataType = channel?.DataType
            ?? (value.NumericValue.HasValue ? "Number" : value.BooleanValue.HasValue ? "Boolean" : "Text");

        if (dataType.Equals("Number", StringComparison.OrdinalIgnoreCase))
        {
            if (!value.NumericValue.HasValue)
            {
                return "-";
            }

            var text = value.NumericValue.Value.ToString($"N{channel?.DecimalPlaces ?? 2}");
            return string.IsNullOrWhiteSpace(channel?.Unit) ? text : $"{text} {channel.Unit}";
        }

        if (dataType.Equals("Boolean", StringComparison.OrdinalIgnoreCase))
        {
            return value.BooleanValue.HasValue ? (value.BooleanValue.Value ? "True" : "False") : "-";
        }

        return string.IsNullOrWhiteSpace(value.TextValue) ? "-" : value.TextValue;
    }

    /// <summary>
    /// A condition whose channel did not load or that has no reading yet counts as not met.
    /// </summary>
    private static bool IsStoredConditionMatched(
        IReadOnlyDictionary<int, SensorReadingValue> latestValues,
        int sensorChannelId,
        SensorChannel? channel,
        string op,
        double? numericValue,
        double? secondNumericValue,
        bool? booleanValue,
        string? textValue)
    {
        if (!latestValues.TryGetValue(sensorChannelId, out var value))
        {
            return false;
        }

        channel ??= value.SensorChannel;
        return channel != null
            && IsConditionMatched(value, channel, op, numericValue, secondNumericValue, booleanValue, textValue);
    }

    /// <summary>
    /// "Any" (in any case) needs one matched condition; anything else means All. A rule with no
    /// conditions is never met.
    /// </summary>
    private static bool AreConditionsMet(string? matchMode, IEnumerable<bool> conditionResults)
    {
        var results = conditionResults.ToList();
        if (results.Count == 0)
        {
            return false;
        }

        return string.Equals(matchMode, "Any", StringComparison.OrdinalIgnoreCase)
            ? results.Any(r => r)
            : results.All(r => r);
    }
}
