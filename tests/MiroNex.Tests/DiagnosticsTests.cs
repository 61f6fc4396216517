/*
 * Serializes LauncherSettings.Current to a file and checks it against the launcher.env that
 * TestSetup writes.
 */
using System.Text.Json;
using Xunit;

namespace MiroNex;

public class DiagnosticsTests
{
    [Fact]
    public void Diagnostics_WritesTheSettingsOfTheEnvFile()
    {
        var output = Path.Combine(Origin.NewGame(), "diagnostics.json");
        File.WriteAllText(output, JsonSerializer.Serialize(LauncherSettings.Current));

        var settings = Origin.Report(output);
        // The escaped inner quotes of APP_NAME must survive and its trailing # comment must not,
        // and APP_URL must lose its trailing slash.
        Assert.Equal("MITETEC \"Test\" 'VN'", settings.GetProperty("app_name").GetString());
        Assert.Equal($"http://127.0.0.1:{TestSetup.WebPort}", settings.GetProperty("app_url").GetString());
        Assert.Equal("localhost", settings.GetProperty("game_host").GetString());
        Assert.Equal(TestSetup.GamePort, settings.GetProperty("game_port").GetInt32());
        Assert.Equal(2020, settings.GetProperty("voice_port").GetInt32());
        // The value "yes" in the file must read as true.
        Assert.True(settings.GetProperty("prefer_local_server").GetBoolean());
        Assert.Equal("https://discord.example/mitetec", settings.GetProperty("socials").GetProperty("discord").GetString());
    }
}
