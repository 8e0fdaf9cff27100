// Stand-in for the Edge WebView2 control and its CoreWebView2 API (a browser engine, Windows only),
// compiled into the launcher off Windows. It fetches the page over HTTP and paints its text; only
// the members that the launcher calls are here.
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// The environment argument is ignored and no browser is started, so this cannot fail. The
        /// real control starts its browser with the environment's data folder and options, and that
        /// can fail.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// <summary>Shows the text of a loaded page, without its head and tags.</summary>
        internal void ShowPage(string html)
        {
            string body = Regex.Replace(html, "<head.*?</head>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Text = WebUtility.HtmlDecode(string.Join("\n", Regex.Split(body, "<[^>]*>")
                .Select(line => line.Trim()).Where(line => line.Length > 0)));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -24, -24), Color.Silver,
                TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        static readonly HttpClient Http = new();
        readonly WinForms.WebView2 _view;
        string? _lastUri;

        internal CoreWebView2(WinForms.WebView2 view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        /// <summary>Fetches the page; NavigationCompleted follows on the calling (UI) thread.</summary>
        public async void Navigate(string uri)
        {
            _lastUri = uri;
            var result = new CoreWebView2NavigationCompletedEventArgs();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                if (Settings.UserAgent is not null) request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                using var response = await Http.SendAsync(request);
                result.IsSuccess = response.IsSuccessStatusCode;
                if (result.IsSuccess) _view.ShowPage(await response.Content.ReadAsStringAsync());
            }
            catch (HttpRequestException)
            {
                result.WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect;
            }
            NavigationCompleted?.Invoke(this, result);
        }

        public void Reload() => Navigate(_lastUri!);

        // A page or a crash raises these in the real browser; the stand-in has neither, so a test
        // plays that part.
        internal CoreWebView2NewWindowRequestedEventArgs RequestNewWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, args);
            return args;
        }

        internal CoreWebView2PermissionRequestedEventArgs RequestPermission()
        {
            var args = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, args);
            return args;
        }

        internal void Fail(CoreWebView2ProcessFailedKind kind) =>
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; } = "";

        /// <summary>
        /// Only creates the data folder. The browser folder and options are ignored, and
        /// WebView2RuntimeNotFoundException is never thrown, whereas the real CreateAsync throws it
        /// when no WebView2 runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) =>
            AdditionalBrowserArguments = additionalBrowserArguments;

        public string AdditionalBrowserArguments { get; }
    }

    /// <summary>
    /// Every setting here starts as false or null and changes nothing. In the real settings most of
    /// these flags default to true, and UserAgent starts as the browser's own string.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public string? UserAgent { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public enum CoreWebView2PermissionState { Default, Deny }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }
}
