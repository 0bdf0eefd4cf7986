// Stand-in for the energy meter, a device this machine lacks: a Modbus TCP server on 127.0.0.1
// that serves the holding registers given on its command line.
// Usage: dotnet run --project stubs/MeterStub -- <port> <HR0> <HR1> ...
using System.Net;
using System.Net.Sockets;
using AlneTo.MeterStub;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Sayac taklidi 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port} adresinde dinliyor");
await MeterServer.ServeAsync(listener, args.Skip(1).Select(ushort.Parse).ToArray());
