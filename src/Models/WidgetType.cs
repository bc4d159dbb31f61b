namespace EvdeLia.Models;

/// <summary>
/// Dashboard widget kinds, stored in DashboardWidgetConfig.WidgetType.
/// </summary>
public static class WidgetType
{
    public const string LineChart = "LineChart";
    public const string BarChart = "BarChart";
    public const string Gauge = "Gauge";
    public const string ValueCard = "ValueCard";
}
