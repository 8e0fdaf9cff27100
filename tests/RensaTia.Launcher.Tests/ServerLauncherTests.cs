using System.Net;
using RensaTia.Launcher;

namespace RensaTia.Launcher.Tests;

public sealed class ServerLauncherTests
{
    public const string LocalUrl = "http://127.0.0.1:8090/";
    const string Configuration =
#if DEBUG
        "Debug";
#else
        "Release";
#endif

    /// <summary>The server stand-in's build output, which the launcher's default ../server also names.</summary>
    public static readonly string ServerDirectory = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "bin", Configuration, "server"));

    /// <summary>Polls until the URL's health matches, as a killed server takes a moment to go.</summary>
    public static async Task<bool> WaitHealthy(string url, bool healthy)
    {
        for (int i = 0; i < 50 && await ServerLauncher.IsHealthyAsync(url) != healthy; i++) await Task.Delay(100);
        return await ServerLauncher.IsHealthyAsync(url) == healthy;
    }

    [Fact]
    public async Task StartsTheServerLogsItAndStopsIt()
    {
        var config = new LauncherConfig { Url = LocalUrl, AutoStartServer = true, ServerDirectory = ServerDirectory };
        try
        {
            Assert.Null(await ServerLauncher.EnsureRunningAsync(config));
            Assert.True(await ServerLauncher.IsHealthyAsync(LocalUrl));
        }
        finally
        {
            ServerLauncher.Stop();
        }
        Assert.True(await WaitHealthy(LocalUrl, false));
        string log = File.ReadAllText(Paths.ServerLog);
        Assert.Contains("launcher: started", log);
        Assert.Contains("Now listening on: http://127.0.0.1:8090", log);
        Assert.Contains("launcher: server stopped", log);
    }

    [Fact]
    public async Task ReportsEachStartError()
    {
        const string nothing = "http://127.0.0.1:8093/";
        Assert.Equal("The game server is not running.",
            await ServerLauncher.EnsureRunningAsync(new LauncherConfig { Url = nothing, AutoStartServer = false }));
        Assert.Equal("The game server files are missing from this install.",
            await ServerLauncher.EnsureRunningAsync(new LauncherConfig
            {
                Url = nothing, AutoStartServer = true, ServerDirectory = Path.GetTempPath()
            }));
    }

    [Fact]
    public async Task AnotherPageIsNotHealthy()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8094/");
        listener.Start();
        Task<bool> probe = ServerLauncher.IsHealthyAsync("http://127.0.0.1:8094");
        HttpListenerContext context = await listener.GetContextAsync();
        Assert.Equal("/api/health", context.Request.Url.AbsolutePath);
        using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write("some other site");
        Assert.False(await probe);
    }
}
