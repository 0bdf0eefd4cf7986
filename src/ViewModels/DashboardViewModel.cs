/*
 * Builds the dashboard state a view binds to: summary counts, last-reading text, connection-health
 * text, a short trend of recent readings and per-device health rows, plus two commands that write
 * a database backup and a CSV summary next to the database file. Update is the single entry point;
 * it takes caller-supplied counts and lists, caches the measurement and alert lists, and rebuilds
 * both observable collections. The export command reads those cached lists, so exporting before
 * any Update writes zero counts and empty measurement and alert sections. Role changes and both
 * commands report through OperationsFeedback, whose setter also keeps a capped, newest-first
 * OperationLog.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Input;
using AlneTo.Desktop.Infrastructure;
using AlneTo.Desktop.Models;

namespace AlneTo.Desktop.ViewModels;

public sealed class DashboardViewModel : ObservableObject
{
    private int _totalFacilityCount;
    private int _activeDeviceCount;
    private int _measurementCount;
    private int _openAlertCount;
    private string _databasePath;
    private DateTime? _lastReadingAt;
    /// <summary>
    /// Matches the text Update sets when no measurement exists, so the display looks the same
    /// before the first Update and after an Update with no readings.
    /// </summary>
    private string _lastReadingDisplay = "Henuz okuma yok";
    private string _connectionHealth = "Hazir";
    private string _connectionHealthDetail = "Canli veri bekleniyor";
    private string _operationsFeedback = "Operasyon hazir";
    private string _selectedUserRole = "Operator";
    /// <summary>
    /// Cached by Update only so ExportSummary can list rows later; empty until the first Update.
    /// </summary>
    private IReadOnlyList<MeasurementHistoryItem> _latestMeasurements = [];
    private IReadOnlyList<AlertHistoryItem> _latestAlerts = [];

    /// <summary>
    /// The path is only stored here; whether the file exists is checked later, and only by
    /// BackupDatabase.
    /// </summary>
    public DashboardViewModel(string databasePath)
    {
        _databasePath = databasePath;
        TrendPoints = [];
        DeviceHealthItems = [];
        OperationLog = [];
        UserRoles = ["Operator", "Yonetici", "Bakim Ekibi"];
        DeviceProfileSummaryItems =
        [
            "ENTES MPR-47SE: aktif register profili",
            "Genel ham register profili: varsayilan okuma",
            "RS485/RTU: profil altyapisi hazirlikta"
        ];
        // Both commands derive their output folder from DatabasePath and report results through
        // OperationsFeedback.
        BackupDatabaseCommand = new RelayCommand(BackupDatabase);
        ExportSummaryCommand = new RelayCommand(ExportSummary);
        RoadmapItems =
        [
            "1. Manuel sayac girisi",
            "2. Modbus TCP Ethernetli sayac okuma",
            "3. RS485 Modbus RTU destegi",
            "4. MQTT / IoT / ESP32 destegi"
        ];
    }

    public IReadOnlyList<string> RoadmapItems { get; }

    public ObservableCollection<DashboardTrendPoint> TrendPoints { get; }

    public ObservableCollection<DeviceHealthItem> DeviceHealthItems { get; }

    public ObservableCollection<string> OperationLog { get; }

    public IReadOnlyList<string> UserRoles { get; }

    public IReadOnlyList<string> DeviceProfileSummaryItems { get; }

    public ICommand BackupDatabaseCommand { get; }

    public ICommand ExportSummaryCommand { get; }

    public int TotalFacilityCount
    {
        get => _totalFacilityCount;
        private set => SetProperty(ref _totalFacilityCount, value);
    }

    public int ActiveDeviceCount
    {
        get => _activeDeviceCount;
        private set => SetProperty(ref _activeDeviceCount, value);
    }

    public int MeasurementCount
    {
        get => _measurementCount;
        private set => SetProperty(ref _measurementCount, value);
    }

    public int OpenAlertCount
    {
        get => _openAlertCount;
        private set => SetProperty(ref _openAlertCount, value);
    }

    public string LastReadingDisplay
    {
        get => _lastReadingDisplay;
        private set => SetProperty(ref _lastReadingDisplay, value);
    }

    public string ConnectionHealth
    {
        get => _connectionHealth;
        private set => SetProperty(ref _connectionHealth, value);
    }

    public string ConnectionHealthDetail
    {
        get => _connectionHealthDetail;
        private set => SetProperty(ref _connectionHealthDetail, value);
    }

    public string OperationsFeedback
    {
        get => _operationsFeedback;
        private set
        {
            // Logging depends on SetProperty's result, so a message it treats as unchanged adds no
            // log entry.
            if (SetProperty(ref _operationsFeedback, value))
            {
                // Inserting at index 0 keeps the newest entry first.
                OperationLog.Insert(0, $"{DateTime.Now:HH:mm:ss} - {value}");
                // Trims from the end, so the oldest entries go once the log passes 20 items.
                while (OperationLog.Count > 20)
                {
                    OperationLog.RemoveAt(OperationLog.Count - 1);
                }
            }
        }
    }

    public string SelectedUserRole
    {
        get => _selectedUserRole;
        set
        {
            if (SetProperty(ref _selectedUserRole, value))
            {
                // Routing through OperationsFeedback puts the role change into OperationLog as
                // well.
                OperationsFeedback = $"Rol degisti: {value}";
            }
        }
    }

    public string DatabasePath
    {
        get => _databasePath;
        private set => SetProperty(ref _databasePath, value);
    }

    /// <summary>
    /// The four counts are shown as given and are not derived from the lists; health text depends
    /// on openAlertCount alone, not on the alert list.
    /// </summary>
    public void Update(
        int totalFacilityCount,
        int activeDeviceCount,
        int measurementCount,
        int openAlertCount,
        IEnumerable<DeviceRecord> devices,
        IEnumerable<MeasurementHistoryItem> measurements,
        IEnumerable<AlertHistoryItem> alerts)
    {
        // Materialising once lets the same lists feed the last-reading lookup, the trend, the
        // device rows and a later export without enumerating the source again.
        var measurementList = measurements.ToList();
        var alertList = alerts.ToList();
        _latestMeasurements = measurementList;
        _latestAlerts = alertList;
        TotalFacilityCount = totalFacilityCount;
        ActiveDeviceCount = activeDeviceCount;
        MeasurementCount = measurementCount;
        OpenAlertCount = openAlertCount;
        // Null when no measurements were passed, which selects the no-reading text on the next
        // line.
        _lastReadingAt = measurementList.OrderByDescending(item => item.Timestamp).FirstOrDefault()?.Timestamp;
        LastReadingDisplay = _lastReadingAt is null ? "Henuz okuma yok" : $"{_lastReadingAt:dd.MM.yyyy HH:mm:ss}";
        // For example, 0 open alerts and 3 active devices gives the healthy label and a detail
        // sentence naming 3 devices; any nonzero count switches both texts to the alert wording.
        ConnectionHealth = openAlertCount == 0 ? "Saglikli" : "Dikkat gerekli";
        ConnectionHealthDetail = openAlertCount == 0
            ? $"{activeDeviceCount} aktif cihaz alarm uretmeden izleniyor."
            : $"{openAlertCount} acik alarm operasyon ekibinin onayini bekliyor.";
        RefreshTrend(measurementList);
        RefreshDeviceHealth(devices, alertList, measurementList);
    }

    private void BackupDatabase()
    {
        // Without this check, File.Copy below would throw for a missing database.
        if (!File.Exists(DatabasePath))
        {
            OperationsFeedback = "Yedek icin veritabani bulunamadi.";
            return;
        }

        // Backups go into a "backups" folder beside the database, falling back to the application
        // base directory when GetDirectoryName returns null.
        var backupDirectory = Path.Combine(Path.GetDirectoryName(DatabasePath) ?? AppContext.BaseDirectory, "backups");
        Directory.CreateDirectory(backupDirectory);
        // The name has one-second resolution; two backups in the same second get the same name,
        // and File.Copy with overwrite false then throws rather than replacing the first file.
        var backupPath = Path.Combine(backupDirectory, $"alneto-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        File.Copy(DatabasePath, backupPath, overwrite: false);
        OperationsFeedback = $"Yedek olusturuldu: {backupPath}";
    }

    private void ExportSummary()
    {
        // Unlike the backup, export does not require the database file to exist; it only uses its
        // directory.
        var exportDirectory = Path.Combine(Path.GetDirectoryName(DatabasePath) ?? AppContext.BaseDirectory, "exports");
        Directory.CreateDirectory(exportDirectory);
        var exportPath = Path.Combine(exportDirectory, $"operasyon-ozeti-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        var builder = new StringBuilder();
        // Layout is a Metric,Value block, a blank line, a LatestMeasurements section, a blank
        // line, then an OpenAlerts section, each with its own header row.
        builder.AppendLine("Metric,Value");
        builder.AppendLine($"TotalFacilities,{TotalFacilityCount}");
        builder.AppendLine($"ActiveDevices,{ActiveDeviceCount}");
        builder.AppendLine($"Measurements,{MeasurementCount}");
        builder.AppendLine($"OpenAlerts,{OpenAlertCount}");
        builder.AppendLine($"LastReading,{LastReadingDisplay}");
        builder.AppendLine($"ConnectionHealth,{ConnectionHealth}");
        builder.AppendLine();
        builder.AppendLine("LatestMeasurements");
        builder.AppendLine("Timestamp,Facility,Device,Metric,Value,Unit,Quality");
        // Takes the first 25 in the order the caller supplied; no sorting happens here.
        foreach (var item in _latestMeasurements.Take(25))
        {
            // Round-trip "O" timestamps and invariant-culture numbers keep a decimal comma from
            // splitting a value into two CSV columns.
            builder.AppendLine($"{item.Timestamp:O},{Escape(item.FacilityName)},{Escape(item.DeviceName)},{Escape(item.MetricName)},{item.Value.ToString(CultureInfo.InvariantCulture)},{Escape(item.Unit)},{Escape(item.Quality)}");
        }

        builder.AppendLine();
        builder.AppendLine("OpenAlerts");
        builder.AppendLine("CreatedAt,Facility,Device,Type,Severity,Message,Status");
        // Only alerts whose Status equals "Open" exactly are exported, the same test
        // RefreshDeviceHealth uses.
        foreach (var item in _latestAlerts.Where(alert => alert.Status == "Open").Take(25))
        {
            builder.AppendLine($"{item.CreatedAt:O},{Escape(item.FacilityName)},{Escape(item.DeviceName)},{Escape(item.AlertType)},{Escape(item.Severity)},{Escape(item.Message)},{Escape(item.Status)}");
        }

        // Encoding.UTF8 writes a byte-order mark at the start of the file.
        File.WriteAllText(exportPath, builder.ToString(), Encoding.UTF8);
        OperationsFeedback = $"Ozet disa aktarildi: {exportPath}";
    }

    private void RefreshTrend(IReadOnlyCollection<MeasurementHistoryItem> measurements)
    {
        TrendPoints.Clear();
        // Picks the 10 newest readings, then re-sorts them oldest first so the bars read left to
        // right in time.
        var latest = measurements.OrderByDescending(item => item.Timestamp).Take(10).OrderBy(item => item.Timestamp).ToList();
        // Bars scale against the largest absolute value, floored at 1; with values 5 and 50, max
        // is 50 and heights are 24 + 5/50·96 = 33.6 and 24 + 96 = 120, so heights stay within
        // 24–120.
        var max = Math.Max(1d, latest.Select(item => Math.Abs(item.Value)).DefaultIfEmpty(1d).Max());
        foreach (var item in latest)
        {
            TrendPoints.Add(new DashboardTrendPoint
            {
                Label = item.Timestamp.ToString("HH:mm"),
                MetricName = item.MetricName,
                ValueDisplay = $"{item.Value:0.##} {item.Unit}",
                BarHeight = 24 + (Math.Abs(item.Value) / max * 96)
            });
        }
    }

    private void RefreshDeviceHealth(
        IEnumerable<DeviceRecord> devices,
        IReadOnlyCollection<AlertHistoryItem> alerts,
        IReadOnlyCollection<MeasurementHistoryItem> measurements)
    {
        DeviceHealthItems.Clear();
        // Only the first 8 devices in the given order get a row.
        foreach (var device in devices.Take(8))
        {
            // Alerts and readings are matched to a device by DeviceName, so devices sharing a name
            // also share counts and last reading.
            var openAlertCount = alerts.Count(alert => alert.Status == "Open" && alert.DeviceName == device.DeviceName);
            var latestMeasurement = measurements
                .Where(item => item.DeviceName == device.DeviceName)
                .OrderByDescending(item => item.Timestamp)
                .FirstOrDefault();
            DeviceHealthItems.Add(new DeviceHealthItem
            {
                DeviceName = device.DeviceName,
                FacilityName = device.FacilityName,
                Endpoint = $"{device.IpAddress}:{device.Port}",
                Status = device.Status,
                AlarmBadge = openAlertCount == 0 ? "Alarm yok" : $"{openAlertCount} acik alarm",
                HasOpenAlert = openAlertCount > 0,
                LastReadingDisplay = latestMeasurement is null ? "Okuma yok" : latestMeasurement.Timestamp.ToString("HH:mm:ss")
            });
        }
    }

    /// <summary>
    /// Quotes a field containing a comma, quote or newline and doubles inner quotes, so a"b,c
    /// becomes "a""b,c"; other values pass through unchanged.
    /// </summary>
    private static string Escape(string value)
    {
        return value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value;
    }
}

/// <summary>
/// One bar of the dashboard trend; BarHeight comes from RefreshTrend's scaling and lies between 24
/// and 120.
/// </summary>
public sealed class DashboardTrendPoint
{
    public string Label { get; set; } = string.Empty;

    public string MetricName { get; set; } = string.Empty;

    public string ValueDisplay { get; set; } = string.Empty;

    public double BarHeight { get; set; }
}

/// <summary>
/// One dashboard row per device, built by RefreshDeviceHealth from the device record, its open
/// alerts and its newest reading.
/// </summary>
public sealed class DeviceHealthItem
{
    public string DeviceName { get; set; } = string.Empty;

    public string FacilityName { get; set; } = string.Empty;

    public string Endpoint { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string AlarmBadge { get; set; } = string.Empty;

    public string LastReadingDisplay { get; set; } = string.Empty;

    public bool HasOpenAlert { get; set; }
}
