using System.Net;
using System.Net.Sockets;
using AlneTo.Desktop.Services;
using Xunit;

namespace AlneTo.Desktop.Tests;

public sealed class ModbusReadTests
{
    [Fact]
    public async Task SuccessfulReadIsMappedStoredAndShown()
    {
        var app = TestApp.Start();
        var port = TestApp.StartMeter(2301, 512, 1180, 5000, 7, 9);
        // The read goes to unit 1 (TestMeterId), so it belongs to the saved meter 1, whatever
        // meter id the form holds afterwards.
        app.Devices.DeviceName = "Kompresor Panosu";
        app.Devices.IpAddress = "127.0.0.1";
        app.Devices.Port = port;
        app.Devices.SaveDeviceCommand.Execute(null);
        app.Devices.MeterId = 2;

        await TestApp.ReadRegistersAsync(app.Devices, port, startAddress: 2, registerCount: 4);

        Assert.Equal("Basarili", app.Devices.TestStatus);
        Assert.Equal("HR2=1180, HR3=5000, HR4=7, HR5=9", app.Devices.ModbusRegisterValues);
        Assert.EndsWith("00 0B 01 03 08 04 9C 13 88 00 07 00 09", app.Devices.ModbusResponseHex);
        Assert.Equal($"Aktif Guc={11.8:0.##} kW, Frekans=50 Hz, HR4=7 raw, HR5=9 raw", app.Devices.MappedMeasurementValues);
        Assert.Equal(5, app.Measurements.TotalCount);
        Assert.Equal(5, app.Dashboard.MeasurementCount);
        Assert.Contains(app.Measurements.Measurements, item => item.MetricName == "Frekans" && item.Unit == "Hz" && item.Value == 50);
        Assert.Equal(4, app.Measurements.Measurements.Count(item => item.DeviceName == "Kompresor Panosu"));
        Assert.Contains(app.Dashboard.TrendPoints, item => item.MetricName == "Aktif Guc");
        Assert.Equal(0, app.Dashboard.OpenAlertCount);
    }

    [Fact]
    public async Task ExceptionReplyIsStoredAsOpenAlert()
    {
        var app = TestApp.Start();
        var port = TestApp.StartMeter(2301, 512);

        await TestApp.ReadRegistersAsync(app.Devices, port, startAddress: 0, registerCount: 4);

        Assert.Equal("Hata", app.Devices.TestStatus);
        Assert.EndsWith("00 03 01 83 02", app.Devices.ModbusResponseHex);
        var alert = Assert.Single(app.Alerts.Alerts);
        Assert.Equal("Cihaz istisna kodu dondu: 2", alert.Message);
        Assert.Equal("Open", alert.Status);
        Assert.Equal(1, app.Dashboard.OpenAlertCount);
        Assert.Equal("Dikkat gerekli", app.Dashboard.ConnectionHealth);
        Assert.Equal(1, app.Measurements.TotalCount);
    }

    [Fact]
    public async Task RefusedConnectionIsStoredAsAlert()
    {
        var app = TestApp.Start();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await TestApp.ReadRegistersAsync(app.Devices, port, startAddress: 0, registerCount: 2);

        Assert.Equal("Hata", app.Devices.TestStatus);
        Assert.StartsWith("Baglanti kurulamadi", Assert.Single(app.Alerts.Alerts).Message);
    }

    [Fact]
    public async Task BrokenRepliesAreReturnedAsFailures()
    {
        var service = new ModbusTcpTestService();

        // Another transaction id than the request's.
        var port = AnswerOnce(request => [(byte)(request[0] + 1), request[1], 0, 0, 0, 5, 1, 3, 2, 0, 7]);
        var result = await service.ReadHoldingRegistersAsync("127.0.0.1", port, 1, 0, 1);
        Assert.False(result.IsSuccess);
        Assert.Equal("Yanit istekle eslesmiyor.", result.Message);

        // The header promises more bytes than arrive before the connection closes.
        port = AnswerOnce(request => [request[0], request[1], 0, 0, 0, 5, 1, 3]);
        result = await service.ReadHoldingRegistersAsync("127.0.0.1", port, 1, 0, 1);
        Assert.False(result.IsSuccess);
        Assert.Equal("Baglanti yanit tamamlanmadan kapandi.", result.Message);

        // A device that accepts the connection and never answers.
        port = AnswerOnce(null);
        result = await service.ReadHoldingRegistersAsync("127.0.0.1", port, 1, 0, 1);
        Assert.False(result.IsSuccess);
        Assert.Contains("yanit vermedi", result.Message);
    }

    /// <summary>
    /// Accepts one connection, reads the 12-byte request and writes the given reply, then closes;
    /// with no reply it holds the connection open without answering.
    /// </summary>
    private static int AnswerOnce(Func<byte[], byte[]>? reply)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new byte[12];
            await stream.ReadExactlyAsync(request);
            if (reply is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                return;
            }

            await stream.WriteAsync(reply(request));
            listener.Stop();
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
