/*
 * Keeps two client packages in a game folder in line with a downloaded JSON manifest: the single
 * MitetecVietnamese.asi module and a complete CEF bundle made of cef.asi plus the cef directory.
 * The module is checked by hash and downloaded again when it is missing or differs. The CEF bundle
 * is downloaded as a zip into a uniquely named stage directory. It is unpacked there, checked
 * against the manifest's per-file sizes and hashes, and given back any UI files from the old
 * install. It is then swapped in by renames, with the old copy moved to a backup folder and
 * restored if any later step throws. SyncAsync runs both steps for real use, and ProbeAsync runs
 * them against a test folder and reports the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiroNex;

internal static class ClientPackages
{
    /// <summary>
    /// Manifest paths that a complete bundle must list, relative to the game folder and written
    /// with forward slashes. CoreMatchesAsync matches them with ordinal, case-sensitive equality,
    /// so the manifest must use exactly this spelling.
    /// </summary>
    internal static readonly string[] CoreCefFiles =
    {
        "cef.asi", "cef/client.dll", "cef/renderer.exe", "cef/libcef.dll",
        "cef/icudtl.dat", "cef/resources.pak", "cef/chrome_elf.dll",
        "cef/chrome_100_percent.pak", "cef/chrome_200_percent.pak",
        "cef/v8_context_snapshot.bin"
    };
    /// <summary>
    /// PreserveUi compares these against a lower-cased extension, so "INDEX.HTML" is carried over
    /// while ".pak" or ".dll" files from an old install never are.
    /// </summary>
    private static readonly string[] UiExtensions =
    {
        ".html", ".htm", ".js", ".css", ".png", ".jpg", ".jpeg", ".gif",
        ".svg", ".webp", ".ico", ".json", ".ttf", ".woff", ".woff2",
        ".mp3", ".ogg", ".wav", ".mp4", ".webm"
    };

    /// <summary>
    /// Downloads the module only when the local copy does not match the manifest entry; if it
    /// already matches, nothing is logged and no request is made.
    /// </summary>
    internal static async Task EnsureVietnameseAsync(HttpClient http, JsonElement manifest,
        string game, Action<string> log, FileVerificationCache cache = null)
    {
        // Do not silently skip the integration.
        var entry = manifest.GetProperty("files").EnumerateArray()
            .FirstOrDefault(e => string.Equals(
                e.GetProperty("path").GetString(),
                "MitetecVietnamese.asi",
                StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on JsonElement yields a default element whose ValueKind is Undefined,
        // which is how a missing entry is detected here.
        if (entry.ValueKind == JsonValueKind.Undefined)
            throw new InvalidDataException(
                "Manifest chưa có bộ tiếng Việt MitetecVietnamese.asi.");
        var target = ClientDownload.TargetPath(game, "MitetecVietnamese.asi");
        var expected = entry.GetProperty("sha256").GetString();

        // The expensive local hash is taken from the cache when one is
        // given; otherwise the file is hashed directly.
        bool current = cache != null
            ? await cache.MatchesAsync(entry).ConfigureAwait(false)
            : File.Exists(target) &&
                  await ClientDownload.HashAsync(target).ConfigureAwait(false)
                      == expected;
        if (!current)
        {
            // HttpClient callers in this file use an infinite timeout, so this token is what
            // bounds the download.
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromMinutes(5));
            await ClientDownload.DownloadAsync(
                http, entry.GetProperty("url").GetString(), target, expected,
                entry.GetProperty("size").GetInt64(), timeout.Token)
                .ConfigureAwait(false);
            log("[UNICODE UPDATE] MitetecVietnamese.asi downloaded and " +
                "SHA-256 verified.");
            // Only called after DownloadAsync returns, so a failed download is never recorded in
            // the cache.
            cache?.RecordDownload(entry);
        }
    }

    /// <summary>
    /// Throws if a running gta_sa process has its main module at this folder's gta_sa.exe;
    /// processes with the same name started from other folders are ignored.
    /// </summary>
    private static void RequireStoppedGame(string game)
    {
        var expected = Path.GetFullPath(Path.Combine(game, "gta_sa.exe"));
        foreach (var process in Process.GetProcessesByName("gta_sa"))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(
                        process.MainModule?.FileName, expected,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(
                            "Hãy đóng GTA trước khi cập nhật bộ CEF.");
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // MainModule can throw Win32Exception when the process image can't be read;
                    // that case is treated like a running game rather than skipped.
                    throw new IOException(
                        "Không kiểm tra được GTA đang chạy. Hãy đóng " +
                        "GTA trước khi cập nhật CEF.");
                }
                catch (InvalidOperationException)
                {
                    // Exited between enumeration and MainModule use.
                }
            }
        }
    }

    /// <summary>
    /// True only when the manifest lists every name in CoreCefFiles and every cef/ or cef.asi entry
    /// it lists matches on disk. Extra files on disk that the manifest does not list never make
    /// this fail. The game argument is the root that entry paths resolve against, so EnsureCefAsync
    /// can pass the stage directory to check an unpacked candidate.
    /// </summary>
    private static async Task<bool> CoreMatchesAsync(JsonElement manifest,
        string game, FileVerificationCache cache = null)
    {
        // Require the manifest to list the complete core CEF file set,
        // not merely cef.asi.
        var files = manifest.GetProperty("files").EnumerateArray().Where(e =>
        {
            string path = e.GetProperty("path").GetString();
            return path.StartsWith("cef/", StringComparison.OrdinalIgnoreCase) ||
                   path.Equals("cef.asi", StringComparison.OrdinalIgnoreCase);
        }).ToArray();
        if (CoreCefFiles.Any(name => !files.Any(e =>
            e.GetProperty("path").GetString() == name)))
        {
            return false;
        }
        foreach (var entry in files)
        {
            var path = entry.GetProperty("path").GetString();
            var target = ClientDownload.TargetPath(game, path);
            // With a cache the check is delegated entirely to it, and size and hash are not read
            // here; EnsureCefAsync passes no cache when checking the stage.
            if (cache != null)
            {
                if (!await cache.MatchesAsync(entry).ConfigureAwait(false))
                    return false;
                continue;
            }
            // The cheap size test comes before hashing, so a file of the wrong length is rejected
            // without being read.
            if (!File.Exists(target) || new FileInfo(target).Length !=
                entry.GetProperty("size").GetInt64() ||
                await ClientDownload.HashAsync(target).ConfigureAwait(false)
                    != entry.GetProperty("sha256").GetString())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Copies UI-type files from the old cef directory into the candidate only where the candidate
    /// has no file at the same relative path. For example, an old cef/mitetec-test-ui.html that the
    /// package lacks is copied, while an old cef/index.html is dropped if the package ships its
    /// own.
    /// </summary>
    private static void PreserveUi(string oldCef, string candidate)
    {
        if (!Directory.Exists(oldCef)) return;
        // Reparse points are skipped so that a linked folder inside the old install is not
        // followed into content outside it.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        foreach (var old in Directory.EnumerateFiles(oldCef, "*", options))
        {
            var relative = Path.GetRelativePath(oldCef, old);
            // A path is skipped when any one of its segments names a browser data folder, compared
            // in lower case; "GPUCache/data_0" is therefore never carried over.
            if (relative.Split(Path.DirectorySeparatorChar).Any(p =>
                new[]{"cache","code cache","gpucache","default","user_data","blob_storage","logs"}
                    .Contains(p.ToLowerInvariant()))) continue;
            if (!UiExtensions.Contains(
                Path.GetExtension(old).ToLowerInvariant())) continue;
            var replacement = ClientDownload.TargetPath(candidate, relative);
            if (File.Exists(replacement)) continue; // candidate wins
            Directory.CreateDirectory(Path.GetDirectoryName(replacement));
            File.Copy(old, replacement);
        }
    }

    /// <summary>
    /// Deletes the stage only if its full path equals the path TargetPath gives for its file name
    /// under the game folder, and that name carries the stage prefix. Anything else throws instead
    /// of deleting.
    /// </summary>
    private static void DeleteOwnedStage(string game, string stage)
    {
        var clientRoot = ClientDownload.TargetPath(
            game, Path.GetFileName(stage));
        // The hash-confirmed archive already belongs inside this unique
        // stage. Require it to be a direct owned child and refuse to
        // traverse reparse points during cleanup.
        if (Path.GetFullPath(stage) != clientRoot ||
            !Path.GetFileName(stage).StartsWith(
                ".mitetec_cef_stage_", StringComparison.Ordinal))
            throw new IOException("Đường dẫn dọn gói CEF không hợp lệ.");
        // A stage replaced by a reparse point is left in place, because a recursive delete would
        // act on whatever it points to.
        if (Directory.Exists(stage) &&
            (File.GetAttributes(stage) & FileAttributes.ReparsePoint) == 0)
        {
            Directory.Delete(stage, true);
        }
    }

    /// <summary>
    /// Returns true only when a new bundle was installed. It returns false when the manifest has no
    /// cef_package or the current files already match, so callers can tell whether work was done.
    /// </summary>
    internal static async Task<bool> EnsureCefAsync(HttpClient http,
        JsonElement manifest, string game, Action<string> log,
        FileVerificationCache cache = null)
    {
        if (!manifest.TryGetProperty("cef_package", out var package))
            return false;
        var sha = package.GetProperty("sha256").GetString();
        var marker = ClientDownload.TargetPath(game, "cef/.mitetec_release.sha256");
        // The marker is written here only after the on-disk core files have matched, so it never
        // records a hash for files that were not verified.
        if (await CoreMatchesAsync(manifest, game, cache).ConfigureAwait(false))
        {
            // This closes the gap where the client already copied a
            // complete bundle but the installer lost the marker. Record
            // it only after the signed core hashes above validated.
            if (!File.Exists(marker) ||
                (await File.ReadAllTextAsync(marker)
                    .ConfigureAwait(false)).Trim() != sha)
            {
                await File.WriteAllTextAsync(marker, sha)
                    .ConfigureAwait(false);
            }
            return false;
        }
        // Checked before the long download so a running game fails fast; it is checked again just
        // before the swap.
        RequireStoppedGame(game);

        var stage = ClientDownload.TargetPath(
            game, ".mitetec_cef_stage_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var cef = ClientDownload.TargetPath(game, "cef");
        var asi = ClientDownload.TargetPath(game, "cef.asi");
        // Backup folder names combine a UTC timestamp in yyyyMMdd_HHmmss form with a GUID, so two
        // updates in the same second still get distinct folders.
        var backup = ClientDownload.TargetPath(game,
            ".mitetec_client_backups/cef_" + DateTime.UtcNow.ToString(
                "yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));
        // These flags record which moves have finished, so the catch block undoes exactly those
        // moves and no others.
        bool oldCef = false, oldAsi = false, newCef = false, newAsi = false;
        try
        {
            var archive = Path.Combine(stage, "cef-package.zip");
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromMinutes(20));
            log("[CEF UPDATE] Downloading complete CEF " +
                package.GetProperty("version").GetString());
            await ClientDownload.DownloadAsync(http,
                package.GetProperty("url").GetString(), archive, sha,
                package.GetProperty("size").GetInt64(), timeout.Token)
                .ConfigureAwait(false);
            using (var zip = ZipFile.OpenRead(archive))
            {
                foreach (var entry in zip.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    // Backslashes are normalised first, so "cef\..\x.dll" is rejected like
                    // "cef/../x.dll". A colon rejects drive or stream names such as "C:/x",
                    // entries outside cef/ or cef.asi are refused, and Unix mode bits 0xA000 in
                    // the high word mark a symbolic link.
                    if (name.Split('/').Any(p => p == ".." || p == ".") ||
                        name.Contains(':') ||
                        (!name.StartsWith("cef/", StringComparison.OrdinalIgnoreCase) &&
                         !name.Equals("cef.asi", StringComparison.OrdinalIgnoreCase)) ||
                        ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                        throw new InvalidDataException("Gói CEF chứa đường dẫn không hợp lệ.");
                    var output = ClientDownload.TargetPath(stage, name);
                    if (name.EndsWith('/'))
                        Directory.CreateDirectory(output);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        // ExtractToFile without overwrite throws if the archive holds the same
                        // name twice, which aborts the install and triggers rollback.
                        entry.ExtractToFile(output);
                    }
                }
            }
            // The candidate must hold every manifest cef entry with matching size and hash, not
            // just the zip-level hash checked during the download.
            if (!await CoreMatchesAsync(manifest, stage).ConfigureAwait(false))
                throw new InvalidDataException("Gói CEF không khớp SHA-256 trong manifest.");
            // Every client UI file absent from the verified package is
            // restored from the previous complete directory before the
            // candidate is moved into place in the same parent.
            PreserveUi(cef, Path.Combine(stage, "cef"));
            // The download and unpack can take up to the 20-minute limit, so the game is checked
            // again right before its files are moved.
            RequireStoppedGame(game);

            // Take ownership of the existing runtime using same-volume
            // renames only. Never recursively delete either directory.
            if (Directory.Exists(cef) &&
                (File.GetAttributes(cef) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Thư mục CEF là junction; cần chọn thư mục client trực tiếp trước khi cập nhật.");
            var backupParent = Path.GetDirectoryName(backup);
            Directory.CreateDirectory(backupParent);
            if ((File.GetAttributes(backupParent) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Thư mục sao lưu CEF không hợp lệ.");
            Directory.CreateDirectory(backup);
            // Old files are moved aside before the new ones move in, because Directory.Move and
            // File.Move fail when the destination already exists.
            if (Directory.Exists(cef)) { Directory.Move(cef, Path.Combine(backup, "cef")); oldCef = true; }
            if (File.Exists(asi)) { File.Move(asi, Path.Combine(backup, "cef.asi")); oldAsi = true; }
            Directory.Move(Path.Combine(stage, "cef"), cef); newCef = true;
            File.Move(Path.Combine(stage, "cef.asi"), asi); newAsi = true;
            // The marker is written after both new items are in place, so an exception while
            // writing it still rolls the whole swap back.
            await File.WriteAllTextAsync(marker, sha).ConfigureAwait(false);
            // Record the CEF entries of this manifest as freshly
            // downloaded so the next flow can reuse them.
            if (cache != null)
            {
                foreach (var entry in manifest.GetProperty("files")
                    .EnumerateArray())
                {
                    var path = entry.GetProperty("path").GetString();
                    if (path.StartsWith("cef/", StringComparison.OrdinalIgnoreCase) ||
                        path.Equals("cef.asi", StringComparison.OrdinalIgnoreCase))
                        cache.RecordDownload(entry);
                }
            }
            log($"[CEF UPDATE] Complete bundle installed; previous files retained at {backup}");
            return true;
        }
        catch
        {
            // New items are first moved into the stage under failed-* names to free the live paths
            // for the restore. The finally block then deletes them along with the stage.
            if (newAsi && File.Exists(asi))
                File.Move(asi, Path.Combine(stage, "failed-cef.asi"));
            if (newCef && Directory.Exists(cef))
                Directory.Move(cef, Path.Combine(stage, "failed-cef"));
            if (oldCef) Directory.Move(Path.Combine(backup, "cef"), cef);
            if (oldAsi) File.Move(Path.Combine(backup, "cef.asi"), asi);
            throw;
        }
        finally
        {
            DeleteOwnedStage(game, stage);
        }
    }

    /// <summary>
    /// Requires gta_sa.exe in the folder and runs both steps without logging or a cache. It then
    /// writes client_package_sync.json; a CEF bundle that still does not verify, including a
    /// manifest with no cef_package, throws before that file is written.
    /// </summary>
    internal static async Task SyncAsync(string folder)
    {
        if (!File.Exists(Path.Combine(folder, "gta_sa.exe")))
            throw new IOException("Thư mục chưa có gta_sa.exe.");
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var manifest = JsonDocument.Parse(await http.GetStringAsync(
            LauncherSettings.Current.WebBaseUrl + "/manifest.json")
            .ConfigureAwait(false));
        await EnsureVietnameseAsync(http, manifest.RootElement,
            folder, _ => { }).ConfigureAwait(false);
        await EnsureCefAsync(http, manifest.RootElement,
            folder, _ => { }).ConfigureAwait(false);
        // Re-verified directly from disk, so cef_ready in the written file can only ever be true.
        var checkedCef = await CoreMatchesAsync(manifest.RootElement,
            folder).ConfigureAwait(false);
        if (!checkedCef)
            throw new InvalidDataException("Bộ CEF chưa đồng bộ đầy đủ.");
        // The version is the CEF package's. The flags describe what is
        // physically staged.
        await File.WriteAllTextAsync(Path.Combine(folder,
            "client_package_sync.json"),
            JsonSerializer.Serialize(new
            {
                cef = manifest.RootElement
                    .TryGetProperty("cef_package", out var package)
                    ? package.GetProperty("version").GetString() : null,
                cef_ready = checkedCef,
                unicode = File.Exists(Path.Combine(folder, "MitetecVietnamese.asi"))
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Self-test of the package flow: the Vietnamese module must survive
    /// conflict cleanup, custom UI files must be kept, obsolete runtime
    /// files must go, a corrupted file must be repaired and a second run
    /// must do no work. The results are written to report.json.
    /// </summary>
    internal static async Task ProbeAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var manifest = JsonDocument.Parse(await http.GetStringAsync(
            LauncherSettings.Current.WebBaseUrl + "/manifest.json")
            .ConfigureAwait(false));
        await EnsureVietnameseAsync(http, manifest.RootElement,
            folder, _ => { }).ConfigureAwait(false);
        var module = ClientDownload.TargetPath(folder,
            "MitetecVietnamese.asi");
        // Hash taken before cleanup so the module can be compared byte for byte afterwards, not
        // just checked for existence.
        var before = await ClientDownload.HashAsync(module)
            .ConfigureAwait(false);
        MainWindow.CleanConflictingAsiFilesCore(folder, _ => { });
        if (!File.Exists(module) ||
            await ClientDownload.HashAsync(module).ConfigureAwait(false) != before)
        {
            throw new InvalidOperationException(
                "Cleanup removed the Vietnamese module.");
        }
        // The custom .html file should survive the install through PreserveUi. The .pak file is
        // not a UI extension, so it should leave with the old directory when that directory is
        // moved to the backup.
        Directory.CreateDirectory(Path.Combine(folder, "cef"));
        var custom = Path.Combine(folder, "cef", "mitetec-test-ui.html");
        await File.WriteAllTextAsync(custom,
            "<p>Tiếng Việt 100%</p>").ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(folder, "cef",
            "obsolete-test-runtime.pak"), "old").ConfigureAwait(false);
        await EnsureCefAsync(http, manifest.RootElement,
            folder, _ => { }).ConfigureAwait(false);
        MainWindow.CleanConflictingAsiFilesCore(folder, _ => { });
        var ready = await CoreMatchesAsync(manifest.RootElement,
            folder).ConfigureAwait(false);
        var kept = File.Exists(module) &&
            await ClientDownload.HashAsync(module).ConfigureAwait(false) ==
            before;
        var ui = File.Exists(custom) &&
            await File.ReadAllTextAsync(custom).ConfigureAwait(false) ==
            "<p>Tiếng Việt 100%</p>";
        var oldGone = !File.Exists(Path.Combine(folder, "cef",
            "obsolete-test-runtime.pak"));
        // Corrupt one package file and require the next installation to
        // repair the complete package.
        await File.WriteAllTextAsync(Path.Combine(folder, "cef", "index.html"),
            "corrupted UI").ConfigureAwait(false);
        // Assumes the manifest lists cef/index.html; the corrupted content then fails
        // CoreMatchesAsync, a reinstall returns true, and the package's copy wins over the
        // corrupted one.
        bool repaired =
            await EnsureCefAsync(http, manifest.RootElement,
                folder, _ => { }).ConfigureAwait(false)
            && await CoreMatchesAsync(manifest.RootElement,
                folder).ConfigureAwait(false);
        // A third run right after a successful install must find everything matching and return
        // false.
        var noWork = !await EnsureCefAsync(http, manifest.RootElement,
            folder, _ => { }).ConfigureAwait(false);
        if (!ready || !kept || !ui || !oldGone || !repaired || !noWork)
            throw new InvalidOperationException("Client bundle probe failed.");
        await File.WriteAllTextAsync(Path.Combine(folder, "report.json"),
            JsonSerializer.Serialize(new { cef = true, kept, ready,
                ui, oldGone, repaired, noWork })).ConfigureAwait(false);
    }
}
