/*
 * Holds one device's connection, protocol and polling settings together with its facility's id and
 * name; every string property starts empty rather than null, and every numeric one starts at zero.
 */
namespace AlneTo.Desktop.Models;

public sealed class DeviceRecord
{
    public int Id { get; set; }
    public int FacilityId { get; set; }
    public string FacilityName { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string BrandModel { get; set; } = string.Empty;
    public string ConnectionType { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    public int MeterId { get; set; }
    public int PollingIntervalSeconds { get; set; }
    public string PhaseType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
