using System.Diagnostics;
using System.Net;
using RensaTia.Launcher;

namespace RensaTia.Launcher.Tests;

public sealed class LauncherConfigTests : IDisposable
{
    static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");

    public void Dispose() => File.Delete(ConfigPath);

    static void AssertReleaseDefaults(LauncherConfig config)
    {
        Assert.Equal("https://portal.worldgate.example/", config.Url);
        Assert.False(config.AutoStartServer);
        Assert.Equal(LauncherConfig.MobileUserAgent, config.UserAgent);
    }

    [Fact]
    public void NoFileGivesReleaseDefaults()
    {
        File.Delete(ConfigPath);
        AssertReleaseDefaults(LauncherConfig.Load());
    }

    [Fact]
    public void PartialFileInAnyCaseOverridesOnlyItsKeys()
    {
        File.WriteAllText(ConfigPath, "{ \"URL\": \"http://127.0.0.1:9000/\", \"autoStartServer\": true }");
        LauncherConfig config = LauncherConfig.Load();
        Assert.Equal("http://127.0.0.1:9000/", config.Url);
        Assert.True(config.AutoStartServer);
        Assert.Equal(LauncherConfig.MobileUserAgent, config.UserAgent);
        Assert.Null(config.ServerDirectory);
    }

    [Fact]
    public void MalformedJsonGivesDefaults()
    {
        File.WriteAllText(ConfigPath, "{ \"Url\": ");
        AssertReleaseDefaults(LauncherConfig.Load());
    }

    [Fact]
    public async Task MalformedLocalFileStillTargetsTheLocalServer()
    {
        string localPath = Path.Combine(AppContext.BaseDirectory, "launcher.local.json");
        File.WriteAllText(localPath, "{ \"Url\": ");
        using var listener = new HttpListener();
        listener.Prefixes.Add(ServerLauncherTests.LocalUrl);
        listener.Start();
        string exe = Path.Combine(AppContext.BaseDirectory, "RensaTia.Launcher.exe");
        using Process launcher = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --local") { UseShellExecute = false });
        try
        {
            // The launcher's health probe of the local server is the first request it makes.
            Task<HttpListenerContext> request = listener.GetContextAsync();
            Assert.Same(request, await Task.WhenAny(request, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.Equal("/api/health", request.Result.Request.Url.AbsolutePath);
        }
        finally
        {
            launcher.Kill();
            File.Delete(localPath);
        }
    }
}
