using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace MiroNex;

public class GameRouteTests
{
    [Fact]
    public async Task ProbeGameRoute_UsesLoopbackOnlyForTheMatchingLocalServer()
    {
        var built = typeof(GameRouteTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "OmpServerFolder").Value!;
        var server = Origin.NewGame();
        foreach (var file in Directory.GetFiles(built)) File.Copy(file, Path.Combine(server, Path.GetFileName(file)));
        var settings = LauncherSettings.Current;
        var config = Path.Combine(server, "config.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new { website = settings.WebBaseUrl, network = new { port = settings.GamePort } }));
        var output = Path.Combine(server, "route.json");

        using var process = Process.Start(new ProcessStartInfo(Path.Combine(server, "omp-server")) { RedirectStandardOutput = true })!;
        try
        {
            await process.StandardOutput.ReadLineAsync(); // bound and listening
            await GameEndpoint.ProbeAsync(output);
            var route = Origin.Report(output);
            Assert.Equal("127.0.0.1", route.GetProperty("connectHost").GetString());
            Assert.Equal("localhost", route.GetProperty("configuredHost").GetString());

            // The process keeps its socket and only the config that MatchingServerRuns reads
            // changes, so the fallback comes from the identity check.
            File.WriteAllText(config, JsonSerializer.Serialize(new { website = "https://another.example", network = new { port = settings.GamePort } }));
            await GameEndpoint.ProbeAsync(output);
            Assert.Equal("localhost", Origin.Report(output).GetProperty("connectHost").GetString());
        }
        finally { process.Kill(); process.WaitForExit(); }
    }
}
