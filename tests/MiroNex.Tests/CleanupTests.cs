/*
 * Runs all three MainWindow root cleanups on one folder and checks that exactly the kept files
 * survive. That includes nested cef/ and modloader/ files that match the stray rules.
 */
using Xunit;

namespace MiroNex;

public class CleanupTests
{
    [Fact]
    public void Cleanups_RemoveExactlyTheStrayRootFiles()
    {
        string[] stray = { "MITETEC_Client_v2.zip", "cef_runtime.7z", "launcher/mironex-update.RAR", "index.html", "news.HTM", "libcef.dll", "renderer.exe", "VietFont.asi", "samp_unicode.asi", "cef_old.asi" };
        string[] kept = { "cef.asi", "MitetecVietnamese.asi", "CLEO.asi", "saves.zip", "sa-mp.cfg", "cef/index.html", "cef/libcef.dll", "modloader/VietHud/VietHud.asi", "modloader/MITETEC_pack.zip" };
        var game = Origin.NewGame(stray.Concat(kept).ToArray());
        var log = new List<string>();

        MainWindow.CleanupLegacyInstallerArchivesCore(game, Path.Combine(game, "launcher"));
        MainWindow.CleanStrayRootHtmlAndCefFilesCore(game, log.Add);
        MainWindow.CleanConflictingAsiFilesCore(game, log.Add);

        Assert.Equal(kept.Order(), Directory.GetFiles(game, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(game, f).Replace('\\', '/')).Order());
        // Seven, not ten, because the three archives are deleted through a no-op log.
        Assert.Equal(7, log.Count);
    }
}
