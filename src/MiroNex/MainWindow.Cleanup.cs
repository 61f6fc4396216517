namespace MiroNex;

// The window's file rules that the sync and the probes share; no WPF type here, so plain .NET builds it too.
public partial class MainWindow
{
    /// <summary>The player's own settings files (sa-mp.cfg, *.ini), which a sync never overwrites.</summary>
    internal static bool IsProtectedUserConfigFile(string relative) =>
        Path.GetExtension(relative).ToLowerInvariant() is ".cfg" or ".ini";

    /// <summary>Removes the archives that older installers left beside the game and the launcher.</summary>
    internal static void CleanupLegacyInstallerArchivesCore(string gameFolder, string launcherFolder)
    {
        foreach (var folder in new[] { gameFolder, launcherFolder })
            DeleteRootFiles(folder, name => Path.GetExtension(name).ToLowerInvariant() is ".zip" or ".rar" or ".7z" &&
                new[] { "MITETEC", "MiroNex", "cef" }.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)), _ => { });
    }

    /// <summary>Removes the pages and CEF runtime files that belong inside cef/ but lie in the game folder's root.</summary>
    internal static void CleanStrayRootHtmlAndCefFilesCore(string gameFolder, Action<string> log)
    {
        var cefNames = ClientPackages.CoreCefFiles.Where(path => path.StartsWith("cef/", StringComparison.Ordinal)).Select(Path.GetFileName).ToArray();
        DeleteRootFiles(gameFolder, name => Path.GetExtension(name).ToLowerInvariant() is ".html" or ".htm" ||
            cefNames.Contains(name, StringComparer.OrdinalIgnoreCase), log);
    }

    /// <summary>Removes root .asi plugins that clash with MitetecVietnamese.asi and cef.asi; those two always stay.</summary>
    internal static void CleanConflictingAsiFilesCore(string gameFolder, Action<string> log) =>
        DeleteRootFiles(gameFolder, name => Path.GetExtension(name).Equals(".asi", StringComparison.OrdinalIgnoreCase) &&
            !name.Equals("MitetecVietnamese.asi", StringComparison.OrdinalIgnoreCase) && !name.Equals("cef.asi", StringComparison.OrdinalIgnoreCase) &&
            new[] { "viet", "unicode", "cef" }.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)), log);

    // Only the folder's top level: cef/ and modloader/ hold published content.
    private static void DeleteRootFiles(string folder, Func<string, bool> stray, Action<string> log)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly))
        {
            if (!stray(Path.GetFileName(file))) continue;
            File.Delete(file);
            log($"[CLEANUP] Da xoa file thua: {Path.GetFileName(file)}");
        }
    }
}
