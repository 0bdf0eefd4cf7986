namespace AlneTo.Desktop.Models;

public sealed class AlertRecord
{
    public int? DeviceId { get; set; }
    public int? FacilityId { get; set; }
    public string AlertType { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string Status { get; set; } = string.Empty;
}
