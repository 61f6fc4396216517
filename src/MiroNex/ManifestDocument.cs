/*
 * Plain data classes for the manifest JSON, whose lowercase property names serve as the JSON keys
 * directly. A ManifestDocument lists per-file entries carrying size, several checksums, a download
 * URL and target directory.
 */
using System.Text.Json.Serialization;

namespace MiroNex;

public class ManifestFileEntry
{
    public long size { get; set; }
    public string path { get; set; } = "";
    public string name { get; set; } = "";
    public string category { get; set; } = "";
    public string package { get; set; } = "";
    public string md5 { get; set; } = "";
    public string sha256 { get; set; } = "";
    public string crc32 { get; set; } = "";
    public string url { get; set; } = "";
    public string target_dir { get; set; } = "";
}

public class CachePackageEntry
{
    public string name { get; set; } = "";
    public string category { get; set; } = "";
    public int file_count { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; } = "";
    public string crc32 { get; set; } = "";
    public string url { get; set; } = "";
}

public class ManifestDocument
{
    public string project { get; set; } = "MITETEC ONLINE";
    public string version { get; set; } = "1.0.0";
    /// <summary>
    /// Server defaults come from LauncherSettings.Current, so creating a document loads and
    /// validates the launcher settings.
    /// </summary>
    public string server_ip { get; set; } = LauncherSettings.Current.ServerHost;
    public int server_port { get; set; } = LauncherSettings.Current.GamePort;
    public List<ManifestFileEntry> files { get; set; } = new();
}
