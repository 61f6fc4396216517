/*
 * Sets up the launcher window and runs the Play flow. The window shows the build version and one
 * button per configured social link. Play needs gta_sa.exe in the launcher's own folder, then
 * fetches the manifest, syncs the client while the bar and status text show progress, sweeps the
 * root folder, resolves the host and starts samp.exe. The button is disabled for the run, and any
 * exception ends up as its message in the status text.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace MiroNex;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var settings = LauncherSettings.Current;
        Title = settings.AppName;
        VersionText.Text = "Phiên bản " + BuildInfo.Version;
        foreach (var name in new[] { "discord", "facebook", "youtube", "tiktok", "instagram", "website" })
        {
            var link = settings.Social(name);
            // Blank or whitespace links get no button, so only networks with a link appear.
            if (string.IsNullOrWhiteSpace(link)) continue;
            var button = new Button { Content = name, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(6, 2, 6, 2) };
            button.Click += (_, _) => Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            SocialLinks.Children.Add(button);
        }
    }

    // Sync and route callbacks arrive on worker threads.
    private void Log(string line) => Dispatcher.Invoke(() => LogBox.AppendText(line + Environment.NewLine));

    // Updates the client in the launcher's folder, then starts SA-MP on the resolved route.
    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        var game = AppContext.BaseDirectory;
        if (!File.Exists(Path.Combine(game, "gta_sa.exe"))) { StatusText.Text = "Không tìm thấy gta_sa.exe trong thư mục launcher."; return; }
        PlayButton.IsEnabled = false;
        try
        {
            var settings = LauncherSettings.Current;
            // This client is also handed to ClientSync, so no request is cut off by HttpClient's
            // default 100-second limit.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var manifest = JsonDocument.Parse(await http.GetStringAsync(settings.WebBaseUrl + "/manifest.json"));
            // Progress<T> is created on the UI thread and posts reports back to it, so this lambda
            // can set controls directly.
            await ClientSync.RunAsync(http, manifest.RootElement, game, Log, new Progress<(int Percent, string Text)>(p => { SyncProgress.Value = p.Percent; StatusText.Text = p.Text; }));
            CleanupLegacyInstallerArchivesCore(game, game);
            CleanStrayRootHtmlAndCefFilesCore(game, Log);
            CleanConflictingAsiFilesCore(game, Log);
            var host = await GameEndpoint.ResolveAsync(settings, Log);
            SyncProgress.Value = 100;
            StatusText.Text = settings.ConnectingLabel;
            Process.Start(new ProcessStartInfo(Path.Combine(game, "samp.exe"), $"{host}:{settings.GamePort}") { WorkingDirectory = game });
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { PlayButton.IsEnabled = true; }
    }
}
