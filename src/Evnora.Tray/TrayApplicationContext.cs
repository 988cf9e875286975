namespace Evnora.Tray;

/// <summary>
/// The whole tray app. We deliberately use a <see cref="ApplicationContext"/> instead of a
/// Form: a tray app has no main window, and Application.Run() will exit the moment the last
/// form closes. An ApplicationContext keeps the message loop alive until we explicitly
/// ExitThread() (which only happens from the Quit menu item).
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    // Windows service name.
    private const string ServiceName = "Evnora";
    private const int PollIntervalMs = 3_000; // service status + update-queue poll cadence

    private readonly NotifyIcon _notifyIcon;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _openWebUiItem;
    private readonly ToolStripMenuItem _startItem;
    private readonly ToolStripMenuItem _stopItem;
    private readonly ToolStripMenuItem _restartItem;
    private readonly ToolStripMenuItem _startAtLoginItem;
    private readonly System.Windows.Forms.Timer _pollTimer;

    private readonly ServiceController _service = new(ServiceName);

    private UpdateApplier? _updateApplier;
    private LogViewerForm? _logViewer;
    // Runs the interrupted-update check only once, on the first poll tick rather than
    // at tray start.
    private bool _checkedInterruptedUpdate;
    // Suppresses the one-time "Evnora is running" balloon while the one-time
    // FirstRunFlag marker still exists. Flipped to false (and the flag set) the
    // first time the poll tick sees the service running, so the tip never
    // repeats on a later tray start (FirstRunFlag is its own de-dup guard too).
    private bool _firstRunBalloonPending = !FirstRunFlag.AlreadyShown();

    public TrayApplicationContext()
    {
        // Disabled so it acts as a label; RefreshState rewrites its text.
        _statusItem = new ToolStripMenuItem("Checking status…") { Enabled = false };

        _openWebUiItem = new ToolStripMenuItem("Open Web UI", null, (_, _) => OpenWebUI());
        _startItem = new ToolStripMenuItem("Start Service", null, (_, _) => _service.Start());
        _stopItem = new ToolStripMenuItem("Stop Service", null, (_, _) => _service.Stop());
        _restartItem = new ToolStripMenuItem("Restart Service", null, (_, _) => _service.Restart());
        _startAtLoginItem = new ToolStripMenuItem("Start at Login")
        {
            CheckOnClick = true,
        };
        // Also fires on programmatic changes, so when RefreshState assigns a different Checked
        // value, SetEnabled is called with the value just read.
        _startAtLoginItem.CheckedChanged += (_, _) => StartupManager.SetEnabled(_startAtLoginItem.Checked);

        var menu = new ContextMenuStrip
        {
            Items =
            {
                _statusItem,
                new ToolStripSeparator(),
                _openWebUiItem,
                new ToolStripMenuItem("Check for Updates…", null, (_, _) => OpenUpdateSettings()),
                new ToolStripMenuItem("View Logs", null, (_, _) => OpenLogs()),
                new ToolStripSeparator(),
                _startItem,
                _stopItem,
                _restartItem,
                new ToolStripSeparator(),
                _startAtLoginItem,
                new ToolStripSeparator(),
                new ToolStripMenuItem("Quit", null, (_, _) => ExitThread()),
            },
        };

        _notifyIcon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Visible = true,
            Text = ServiceName,
            ContextMenuStrip = menu,
        };
        // Left-click opens the Web UI (right-click is reserved for the menu).
        // NotifyIcon itself fires on any pointer button, so gate on Left here rather than
        // install a separate NativeWindow just to capture button state.
        _notifyIcon.MouseClick += OnIconClick;
        // Clicking the "running" tray tip should open the dashboard, same as a
        // left-click on the icon.
        _notifyIcon.BalloonTipClicked += (_, _) => OpenWebUI();

        _updateApplier = CreateUpdateApplier();
        // A WinForms timer ticks on the UI thread, so the handler can touch menu items and the
        // icon directly.
        _pollTimer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
        _pollTimer.Tick += (_, _) =>
        {
            RefreshState();
            if (!_checkedInterruptedUpdate)
            {
                // One-shot: runs on the first tick, ~3s after tray start.
                _checkedInterruptedUpdate = true;
                _updateApplier?.ReportInterruptedUpdate();
            }
            // One-time first-run tip: once the service is actually running, tell
            // the user the app is up and their dashboard is one tray click away
            // (the tip's button/click does the same as the menu "Open Web UI").
            // _firstRunBalloonPending guards against showing this more than once
            // even within a single process's lifetime; FirstRunFlag is the
            // durable guard for subsequent launches.
            if (_firstRunBalloonPending && _service.IsRunning())
            {
                // Cleared before the tip is shown, so later ticks in this process skip this block
                // whatever MarkShown persists.
                _firstRunBalloonPending = false;
                FirstRunFlag.MarkShown();
                _notifyIcon.ShowBalloonTip(
                    5000,
                    ServiceName,
                    "Evnora is running. Click here to open it in your browser.",
                    ToolTipIcon.Info
                );
            }
            // Runs after the interrupted-update check. On the first tick, that check reads a
            // record left by an earlier run before this call can write a new one.
            _updateApplier?.PollAndApply();
        };
        _pollTimer.Start();

        // Fills the menu at once, instead of showing "Checking status…" until the first tick about
        // 3 s later.
        RefreshState();
    }

    /// <summary>
    /// The updates folder is a delegate, so the data dir is asked of the service on each use rather
    /// than fixed at start. Notices show for 6 s, and any level other than Warning or Error shows
    /// as Info.
    /// </summary>
    private UpdateApplier CreateUpdateApplier() => new(
        () => Path.Combine(_service.GetDataDir(), "updates"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ServiceName, "update-attempt.json"),
        AppContext.BaseDirectory,
        (title, message, level) => _notifyIcon.ShowBalloonTip(
            6_000,
            title,
            message,
            level switch
            {
                NoticeLevel.Warning => ToolTipIcon.Warning,
                NoticeLevel.Error => ToolTipIcon.Error,
                _ => ToolTipIcon.Info,
            }
        ),
        installer => InstallerProcess.Start(installer),
        (dir, marker, installer) => FolderAcl.IsTrustedUpdate(_service, dir, marker, installer)
    );

    // Use the embedded app icon.
    private static Icon LoadIcon()
    {
        try
        {
            // ExtractAssociatedIcon can return null; that and any exception both fall back to the
            // generic application icon.
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    private void OnIconClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) OpenWebUI();
    }

    private void RefreshState()
    {
        var running = _service.IsRunning();
        var port = _service.GetPort();

        _statusItem.Text = running ? $"Evnora  •  Running on port {port}" : "Evnora  •  Stopped";
        _openWebUiItem.Enabled = running;       // nothing to open while stopped
        // Start is offered only while stopped; Stop and Restart only while running.
        _startItem.Enabled = !running;
        _stopItem.Enabled = running;
        _restartItem.Enabled = running;

        _startAtLoginItem.Checked = StartupManager.IsEnabled();
        _notifyIcon.Text = running ? $"Evnora: click to open in your browser (port {port})" : "Evnora: stopped";
    }

    private void OpenWebUI()
    {
        var port = _service.GetPort();
        try
        {
            // UseShellExecute hands the URL to the shell so it opens in the default browser;
            // without it the URL would be started as an executable and fail.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://localhost:{port}")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't open the web UI:\n{ex.Message}", ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Open Settings → Updates of the web UI in the browser.
    /// </summary>
    private void OpenUpdateSettings()
    {
        var port = _service.GetPort();
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://localhost:{port}/settings?tab=updates")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't open update settings:\n{ex.Message}", ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenLogs()
    {
        // Single instance — reuse (and raise) an open viewer rather than stacking windows.
        if (_logViewer is { IsDisposed: false })
        {
            // Activate alone does not restore a minimized window, so restore it first.
            if (_logViewer.WindowState == FormWindowState.Minimized)
                _logViewer.WindowState = FormWindowState.Normal;
            _logViewer.Activate();
            _logViewer.BringToFront();
            return;
        }

        _logViewer = new LogViewerForm(_service);
        // Clearing the field on close makes the next OpenLogs build a fresh viewer.
        _logViewer.FormClosed += (_, _) => _logViewer = null;
        _logViewer.Show();
    }

    protected override void ExitThreadCore()
    {
        // Stop the timer first so no tick runs against the icon after it is disposed.
        _pollTimer.Stop();
        _pollTimer.Dispose();
        // Hidden before disposal so the icon leaves the tray at once instead of lingering until
        // hovered.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.ExitThreadCore();
    }
}
