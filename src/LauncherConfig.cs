using System.Text.Json;

namespace RensaTia.Launcher;

/// <summary>
/// Launcher settings. They are read from launcher.json next to the launcher, or from
/// launcher.local.json when the launcher is started with --local.
/// </summary>
public sealed class LauncherConfig
{
    const string LiveUrl = "https://portal.worldgate.example/";
    const string LocalUrl = "http://127.0.0.1:8090/";

    /// <summary>
    /// Release builds present the game with a mobile Safari identity.
    /// </summary>
    public const string MobileUserAgent =
        "Mozilla/5.0 (iPhone; CPU iPhone OS 17_5 like Mac OS X) AppleWebKit/605.1.15 " +
        "(KHTML, like Gecko) Version/17.5 Mobile/15E148 Safari/604.1";

    // The released launcher points at the production website; only a development build
    // targets the local server.
    static bool ReleaseBuild => true;

    public string Url { get; set; } = ReleaseBuild ? LiveUrl : LocalUrl;
    public bool AutoStartServer { get; set; } = !ReleaseBuild;

    /// <summary>
    /// Optional user-agent override. Left unset, the stock WebView2 identity is used.
    /// </summary>
    public string? UserAgent { get; set; } = ReleaseBuild ? MobileUserAgent : null;

    /// <summary>Opens WebView2 developer tools. Diagnostics only.</summary>
    public bool DevTools { get; set; }

    /// <summary>
    /// Chromium remote-debugging port for automated smoke tests; 0 leaves it off.
    /// </summary>
    public int RemoteDebugPort { get; set; }

    /// <summary>
    /// Read only from JSON here; a null value is passed to ServerLauncher as is.
    /// </summary>
    public string? ServerDirectory { get; set; }

    public static LauncherConfig Load()
    {
        // Only an exact "--local" argument counts, in any letter case; any other argument is
        // ignored.
        bool localProduct = Environment.GetCommandLineArgs()
            .Any(argument => argument.Equals("--local", StringComparison.OrdinalIgnoreCase));
        string directory = AppContext.BaseDirectory;
        string path = Path.Combine(directory, localProduct ? "launcher.local.json" : "launcher.json");
        // If the --local file is missing, fall back to launcher.json before using built-in
        // defaults.
        if (!File.Exists(path))
            path = Path.Combine(directory, "launcher.json");
        // With no file at all, --local still gets the local URL, the server auto-start and the
        // stock user agent, so it works without a config file.
        if (!File.Exists(path))
            return Defaults();
        // Missing JSON properties keep their initializer values, so a partial file only overrides
        // the keys it names.
        try
        {
            string json = File.ReadAllText(path);
            // A JSON "null" literal deserializes to null, which the ?? turns into defaults.
            return JsonSerializer.Deserialize<LauncherConfig>(
                       json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new LauncherConfig();
        }
        catch
        {
            // Unreadable or malformed JSON yields the built-in defaults instead of stopping the
            // launch; with --local, the same local defaults as when no file exists.
            return Defaults();
        }

        LauncherConfig Defaults() => localProduct
            ? new LauncherConfig { Url = LocalUrl, AutoStartServer = true, UserAgent = null }
            : new LauncherConfig();
    }
}
