/*
 * Hosts the game page in a frameless WebView2 window. Paths provides the per-user folders: one
 * browser profile per window slot, plus the server log. LauncherSlot claims one of five named
 * mutexes, which caps how many launchers run at once, and its index selects the profile folder.
 * MainForm stacks a loading/error overlay over the web view beneath a custom caption strip. When
 * the window is shown it asks ServerLauncher to start the server if configured, creates the
 * WebView2 environment once, then navigates. Every failure goes through ShowError, which stores
 * the action that the Try again button later runs through RunRetry.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RensaTia.Launcher;

internal static class Paths
{
    /// <summary>
    /// Root for everything the launcher writes per user; the profile folders and the server log
    /// path are built under it.
    /// </summary>
    public static string UserDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RensaTia");

    // Each window slot gets its own browser profile; slot 1 keeps the original profile.
    public static string WebViewDataDir(int slot) => slot <= 1
        ? Path.Combine(UserDir, "WebView2")
        : Path.Combine(UserDir, "WebView2", $"session{slot}");

    /// <summary>
    /// ShowError shows the log link only when this file exists, and OpenLog hands the file to the
    /// shell's default handler.
    /// </summary>
    public static string ServerLog => Path.Combine(UserDir, "server.log");
}

/// <summary>
/// Allows up to <see cref="Max"/> concurrent copies (each with its own window slot). Slots
/// are named mutexes so the limit holds across processes.
/// </summary>
internal sealed class LauncherSlot : IDisposable
{
    /// <summary>
    /// Program's "all windows in use" message also reads this value.
    /// </summary>
    public const int Max = 5;
    /// <summary>
    /// The mutex stays owned for the whole process lifetime, so its slot stays taken until Dispose
    /// runs.
    /// </summary>
    readonly Mutex _mutex;
    LauncherSlot(int index, Mutex mutex) { Index = index; _mutex = mutex; }

    public int Index { get; }

    /// <summary>
    /// Tries slots 1 through 5 in order and takes the first one that is free, so the lowest free
    /// slot is reused. For example, with slots 1 and 3 held, a new launcher gets slot 2. Returns
    /// null when all five are held.
    /// </summary>
    public static LauncherSlot? Acquire()
    {
        for (int i = 1; i <= Max; i++)
        {
            // The Local\ prefix scopes the name to the current logon session, so launchers in
            // other sessions do not count toward the limit.
            var mutex = new Mutex(false, $@"Local\RensaTia.Launcher.{i}");
            try
            {
                // A zero timeout makes this a non-blocking test. An abandoned mutex throws but
                // still grants ownership, so that slot is claimed as well.
                if (mutex.WaitOne(0)) return new LauncherSlot(i, mutex);
            }
            catch (AbandonedMutexException) { return new LauncherSlot(i, mutex); }
            // Another process owns this slot; drop the handle and try the next index.
            mutex.Dispose();
        }
        return null;
    }

    public void Dispose()
    {
        // ReleaseMutex throws when the calling thread does not own the mutex. That exception is
        // swallowed so the handle is still disposed.
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}

/// <summary>
/// The window's surface panel layers the overlay over the web view. The overlay shows either a
/// loading state or an error state and is hidden once navigation succeeds.
/// </summary>
internal sealed class MainForm : Form
{
    public const string WindowTitle = "RensaTia Mobile";

    readonly LauncherConfig _config;
    /// <summary>
    /// Only the slot index is read here, to pick the profile folder; Program disposes the slot
    /// itself.
    /// </summary>
    readonly LauncherSlot _slot;

    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    readonly Panel _overlay = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    readonly Panel _bar = new() { Dock = DockStyle.Fill, Height = 30, BackColor = Color.FromArgb(13, 20, 28) };
    /// <summary>
    /// Created up front rather than inside CaptionButton, so UpdateModeGlyph can retitle it from
    /// the constructor and from every window-mode change.
    /// </summary>
    readonly Button _modeButton = new();
    readonly TableLayoutPanel _shell;
    readonly TableLayoutPanel _grid;
    readonly Label _status;
    readonly Label _detail;
    readonly ProgressBar _progress;
    readonly Button _retry;
    readonly LinkLabel _logLink;

    /// <summary>
    /// What Try again runs. ShowError replaces it on every error; the default is a full StartAsync.
    /// </summary>
    Func<Task> _retryAction;
    /// <summary>
    /// Set once the WebView2 core is created and configured. Later StartAsync calls then skip
    /// environment creation and only navigate again.
    /// </summary>
    bool _webReady;
    /// <summary>
    /// Separates fullscreen (caption hidden) from a normal maximize, since both use the Maximized
    /// window state.
    /// </summary>
    bool _fullscreen;

    public MainForm(LauncherConfig config, LauncherSlot slot)
    {
        _config = config;
        _slot = slot;
        Text = WindowTitle;
        BackColor = Color.Black;
        FormBorderStyle = FormBorderStyle.None; // Frameless; the title strip below stands in for chrome.
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1024, 640);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        // LoadAppIcon returns null when the embedded icon resource is missing.
        Icon = LoadAppIcon();
        // Matches the black backdrop so no bright area flashes before the page paints.
        _web.DefaultBackgroundColor = Color.Black;

        // Loading overlay: logo above the progress line. Direct children of a TableLayoutPanel
        // center horizontally; the other rows stay hidden until an error is shown.
        var logo = new PictureBox
        {
            Image = LoadLogo(), Size = new Size(440, 200), SizeMode = PictureBoxSizeMode.Zoom,
            Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, 26)
        };
        // Shared by both overlay states; ShowLoading and ShowError each overwrite its text.
        _status = new Label
        {
            AutoSize = false, Size = new Size(560, 32), ForeColor = Color.FromArgb(232, 200, 122),
            BackColor = Color.Black, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11f), Anchor = AnchorStyles.None, Text = "Starting…"
        };
        // Stays hidden until ShowError receives a non-empty detail string.
        _detail = new Label
        {
            AutoSize = false, Size = new Size(600, 40), ForeColor = Color.FromArgb(150, 140, 115),
            BackColor = Color.Black, TextAlign = ContentAlignment.TopCenter,
            Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.None, Visible = false
        };
        _progress = new ProgressBar
        {
            Width = 300, Height = 4, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 26,
            Anchor = AnchorStyles.None, Margin = new Padding(0, 12, 0, 0)
        };
        _retry = new Button
        {
            Text = "Try again", AutoSize = true, Visible = false, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(52, 42, 24), ForeColor = Color.FromArgb(232, 200, 122),
            Anchor = AnchorStyles.None, Margin = new Padding(0, 16, 0, 0)
        };
        _retry.FlatAppearance.BorderColor = Color.FromArgb(120, 96, 48);
        _retry.Click += (_, _) => RunRetry();
        // Gives the field a value before any error occurs; ShowError replaces it.
        _retryAction = StartAsync;
        _logLink = new LinkLabel
        {
            Text = "View server log", AutoSize = true, Visible = false, LinkColor = Color.FromArgb(160, 142, 100),
            ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline,
            Anchor = AnchorStyles.None, Margin = new Padding(0, 10, 0, 0)
        };
        _logLink.LinkClicked += (_, _) => OpenLog();
        // One column and six rows, one row per overlay control, auto-sized to its contents. The
        // grid is not docked, so CenterOverlay positions it by hand.
        _grid = new TableLayoutPanel
        {
            ColumnCount = 1, RowCount = 6, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Black
        };
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _grid.Controls.Add(logo, 0, 0);
        _grid.Controls.Add(_status, 0, 1);
        _grid.Controls.Add(_detail, 0, 2);
        _grid.Controls.Add(_progress, 0, 3);
        _grid.Controls.Add(_retry, 0, 4);
        _grid.Controls.Add(_logLink, 0, 5);
        _overlay.Controls.Add(_grid);
        // Re-centers when the overlay resizes, and also when the grid grows or shrinks as the
        // detail, retry or log rows appear or disappear.
        _overlay.Resize += (_, _) => CenterOverlay();
        _grid.SizeChanged += (_, _) => CenterOverlay();

        BuildCaptionBar();

        var surface = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.Black };
        surface.Controls.Add(_web);
        // Added after the web view. The overlay comes to the front through BringToFront in
        // ShowLoading and ShowError, not through add order.
        surface.Controls.Add(_overlay);
        _shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty,
            BackColor = Color.Black
        };
        _shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The 30-pixel caption row. SetFullscreen collapses it to 0 and restores it to 30.
        _shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        _shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _shell.Controls.Add(_bar, 0, 0);
        _shell.Controls.Add(surface, 0, 1);
        Controls.Add(_shell);
        // The form starts Maximized, so the button first shows the restore glyph.
        UpdateModeGlyph();
    }

    /// <summary>
    /// Borderless windows have no system title bar, so a dark strip stands in for it: it carries
    /// the title, drag-to-move and the minimize/restore/close cluster.
    /// Double-click toggles between maximized and restored.
    /// </summary>
    void BuildCaptionBar()
    {
        var app = new Label
        {
            Text = WindowTitle, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(148, 160, 175),
            BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9f), Padding = new Padding(12, 0, 0, 0)
        };

        // With right-to-left flow the first control added sits at the far right, so the buttons
        // read minimize, mode, close from left to right.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent,
            Margin = Padding.Empty, Padding = Padding.Empty
        };
        var close = CaptionButton("✕", close: true);
        close.Click += (_, _) => Close();
        var minimize = CaptionButton("—");
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        // Restyles the existing mode button instead of creating a new one; the returned reference
        // is not needed.
        CaptionButton("▢", existing: _modeButton);
        _modeButton.Click += (_, _) => ToggleWindowMode();
        buttons.Controls.Add(close);
        buttons.Controls.Add(_modeButton);
        buttons.Controls.Add(minimize);
        _bar.Controls.Add(app);
        _bar.Controls.Add(buttons);

        // The title label covers most of the strip, so both the strip and the label start drags
        // and handle double-clicks.
        _bar.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragWindow(); };
        _bar.DoubleClick += (_, _) => ToggleWindowMode();
        app.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragWindow(); };
        app.DoubleClick += (_, _) => ToggleWindowMode();
    }

    /// <summary>
    /// Applies the shared 46×30 flat caption-button style. The close button gets red hover and
    /// press colors; `existing` lets a button that was already created be styled the same way.
    /// </summary>
    Button CaptionButton(string glyph, bool close = false, Button? existing = null)
    {
        var button = existing ?? new Button();
        button.Text = glyph;
        button.Width = 46;
        button.Height = 30;
        button.FlatStyle = FlatStyle.Flat;
        button.Margin = Padding.Empty;
        button.TabStop = false;
        button.BackColor = Color.FromArgb(13, 20, 28);
        button.ForeColor = Color.FromArgb(190, 200, 212);
        button.Font = new Font("Segoe UI", 10f);
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = close
            ? Color.FromArgb(178, 51, 51) : Color.FromArgb(30, 42, 56);
        button.FlatAppearance.MouseDownBackColor = close
            ? Color.FromArgb(140, 40, 40) : Color.FromArgb(42, 58, 76);
        return button;
    }

    void DragWindow()
    {
        // The control that received MouseDown holds mouse capture. Releasing it first lets the
        // synthesized caption click start Windows' move loop.
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(Handle, NativeMethods.WmNcLButtonDown, (IntPtr)NativeMethods.HtCaption, IntPtr.Zero);
    }

    /// <summary>
    /// In fullscreen this only leaves fullscreen. Otherwise it switches between Maximized and a
    /// centered 1280×760 normal window.
    /// </summary>
    void ToggleWindowMode()
    {
        if (_fullscreen) { SetFullscreen(false); return; }
        if (WindowState == FormWindowState.Maximized)
        {
            WindowState = FormWindowState.Normal;
            // Setting the size after leaving Maximized gives a fixed restored size instead of
            // whatever normal bounds the form had before.
            Size = new Size(1280, 760);
            CenterToScreen();
        }
        else
        {
            WindowState = FormWindowState.Maximized;
        }
        UpdateModeGlyph();
    }

    void UpdateModeGlyph()
    {
        // ❐ offers restore while maximized, including in fullscreen; ▢ offers maximize.
        _modeButton.Text = WindowState == FormWindowState.Maximized ? "❐" : "▢";
        _modeButton.AccessibleName = WindowState == FormWindowState.Maximized ? "Restore window" : "Maximize window";
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The keep-awake request is paired with the release in OnFormClosing.
        NativeMethods.KeepAwake(true);
        await StartAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Stops the server and drops the keep-awake request before the base class raises
        // FormClosing.
        ServerLauncher.Stop();
        NativeMethods.KeepAwake(false);
        base.OnFormClosing(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F11 or Alt+Enter toggles fullscreen. Returning true consumes the key so it goes no
        // further.
        if (keyData == Keys.F11 || keyData == (Keys.Alt | Keys.Return))
        {
            SetFullscreen(!_fullscreen);
            return true;
        }
        // Escape is consumed only in fullscreen; otherwise it passes through normally.
        if (keyData == Keys.Escape && _fullscreen) { SetFullscreen(false); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    async Task StartAsync()
    {
        ShowLoading(_config.AutoStartServer ? "Starting the game server…" : "Connecting to RensaTia…");

        if (_config.AutoStartServer)
        {
            // A reported startup error is ignored when a health check against the configured URL
            // still succeeds.
            string? error = await ServerLauncher.EnsureRunningAsync(_config);
            if (error is not null && !await ServerLauncher.IsHealthyAsync(_config.Url))
            {
                ShowError(error, "The world could not be reached.");
                return;
            }
        }

        // The environment is created only on the first successful pass; retries reuse it.
        if (!_webReady)
        {
            try
            {
                // Allow audio to play without waiting for a user gesture.
                string browserArguments = "--autoplay-policy=no-user-gesture-required";
                // Only a positive port turns on remote debugging; 0 or a negative value leaves it
                // off.
                if (_config.RemoteDebugPort > 0)
                    browserArguments += $" --remote-debugging-port={_config.RemoteDebugPort}";
                var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: browserArguments);
                // Each slot gets its own profile folder, so concurrent launchers never share one.
                // Slot 1 uses WebView2 and slot 3 uses WebView2\session3.
                var environment = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null, userDataFolder: Paths.WebViewDataDir(_slot.Index), options);
                await _web.EnsureCoreWebView2Async(environment);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Retry is hidden because the runtime must be installed outside the launcher
                // first.
                ShowError("Microsoft Edge WebView2 is required to run RensaTia.",
                    "Install the WebView2 Evergreen Runtime, then try again.", retry: false);
                return;
            }
            catch (Exception ex)
            {
                // Any other creation failure shows the exception message and keeps Try again,
                // which reruns StartAsync.
                ShowError("The game window could not be created.", ex.Message);
                return;
            }
            // Configuring before setting the flag means the event handlers are attached to the
            // core exactly once.
            ConfigureWebView();
            _webReady = true;
        }

        ShowLoading("Loading RensaTia…");
        // The result of this navigation arrives in the NavigationCompleted handler set up in
        // ConfigureWebView.
        _web.CoreWebView2.Navigate(_config.Url);
    }

    /// <summary>
    /// Runs once per WebView2 core. It locks down browser features and wires the navigation, popup,
    /// permission and crash handlers.
    /// </summary>
    void ConfigureWebView()
    {
        CoreWebView2 core = _web.CoreWebView2;
        CoreWebView2Settings settings = core.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = _config.DevTools;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
        // Keep browser keys that belong to the browsing surface functional.
        settings.AreBrowserAcceleratorKeysEnabled = true;
        // A blank or missing override keeps WebView2's own user agent.
        if (!string.IsNullOrWhiteSpace(_config.UserAgent))
            settings.UserAgent = _config.UserAgent;

        core.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess)
            {
                // Success hides the overlay to reveal the page, then focuses the web view so
                // keystrokes reach the game.
                _overlay.Visible = false;
                _web.Focus();
            }
            // ERR_ABORTED means the navigation was superseded; the replacement reports its own outcome.
            else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                ShowError("The game page could not be loaded.", e.WebErrorStatus.ToString());
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Every popup is suppressed inside the window. Only absolute http and https links open
            // in the default browser; any other scheme is dropped.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        };
        // Every permission request from the page is denied.
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.ProcessFailed += (_, e) =>
        {
            // When the browser process exits, retry is withheld. A renderer failure instead gets a
            // retry that reloads the current page rather than rerunning StartAsync.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                ShowError("The game engine stopped.", "Please close and start RensaTia again.", retry: false);
                return;
            }
            ShowError("The game renderer stopped.", "Press Try again to reload the world.", action: () =>
            {
                _web.CoreWebView2.Reload();
                return Task.CompletedTask;
            });
        };
    }

    /// <summary>
    /// Switches the overlay to the loading state; it leaves _retryAction unchanged.
    /// </summary>
    void ShowLoading(string text)
    {
        _status.Text = text;
        _detail.Text = "";
        _detail.Visible = false;
        _progress.Visible = true;
        _retry.Visible = false;
        _logLink.Visible = false;
        _overlay.Visible = true;
        _overlay.BringToFront();
        CenterOverlay();
    }

    /// <summary>
    /// Overwrites _retryAction on every call, so a later default error replaces an earlier reload
    /// action with StartAsync. The log link follows whether the log file exists right now.
    /// </summary>
    void ShowError(string message, string detail, bool retry = true, Func<Task>? action = null)
    {
        _status.Text = message;
        _detail.Text = detail;
        _detail.Visible = detail.Length > 0;
        _progress.Visible = false;
        _retry.Visible = retry;
        _retryAction = action ?? StartAsync;
        _logLink.Visible = File.Exists(Paths.ServerLog);
        _overlay.Visible = true;
        _overlay.BringToFront();
        CenterOverlay();
    }

    void RunRetry()
    {
        // The action is read before ShowLoading runs. The returned task is not awaited.
        Func<Task> action = _retryAction;
        ShowLoading("Loading RensaTia…");
        _ = action();
    }

    void CenterOverlay()
    {
        // Centers the grid and clamps at 0. For example, a 1000-pixel-wide overlay with a
        // 600-pixel grid gives x = 200; an overlay narrower than the grid gives 0, keeping the
        // top-left visible.
        int x = Math.Max(0, (_overlay.ClientSize.Width - _grid.Width) / 2);
        int y = Math.Max(0, (_overlay.ClientSize.Height - _grid.Height) / 2);
        _grid.Location = new Point(x, y);
    }

    /// <summary>
    /// Entering fullscreen hides the caption and maximizes. Leaving it always ends in a centered
    /// 1280×760 window, not in the previous maximized state.
    /// </summary>
    void SetFullscreen(bool on)
    {
        _fullscreen = on;
        _bar.Visible = !on;
        // Collapse the caption row while fullscreen.
        _shell.RowStyles[0].Height = on ? 0 : 30;
        FormBorderStyle = FormBorderStyle.None;
        if (on) WindowState = FormWindowState.Maximized;
        else
        {
            WindowState = FormWindowState.Normal;
            Size = new Size(1280, 760);
            CenterToScreen();
        }
        UpdateModeGlyph();
    }

    static void OpenLog()
    {
        // The link's visibility was decided when the error was shown, so the file's existence is
        // checked again before opening it.
        if (!File.Exists(Paths.ServerLog)) return;
        Process.Start(new ProcessStartInfo(Paths.ServerLog) { UseShellExecute = true });
    }

    static Icon? LoadAppIcon()
    {
        // Reads the icon from the embedded resource; returns null when it is absent.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RensaTia.Launcher.assets.app.ico");
        return stream is null ? null : new Icon(stream);
    }

    static Image? LoadLogo()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RensaTia.Launcher.assets.logo.png");
        if (stream is null) return null;
        using Image source = Image.FromStream(stream);
        // Image.FromStream needs its stream kept open for the life of the image. Copying into a
        // new Bitmap lets both the stream and the source image be disposed.
        return new Bitmap(source);
    }
}
