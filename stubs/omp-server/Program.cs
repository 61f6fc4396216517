// Stand-in for the open.mp game server (omp-server): it reads network.port from the config.json beside it,
// binds UDP on 127.0.0.1 at that port and answers each SA-MP ping query ('p') with the same packet.
// Everything else is ignored; it runs until it is ended.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace MiroNex;

internal static class OmpServer
{
    private static async Task Main()
    {
        using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json")));
        var port = config.RootElement.GetProperty("network").GetProperty("port").GetInt32();
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Console.WriteLine($"omp-server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var query = await socket.ReceiveAsync();
            // "SAMP", 4 address bytes, 2 port bytes, the opcode, 4 bytes the client chose.
            if (query.Buffer.Length == 15 && query.Buffer.AsSpan(0, 4).SequenceEqual("SAMP"u8) && query.Buffer[10] == (byte)'p')
                await socket.SendAsync(query.Buffer, query.RemoteEndPoint);
        }
    }
}
