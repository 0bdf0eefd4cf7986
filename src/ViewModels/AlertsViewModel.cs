using System.Collections.ObjectModel;
using AlneTo.Desktop.Infrastructure;
using AlneTo.Desktop.Models;

namespace AlneTo.Desktop.ViewModels;

/// <summary>
/// Read-only alert history; callers replace its whole contents through Load.
/// </summary>
public sealed class AlertsViewModel : ObservableObject
{
    public AlertsViewModel()
    {
        Alerts = new ObservableCollection<AlertHistoryItem>();
    }

    public ObservableCollection<AlertHistoryItem> Alerts { get; }
    public int TotalCount => Alerts.Count;

    public void Load(IEnumerable<AlertHistoryItem> items)
    {
        Alerts.Clear();
        foreach (var item in items)
        {
            Alerts.Add(item);
        }

        OnPropertyChanged(nameof(TotalCount));
    }
}
