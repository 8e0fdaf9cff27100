using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RensaTia.Launcher;

namespace RensaTia.Launcher.Tests;

/// <summary>
/// Runs MainForm as Program does, with Application.Run holding a slot, on a UI thread of its own;
/// the form is read through Invoke. Mono's WinForms posts each await's continuation to the first
/// UI thread, so every form runs on that one thread, in turn.
/// </summary>
sealed class FormHost : IDisposable
{
    /// <summary>
    /// This field is static, so the whole test run shares one UI thread. An action runs only after
    /// the previous form's Application.Run returns, so a second FormHost's constructor blocks until
    /// the first form closes.
    /// </summary>
    static readonly BlockingCollection<Action> Runs = StartUiThread();
    readonly ManualResetEventSlim _closed = new();
    public MainForm Form = null!;
    public int Slot;

    static BlockingCollection<Action> StartUiThread()
    {
        var runs = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (Action run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return runs;
    }

    public FormHost(LauncherConfig config)
    {
        using var shown = new ManualResetEventSlim();
        Runs.Add(() =>
        {
            // Acquire returns null when every slot is taken; the ! assumes a slot is free. The
            // slot is released only after the form closes, before _closed is signalled.
            using (var slot = LauncherSlot.Acquire()!)
            {
                Slot = slot.Index;
                Form = new MainForm(config, slot);
                Form.Shown += (_, _) => shown.Set();
                Application.Run(Form);
            }
            _closed.Set();
        });
        // Blocks until the form is shown, so Form is set before any Get or Do uses it.
        shown.Wait();
    }

    public T Get<T>(Func<T> read) => (T)Form.Invoke(read);

    public void Do(Action action) => Form.Invoke(action);

    /// <summary>
    /// Reads a private field by name. A renamed field makes GetField return null, and the test
    /// fails here.
    /// </summary>
    public T Field<T>(string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form);

    public string Status => Get(() => Field<Label>("_status").Text);
    public bool OverlayVisible => Get(() => Field<Panel>("_overlay").Visible);
    public bool RetryVisible => Get(() => Field<Button>("_retry").Visible);
    public WebView2 Web => Field<WebView2>("_web");
    public CoreWebView2 Core => Web.CoreWebView2;

    public void WaitFor(Func<bool> condition)
    {
        // Polls up to 300 times, 100 ms apart (about 30 seconds), then asserts, so a timeout fails
        // the test.
        for (int i = 0; i < 300 && !Get(condition); i++) Thread.Sleep(100);
        Assert.True(Get(condition));
    }

    public void PressKey(Keys key) => Do(() =>
    {
        var message = Message.Create(Form.Handle, 0x100, (IntPtr)key, IntPtr.Zero); // WM_KEYDOWN
        // Feeds the key through the form's preprocessing, as the message loop would before
        // dispatch.
        Form.PreProcessMessage(ref message);
    });

    public void Dispose()
    {
        // A form the test has already closed is not closed again. In either case this waits for
        // Application.Run to end.
        if (!_closed.IsSet) Do(Form.Close);
        _closed.Wait();
    }
}

public sealed class MainFormTests
{
    /// <summary>
    /// Nothing listens on this port except the listener that the retry test starts.
    /// </summary>
    const string Dead = "http://127.0.0.1:8095/";

    static LauncherConfig WithServer() => new()
    {
        Url = ServerLauncherTests.LocalUrl, AutoStartServer = true, ServerDirectory = ServerLauncherTests.ServerDirectory
    };

    [Fact]
    public async Task StartsTheServerOpensTheGameAndStopsTheServerOnClose()
    {
        using (var host = new FormHost(WithServer()))
        {
            host.WaitFor(() => !host.OverlayVisible);
            Assert.Contains("RensaTia stand-in world", host.Get(() => host.Web.Text));
            Assert.True(Directory.Exists(Paths.WebViewDataDir(host.Slot)));
        }
        // Closing the form must stop the server it started, so the health probe turns false.
        Assert.True(await ServerLauncherTests.WaitHealthy(ServerLauncherTests.LocalUrl, false));
    }

    [Fact]
    public void AFailedPageShowsTheErrorAndTryAgainStartsOver()
    {
        using var host = new FormHost(new LauncherConfig { Url = Dead, AutoStartServer = false });
        host.WaitFor(() => host.Status == "The game page could not be loaded.");
        Assert.Equal("CannotConnect", host.Get(() => host.Field<Label>("_detail").Text));
        Assert.True(host.RetryVisible);

        // Answers a single request on the dead URL, which is enough for the retry's navigation.
        // Disposing the writer ends the response.
        using var listener = new HttpListener();
        listener.Prefixes.Add(Dead);
        listener.Start();
        listener.BeginGetContext(result =>
        {
            HttpListenerContext context = listener.EndGetContext(result);
            using var writer = new StreamWriter(context.Response.OutputStream);
            writer.Write("<html><body>the world is back</body></html>");
        }, null);
        host.Do(() => host.Field<Button>("_retry").PerformClick());
        host.WaitFor(() => !host.OverlayVisible);
        Assert.Equal("the world is back", host.Get(() => host.Web.Text));
    }

    [Fact]
    public void BrowserEventsFollowTheLauncherPolicy()
    {
        LauncherConfig config = WithServer();
        using var host = new FormHost(config);
        host.WaitFor(() => !host.OverlayVisible);

        CoreWebView2NewWindowRequestedEventArgs window = host.Get(() => host.Core.RequestNewWindow("mailto:someone@example.org"));
        Assert.True(window.Handled);
        // The launcher marks the new-window request handled and denies the permission request.
        Assert.Equal(CoreWebView2PermissionState.Deny, host.Get(() => host.Core.RequestPermission().State));

        // The renderer's Try again reloads the page it had, not the settings' URL.
        host.Do(() => host.Core.Fail(CoreWebView2ProcessFailedKind.RenderProcessExited));
        Assert.Equal("The game renderer stopped.", host.Status);
        Assert.True(host.RetryVisible);
        // If Try again used config.Url, it would reach the dead port and the overlay would stay
        // up. Waiting for the overlay to hide therefore shows that the old page was reloaded.
        config.Url = Dead;
        host.Do(() => host.Field<Button>("_retry").PerformClick());
        host.WaitFor(() => !host.OverlayVisible);

        host.Do(() => host.Core.Fail(CoreWebView2ProcessFailedKind.BrowserProcessExited));
        Assert.Equal("The game engine stopped.", host.Status);
        Assert.True(host.OverlayVisible);
        Assert.False(host.RetryVisible);
    }

    [Fact]
    public void FullscreenKeysHideTheCaptionAndEscapeRestoresTheWindow()
    {
        using var host = new FormHost(new LauncherConfig { Url = Dead });
        bool BarShown() => host.Get(() => host.Field<Panel>("_bar").Visible);
        float CaptionRow() => host.Get(() => host.Field<TableLayoutPanel>("_shell").RowStyles[0].Height);

        host.PressKey(Keys.F11);
        Assert.False(BarShown());
        Assert.Equal(0f, CaptionRow());
        host.PressKey(Keys.Escape);
        Assert.True(BarShown());
        Assert.Equal(30f, CaptionRow());
        Assert.Equal(FormWindowState.Normal, host.Get(() => host.Form.WindowState));
        Assert.Equal(new System.Drawing.Size(1280, 760), host.Get(() => host.Form.Size));
    }
}
