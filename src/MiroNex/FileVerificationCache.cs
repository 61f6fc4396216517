/*
 * Decides whether a file on disk still matches a manifest entry without rehashing it each time, by
 * keeping per-path hash, size, write time and verification time in a JSON file under the root.
 * MatchesAsync checks a file, RecordDownload marks downloaded files as known good, and changes
 * reach disk only when SaveAsync runs.
 */
using System.Text.Json;

namespace MiroNex;
internal sealed class FileVerificationCache
{
    internal sealed record Entry(string Sha256, long Size, long ModifiedUtcTicks, DateTime VerifiedUtc);
    private readonly string _root, _path; private readonly bool _forceHash;
    private Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _checkedThisRun = new(StringComparer.OrdinalIgnoreCase);
    internal int CacheHits { get; private set; }
    internal int Hashes { get; private set; }
    internal long HashedBytes { get; private set; }
    internal FileVerificationCache(string root, bool forceHash = false)
    {
        _root = Path.GetFullPath(root); _path = ClientDownload.TargetPath(_root, ".mitetec_verified_files.json"); _forceHash = forceHash;
        // A missing, unreadable or malformed cache file leaves the table empty, so every file gets
        // hashed; the loaded dictionary is rebuilt to get case-insensitive keys.
        try { if (JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path)) is { } e) _entries = new(e, StringComparer.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }
    internal async Task<bool> MatchesAsync(JsonElement entry)
    {
        var relative = entry.GetProperty("path").GetString()!;
        var target = ClientDownload.TargetPath(_root, relative);
        var sha = entry.GetProperty("sha256").GetString()!;
        var size = entry.GetProperty("size").GetInt64();
        var info = new FileInfo(target);
        // A missing file or size mismatch fails without hashing and drops the stale entry.
        if (!info.Exists || info.Length != size) { _entries.Remove(relative); return false; }
        var ticks = info.LastWriteTimeUtc.Ticks;
        var now = DateTime.UtcNow;
        // The entry must match size, write time and expected hash; it is then reused if already
        // confirmed this run, otherwise only when hashing isn't forced and it was verified within
        // 24 hours and not in the future, e.g. 23 hours ago hits, 25 hours ago rehashes.
        if (_entries.TryGetValue(relative, out var cached) && cached.Size == size && cached.ModifiedUtcTicks == ticks &&
            string.Equals(cached.Sha256, sha, StringComparison.OrdinalIgnoreCase) &&
            (_checkedThisRun.Contains(relative) || (!_forceHash && cached.VerifiedUtc <= now && now - cached.VerifiedUtc < TimeSpan.FromHours(24))))
        {
            CacheHits++;
            return true;
        }

        Hashes++;
        HashedBytes += size;
        var actual = await ClientDownload.HashAsync(target).ConfigureAwait(false);
        // Re-checking after hashing keeps a file that changed mid-read from being recorded; the
        // stored time is taken before hashing.
        var after = new FileInfo(target);
        if (after.Exists && after.Length == size && after.LastWriteTimeUtc.Ticks == ticks &&
            string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase)) { _entries[relative] = new(sha, size, ticks, now); _checkedThisRun.Add(relative); return true; }
        _entries.Remove(relative); return false;
    }
    internal void RecordDownload(JsonElement entry)
    {
        var relative = entry.GetProperty("path").GetString()!;
        var info = new FileInfo(ClientDownload.TargetPath(_root, relative));
        if (info.Exists && info.Length == entry.GetProperty("size").GetInt64()) {
            // Stores the manifest hash without computing one and marks the path checked, so this
            // run's later checks skip hashing even when forced.
            _entries[relative] = new(entry.GetProperty("sha256").GetString()!, info.Length, info.LastWriteTimeUtc.Ticks, DateTime.UtcNow);
            _checkedThisRun.Add(relative);
        }
    }
    internal async Task SaveAsync()
    {
        // Writing a uniquely named temporary file and moving it over the cache keeps a
        // half-written file from replacing it; failures are ignored and the finally block removes
        // a leftover temporary file.
        var temporary = $"{_path}.{Guid.NewGuid():N}.tmp";
        try { await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(_entries)).ConfigureAwait(false); File.Move(temporary, _path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
}
