/*
 * Hosts the hardware site in a WebView2 window that stays in the notification tray when closed. On
 * load it reads a hardware snapshot, starts a local server that pulls the latest snapshot through
 * a delegate, and starts a 3.5 second timer that rereads the hardware and pushes each new snapshot
 * into the page through the bridge. The WebView is created at load, or on the first open from the
 * tray when the agent starts hidden. A user close only hides the window; the tray's exit item sets
 * a flag that lets the close go through.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PCGCAgent;

internal sealed class MainForm : Form
{
    public MainForm(bool startHidden = false)
    {
        _startHidden = startHidden;
        Text = "PC Game Checker";
        Width = 1280;
        Height = 820;
        MinimumSize = new Size(980, 680);
        BackColor = Color.FromArgb(8, 11, 20);
        StartPosition = FormStartPosition.CenterScreen;
        BuildUi();
        // A hidden start is minimized, off the taskbar and fully transparent, so nothing flashes
        // before OnShown hides the form.
        if (_startHidden)
        {
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            Opacity = 0;
        }
        _notifyIcon = BuildTrayIcon();
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _latestSnapshot = _hardwareReader.Read();

        // The server gets a delegate instead of a value, so it always sees the snapshot the timer
        // stored last; it reads fresh only when none is stored.
        _server = new LocalAgentServer(() => _latestSnapshot ?? _hardwareReader.Read());
        _server.Start();
        _refreshTimer.Interval = 3500;
        // RefreshHardwareAsync catches its own exceptions, so a failed read cannot escape this
        // async event handler.
        _refreshTimer.Tick += async (_, _) => await RefreshHardwareAsync();
        _refreshTimer.Start();
        // When started hidden, WebView2 creation waits until the user opens the window from the
        // tray.
        if (!_startHidden)
        {
            await EnsureWebViewReadyAsync();
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_startHidden && !_initialShowHandled)
        {
            _initialShowHandled = true;
            // BeginInvoke defers hiding until the current show processing finishes; the flag keeps
            // later shows from hiding the form again.
            BeginInvoke(new Action(HideToTray));
        }
    }

    private void BuildUi()
    {
        // This placeholder stays underneath; the WebView or the failure label is later added and
        // brought in front of it.
        Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(8, 11, 20),
            ForeColor = Color.FromArgb(207, 224, 242),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11, FontStyle.Regular),
            Text = "Cargando PC Game Checker..."
        });
    }

    private NotifyIcon BuildTrayIcon()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir PC Game Checker", null, (_, _) => ShowFromTray());
        menu.Items.Add("Salir", null, (_, _) => ExitAgent());
        var icon = SystemIcons.Application;
        // If the executable's icon cannot be extracted, the generic application icon is used.
        try
        {
            icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            icon = SystemIcons.Application;
        }
        var notify = new NotifyIcon
        {
            Icon = icon,
            Text = "PCGC Agent activo",
            Visible = true,
            ContextMenuStrip = menu
        };
        notify.DoubleClick += (_, _) => ShowFromTray();
        return notify;
    }

    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;
        // Opacity goes back to 1 because a hidden start set it to 0; the form is already hidden,
        // so this causes no flash.
        Opacity = 1;
    }

    private async void ShowFromTray()
    {
        Opacity = 1;
        ShowInTaskbar = true;
        Show();
        // Restores the minimized state that a hidden start leaves behind.
        WindowState = FormWindowState.Normal;
        Activate();
        await EnsureWebViewReadyAsync();
    }

    private void ExitAgent()
    {
        // This flag lets OnFormClosing pass the close through instead of hiding to the tray.
        _allowExit = true;
        _notifyIcon.Visible = false;
        Close();
    }

    private async Task EnsureWebViewReadyAsync()
    {
        // OnLoad and every tray open call this method, so repeat and concurrent calls return here;
        // after a failure neither flag stays set, so the next open retries.
        if (_webViewInitialized || _webViewInitializing)
        {
            return;
        }

        _webViewInitializing = true;
        try
        {
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(8, 11, 20)
            };
            Controls.Add(_webView);
            _webView.BringToFront();

            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PC Game Checker Agent",
                "WebView2");
            Directory.CreateDirectory(userDataFolder);
            // A null browser folder uses the installed WebView2 runtime, and the profile lives in
            // the per-user folder above.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _webView.EnsureCoreWebView2Async(env);

            _bridge = new WebViewBridge(_webView);
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Every completed navigation, reloads included, gets the current snapshot again,
            // because a new page starts without the globals set earlier.
            _webView.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                if (_latestSnapshot is not null)
                {
                    await _bridge.InjectAsync(_latestSnapshot);
                }
            };
            _webView.Source = new Uri(AgentConfig.SiteUrl);
            // This is set only after every step above succeeds, so any exception leaves the form
            // able to retry.
            _webViewInitialized = true;
        }
        catch (Exception ex)
        {
            ShowWebViewFailure(ex);
        }
        finally
        {
            _webViewInitializing = false;
        }
    }

    private void ShowWebViewFailure(Exception ex)
    {
        // The partly built WebView is disposed so it cannot cover the message label.
        _webView?.Dispose();
        _webView = null;

        var messageLabel = new Label
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(8, 11, 20),
            ForeColor = Color.FromArgb(207, 224, 242),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 12, FontStyle.Regular),
            Text = "PCGC Agent sigue activo en segundo plano.\r\n\r\nNo se pudo abrir la vista integrada en este momento.\r\nCierra esta ventana y vuelve a abrirla desde el icono de la bandeja."
        };
        Controls.Add(messageLabel);
        messageLabel.BringToFront();
    }

    private async Task RefreshHardwareAsync()
    {
        // If Read throws, the previous snapshot stays in place for the server.
        try
        {
            _latestSnapshot = _hardwareReader.Read();
            // _bridge stays null until the WebView is ready, so ticks before that only update the
            // snapshot the server hands out.
            if (_bridge is not null && _latestSnapshot is not null)
            {
                await _bridge.InjectAsync(_latestSnapshot);
            }
        }
        catch
        {
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes turn into hiding; the tray exit and other close reasons
        // proceed normally.
        if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tray icon is hidden before disposal so it does not linger in the tray.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _refreshTimer?.Stop();
            _refreshTimer?.Dispose();
            _server?.Dispose();
            _hardwareReader?.Dispose();
            _webView?.Dispose();
        }
        base.Dispose(disposing);
    }

    private LocalAgentServer? _server;
    private WebView2? _webView;
    private WebViewBridge? _bridge;
    private HardwareSnapshot? _latestSnapshot;
    private readonly HardwareReader _hardwareReader = new();
    private readonly System.Windows.Forms.Timer _refreshTimer = new();
    private readonly bool _startHidden;
    private readonly NotifyIcon _notifyIcon;
    private bool _allowExit;
    private bool _initialShowHandled;
    private bool _webViewInitialized;
    private bool _webViewInitializing;
}
