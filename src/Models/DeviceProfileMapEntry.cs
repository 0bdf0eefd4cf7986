namespace AlneTo.Desktop.Models;

public sealed class DeviceProfileMapEntry
{
    public int Address { get; set; }
    public string MetricName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public double Scale { get; set; }
}
