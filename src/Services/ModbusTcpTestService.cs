using System.IO;
using System.Net.Sockets;
using AlneTo.Desktop.Models;

namespace AlneTo.Desktop.Services;

/// <summary>
/// One-off Modbus TCP client: sends a single read-holding-registers request (function 3) and
/// reports the outcome as a result, never as an exception, so the caller can record an alert.
/// </summary>
public sealed class ModbusTcpTestService
{
    private const byte ReadHoldingRegisters = 0x03;
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(3);
    private int _transactionId;

    public async Task<ModbusTcpTestResult> ReadHoldingRegistersAsync(
        string ipAddress,
        int port,
        byte unitId,
        ushort startAddress,
        ushort registerCount)
    {
        var transactionId = (ushort)Interlocked.Increment(ref _transactionId);
        // MBAP header (transaction id, protocol 0, length of what follows, unit id), then the PDU.
        byte[] request =
        [
            (byte)(transactionId >> 8), (byte)transactionId,
            0, 0,
            0, 6,
            unitId,
            ReadHoldingRegisters,
            (byte)(startAddress >> 8), (byte)startAddress,
            (byte)(registerCount >> 8), (byte)registerCount
        ];

        byte[] response;
        try
        {
            // One deadline covers connect, send and the whole reply, so a silent device cannot
            // keep the test button disabled.
            using var timeout = new CancellationTokenSource(ReplyTimeout);
            using var client = new TcpClient();
            await client.ConnectAsync(ipAddress, port, timeout.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(request, timeout.Token);

            var header = new byte[7];
            await stream.ReadExactlyAsync(header, timeout.Token);
            var length = (header[4] << 8) | header[5];
            // The length field counts the unit id, which is already in the header.
            var body = new byte[Math.Max(length - 1, 0)];
            await stream.ReadExactlyAsync(body, timeout.Token);
            response = [.. header, .. body];
        }
        catch (OperationCanceledException)
        {
            return Failure($"Cihaz {ReplyTimeout.TotalSeconds:0} saniye icinde yanit vermedi.");
        }
        catch (EndOfStreamException)
        {
            return Failure("Baglanti yanit tamamlanmadan kapandi.");
        }
        catch (Exception ex) when (ex is SocketException or IOException or ArgumentException)
        {
            return Failure($"Baglanti kurulamadi: {ex.Message}");
        }

        var hex = BitConverter.ToString(response).Replace('-', ' ');
        var responseId = (response[0] << 8) | response[1];
        if (responseId != transactionId || response.Length < 9)
        {
            return Failure("Yanit istekle eslesmiyor.", hex);
        }

        if (response[7] == (ReadHoldingRegisters | 0x80))
        {
            return Failure($"Cihaz istisna kodu dondu: {response[8]}", hex);
        }

        if (response[7] != ReadHoldingRegisters)
        {
            return Failure($"Beklenmeyen fonksiyon kodu: {response[7]}", hex);
        }

        // Registers follow the byte count at offset 8, each a big-endian word.
        var registers = new ushort[Math.Min(response[8], response.Length - 9) / 2];
        for (var index = 0; index < registers.Length; index++)
        {
            registers[index] = (ushort)((response[9 + index * 2] << 8) | response[10 + index * 2]);
        }

        return new ModbusTcpTestResult
        {
            IsSuccess = true,
            Message = $"{registers.Length} holding register okundu.",
            RawResponseHex = hex,
            Registers = registers
        };
    }

    private static ModbusTcpTestResult Failure(string message, string rawResponseHex = "")
    {
        return new ModbusTcpTestResult { IsSuccess = false, Message = message, RawResponseHex = rawResponseHex };
    }
}
