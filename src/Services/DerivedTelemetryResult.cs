/*
 * Holds one computed telemetry value and its display metadata. Unless a caller sets them, it is a
 * "Number" with two decimal places and a sort order of 900.
 */
namespace EvdeLia.Services
{
    public sealed class DerivedTelemetryResult
    {
        public string ChannelKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string DataType { get; set; } = "Number";
        public double NumericValue { get; set; }
        public string Unit { get; set; } = string.Empty;
        public int? DecimalPlaces { get; set; } = 2;
        public string DerivedFromChannelKey { get; set; } = string.Empty;
        public int SortOrder { get; set; } = 900;
    }
}
