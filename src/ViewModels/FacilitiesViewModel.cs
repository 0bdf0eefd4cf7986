/*
 * Keeps the facility list and an add-facility form, and reports selection changes and additions
 * through events so another view model can follow them. Reloading keeps the selection by Id.
 * Adding writes the trimmed form values through the data service, appends the returned record and
 * selects it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using AlneTo.Desktop.Infrastructure;
using AlneTo.Desktop.Models;
using AlneTo.Desktop.Services;

namespace AlneTo.Desktop.ViewModels;

public sealed class FacilitiesViewModel : ObservableObject
{
    private readonly SqliteDataService _dataService;
    private readonly RelayCommand _addFacilityCommand;
    private FacilityRecord? _selectedFacility;
    private string _facilityName = "AlneTo Demo Tesisi";
    private string _facilityCode = "SFR-DEMO";
    private string _facilityDescription = "Demo tesis ve enerji izleme senaryosu";
    private string _feedback = "Hazir";

    /// <summary>
    /// SelectedFacilityChanged fires only on a real change, including a change to null.
    /// FacilityAdded fires after the new facility has already been selected.
    /// </summary>
    public event Action<FacilityRecord?>? SelectedFacilityChanged;
    public event Action<FacilityRecord>? FacilityAdded;

    public FacilitiesViewModel(SqliteDataService dataService)
    {
        _dataService = dataService;
        Facilities = new ObservableCollection<FacilityRecord>();
        _addFacilityCommand = new RelayCommand(AddFacility, CanAddFacility);
    }

    public ObservableCollection<FacilityRecord> Facilities { get; }
    public ICommand AddFacilityCommand => _addFacilityCommand;

    /// <summary>
    /// Derived from Facilities and not raised by the collection, so every change to the list is
    /// followed by a manual OnPropertyChanged.
    /// </summary>
    public int TotalFacilityCount => Facilities.Count;

    public FacilityRecord? SelectedFacility
    {
        get => _selectedFacility;
        set
        {
            if (SetProperty(ref _selectedFacility, value))
            {
                SelectedFacilityChanged?.Invoke(value);
            }
        }
    }

    public string FacilityName
    {
        get => _facilityName;
        set
        {
            SetProperty(ref _facilityName, value);
            _addFacilityCommand.RaiseCanExecuteChanged();
        }
    }

    public string FacilityCode
    {
        get => _facilityCode;
        set
        {
            SetProperty(ref _facilityCode, value);
            _addFacilityCommand.RaiseCanExecuteChanged();
        }
    }

    public string FacilityDescription
    {
        get => _facilityDescription;
        set => SetProperty(ref _facilityDescription, value);
    }

    public string Feedback
    {
        get => _feedback;
        private set => SetProperty(ref _feedback, value);
    }

    /// <summary>
    /// Same rule as the device view model: keep the facility with the previous Id, else take the
    /// first, else null.
    /// </summary>
    public void LoadFacilities(IEnumerable<FacilityRecord> facilities)
    {
        var selectedId = SelectedFacility?.Id;
        Facilities.Clear();
        foreach (var facility in facilities)
        {
            Facilities.Add(facility);
        }

        SelectedFacility = Facilities.FirstOrDefault(item => item.Id == selectedId) ?? Facilities.FirstOrDefault();
        OnPropertyChanged(nameof(TotalFacilityCount));
    }

    private bool CanAddFacility()
    {
        // A name or code of only whitespace blocks the add, while the description may be empty.
        return !string.IsNullOrWhiteSpace(FacilityName) && !string.IsNullOrWhiteSpace(FacilityCode);
    }

    private void AddFacility()
    {
        var facility = _dataService.AddFacility(FacilityName.Trim(), FacilityCode.Trim(), FacilityDescription.Trim());
        Facilities.Add(facility);
        // Selecting the new facility raises SelectedFacilityChanged before FacilityAdded, so
        // listeners see the new selection before the addition.
        SelectedFacility = facility;
        Feedback = $"{facility.Name} tesisi eklendi";
        OnPropertyChanged(nameof(TotalFacilityCount));
        FacilityAdded?.Invoke(facility);
    }
}
