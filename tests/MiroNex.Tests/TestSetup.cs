/*
 * Gives every test one settings file and one update origin on loopback. The module initializer
 * writes launcher.env with free ports and points MITETEC_CONFIG_FILE at it. Origin's static
 * constructor fills an origin folder and starts an UpdateServer on it, and Origin also makes game
 * folders and reads JSON reports.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace MiroNex;

// LauncherSettings.Current loads once per process: every test sees this one settings file, on loopback.
internal static class TestSetup
{
    internal static readonly string Root = Directory.CreateTempSubdirectory("mironex-tests-").FullName;
    internal static int WebPort, GamePort;

    [ModuleInitializer]
    internal static void Initialize()
    {
        WebPort = FreeTcpPort();
        // Binding to port 0 lets the OS pick a free UDP port, which is read here and then
        // released.
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) GamePort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var settings = Path.Combine(Root, "launcher.env");
        // The lines cover an export prefix, escaped double and single quotes, a single-quoted
        // value, trailing # comments, a comment line and a line with no '='.
        File.WriteAllLines(settings, new[]
        {
            "# MITETEC test run",
            "export APP_NAME=\"MITETEC \\\"Test\\\" \\'VN\\'\" # display name",
            $"APP_URL=http://127.0.0.1:{WebPort}/ # update origin stand-in",
            "GAME_HOST='localhost' # game server",
            $"export GAME_PORT={GamePort}",
            "LAUNCHER_PREFER_LOCAL_SERVER=yes",
            "DISCORD_URL=https://discord.example/mitetec",
            "not a setting",
        });
        Environment.SetEnvironmentVariable("MITETEC_CONFIG_FILE", settings);
        // The whole root, including the origin and game folders, is deleted when the process
        // exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    internal static int FreeTcpPort()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start(); var port = ((IPEndPoint)tcp.LocalEndpoint).Port; tcp.Stop();
        return port;
    }
}

// The update origin stand-in, serving the client files that the code requires.
internal static class Origin
{
    internal static readonly string Folder = Path.Combine(TestSetup.Root, "origin");
    internal static readonly UpdateServer Server;

    static Origin()
    {
        // Each file holds "MITETEC " plus its own path, so every served file differs and Served
        // can give the exact expected text.
        foreach (var path in ClientPackages.CoreCefFiles.Concat(new[] { "MitetecVietnamese.asi", "cef/index.html", "cef/tiles/0_0.png", "modloader/MitetecHud/MitetecHud.asi", "sa-mp.cfg" }))
            Write(Path.Combine(Folder, path), "MITETEC " + path);
        // Runs on first use of Origin, such as a call to NewGame, so the server is up before a
        // test syncs.
        Server = new UpdateServer(Folder, LauncherSettings.Current.WebBaseUrl);
    }

    // A new game folder holding the given files.
    internal static string NewGame(params string[] files)
    {
        var game = Directory.CreateDirectory(Path.Combine(TestSetup.Root, Guid.NewGuid().ToString("N"))).FullName;
        foreach (var file in files) Write(Path.Combine(game, file), file);
        return game;
    }

    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    internal static string Served(string path) => File.ReadAllText(Path.Combine(Folder, path));

    internal static async Task<string> ManifestAsync()
    {
        using var http = new HttpClient();
        return await http.GetStringAsync(LauncherSettings.Current.WebBaseUrl + "/manifest.json");
    }

    internal static JsonElement Report(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement;
}
