/*
 * Holds the measurement history for display. Load replaces the whole collection and then announces
 * TotalCount, which is computed from that collection.
 */
using System.Collections.ObjectModel;
using AlneTo.Desktop.Infrastructure;
using AlneTo.Desktop.Models;

namespace AlneTo.Desktop.ViewModels;

public sealed class MeasurementsHistoryViewModel : ObservableObject
{
    public MeasurementsHistoryViewModel()
    {
        Measurements = new ObservableCollection<MeasurementHistoryItem>();
    }

    public ObservableCollection<MeasurementHistoryItem> Measurements { get; }
    public int TotalCount => Measurements.Count;

    public void Load(IEnumerable<MeasurementHistoryItem> items)
    {
        Measurements.Clear();
        foreach (var item in items)
        {
            Measurements.Add(item);
        }

        OnPropertyChanged(nameof(TotalCount));
    }
}
