using System.Text.Json;

namespace MiroNex;

internal static class GameEndpoint
{
    internal static bool ConfigMatches(JsonElement config, LauncherSettings settings) =>
        config.TryGetProperty("website", out var web) &&
        string.Equals(web.GetString()?.TrimEnd('/'), settings.WebBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) &&
        config.TryGetProperty("network", out var network) &&
        network.TryGetProperty("port", out var port) && port.TryGetInt32(out var p) && p == settings.GamePort;
    /// <summary>
    /// Returns true at the first live omp-server whose folder holds a matching config.json. A
    /// process is skipped if it cannot be inspected or if its config is missing, over 2,000,000
    /// bytes or invalid JSON.
    /// </summary>
    private static bool MatchingServerRuns(LauncherSettings settings) {
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("omp-server")) using (process) {
            try {
                var directory = Path.GetDirectoryName(process.MainModule?.FileName); if (directory is null) continue;
                var config = Path.Combine(directory, "config.json");
                if (!File.Exists(config) || new FileInfo(config).Length > 2_000_000) continue;
                using var document = JsonDocument.Parse(File.ReadAllText(config));
                if (ConfigMatches(document.RootElement, settings) && !process.HasExited) return true;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.ComponentModel.Win32Exception or InvalidOperationException) { continue; }
        }
        return false;
    }
    /// <summary>
    /// The 15-byte query holds "SAMP", the loopback address, the port low byte first (7777 = 0x1E61
    /// gives 0x61, 0x1E), opcode 'p' and four random bytes. Only a reply equal to it byte for byte
    /// returns true.
    /// </summary>
    private static async Task<bool> LoopbackRespondsAsync(int port) {
        try {
            var packet = new byte[15]; "SAMP"u8.ToArray().CopyTo(packet,0);
            System.Net.IPAddress.Loopback.GetAddressBytes().CopyTo(packet,4);
            packet[8]=(byte)port; packet[9]=(byte)(port>>8); packet[10]=(byte)'p';
            System.Security.Cryptography.RandomNumberGenerator.Fill(packet.AsSpan(11));
            using var socket = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            // Connecting limits received datagrams to that peer. The 800 ms token bounds both the
            // send and the receive, and its expiry or a socket error gives false.
            socket.Connect(System.Net.IPAddress.Loopback,port); using var timeout=new CancellationTokenSource(800);
            await socket.SendAsync(packet,timeout.Token).ConfigureAwait(false);
            return (await socket.ReceiveAsync(timeout.Token).ConfigureAwait(false)).Buffer.SequenceEqual(packet);
        } catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException) {
            return false;
        }
    }
    internal static async Task<string> ResolveAsync(LauncherSettings settings, Action<string> log) {
        if (settings.PreferLocalServer && MatchingServerRuns(settings) && await LoopbackRespondsAsync(settings.GamePort).ConfigureAwait(false)) {
            log($"[GAME ROUTE] Matching open.mp server runs on this PC; using 127.0.0.1:{settings.GamePort} to avoid public UDP hairpin. Public host remains {settings.ServerHost}");
            return "127.0.0.1";
        }
        log($"[GAME ROUTE] Using configured public host {settings.ServerHost}:{settings.GamePort}");
        return settings.ServerHost;
    }
    internal static async Task ProbeAsync(string output) {
        var settings = LauncherSettings.Current;
        var actual = await ResolveAsync(settings, _ => {}).ConfigureAwait(false);
        var remote = await ResolveAsync(new LauncherSettings { ServerHost = settings.ServerHost, GamePort = settings.GamePort, WebBaseUrl = settings.WebBaseUrl, PreferLocalServer = false }, _ => {}).ConfigureAwait(false);
        using var matching = JsonDocument.Parse(JsonSerializer.Serialize(new { website = settings.WebBaseUrl, network = new { port = settings.GamePort } }));
        using var wrongSite = JsonDocument.Parse(JsonSerializer.Serialize(new { website = "https://example.invalid", network = new { port = settings.GamePort } }));
        // Stays within the port range: 65535 gives 65534, and 7777 gives 7778.
        var wrongPortValue = settings.GamePort == 65535 ? 65534 : settings.GamePort + 1;
        using var wrongPort = JsonDocument.Parse(JsonSerializer.Serialize(new { website = settings.WebBaseUrl, network = new { port = wrongPortValue } }));
        // identityOk and negativeOk are written as true because this branch is reached only when
        // those checks have passed.
        if (ConfigMatches(matching.RootElement, settings) && !ConfigMatches(wrongSite.RootElement, settings) &&
            !ConfigMatches(wrongPort.RootElement, settings) && remote == settings.ServerHost)
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { configuredHost = settings.ServerHost, connectHost = actual, port = settings.GamePort, localPreferred = settings.PreferLocalServer, remoteOk = remote == settings.ServerHost, identityOk = true, negativeOk = true })).ConfigureAwait(false);
        else throw new InvalidDataException("Game route checks failed.");
    }
}
