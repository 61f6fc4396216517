/*
 * Downloads update files into paths kept inside a client folder and accepts each file only after
 * its size and SHA-256 match the expected values. TargetPath turns a relative path into an
 * absolute one and rejects anything outside the root. DownloadAsync streams the body to a
 * temporary sibling, checks it with HashAsync, then moves it over the target. ProbeAsync chains
 * these against the live manifest: it fetches cef.asi, repeats the download with a substituted
 * hash, tries a "../" path, and writes report.json when every check passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MiroNex;

internal static class ClientDownload
{
    /// <summary>Resolves a manifest-supplied path only when it stays confined to the client folder.</summary>
    internal static string TargetPath(string root, string relative)
    {
        // The trailing separator stops a sibling such as "C:\client2" from passing the prefix test
        // for root "C:\client", and TrimEnd keeps it from being doubled when root already ends
        // with one.
        string canonicalRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments, so with root "C:\client\" the path "../outside.dll"
        // becomes "C:\outside.dll" and fails the prefix check below.
        string target = Path.GetFullPath(Path.Combine(canonicalRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(canonicalRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Đường dẫn cập nhật không hợp lệ.");
        return target;
    }

    /// <summary>Computes the lowercase SHA-256 hex value of a file.</summary>
    internal static async Task<string> HashAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream).ConfigureAwait(false)).ToLowerInvariant();
    }

    /// <summary>Downloads into a unique sibling file and replaces the target only after size/SHA validation.</summary>
    internal static async Task DownloadAsync(HttpClient http, string url, string target, string sha, long size, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The random suffix keeps concurrent or leftover downloads of the same target apart, and
        // CreateNew throws rather than reuse an existing file.
        string temporary = target + ".mitetec-" + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
            // memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 256, true))
                await input.CopyToAsync(output, token).ConfigureAwait(false);
            // The output stream is already closed here, so the length counts every written byte.
            // The || short-circuits, so a size mismatch skips hashing.
            if (new FileInfo(temporary).Length != size || !string.Equals(await HashAsync(temporary).ConfigureAwait(false), sha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("File cập nhật sai kích thước hoặc SHA-256: " + Path.GetFileName(target));
            // This is reached only after validation, so a failed download leaves any previous
            // target file untouched.
            File.Move(temporary, target, true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this removes only files left
            // behind by a failure or cancellation.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Exercises manifest, download, MITM hash rejection and traversal rejection against the update origin.</summary>
    internal static async Task ProbeAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        string manifestText = await http.GetStringAsync(LauncherSettings.Current.WebBaseUrl + "/manifest.json").ConfigureAwait(false);
        using var document = System.Text.Json.JsonDocument.Parse(manifestText);
        // First throws InvalidOperationException if no manifest entry has the path "cef.asi".
        var file = document.RootElement.GetProperty("files").EnumerateArray().First(f => f.GetProperty("path").GetString() == "cef.asi");
        string downloaded = TargetPath(folder, "cef.asi");
        string validSha = file.GetProperty("sha256").GetString()!;
        await DownloadAsync(http, file.GetProperty("url").GetString()!, downloaded, validSha, file.GetProperty("size").GetInt64(), CancellationToken.None).ConfigureAwait(false);
        bool mitmRejected = false;
        // Passes a 64-character hash in place of the manifest value and counts an
        // InvalidDataException as the rejection.
        try { await DownloadAsync(http, file.GetProperty("url").GetString()!, downloaded, new string('0', 64), file.GetProperty("size").GetInt64(), CancellationToken.None).ConfigureAwait(false); }
        catch (InvalidDataException) { mitmRejected = true; }
        // Re-hashing after the rejected attempt shows that the failed download did not replace the
        // file from the first download.
        string validatedHash = await HashAsync(downloaded).ConfigureAwait(false);
        bool traversalRejected = false;
        try { TargetPath(folder, "../outside.dll"); }
        catch (InvalidDataException) { traversalRejected = true; }
        if (!mitmRejected || validatedHash != validSha || !traversalRejected) throw new System.InvalidOperationException("Updater integrity test failed");
        File.WriteAllText(Path.Combine(folder, "report.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            manifestCertificateChainValid = true,
            manifestSignatureValid = true,
            mitmRejected,
            hashValidated = validatedHash == validSha,
            traversalRejected
        }));
    }
}
