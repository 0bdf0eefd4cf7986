namespace AlneTo.Desktop.Models;

public sealed class MeasurementRecord
{
    public int? DeviceId { get; set; }
    public int? FacilityId { get; set; }
    public DateTime Timestamp { get; set; }
    public string MetricName { get; set; } = string.Empty;
    public double Value { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string Quality { get; set; } = string.Empty;
}
