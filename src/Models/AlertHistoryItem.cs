namespace AlneTo.Desktop.Models;

public sealed class AlertHistoryItem
{
    public int Id { get; set; }
    public string FacilityName { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string AlertType { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string Status { get; set; } = string.Empty;
}
