/*
 * Builds the launcher's public settings once per process: defaults come from an embedded JSON
 * resource, then selected keys are overridden from a dotenv-style file, and the result is
 * validated before anything can read it. Current is a static initializer, so a missing resource or
 * failed validation surfaces on first access to the class. WritePublicEnv writes settings back in
 * the same format ApplyEnv reads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiroNex;

public sealed class LauncherSettings
{
    [JsonPropertyName("app_name")] public string AppName { get; set; } = "MITETEC ONLINE";
    [JsonPropertyName("app_url")] public string WebBaseUrl { get; set; } = "";
    [JsonPropertyName("game_host")] public string ServerHost { get; set; } = "";
    [JsonPropertyName("game_port")] public int GamePort { get; set; } = 7777;
    [JsonPropertyName("voice_port")] public int VoicePort { get; set; } = 2020;
    [JsonPropertyName("prefer_local_server")] public bool PreferLocalServer { get; set; } = true;
    [JsonPropertyName("socials")] public Dictionary<string,string> Socials { get; set; } = new();
    [JsonIgnore] public string CacheKey => $"{ServerHost}.{GamePort}";
    /// <summary>
    /// Shows at most the first 16 characters of the host.
    /// </summary>
    [JsonIgnore] public string ConnectingLabel => "Connecting to " + ServerHost[..Math.Min(ServerHost.Length, 16)] + "...";
    public static bool PreviewMode => Environment.GetCommandLineArgs().Contains("--preview");
    public static LauncherSettings Current { get; } = Load();
    private static LauncherSettings Load()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MiroNex.launcher.public.json")
            ?? throw new InvalidDataException("Missing launcher public configuration. Rebuild from the server .env.");
        var settings = JsonSerializer.Deserialize<LauncherSettings>(stream) ?? throw new InvalidDataException("Invalid launcher public configuration.");
        var env = Environment.GetEnvironmentVariable("MITETEC_CONFIG_FILE");
        // An explicit file path in the environment variable takes precedence over any file search.
        if (!string.IsNullOrWhiteSpace(env)) settings.ApplyEnv(Path.GetFullPath(env));
        else {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            string? found = null;
            // Checks the application folder and up to four parents, taking the first one holding
            // server.cfg, a gamemodes folder and a .env file.
            for (int i = 0; dir is not null && i < 5; i++, dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "server.cfg"))
                    && Directory.Exists(Path.Combine(dir.FullName, "gamemodes"))
                    && File.Exists(Path.Combine(dir.FullName, ".env"))) { found = Path.Combine(dir.FullName, ".env"); break; }
            // Without such a folder, launcher.env next to the executable is tried, then a plain
            // .env there; if neither exists the embedded values stand.
            found ??= Path.Combine(AppContext.BaseDirectory, "launcher.env");
            if (File.Exists(found)) settings.ApplyEnv(found);
            else if (File.Exists(Path.Combine(AppContext.BaseDirectory, ".env"))) settings.ApplyEnv(Path.Combine(AppContext.BaseDirectory, ".env"));
        }
        // Only absolute http or https URLs without credentials, query or fragment pass.
        if (!Uri.TryCreate(settings.WebBaseUrl, UriKind.Absolute, out var web) || web.Scheme is not ("https" or "http") || !string.IsNullOrEmpty(web.UserInfo) || !string.IsNullOrEmpty(web.Query) || !string.IsNullOrEmpty(web.Fragment))
            throw new InvalidDataException("APP_URL must be an HTTP/HTTPS website URL without query or credentials.");
        settings.WebBaseUrl = settings.WebBaseUrl.TrimEnd('/');
        // An empty host is classed as Unknown and so is rejected here.
        if (Uri.CheckHostName(settings.ServerHost) == UriHostNameType.Unknown || settings.ServerHost.IndexOfAny(['/','\\','"','\r','\n']) >= 0)
            throw new InvalidDataException("GAME_HOST must contain only a valid hostname or IP address.");
        if (settings.GamePort is < 1 or > 65535 || settings.VoicePort is < 1 or > 65535) throw new InvalidDataException("Invalid game or voice port.");
        // Blank links are allowed; non-blank ones must be http or https.
        foreach (var link in settings.Socials.Values)
            if (!string.IsNullOrWhiteSpace(link) && (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))) throw new InvalidDataException("Invalid community link.");
        return settings;
    }
    private void ApplyEnv(string path)
    {
        foreach (var raw in File.ReadLines(path, System.Text.Encoding.UTF8))
        {
            // Removes a leading byte-order mark so the first key still matches.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith("export ", StringComparison.Ordinal)) line = line[7..].TrimStart();
            var i = line.IndexOf('=');
            // Lines without "=" or with an empty key are skipped.
            if (i <= 0) continue;
            var key = line[..i].Trim();
            // Keys not in this list are ignored, so other entries in a server .env never reach the
            // launcher.
            if (!new[] {"APP_NAME","APP_URL","GAME_HOST","GAME_PORT","VOICE_PORT","LAUNCHER_PREFER_LOCAL_SERVER","DISCORD_URL","FACEBOOK_URL","YOUTUBE_URL","TIKTOK_URL","INSTAGRAM_URL","WEBSITE_URL"}.Contains(key)) continue;
            var value = line[(i+1)..].Trim();
            // Double-quoted values are decoded as a JSON string after turning \' into ', so
            // escapes like \" work; anything after the closing quote is dropped.
            if (value.StartsWith('"')) { var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(System.Text.RegularExpressions.Regex.Replace(value, @"\\.", m => m.Value == @"\'" ? "'" : m.Value))); reader.Read(); value = reader.GetString() ?? ""; }
            else if (value.StartsWith('\'') && value.LastIndexOf('\'') is var end and > 0 && (end == value.Length - 1 || value[(end + 1)..].TrimStart().StartsWith('#'))) value = value[1..end];
            else { var comment = value.IndexOf(" #", StringComparison.Ordinal); if (comment >= 0) value = value[..comment].TrimEnd(); }
            // Ports go through int.Parse, so a non-numeric port throws; the flag is true only for
            // "true", "yes" (any case) or "1".
            switch (key) { case "APP_NAME": AppName = value; break; case "APP_URL": WebBaseUrl = value; break; case "GAME_HOST": ServerHost = value; break; case "GAME_PORT": GamePort = int.Parse(value); break; case "VOICE_PORT": VoicePort = int.Parse(value); break; case "LAUNCHER_PREFER_LOCAL_SERVER": PreferLocalServer = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("yes", StringComparison.OrdinalIgnoreCase); break; case "DISCORD_URL": Socials["discord"] = value; break; case "FACEBOOK_URL": Socials["facebook"] = value; break; case "YOUTUBE_URL": Socials["youtube"] = value; break; case "TIKTOK_URL": Socials["tiktok"] = value; break; case "INSTAGRAM_URL": Socials["instagram"] = value; break; case "WEBSITE_URL": Socials["website"] = value; break; }
        }
    }
    public string Social(string name) => Socials.TryGetValue(name, out var value) ? value : "";
    public void WritePublicEnv(string path) {
        // The name is JSON-quoted so it reads back through the double-quote branch.
        var lines = new List<string>{"# Public launcher settings only. Never distribute the server .env.","APP_NAME=" + System.Text.Json.JsonSerializer.Serialize(AppName),"APP_URL="+WebBaseUrl,"GAME_HOST="+ServerHost,"GAME_PORT="+GamePort,"VOICE_PORT="+VoicePort,"LAUNCHER_PREFER_LOCAL_SERVER="+PreferLocalServer.ToString().ToLowerInvariant()};
        // Social keys become names such as DISCORD_URL, matching the keys ApplyEnv accepts.
        foreach (var item in Socials) lines.Add(item.Key.ToUpperInvariant()+"_URL="+item.Value);
        File.WriteAllLines(path,lines,new System.Text.UTF8Encoding(false));
    }
}
