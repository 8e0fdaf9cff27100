/*
 * Checks how LauncherConfig.Load reads launcher.json from the test output folder. With no file or
 * with broken JSON it keeps the release defaults, and a file naming some keys, in any letter case,
 * changes only those. xUnit creates and disposes a new instance for each test, so Dispose removes
 * the file after every test.
 */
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
        // Keys the file leaves out keep their defaults, so ServerDirectory stays null.
        Assert.Null(config.ServerDirectory);
    }

    [Fact]
    public void MalformedJsonGivesDefaults()
    {
        File.WriteAllText(ConfigPath, "{ \"Url\": ");
        AssertReleaseDefaults(LauncherConfig.Load());
    }
}
