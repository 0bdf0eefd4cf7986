namespace AlneTo.Desktop.Models;

public sealed class MeasurementHistoryItem
{
    public int Id { get; set; }
    public string FacilityName { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string MetricName { get; set; } = string.Empty;
    public double Value { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string Quality { get; set; } = string.Empty;
}
