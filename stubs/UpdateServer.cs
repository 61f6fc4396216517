// Stand-in for the MITETEC update origin, the web server at APP_URL: it serves manifest.json, the client files
// of one folder and their CEF package over HttpListener on loopback. Every hash and size comes from the files.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiroNex;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly byte[] _manifest, _package;

    public UpdateServer(string folder, string baseUrl)
    {
        _folder = Path.GetFullPath(folder);
        var document = new ManifestDocument();
        foreach (var file in Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(_folder, file).Replace(Path.DirectorySeparatorChar, '/');
            using var stream = File.OpenRead(file);
            document.files.Add(new ManifestFileEntry { path = relative, url = baseUrl + "/" + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString)), sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), size = stream.Length });
        }
        // The complete CEF bundle: cef.asi and everything under cef/.
        using (var buffer = new MemoryStream())
        {
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (var entry in document.files.Where(f => f.path == "cef.asi" || f.path.StartsWith("cef/", StringComparison.Ordinal)))
                    zip.CreateEntryFromFile(Path.Combine(_folder, entry.path), entry.path);
            _package = buffer.ToArray();
        }
        var sha = Convert.ToHexString(SHA256.HashData(_package)).ToLowerInvariant();
        var manifest = JsonSerializer.SerializeToNode(document)!;
        manifest["cef_package"] = new JsonObject { ["version"] = "cef-" + sha[..12], ["url"] = baseUrl + "/cef_package.zip", ["sha256"] = sha, ["size"] = _package.Length };
        _manifest = JsonSerializer.SerializeToUtf8Bytes(manifest);
        _listener.Prefixes.Add(baseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => RespondAsync(context));
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            string file = null;
            try { file = ClientDownload.TargetPath(_folder, path); } catch (InvalidDataException) { }
            if (context.Request.HttpMethod != "GET") response.StatusCode = 404;
            else if (path == "manifest.json") await response.OutputStream.WriteAsync(_manifest);
            else if (path == "cef_package.zip") await response.OutputStream.WriteAsync(_package);
            else if (file is not null && File.Exists(file)) { await using var input = File.OpenRead(file); await input.CopyToAsync(response.OutputStream); }
            else response.StatusCode = 404;
        }
        catch (HttpListenerException) { }
    }

    public void Dispose() => _listener.Close();
}
