using System.Diagnostics;

namespace RensaTia.Launcher;

/// <summary>
/// Runs the ConquerWebHost server as a child process of the launcher.
/// The server ships as ready-built binaries under server/, so the launcher
/// only needs the .NET 9 runtime installed.
/// </summary>
internal static class ServerLauncher {
    /// <summary>
    /// The short timeout keeps each poll of the 45-second wait loop from stalling on an
    /// unresponsive port.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient {
        Timeout = TimeSpan.FromSeconds(2),
    };

    private static Process? _server;
    private static TextWriter? _log;

    /// <summary>
    /// False when this launcher did not start the server, so a hand-run server is never treated as
    /// owned.
    /// </summary>
    public static bool OwnsServer => _server is { HasExited: false };

    /// <summary>
    /// Makes sure the server is reachable. Returns null on success, or a
    /// human-readable error message.
    /// </summary>
    public static async Task<string?> EnsureRunningAsync(LauncherConfig config, CancellationToken token = default) {
        // already running (another launch, or a server the user is running by hand)
        if (await IsHealthyAsync(config.Url, token)) return null;

        if (!config.AutoStartServer) return "The game server is not running.";

        var dir = Path.GetFullPath(
            string.IsNullOrEmpty(config.ServerDirectory)
                ? Path.Combine(AppContext.BaseDirectory, "..", "server")
                : config.ServerDirectory);

        var dll = Path.Combine(dir, "ConquerWebHost.dll");
        if (!File.Exists(dll)) {
            return "The game server files are missing from this install.";
        }

        // Must exist before the log file is created in it.
        Directory.CreateDirectory(Paths.UserDir);

        // truncated up front so the file can be opened for viewing immediately
        try {
            // AutoFlush lets the log be read while the server is still writing; Synchronized
            // serializes the output and error handlers, which run on separate pool threads.
            _log = TextWriter.Synchronized(new StreamWriter(Paths.ServerLog, append: false) { AutoFlush = true });
        } catch {
            _log = null; // logging is best-effort, never fatal
        }

        var startInfo = new ProcessStartInfo {
            FileName = DotnetPath(),
            Arguments = $"\"{dll}\"",
            WorkingDirectory = dir,
            UseShellExecute = false,
            // no console window for the server process
            CreateNoWindow = true,
            // output is captured and written to the server log
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.Environment["DOTNET_NOLOGO"] = "1";

        try {
            _server = Process.Start(startInfo);
        } catch (System.ComponentModel.Win32Exception) {
            return "The .NET 9 runtime is required to run the game server.";
        }
        if (_server == null) {
            return "The game server could not be started.";
        }

        // Handlers are attached before reading starts, so no early lines are missed; a null Data
        // marks end of stream and is dropped by Log.
        _server.OutputDataReceived += (_, e) => Log(e.Data);
        _server.ErrorDataReceived += (_, e) => Log(e.Data);
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        Log($"launcher: started {dll}");

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(45);
        while (DateTime.UtcNow < deadline) {
            // Cancellation counts as success: the caller gets null, not an error, and the server
            // keeps running.
            if (token.IsCancellationRequested) return null;
            if (_server.HasExited) {
                return $"The game server stopped unexpectedly (exit code {_server.ExitCode}).";
            }
            // Checked after the exit test, so a server that died but left another process
            // answering on the port is still reported as stopped.
            if (await IsHealthyAsync(config.Url, token)) return null;

            try {
                await Task.Delay(400, token);
            } catch (OperationCanceledException) {
                return null;
            }
        }
        return "The game server did not start in time.";
    }

    public static async Task<bool> IsHealthyAsync(string baseUrl, CancellationToken token = default) {
        try {
            // Without the trailing slash, relative resolution would replace the last path segment
            // of the base URL instead of appending api/health.
            var normalized = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            using var response = await Http.GetAsync(new Uri(new Uri(normalized), "api/health"), token);
            if (!response.IsSuccessStatusCode) return false;

            // be sure it is our server rather than some other web page
            var body = await response.Content.ReadAsStringAsync();
            // A 2xx from an unrelated page is rejected unless the body holds this marker.
            return body.Contains("MobileConquer", StringComparison.Ordinal);
        } catch {
            return false;
        }
    }

    public static void Stop() {
        try {
            if (_server is { HasExited: false }) {
                // net48 kills only the server process itself, not processes it spawned.
                _server.Kill();
            }
        } catch {
            // best effort
        }
        Log("launcher: server stopped");
        _log?.Dispose();
        _log = null;
    }

    private static string DotnetPath() {
        // prefer the runtime in its default install location
        var program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var candidate = Path.Combine(program, "dotnet", "dotnet.exe");
        // Falls back to resolving "dotnet" through PATH.
        return File.Exists(candidate) ? candidate : "dotnet";
    }

    private static void Log(string? line) {
        if (line == null || _log == null) return;
        try {
            _log.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
        } catch {
            // log viewer may have it open; losing a line is fine
        }
    }
}
