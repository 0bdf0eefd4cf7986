using AlneTo.Desktop.Services;
using Xunit;

namespace AlneTo.Desktop.Tests;

public sealed class FacilitiesAndDevicesTests
{
    [Fact]
    public void AddedFacilityIsStoredAndSelectedInBothViews()
    {
        var app = TestApp.Start();
        app.Facilities.FacilityName = "Kuzey Fabrikasi";
        app.Facilities.FacilityCode = "KZY-1";

        app.Facilities.AddFacilityCommand.Execute(null);

        var stored = Assert.Single(new SqliteDataService().GetFacilities(), item => item.Name == "Kuzey Fabrikasi");
        Assert.Equal(stored.Id, app.Facilities.SelectedFacility!.Id);
        Assert.Equal(stored.Id, app.Devices.SelectedFacility!.Id);
        Assert.Contains(app.Devices.Facilities, item => item.Id == stored.Id);
        Assert.Empty(app.Devices.Devices);
        Assert.Equal(2, app.Dashboard.TotalFacilityCount);

        app.Facilities.FacilityCode = " ";
        Assert.False(app.Facilities.AddFacilityCommand.CanExecute(null));
        app.Facilities.FacilityCode = "KZY-2";
        app.Facilities.FacilityName = "";
        Assert.False(app.Facilities.AddFacilityCommand.CanExecute(null));
    }

    [Fact]
    public void ChoosingAFacilityFiltersTheDevices()
    {
        var app = TestApp.Start();
        var demo = app.Facilities.SelectedFacility;
        app.Facilities.FacilityName = "Kuzey Fabrikasi";
        app.Facilities.AddFacilityCommand.Execute(null);
        app.Devices.DeviceName = "Kuzey Pano";
        app.Devices.SaveDeviceCommand.Execute(null);

        app.Facilities.SelectedFacility = demo;

        Assert.Equal("Ana Dagitim Panosu", Assert.Single(app.Devices.Devices).DeviceName);
        app.Facilities.SelectedFacility = app.Facilities.Facilities.Single(item => item.Name == "Kuzey Fabrikasi");
        Assert.Equal("Kuzey Pano", Assert.Single(app.Devices.Devices).DeviceName);
    }

    [Fact]
    public void SavedDeviceHeadsTheListAndResetRestoresDefaults()
    {
        var app = TestApp.Start();
        app.Devices.DeviceName = "Kompresor Panosu";
        app.Devices.IpAddress = "127.0.0.1";

        app.Devices.SaveDeviceCommand.Execute(null);

        Assert.Equal("Kompresor Panosu", app.Devices.Devices[0].DeviceName);
        Assert.Equal(2, app.Devices.Devices.Count);
        Assert.Equal(2, app.Dashboard.ActiveDeviceCount);
        Assert.Equal("Kompresor Panosu kaydedildi", app.Devices.SaveFeedback);
        Assert.Equal(2, new SqliteDataService().GetDevices().Count);

        app.Devices.DeviceName = " ";
        Assert.False(app.Devices.SaveDeviceCommand.CanExecute(null));

        app.Devices.ResetDeviceCommand.Execute(null);
        Assert.Equal("Ana Dagitim Panosu", app.Devices.DeviceName);
        Assert.Equal(502, app.Devices.Port);
        Assert.Equal("Form varsayilanlara dondu", app.Devices.SaveFeedback);
        Assert.True(app.Devices.SaveDeviceCommand.CanExecute(null));
    }

    [Fact]
    public void BrandModelSwitchesTheRegisterProfile()
    {
        var app = TestApp.Start();
        Assert.Equal("ENTES MPR-47SE Register Profili", app.Devices.ProfileName);
        Assert.Equal(["Gerilim L1", "Akim L1", "Aktif Guc", "Frekans"], app.Devices.ProfileMapEntries.Select(item => item.MetricName));

        app.Devices.BrandModel = "Genel Sayac";
        Assert.Equal("Genel Ham Register Profili", app.Devices.ProfileName);
        Assert.Empty(app.Devices.ProfileMapEntries);

        app.Devices.BrandModel = "  entes mpr-47se ";
        Assert.Equal("ENTES MPR-47SE Register Profili", app.Devices.ProfileName);
        Assert.Equal(4, app.Devices.ProfileMapEntries.Count);
    }
}
