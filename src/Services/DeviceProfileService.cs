using AlneTo.Desktop.Models;

namespace AlneTo.Desktop.Services;

/// <summary>
/// Chooses the register profile for a brand/model and turns raw holding registers into
/// measurements; a model with no profile of its own falls back to the raw registers.
/// </summary>
public sealed class DeviceProfileService
{
    private const string EntesModel = "ENTES MPR-47SE";

    private static readonly IReadOnlyList<DeviceProfileMapEntry> EntesMap =
    [
        new() { Address = 0, MetricName = "Gerilim L1", Unit = "V", Scale = 0.1 },
        new() { Address = 1, MetricName = "Akim L1", Unit = "A", Scale = 0.01 },
        new() { Address = 2, MetricName = "Aktif Guc", Unit = "kW", Scale = 0.01 },
        new() { Address = 3, MetricName = "Frekans", Unit = "Hz", Scale = 0.01 }
    ];

    public IReadOnlyList<DeviceProfileMapEntry> GetProfileMap(string brandModel)
    {
        return IsEntes(brandModel) ? EntesMap : [];
    }

    public string GetProfileName(string brandModel)
    {
        return IsEntes(brandModel) ? "ENTES MPR-47SE Register Profili" : "Genel Ham Register Profili";
    }

    public List<MeasurementRecord> MapRegisters(
        string brandModel,
        IReadOnlyList<ushort> registers,
        int startAddress,
        int? deviceId,
        int? facilityId)
    {
        var map = GetProfileMap(brandModel);
        // One UTC stamp for the whole read, like the seed row and the alerts, so ORDER BY Timestamp
        // keeps the rows in time order.
        var timestamp = DateTime.UtcNow;

        return registers.Select((raw, index) =>
        {
            var address = startAddress + index;
            var entry = map.FirstOrDefault(item => item.Address == address);
            return new MeasurementRecord
            {
                DeviceId = deviceId,
                FacilityId = facilityId,
                Timestamp = timestamp,
                MetricName = entry?.MetricName ?? $"HR{address}",
                Value = entry is null ? raw : raw * entry.Scale,
                Unit = entry?.Unit ?? "raw",
                Quality = "Good"
            };
        }).ToList();
    }

    private static bool IsEntes(string brandModel)
    {
        return string.Equals(brandModel.Trim(), EntesModel, StringComparison.OrdinalIgnoreCase);
    }
}
