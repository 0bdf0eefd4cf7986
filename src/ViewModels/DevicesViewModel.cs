/*
 * Backs the device screen, which has three parts: a form that saves a new device record, a device
 * list filtered by facility, and a Modbus TCP holding-register read test. Every loaded device is
 * kept in one private list and copied into the bound Devices collection through the facility
 * filter whenever the devices or the selected facility change. The brand/model value picks the
 * register profile map that is shown. The same value is used to turn a successful test read into
 * stored measurements, while a failed read is stored as an alert. Events tell the owner after each
 * save, stored measurement set or stored alert.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using AlneTo.Desktop.Infrastructure;
using AlneTo.Desktop.Models;
using AlneTo.Desktop.Services;

namespace AlneTo.Desktop.ViewModels;

public sealed class DevicesViewModel : ObservableObject
{
    private readonly SqliteDataService _dataService;
    private readonly DeviceProfileService _deviceProfileService;
    private readonly ModbusTcpTestService _modbusTcpTestService;
    /// <summary>
    /// Holds every loaded or saved device, whatever its facility, and Devices is only a filtered
    /// copy of it. Code that adds a device must add it here and then call ApplyFacilityFilter.
    /// </summary>
    private readonly List<DeviceRecord> _allDevices = [];
    /// <summary>
    /// Both commands are held as RelayCommand rather than ICommand so that property setters can
    /// call RaiseCanExecuteChanged when an input the guard reads changes.
    /// </summary>
    private readonly RelayCommand _saveDeviceCommand;
    private readonly RelayCommand _testModbusTcpCommand;
    private FacilityRecord? _selectedFacility;
    /// <summary>
    /// These form defaults are repeated in ResetForm, so changing one here means changing it there
    /// too.
    /// </summary>
    private string _deviceName = "Ana Dagitim Panosu";
    private string _brandModel = "ENTES MPR-47SE";
    private string _connectionType = "Ethernet";
    private string _protocol = "Modbus TCP";
    private string _ipAddress = "192.168.1.50";
    private int _port = 502;
    private int _meterId = 1;
    private int _pollingIntervalSeconds = 10;
    private string _phaseType = "3 Faz";
    private string _status = "Aktif";
    /// <summary>
    /// The test inputs are separate from MeterId; the register read uses TestMeterId, while the
    /// saved device gets MeterId.
    /// </summary>
    private int _testMeterId = 1;
    private int _testStartAddress;
    private int _testRegisterCount = 2;
    private string _modbusTestResult = "Hazir";
    private string _modbusResponseHex = "-";
    private string _modbusRegisterValues = "-";
    private string _mappedMeasurementValues = "-";
    private string _profileName = "Genel Ham Register Profili";
    private string _saveFeedback = "Hazir";
    private bool _isTestingConnection;
    private string _testStatus = "Hazir";
    private string _testDurationDisplay = "-";
    private string _lastSuccessfulReadDisplay = "Henuz basarili okuma yok";
    private string _testButtonText = "Register Oku";

    /// <summary>
    /// Each event is raised only after the matching data service write has returned, and none of
    /// them carries a payload.
    /// </summary>
    public event Action? DeviceSaved;
    public event Action? MeasurementRecorded;
    public event Action? AlertRecorded;

    public DevicesViewModel(
        SqliteDataService dataService,
        DeviceProfileService deviceProfileService,
        ModbusTcpTestService modbusTcpTestService)
    {
        _dataService = dataService;
        _deviceProfileService = deviceProfileService;
        _modbusTcpTestService = modbusTcpTestService;
        Facilities = new ObservableCollection<FacilityRecord>();
        Devices = new ObservableCollection<DeviceRecord>();
        ProfileMapEntries = new ObservableCollection<DeviceProfileMapEntry>();
        ConnectionTypes = ["Ethernet", "RS485", "Manuel", "MQTT / IoT"];
        Protocols = ["Modbus TCP", "Modbus RTU", "Manuel Veri Girisi", "MQTT"];
        PhaseTypes = ["3 Faz", "1 Faz"];
        Statuses = ["Aktif", "Pasif", "Bakimda"];
        _saveDeviceCommand = new RelayCommand(SaveDevice, CanSaveDevice);
        _testModbusTcpCommand = new RelayCommand(async () => await TestModbusTcpAsync(), CanTestModbusTcp);
        ResetDeviceCommand = new RelayCommand(ResetForm);
    }

    public ObservableCollection<FacilityRecord> Facilities { get; }
    public ObservableCollection<DeviceRecord> Devices { get; }
    public ObservableCollection<DeviceProfileMapEntry> ProfileMapEntries { get; }
    public IReadOnlyList<string> ConnectionTypes { get; }
    public IReadOnlyList<string> Protocols { get; }
    public IReadOnlyList<string> PhaseTypes { get; }
    public IReadOnlyList<string> Statuses { get; }
    public ICommand SaveDeviceCommand => _saveDeviceCommand;
    public ICommand ResetDeviceCommand { get; }
    public ICommand TestModbusTcpCommand => _testModbusTcpCommand;

    /// <summary>
    /// Counts devices in every facility, not only the filtered Devices list, and only matches the
    /// exact status "Aktif". It is computed on each read, so changes to _allDevices must be
    /// announced with OnPropertyChanged.
    /// </summary>
    public int TotalActiveDeviceCount => _allDevices.Count(device => device.Status == "Aktif");

    public FacilityRecord? SelectedFacility
    {
        get => _selectedFacility;
        set
        {
            // The device list is refiltered and save availability rechecked only when the
            // selection actually changes.
            if (SetProperty(ref _selectedFacility, value))
            {
                ApplyFacilityFilter();
                _saveDeviceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string DeviceName
    {
        get => _deviceName;
        set
        {
            SetProperty(ref _deviceName, value);
            _saveDeviceCommand.RaiseCanExecuteChanged();
        }
    }

    public string BrandModel
    {
        get => _brandModel;
        set
        {
            SetProperty(ref _brandModel, value);
            _saveDeviceCommand.RaiseCanExecuteChanged();
            // Every assignment reloads the profile map and profile name, so the map shown always
            // belongs to the brand/model currently entered.
            LoadProfileMap();
        }
    }

    public string ConnectionType
    {
        get => _connectionType;
        set => SetProperty(ref _connectionType, value);
    }

    public string Protocol
    {
        get => _protocol;
        set => SetProperty(ref _protocol, value);
    }

    public string IpAddress
    {
        get => _ipAddress;
        set
        {
            SetProperty(ref _ipAddress, value);
            _testModbusTcpCommand.RaiseCanExecuteChanged();
        }
    }

    public int Port
    {
        get => _port;
        set
        {
            SetProperty(ref _port, value);
            _testModbusTcpCommand.RaiseCanExecuteChanged();
        }
    }

    public int MeterId
    {
        get => _meterId;
        set => SetProperty(ref _meterId, value);
    }

    public int PollingIntervalSeconds
    {
        get => _pollingIntervalSeconds;
        set => SetProperty(ref _pollingIntervalSeconds, value);
    }

    public string PhaseType
    {
        get => _phaseType;
        set => SetProperty(ref _phaseType, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// The test inputs are range-checked in CanTestModbusTcp, so each of these setters makes the
    /// command query that guard again.
    /// </summary>
    public int TestMeterId
    {
        get => _testMeterId;
        set
        {
            SetProperty(ref _testMeterId, value);
            _testModbusTcpCommand.RaiseCanExecuteChanged();
        }
    }

    public int TestStartAddress
    {
        get => _testStartAddress;
        set
        {
            SetProperty(ref _testStartAddress, value);
            _testModbusTcpCommand.RaiseCanExecuteChanged();
        }
    }

    public int TestRegisterCount
    {
        get => _testRegisterCount;
        set
        {
            SetProperty(ref _testRegisterCount, value);
            _testModbusTcpCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Output fields for the test and save results have private setters and are written only by
    /// this class.
    /// </summary>
    public string ModbusTestResult
    {
        get => _modbusTestResult;
        private set => SetProperty(ref _modbusTestResult, value);
    }

    public string ModbusResponseHex
    {
        get => _modbusResponseHex;
        private set => SetProperty(ref _modbusResponseHex, value);
    }

    public string ModbusRegisterValues
    {
        get => _modbusRegisterValues;
        private set => SetProperty(ref _modbusRegisterValues, value);
    }

    public string MappedMeasurementValues
    {
        get => _mappedMeasurementValues;
        private set => SetProperty(ref _mappedMeasurementValues, value);
    }

    public string ProfileName
    {
        get => _profileName;
        private set => SetProperty(ref _profileName, value);
    }

    public string SaveFeedback
    {
        get => _saveFeedback;
        private set => SetProperty(ref _saveFeedback, value);
    }

    public bool IsTestingConnection
    {
        get => _isTestingConnection;
        private set
        {
            // CanTestModbusTcp reads this flag, so raising the change disables the command while a
            // read is running. The button label and the command update only on a real change of
            // the flag.
            if (SetProperty(ref _isTestingConnection, value))
            {
                TestButtonText = value ? "Okunuyor..." : "Register Oku";
                _testModbusTcpCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string TestStatus
    {
        get => _testStatus;
        private set => SetProperty(ref _testStatus, value);
    }

    public string TestDurationDisplay
    {
        get => _testDurationDisplay;
        private set => SetProperty(ref _testDurationDisplay, value);
    }

    public string LastSuccessfulReadDisplay
    {
        get => _lastSuccessfulReadDisplay;
        private set => SetProperty(ref _lastSuccessfulReadDisplay, value);
    }

    public string TestButtonText
    {
        get => _testButtonText;
        private set => SetProperty(ref _testButtonText, value);
    }

    /// <summary>
    /// Keeps the previous selection when the new list has a facility with the same Id, and
    /// otherwise takes the first facility, or null for an empty list. For example, with facility 3
    /// selected and a new list of [1, 3], the new list's facility 3 instance is selected. Assigning
    /// SelectedFacility also refilters the devices.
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
    }

    /// <summary>
    /// Replaces the whole device set, then refilters the list, announces the active count and
    /// reloads the profile map.
    /// </summary>
    public void LoadDevices(IEnumerable<DeviceRecord> devices)
    {
        _allDevices.Clear();
        _allDevices.AddRange(devices);
        ApplyFacilityFilter();
        OnPropertyChanged(nameof(TotalActiveDeviceCount));
        LoadProfileMap();
    }

    /// <summary>
    /// Prefers the instance in Facilities that has the same Id, so that the selection is an item of
    /// the bound list. Falls back to the object passed in when no item has that Id. Passing null
    /// clears the selection, and then all devices are shown.
    /// </summary>
    public void SelectFacility(FacilityRecord? facility)
    {
        SelectedFacility = facility is null ? null : Facilities.FirstOrDefault(item => item.Id == facility.Id) ?? facility;
    }

    private bool CanSaveDevice()
    {
        return SelectedFacility is not null &&
               !string.IsNullOrWhiteSpace(DeviceName) &&
               !string.IsNullOrWhiteSpace(BrandModel);
    }

    private bool CanTestModbusTcp()
    {
        // Upper bounds keep the casts in TestModbusTcpAsync from wrapping, e.g. a TestMeterId of
        // 257 would be sent as 1.
        return !IsTestingConnection &&
               !string.IsNullOrWhiteSpace(IpAddress) &&
               Port > 0 &&
               TestMeterId is > 0 and <= byte.MaxValue &&
               TestStartAddress is >= 0 and <= ushort.MaxValue &&
               TestRegisterCount is > 0 and <= ushort.MaxValue;
    }

    /// <summary>
    /// Writes the form values as a new device under the selected facility. The form is left as it
    /// is after a save.
    /// </summary>
    private void SaveDevice()
    {
        if (SelectedFacility is null)
        {
            SaveFeedback = "Once tesis secin.";
            return;
        }

        // The list keeps the record the data service returns, not the object built here.
        var device = _dataService.AddDevice(new DeviceRecord
        {
            FacilityId = SelectedFacility.Id,
            FacilityName = SelectedFacility.Name,
            DeviceName = DeviceName,
            BrandModel = BrandModel,
            ConnectionType = ConnectionType,
            Protocol = Protocol,
            IpAddress = IpAddress,
            Port = Port,
            MeterId = MeterId,
            PollingIntervalSeconds = PollingIntervalSeconds,
            PhaseType = PhaseType,
            Status = Status
        });

        // Inserting at index 0 puts the newest device first in both the full and the filtered
        // list.
        _allDevices.Insert(0, device);
        ApplyFacilityFilter();
        SaveFeedback = $"{device.DeviceName} kaydedildi";
        OnPropertyChanged(nameof(TotalActiveDeviceCount));
        DeviceSaved?.Invoke();
    }

    /// <summary>
    /// Goes through the property setters, so BrandModel reloads the profile map and both commands
    /// recheck their guards. SelectedFacility and the last test results are left unchanged.
    /// </summary>
    private void ResetForm()
    {
        DeviceName = "Ana Dagitim Panosu";
        BrandModel = "ENTES MPR-47SE";
        ConnectionType = "Ethernet";
        Protocol = "Modbus TCP";
        IpAddress = "192.168.1.50";
        Port = 502;
        MeterId = 1;
        TestMeterId = 1;
        TestStartAddress = 0;
        TestRegisterCount = 2;
        PollingIntervalSeconds = 10;
        PhaseType = "3 Faz";
        Status = "Aktif";
        SaveFeedback = "Form varsayilanlara dondu";
    }

    /// <summary>
    /// Runs one holding-register read with the test inputs, then shows the reply and stores either
    /// measurements or an alert.
    /// </summary>
    private async Task TestModbusTcpAsync()
    {
        // The busy flag and the cleared outputs are set before the await, so the command is
        // disabled and old results are gone while the read runs.
        IsTestingConnection = true;
        TestStatus = "Okunuyor";
        TestDurationDisplay = "-";
        ModbusTestResult = "Holding register okuma denemesi yapiliyor...";
        ModbusResponseHex = "-";
        ModbusRegisterValues = "-";
        MappedMeasurementValues = "-";

        // The stopwatch measures only the service call, and that time is what TestDurationDisplay
        // shows.
        var stopwatch = Stopwatch.StartNew();
        var result = await _modbusTcpTestService.ReadHoldingRegistersAsync(
            IpAddress,
            Port,
            (byte)TestMeterId,
            (ushort)TestStartAddress,
            (ushort)TestRegisterCount);
        stopwatch.Stop();

        ModbusTestResult = result.Message;
        TestDurationDisplay = $"{stopwatch.ElapsedMilliseconds} ms";
        ModbusResponseHex = string.IsNullOrWhiteSpace(result.RawResponseHex) ? "-" : result.RawResponseHex;
        // Labels each register with its address counted from the start address. For example, start
        // 100 with registers [10, 20] gives "HR100=10, HR101=20".
        ModbusRegisterValues = result.Registers.Count == 0
            ? "-"
            : string.Join(", ", result.Registers.Select((value, index) => $"HR{TestStartAddress + index}={value}"));

        // The matching device is looked up before the branch, so both the measurements and the
        // alert carry its Id, or null when no saved device matches.
        var matchedDevice = FindMatchingDevice();

        if (result.IsSuccess)
        {
            var measurements = _deviceProfileService.MapRegisters(
                BrandModel,
                result.Registers,
                TestStartAddress,
                matchedDevice?.Id,
                SelectedFacility?.Id);

            // Each mapped measurement is written on its own, before the summary text is built and
            // MeasurementRecorded is raised.
            foreach (var measurement in measurements)
            {
                _dataService.AddMeasurement(measurement);
            }

            // Values are shown with at most two decimals, so 230.456 appears as 230.46 and 5
            // appears as 5.
            MappedMeasurementValues = string.Join(", ", measurements.Select(item => $"{item.MetricName}={item.Value:0.##} {item.Unit}"));
            TestStatus = "Basarili";
            // The displayed time is local time, while the alert below stores its time in UTC.
            LastSuccessfulReadDisplay = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} ({TestDurationDisplay})";
            MeasurementRecorded?.Invoke();
        }
        else
        {
            TestStatus = "Hata";
            // Stored with status "Open", which is the status the dashboard counts as an open
            // alert.
            _dataService.AddAlert(new AlertRecord
            {
                DeviceId = matchedDevice?.Id,
                FacilityId = SelectedFacility?.Id,
                AlertType = "ModbusTcpTest",
                Severity = "Error",
                Message = result.Message,
                CreatedAt = DateTime.UtcNow,
                Status = "Open"
            });
            AlertRecorded?.Invoke();
        }

        // Clearing the flag enables the command again and restores the button label.
        IsTestingConnection = false;
    }

    /// <summary>
    /// Returns the first saved device in the selected facility with the same IP and port whose meter
    /// id is the unit that was read; with no facility selected, nothing matches a non-null FacilityId.
    /// </summary>
    private DeviceRecord? FindMatchingDevice()
    {
        return _allDevices.FirstOrDefault(device =>
            device.FacilityId == SelectedFacility?.Id &&
            device.IpAddress == IpAddress &&
            device.Port == Port &&
            device.MeterId == TestMeterId);
    }

    /// <summary>
    /// Rebuilds Devices from scratch in the order of _allDevices; with no facility selected, every
    /// device is shown.
    /// </summary>
    private void ApplyFacilityFilter()
    {
        Devices.Clear();

        var filteredDevices = _allDevices.AsEnumerable();
        if (SelectedFacility is not null)
        {
            filteredDevices = filteredDevices.Where(device => device.FacilityId == SelectedFacility.Id);
        }

        foreach (var device in filteredDevices)
        {
            Devices.Add(device);
        }
    }

    /// <summary>
    /// Both the profile map and the profile name come from the profile service, keyed by the
    /// current BrandModel.
    /// </summary>
    private void LoadProfileMap()
    {
        ProfileMapEntries.Clear();

        foreach (var entry in _deviceProfileService.GetProfileMap(BrandModel))
        {
            ProfileMapEntries.Add(entry);
        }

        ProfileName = _deviceProfileService.GetProfileName(BrandModel);
    }
}
