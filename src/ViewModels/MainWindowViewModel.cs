/*
 * Creates the data service setup and every screen's view model, initialising storage first. It
 * wires the facility and device view models together through events and then loads all data once.
 * The facility selection is pushed into the device view model. A save, a stored measurement, a
 * stored alert or a new facility triggers a dashboard refresh that reads the measurement and alert
 * history again and reloads those two screens.
 */
using AlneTo.Desktop.Infrastructure;
using AlneTo.Desktop.Services;

namespace AlneTo.Desktop.ViewModels;

public sealed class MainWindowViewModel : ObservableObject
{
    private readonly SqliteDataService _dataService;

    public MainWindowViewModel(
        SqliteDataService dataService,
        DeviceProfileService deviceProfileService,
        ModbusTcpTestService modbusTcpTestService)
    {
        _dataService = dataService;
        // Storage is initialised before any view model is created or reads data.
        _dataService.Initialize();

        Dashboard = new DashboardViewModel(_dataService.DatabasePath);
        Facilities = new FacilitiesViewModel(_dataService);
        Devices = new DevicesViewModel(_dataService, deviceProfileService, modbusTcpTestService);
        Measurements = new MeasurementsHistoryViewModel();
        Alerts = new AlertsViewModel();
        Settings = new SettingsViewModel(new UserManagementService(_dataService));

        // The device view model keeps its own facility selection, so this handler keeps it in step
        // with the facility screen.
        Facilities.SelectedFacilityChanged += facility => Devices.SelectFacility(facility);
        Facilities.FacilityAdded += facility =>
        {
            // When SelectedFacilityChanged fired for the new facility, the device view model's own
            // list did not yet contain it. Reloading that list and selecting again points the
            // selection at the listed instance.
            Devices.LoadFacilities(Facilities.Facilities);
            Devices.SelectFacility(facility);
            RefreshDashboard();
        };

        Devices.DeviceSaved += RefreshDashboard;
        Devices.MeasurementRecorded += RefreshDashboard;
        Devices.AlertRecorded += RefreshDashboard;

        // Runs after the events are wired, so selection changes made during loading already reach
        // the device view model.
        LoadData();
    }

    public DashboardViewModel Dashboard { get; }
    public FacilitiesViewModel Facilities { get; }
    public DevicesViewModel Devices { get; }
    public MeasurementsHistoryViewModel Measurements { get; }
    public AlertsViewModel Alerts { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>
    /// Facilities are loaded first, then copied to the device view model, then devices are loaded.
    /// The explicit SelectFacility is needed because the device view model's LoadFacilities may
    /// have chosen a different facility than the facility screen.
    /// </summary>
    private void LoadData()
    {
        Facilities.LoadFacilities(_dataService.GetFacilities());
        Devices.LoadFacilities(Facilities.Facilities);
        Devices.LoadDevices(_dataService.GetDevices());
        Devices.SelectFacility(Facilities.SelectedFacility);
        Measurements.Load(_dataService.GetMeasurementHistory());
        Alerts.Load(_dataService.GetAlertHistory());
        RefreshDashboard();
    }

    /// <summary>
    /// Reads the history once and passes the same lists to the dashboard and to both history
    /// screens. Devices.Devices is the facility-filtered list, not every device.
    /// </summary>
    private void RefreshDashboard()
    {
        var measurements = _dataService.GetMeasurementHistory();
        var alerts = _dataService.GetAlertHistory();

        Dashboard.Update(
            Facilities.TotalFacilityCount,
            Devices.TotalActiveDeviceCount,
            measurements.Count,
            alerts.Count(item => item.Status == "Open"),
            Devices.Devices,
            measurements,
            alerts);

        Measurements.Load(measurements);
        Alerts.Load(alerts);
    }
}
