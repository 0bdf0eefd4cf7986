// Part of the energy meter stand-in: answers Modbus TCP requests from a fixed register table.
using System.Net.Sockets;

namespace AlneTo.MeterStub;

public static class MeterServer
{
    public static async Task ServeAsync(TcpListener listener, ushort[] registers)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = AnswerAsync(client, registers);
        }
    }

    private static async Task AnswerAsync(TcpClient client, ushort[] registers)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[7];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    await stream.ReadExactlyAsync(pdu);
                    var reply = Answer(pdu, registers);
                    // The reply keeps the request's transaction id and unit id.
                    byte[] frame = [header[0], header[1], 0, 0, (byte)((reply.Length + 1) >> 8), (byte)(reply.Length + 1), header[6], .. reply];
                    await stream.WriteAsync(frame);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private static byte[] Answer(byte[] pdu, ushort[] registers)
    {
        if (pdu[0] != 0x03)
        {
            return [(byte)(pdu[0] | 0x80), 0x01];
        }

        var start = (pdu[1] << 8) | pdu[2];
        var count = (pdu[3] << 8) | pdu[4];
        if (start + count > registers.Length)
        {
            return [0x83, 0x02];
        }

        var reply = new byte[2 + count * 2];
        reply[0] = 0x03;
        reply[1] = (byte)(count * 2);
        for (var index = 0; index < count; index++)
        {
            reply[2 + index * 2] = (byte)(registers[start + index] >> 8);
            reply[3 + index * 2] = (byte)registers[start + index];
        }

        return reply;
    }
}
