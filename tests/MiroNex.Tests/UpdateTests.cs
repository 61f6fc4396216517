/*
 * Runs the sync and probe entry points of ClientDownload, ClientPackages, ClientSyncChecks and
 * ClientSync against the shared Origin server in fresh game folders. It then checks the installed
 * files and the JSON reports they write. OwnOriginTests points WebBaseUrl at a one-shot listener
 * instead, so its collection runs with parallelization off.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace MiroNex;

public class UpdateTests
{
    private static string Read(string game, string path) => File.ReadAllText(Path.Combine(game, path));

    [Fact]
    public async Task ProbeUpdate_RejectsTamperingAndTraversal()
    {
        var folder = Origin.NewGame();
        await ClientDownload.ProbeAsync(folder);

        var report = Origin.Report(Path.Combine(folder, "report.json"));
        // Each named flag must be true, and the flag name serves as the failure message.
        foreach (var flag in new[] { "mitmRejected", "hashValidated", "traversalRejected" }) Assert.True(report.GetProperty(flag).GetBoolean(), flag);
    }

    [Fact]
    public async Task SyncClientPackages_InstallsVietnameseAndCefOnlyBesideGta()
    {
        // The test expects SyncAsync to succeed in a folder holding gta_sa.exe. Without that file
        // it must throw IOException and create nothing.
        var game = Origin.NewGame("gta_sa.exe");
        await ClientPackages.SyncAsync(game);

        // Each core CEF file, the Vietnamese plugin and the CEF page must equal the origin's text.
        foreach (var path in ClientPackages.CoreCefFiles.Append("MitetecVietnamese.asi").Append("cef/index.html")) Assert.Equal(Origin.Served(path), Read(game, path));
        var package = JsonDocument.Parse(await Origin.ManifestAsync()).RootElement.GetProperty("cef_package");
        Assert.Equal(package.GetProperty("sha256").GetString(), Read(game, "cef/.mitetec_release.sha256"));
        var report = Origin.Report(Path.Combine(game, "client_package_sync.json"));
        // The report's cef value must be the manifest's package version. UpdateServer forms that
        // version as "cef-" plus the first 12 hex digits of the package hash.
        Assert.Equal(package.GetProperty("version").GetString(), report.GetProperty("cef").GetString());
        Assert.True(report.GetProperty("cef_ready").GetBoolean() && report.GetProperty("unicode").GetBoolean());

        var noGame = Origin.NewGame();
        await Assert.ThrowsAsync<IOException>(() => ClientPackages.SyncAsync(noGame));
        Assert.Empty(Directory.GetFileSystemEntries(noGame));
    }

    [Fact]
    public async Task ProbeClientPackages_PassesEveryCheck()
    {
        var folder = Origin.NewGame();
        await ClientPackages.ProbeAsync(folder);

        var report = Origin.Report(Path.Combine(folder, "report.json"));
        // Every report property must be true. GetBoolean throws on a non-boolean, so such a
        // property also fails the test.
        Assert.All(report.EnumerateObject(), flag => Assert.True(flag.Value.GetBoolean(), flag.Name));
    }

    [Fact]
    public async Task ProbeSyncLock_WaitsForTheLockThenCompletes()
    {
        var folder = Origin.NewGame();
        await ClientSyncChecks.CheckLockAsync(folder);

        var report = Origin.Report(Path.Combine(folder, "sync_lock_report.json"));
        Assert.True(report.GetProperty("Completed").GetBoolean());
        // Checked must equal the number of manifest files, which is the set of origin files
        // present when the server was constructed.
        Assert.Equal(JsonDocument.Parse(await Origin.ManifestAsync()).RootElement.GetProperty("files").GetArrayLength(), report.GetProperty("result").GetProperty("Checked").GetInt32());
    }

    [Fact]
    public async Task ProbeSyncPerformance_RepairsInTheMarkedFixtureOnly()
    {
        var unmarked = Origin.NewGame("gta_sa.exe");
        // Without the .mitetec_sync_test_fixture marker, a run with the flag set to true must
        // throw IOException before any report is written.
        await Assert.ThrowsAsync<IOException>(() => ClientSyncChecks.RunAsync(unmarked, true));
        Assert.False(File.Exists(Path.Combine(unmarked, "sync_performance_report.json")));

        var game = Origin.NewGame("gta_sa.exe", ".mitetec_sync_test_fixture");
        await ClientSyncChecks.RunAsync(game, true);

        var report = Origin.Report(Path.Combine(game, "sync_performance_report.json"));
        Assert.True(report.GetProperty("ColdRun").GetProperty("Downloaded").GetInt32() > 0);
        // The warm run must neither download nor hash any file.
        Assert.Equal(0, report.GetProperty("WarmRun").GetProperty("Downloaded").GetInt32());
        Assert.Equal(0, report.GetProperty("WarmRun").GetProperty("Hashes").GetInt32());
        Assert.True(report.GetProperty("CorruptCefRun").GetProperty("CefInstalled").GetBoolean());
        Assert.Equal(1, report.GetProperty("ModLoaderPluginsKept").GetInt32());
    }

    [Fact]
    public async Task ProfileSync_RunsWithoutTheFixtureMarker()
    {
        var game = Origin.NewGame("gta_sa.exe");
        // With the flag set to false no marker is needed, and TargetedRepair must be reported as
        // false.
        await ClientSyncChecks.RunAsync(game, false);

        var report = Origin.Report(Path.Combine(game, "sync_performance_report.json"));
        Assert.False(report.GetProperty("TargetedRepair").GetBoolean());
        Assert.Equal(0, report.GetProperty("WarmRun").GetProperty("Downloaded").GetInt32());
    }

    [Fact]
    public async Task Sync_KeepsThePlayersConfigAndRestoresChangedFiles()
    {
        var game = Origin.NewGame();
        // The origin also serves sa-mp.cfg, but a .cfg file counts as the player's own config and
        // must keep its text. The changed plugin, by contrast, must be restored.
        Origin.Write(Path.Combine(game, "sa-mp.cfg"), "player settings");
        Origin.Write(Path.Combine(game, "modloader/MitetecHud/MitetecHud.asi"), "changed");
        using var http = new HttpClient();
        using var manifest = JsonDocument.Parse(await Origin.ManifestAsync());
        await ClientSync.RunAsync(http, manifest.RootElement, game, _ => { });

        Assert.Equal("player settings", Read(game, "sa-mp.cfg"));
        Assert.Equal(Origin.Served("modloader/MitetecHud/MitetecHud.asi"), Read(game, "modloader/MitetecHud/MitetecHud.asi"));
    }

    [Fact]
    public async Task EnsureCef_RefusesAPackageWithAPathOutsideCef()
    {
        var game = Origin.NewGame("gta_sa.exe");
        await ClientPackages.SyncAsync(game);
        // The file is written under the origin folder, so the shared server serves it by path. The
        // manifest was built at startup, so the served file list stays unchanged.
        var evil = Path.Combine(Origin.Folder, "evil", "cef-package.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(evil)!);
        // The entry gta_sa.asi lies outside cef/, and that must make the package refused.
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create)) { zip.CreateEntry("cef/index.html"); zip.CreateEntry("gta_sa.asi"); }
        var manifest = JsonNode.Parse(await Origin.ManifestAsync())!;
        manifest["cef_package"]!["url"] = LauncherSettings.Current.WebBaseUrl + "/evil/cef-package.zip";
        // The hash and size match the evil file, so the refusal must come from the entry path and
        // not from the integrity check.
        manifest["cef_package"]!["sha256"] = await ClientDownload.HashAsync(evil);
        manifest["cef_package"]!["size"] = new FileInfo(evil).Length;
        // Damaging the page gives EnsureCefAsync something to repair. The page must stay damaged,
        // proving nothing from the refused package was installed, and no staging folder may
        // remain.
        Origin.Write(Path.Combine(game, "cef/index.html"), "corrupted UI");
        using var http = new HttpClient();
        using var document = JsonDocument.Parse(manifest.ToJsonString());

        await Assert.ThrowsAsync<InvalidDataException>(() => ClientPackages.EnsureCefAsync(http, document.RootElement, game, _ => { }));
        Assert.Equal("corrupted UI", Read(game, "cef/index.html"));
        Assert.Equal(Origin.Served("cef/libcef.dll"), Read(game, "cef/libcef.dll"));
        Assert.Empty(Directory.GetDirectories(game, ".mitetec_cef_stage_*"));
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running beside the others, because WebBaseUrl
/// is a single process-wide setting.
/// </summary>
[CollectionDefinition(nameof(OwnOrigin), DisableParallelization = true)]
public class OwnOrigin { }

// Points the settings at another origin for one sync, so it runs alone.
[Collection(nameof(OwnOrigin))]
public class OwnOriginTests
{
    [Fact]
    public async Task SyncClientPackages_WritesTheStatusForAManifestWithoutCefPackage()
    {
        var game = Origin.NewGame("gta_sa.exe");
        await ClientPackages.SyncAsync(game);
        var manifest = JsonNode.Parse(await Origin.ManifestAsync())!.AsObject();
        manifest.Remove("cef_package");
        var url = "http://127.0.0.1:" + TestSetup.FreeTcpPort();
        using var listener = new HttpListener { Prefixes = { url + "/" } };
        listener.Start();
        // Answers exactly one request, whatever its path, with the manifest minus cef_package.
        var served = Task.Run(async () => { var context = await listener.GetContextAsync(); await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(manifest)); context.Response.Close(); });
        var origin = LauncherSettings.Current.WebBaseUrl;
        LauncherSettings.Current.WebBaseUrl = url;
        // The finally block restores the shared origin even if the sync throws.
        try { await ClientPackages.SyncAsync(game); } finally { LauncherSettings.Current.WebBaseUrl = origin; }
        await served;

        var report = Origin.Report(Path.Combine(game, "client_package_sync.json"));
        // With no package in the manifest, cef must be null, yet the CEF installed by the first
        // sync still counts as ready.
        Assert.Equal(JsonValueKind.Null, report.GetProperty("cef").ValueKind);
        Assert.True(report.GetProperty("cef_ready").GetBoolean());
    }
}
