using Xunit;

namespace AlneTo.Desktop.Tests;

public sealed class DashboardTests
{
    [Fact]
    public void StartShowsSeededDataAndAgreeingCounts()
    {
        var app = TestApp.Start();

        Assert.Equal("AlneTo Demo Tesisi", Assert.Single(app.Facilities.Facilities).Name);
        Assert.Equal("Ana Dagitim Panosu", Assert.Single(app.Devices.Devices).DeviceName);
        Assert.Equal("HR0", Assert.Single(app.Measurements.Measurements).MetricName);
        Assert.Equal(2, app.Settings.Users.Count);
        Assert.Equal(0, app.Alerts.TotalCount);
        Assert.Equal(1, app.Dashboard.TotalFacilityCount);
        Assert.Equal(1, app.Dashboard.ActiveDeviceCount);
        Assert.Equal(1, app.Dashboard.MeasurementCount);
        Assert.Equal(0, app.Dashboard.OpenAlertCount);
        Assert.Equal("Saglikli", app.Dashboard.ConnectionHealth);
        Assert.Single(app.Dashboard.TrendPoints);
        Assert.Single(app.Dashboard.DeviceHealthItems);
    }

    [Fact]
    public void BackupCopiesTheDatabaseAndNamesTheCopy()
    {
        var app = TestApp.Start();

        app.Dashboard.BackupDatabaseCommand.Execute(null);

        var backup = Assert.Single(Directory.GetFiles(Path.Combine(TestApp.DataDirectory, "backups")));
        Assert.Equal($"Yedek olusturuldu: {backup}", app.Dashboard.OperationsFeedback);
    }

    [Fact]
    public void ExportWritesCountsAndLatestMeasurement()
    {
        var app = TestApp.Start();

        app.Dashboard.ExportSummaryCommand.Execute(null);

        var export = Assert.Single(Directory.GetFiles(Path.Combine(TestApp.DataDirectory, "exports"), "*.csv"));
        var lines = File.ReadAllLines(export);
        Assert.Contains("TotalFacilities,1", lines);
        Assert.Contains("ActiveDevices,1", lines);
        Assert.Contains("Measurements,1", lines);
        Assert.Contains("OpenAlerts,0", lines);
        Assert.Contains(lines, line => line.EndsWith(",AlneTo Demo Tesisi,Ana Dagitim Panosu,HR0,230,raw,Seed"));
        Assert.Equal($"Ozet disa aktarildi: {export}", app.Dashboard.OperationsFeedback);
    }

    [Fact]
    public void ChangingRoleIsLoggedFirst()
    {
        var app = TestApp.Start();

        app.Dashboard.SelectedUserRole = "Yonetici";

        Assert.EndsWith("Rol degisti: Yonetici", app.Dashboard.OperationLog[0]);
    }
}
