using System.Net;
using System.Net.Sockets;
using AlneTo.Desktop.Services;
using AlneTo.Desktop.ViewModels;
using AlneTo.MeterStub;
using Microsoft.Data.Sqlite;
using Xunit;

// Every test starts from a new database file in the same folder, so tests must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneTo.Desktop.Tests;

internal static class TestApp
{
    public static string DataDirectory => Path.Combine(AppContext.BaseDirectory, "data");

    /// <summary>
    /// Builds the window's view model as the start does, on a new database.
    /// </summary>
    public static MainWindowViewModel Start()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(DataDirectory))
        {
            Directory.Delete(DataDirectory, recursive: true);
        }

        return new MainWindowViewModel(new SqliteDataService(), new DeviceProfileService(), new ModbusTcpTestService());
    }

    public static int StartMeter(params ushort[] registers)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = MeterServer.ServeAsync(listener, registers);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The read command runs async void, so the test waits until it has finished.
    /// </summary>
    public static async Task ReadRegistersAsync(DevicesViewModel devices, int port, int startAddress, int registerCount)
    {
        devices.IpAddress = "127.0.0.1";
        devices.Port = port;
        devices.TestStartAddress = startAddress;
        devices.TestRegisterCount = registerCount;
        devices.TestModbusTcpCommand.Execute(null);
        for (var waited = 0; devices.IsTestingConnection && waited < 200; waited++)
        {
            await Task.Delay(50);
        }

        Assert.False(devices.IsTestingConnection);
    }
}
