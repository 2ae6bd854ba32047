using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelriZo.InSitu
{
    /// <summary>
    /// The product window: one WebView2 on the application's origin.
    ///
    /// One instance at a time — the menu item brings an open window back to the front.
    /// </summary>
    internal sealed class EmbedWindow : Form
    {
        /// <summary>
        /// The window leaves a margin of the display free on each side, is capped at a
        /// logical width, and keeps its aspect ratio between TallestRatio and WidestRatio.
        /// Available space remains the hard ceiling.
        /// </summary>
        private const int MarginPercent = 10;
        /// <summary>
        /// Multiplied by the DPI scale, so on a 150 percent display the cap is 1800 physical
        /// pixels.
        /// </summary>
        private const int MaximumLogicalWidth = 1200;
        private const double TallestRatio = 1.6;
        private const double WidestRatio = 16d / 9d;
        /// <summary>
        /// Static and touched only on the UI thread; ShowSingleton relies on it to keep a single
        /// window.
        /// </summary>
        private static EmbedWindow _current;

        private static bool _loaderPathConfigured;
        private readonly WebView2 _webView;
        private readonly NativeBridge _bridge;
        /// <summary>
        /// Flipped by the first successful navigation; before it, failures and blocked navigations
        /// count as load errors.
        /// </summary>
        private bool _hasLoadedOnce;
        private bool _blockedBeforeFirstLoad;
        /// <summary>
        /// Built once from Config.EmbedUrl; its scheme, host and port define the only origin the
        /// page may use.
        /// </summary>
        private static readonly Uri EmbedUri = new Uri(Config.EmbedUrl);
        private const string IconResourceName = "PelriZo.InSitu.resources.pelrizo.ico";

        private EmbedWindow()
        {
            Text = NativeStrings.ProductName;
            Icon = LoadProductIcon();

            // Uses the display under the cursor, so the window opens on the monitor the user is
            // working on.
            Rectangle available = Screen.FromPoint(Cursor.Position).WorkingArea;

            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ShowInTaskbar = true;
            // Setting ClientSize before Location matters: the centring uses the outer Width and
            // Height that result from it.
            ClientSize = Fit(available.Size, Graphics.FromHwnd(IntPtr.Zero).DpiX / 96.0);
            Location = new Point(
                available.X + (available.Width - Width) / 2,
                available.Y + (available.Height - Height) / 2);

            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            _bridge = new NativeBridge(this);
        }

        /// <summary>
        /// Sizes the client area for the available display: at most 80 percent of both
        /// dimensions, at most 1200 logical pixels wide, and an aspect ratio between 1.6
        /// and 16:9.
        /// </summary>
        private static Size Fit(Size available, double scale)
        {
            // Ten percent per side leaves 0.8 of each dimension.
            double visibleRatio = 1.0 - 2 * MarginPercent / 100.0;
            double width = Math.Min(available.Width * visibleRatio, MaximumLogicalWidth * scale);
            // On a 1920x1040 area at scale 1: width min(1536, 1200) = 1200, height min(832, 750) =
            // 750, then width min(1200, 1333) stays 1200.
            double height = Math.Min(available.Height * visibleRatio, width / TallestRatio);
            // Clamps a window that became too wide once height was limited by the screen, keeping
            // the ratio no wider than 16:9.
            width = Math.Min(width, height * WidestRatio);
            return new Size((int)Math.Round(width), (int)Math.Round(height));
        }

        private static Icon LoadProductIcon()
        {
            try
            {
                // Icon reads the stream in its constructor, so disposing the stream afterwards is
                // fine.
                using (Stream icon = typeof(EmbedWindow).Assembly.GetManifestResourceStream(IconResourceName))
                {
                    return icon == null ? null : new Icon(icon);
                }
            }
            catch (Exception)
            {
                // The taskbar icon is cosmetic; never let it stop the window opening.
                return null;
            }
        }

        public static void ShowSingleton()
        {
            if (_current != null && !_current.IsDisposed)
            {
                if (_current.WindowState == FormWindowState.Minimized)
                {
                    _current.WindowState = FormWindowState.Normal;
                }
                _current.Activate();
                return;
            }

            EmbedWindow window = new EmbedWindow();
            _current = window;
            window.FormClosed += (sender, arguments) =>
            {
                // Only clears the field if it still points at this window, so a closing older
                // window cannot wipe out a newer one.
                if (ReferenceEquals(_current, window))
                {
                    _current = null;
                }
            };
            window.Show();
        }

        /// <summary>Closes the window if it is open, on its own thread. Used when the plugin unloads.</summary>
        public static void CloseIfOpen()
        {
            EmbedWindow window = _current;
            if (window == null || window.IsDisposed)
            {
                return;
            }
            // Called from the plugin unload path, which may not be on the window's thread.
            if (window.InvokeRequired)
            {
                window.BeginInvoke(new Action(window.Close));
                return;
            }
            window.Close();
        }

        /// <summary>
        /// Runs a script in the page from any thread. A disposed window yields null rather
        /// than throwing — a reply that arrives after the window closed must not fault the
        /// caller.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            if (IsDisposed)
            {
                return Task.FromResult<string>(null);
            }
            if (InvokeRequired)
            {
                // Invoke blocks until the owner thread has started the script and returns its
                // task; the caller awaits the task itself.
                return (Task<string>)Invoke(new Func<string, Task<string>>(ExecuteScriptOnOwnerThread), script);
            }
            return ExecuteScriptOnOwnerThread(script);
        }

        private Task<string> ExecuteScriptOnOwnerThread(string script)
        {
            // CoreWebView2 is null until initialization finishes, so early or late replies resolve
            // to null.
            if (IsDisposed || _webView.IsDisposed || _webView.CoreWebView2 == null)
            {
                return Task.FromResult<string>(null);
            }
            return _webView.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>Closes the window on behalf of the page, after the response has been delivered.</summary>
        public void CloseFromBridge()
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                // BeginInvoke queues the close so the current message handling completes before
                // the window goes away.
                BeginInvoke(new Action(Close));
                return;
            }
            Close();
        }

        /// <summary>
        /// async void: any exception escaping here would reach the UI thread unobserved, so all are
        /// caught.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                await InitializeWebViewAsync();
            }
            catch (Exception exception)
            {
                NativeLog.Failure("initialisation de WebView2", exception);
                NativeStrings.ShowError(NativeStrings.WebViewUnavailable(NativeStrings.TryCreateAppli()));
                // A window without a browser is useless, so it closes after reporting.
                Close();
            }
        }

        private async Task InitializeWebViewAsync()
        {
            // The user data folder must exist before the environment is created on it.
            Directory.CreateDirectory(PluginPaths.UserDataFolder);
            // The loader path can only be set before the first environment is created, so it
            // precedes CreateAsync.
            ConfigureLoaderPath();

            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                null,
                PluginPaths.UserDataFolder,
                null);

            await _webView.EnsureCoreWebView2Async(environment);

            CoreWebView2 core = _webView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // With accelerator keys off, the page cannot be reloaded or inspected through browser
            // shortcuts.
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;

            // Handlers are attached before Navigate, so no event from the first load is missed.
            core.WebMessageReceived += OnWebMessageReceived;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.NavigationCompleted += OnNavigationCompleted;

            core.Navigate(EmbedUri.AbsoluteUri);
        }

        private static void ConfigureLoaderPath()
        {
            if (_loaderPathConfigured)
            {
                return;
            }

            // Set before trying: a failed attempt is not retried, since the loader folder cannot
            // be changed after first use.
            _loaderPathConfigured = true;
            string directory = PluginPaths.WebView2LoaderDirectory;
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(directory);
                NativeLog.Notice("WebView2Loader pris dans " + directory);
            }
            catch (Exception exception)
            {
                NativeLog.Failure("designation du dossier de WebView2Loader", exception);
            }
        }

        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string messageJson;
            try
            {
                Uri source;
                // Messages from any other origin, including frames, are ignored without a reply.
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source) || !IsAllowedOrigin(source))
                {
                    return;
                }
                messageJson = e.WebMessageAsJson;
            }
            catch (Exception)
            {
                return;
            }

            // Outside the try: HandleMessageAsync catches its own failures and always replies when
            // an id was read.
            await _bridge.HandleMessageAsync(messageJson);
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri target;
            bool parsed = Uri.TryCreate(e.Uri, UriKind.Absolute, out target);
            // Navigations within the embed origin proceed; everything else is cancelled and at
            // most opened in the system browser.
            if (parsed && IsAllowedOrigin(target))
            {
                return;
            }

            e.Cancel = true;

            if (!_hasLoadedOnce)
            {
                // Before the first load, a blocked navigation is reported as a failure, not opened externally.
                _blockedBeforeFirstLoad = true;
                return;
            }

            // Only web addresses leave the app; other schemes are simply blocked.
            if (parsed && SystemBrowser.IsWebAddress(target))
            {
                TryOpenExternally(target);
            }
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled before anything else, so no WebView2 popup window is ever created.
            e.Handled = true;

            Uri target;
            if (SystemBrowser.TryParseWebAddress(e.Uri, out target))
            {
                TryOpenExternally(target);
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                _hasLoadedOnce = true;
                return;
            }

            if (_hasLoadedOnce)
            {
                // A failed resource inside an already loaded page is not a navigation failure.
                return;
            }

            // A cancelled first navigation is an error only when this window blocked it.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && !_blockedBeforeFirstLoad)
            {
                // Superseded by another navigation; the page that replaced it will report on its own.
                return;
            }

            NativeStrings.ShowError(NativeStrings.ApplicationUnreachable(NativeStrings.TryCreateAppli()));
        }

        private static bool IsAllowedOrigin(Uri uri)
        {
            // An explicit default port and an implied one compare equal, since Uri.Port fills in
            // the scheme's default.
            return uri != null
                && string.Equals(uri.Scheme, EmbedUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, EmbedUri.Host, StringComparison.OrdinalIgnoreCase)
                && uri.Port == EmbedUri.Port;
        }

        private static void TryOpenExternally(Uri uri)
        {
            try
            {
                SystemBrowser.Open(uri);
            }
            catch (Exception)
            {
                // Throwing out of a WebView2 event handler would crash the host.
            }
        }
    }
}
