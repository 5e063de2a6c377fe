/*
 * Runs a WPF tray agent that configures Serilog, builds the tray icon and its context menu, and
 * connects a PipeClient to the bridge service. Pipe events drive the tray: each handler moves onto
 * the UI thread with Dispatcher.Invoke before updating menu headers or opening windows. The
 * watch-directories, panel and mobile-pairing windows are each kept to one instance through a
 * field that their Closed handler clears. The Allow Mobile checkbox is kept in step with the
 * service in both directions, and a suppress flag stops programmatic changes from being sent back.
 * OnExit cancels the connection, closes or disposes what startup created, and flushes the log
 * last.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Bridge.Agent.Ipc;
using Hardcodet.Wpf.TaskbarNotification;
using Serilog;
using WpfMessageBox = System.Windows.MessageBox;

namespace Bridge.Agent;

/// <summary>
/// Bridge Agent - WPF tray application for screenshot processing.
/// </summary>
public partial class App : Application
{
    private TaskbarIcon? _trayIcon;
    private PipeClient? _pipeClient;
    /// <summary>
    /// Passed to ConnectAsync at startup and cancelled in OnExit, so one token governs the pipe
    /// connection for the whole app lifetime.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    // Tray menu status items (need reference for live updates)
    private MenuItem? _simStatusMenuItem;
    private MenuItem? _panelStatusMenuItem;
    private MenuItem? _serverStatusMenuItem;
    private MenuItem? _callsignMenuItem;
    private MenuItem? _phaseMenuItem;

    private MenuItem? _allowMobileMenuItem;
    /// <summary>
    /// These three fields each hold the single open instance of a window, or null; a lambda on
    /// Closed resets the field so the next request builds a fresh window.
    /// </summary>
    private WatchDirectoriesWindow? _watchDirectoriesWindow;
    private PanelWindow? _panelWindow;
    private PairMobileWindow? _pairMobileWindow;
    // Set while we are syncing the checkmark from server state (MobileLanHub broadcast),
    // so programmatically changing IsChecked can't re-fire the Click handler and bounce
    // back a SetAllowLanRequest.
    private bool _suppressAllowLanClickEcho;

    /// <summary>
    /// Logging is configured before anything else so every later step can log; the menu items are
    /// looked up before the pipe connects, although every handler null-checks them anyway.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Initialize Serilog
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MidaRel", "Bridge", "logs", "bridge-agent-.log");

        // Creates the logs folder under local app data before the file sink is configured to write
        // into it.
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

        // Logs at Debug and above to the console and to a file that rolls daily, with the date
        // added to the "bridge-agent-" name, and keeps the last 7 files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(logPath,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 7)
            .CreateLogger();

        Log.Information("Bridge Agent starting...");

        // Create tray icon
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "MidaRel Bridge Agent - Connecting...",
            ContextMenu = (System.Windows.Controls.ContextMenu)FindResource("TrayMenu")
        };

        // Find menu items by matching Header text (not hardcoded indices)
        var menu = _trayIcon.ContextMenu;
        // Each lookup may return null if the XAML menu has no matching header; every later write
        // to these fields is guarded by a null check.
        _simStatusMenuItem = FindMenuItemByHeaderPrefix(menu, "SIM:");
        _panelStatusMenuItem = FindMenuItemByHeaderPrefix(menu, "PANEL:");
        _serverStatusMenuItem = FindMenuItemByHeaderPrefix(menu, "SERVER:");
        _callsignMenuItem = FindMenuItemByHeaderPrefix(menu, "Callsign:");
        _phaseMenuItem = FindMenuItemByHeaderPrefix(menu, "Phase:");
        _allowMobileMenuItem = FindMenuItemByHeaderPrefix(menu, "Allow Mobile");

        // Optional tray icon - use app icon or fallback to default
        try
        {
            // LoadIcon returns null when neither the resource nor a file is found; the catch
            // covers an exception thrown while assigning the icon itself.
            _trayIcon.Icon = LoadIcon("app.ico") ?? SystemIcons.Application;
        }
        catch
        {
            _trayIcon.Icon = SystemIcons.Application;
        }

        // Connect to service pipe
        _pipeClient = new PipeClient();
        _pipeClient.ConnectionStateChanged += OnConnectionStateChanged;
        _pipeClient.ScreenshotReady += OnScreenshotReady;
        _pipeClient.PhaseUpdate += OnPhaseUpdate;
        _pipeClient.ConnectionStatus += OnConnectionStatus;
        _pipeClient.OpenPanel += OnOpenPanelRequested;
        _pipeClient.AllowLanStateReceived += OnAllowLanStateReceived;
        _pipeClient.MobilePairingCodeReceived += OnMobilePairingCodeReceived;
        // The returned task is discarded, so startup does not wait for the pipe; progress is
        // reported only through the ConnectionStateChanged event.
        _ = _pipeClient.ConnectAsync(_cts.Token);

        Log.Information("Bridge Agent started");
    }

    /// <summary>
    /// Find a menu item by walking children and matching the start of its Header string.
    /// Resilient to menu structure changes (separators, reordering).
    /// </summary>
    private static MenuItem? FindMenuItemByHeaderPrefix(System.Windows.Controls.ContextMenu? menu, string prefix)
    {
        // Scans only top-level items, so entries inside submenus are never found. Items whose
        // Header is not a plain string are skipped, and the first matching prefix wins.
        if (menu == null) return null;
        foreach (var item in menu.Items)
        {
            if (item is MenuItem mi && mi.Header is string header && header.StartsWith(prefix))
                return mi;
        }
        return null;
    }

    /// <summary>
    /// Tries the packed resource, then the executable folder, then its Resources subfolder, and
    /// returns null if all three fail; errors from the resource step are logged at Debug because
    /// the file fallback follows.
    /// </summary>
    private System.Drawing.Icon? LoadIcon(string name)
    {
        try
        {
            // Try embedded resource first
            var resourceUri = new Uri($"pack://application:,,,/Resources/{name}", UriKind.Absolute);
            var streamInfo = GetResourceStream(resourceUri);
            if (streamInfo != null)
            {
                using var stream = streamInfo.Stream;
                return new System.Drawing.Icon(stream);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Embedded icon {Name} not found, trying file system", name);
        }

        // Fallback: try file system
        try
        {
            var exeDir = AppContext.BaseDirectory;
            var iconPath = Path.Combine(exeDir, name);
            if (File.Exists(iconPath))
            {
                return new System.Drawing.Icon(iconPath);
            }
            iconPath = Path.Combine(exeDir, "Resources", name);
            if (File.Exists(iconPath))
            {
                return new System.Drawing.Icon(iconPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load icon file {Name}", name);
        }
        return null;
    }

    private void OnConnectionStateChanged(object? sender, ConnectionState state)
    {
        // Every state other than Connected resets the SIM, PANEL, SERVER and Callsign headers,
        // because their last values are stale without the service. The Phase header is left as it
        // was.
        Dispatcher.Invoke(() =>
        {
            // Any state value not listed shows "Unknown" in the tooltip.
            var statusText = state switch
            {
                ConnectionState.Connecting => "Connecting...",
                ConnectionState.Connected => "Connected",
                ConnectionState.Disconnected => "Disconnected",
                ConnectionState.Reconnecting => "Reconnecting...",
                _ => "Unknown"
            };

            if (_trayIcon != null)
            {
                _trayIcon.ToolTipText = $"MidaRel Bridge Agent - {statusText}";
            }

            // If service disconnected, reset SIM/PANEL status to unknown state
            if (state != ConnectionState.Connected)
            {
                if (_simStatusMenuItem != null)
                    _simStatusMenuItem.Header = "SIM: Disconnected";
                if (_panelStatusMenuItem != null)
                    _panelStatusMenuItem.Header = "PANEL: No clients";
                if (_serverStatusMenuItem != null)
                    _serverStatusMenuItem.Header = "SERVER: Disconnected";
                if (_callsignMenuItem != null)
                    _callsignMenuItem.Header = "Callsign: —";
            }

            Log.Information("Connection state changed: {State}", state);
        });
    }

    private void OnConnectionStatus(object? sender, Bridge.Contracts.Ipc.Messages.ConnectionStatusMessage e)
    {
        // Refreshes all four status headers from one message; the Phase header is updated
        // separately by OnPhaseUpdate.
        Dispatcher.Invoke(() =>
        {
            if (_simStatusMenuItem != null)
                _simStatusMenuItem.Header = $"SIM: {(e.SimConnected ? "Connected" : "Disconnected")}";

            if (_panelStatusMenuItem != null)
            {
                // The count sets the wording, for example 0 gives "PANEL: No clients", 1 gives
                // "PANEL: 1 client" and 3 gives "PANEL: 3 clients".
                var panelCountText = e.PanelClientCount switch
                {
                    0 => "PANEL: No clients",
                    1 => "PANEL: 1 client",
                    _ => $"PANEL: {e.PanelClientCount} clients"
                };
                _panelStatusMenuItem.Header = panelCountText;
            }

            if (_serverStatusMenuItem != null)
                _serverStatusMenuItem.Header = $"SERVER: {(e.ServerConnected ? "Connected" : "Disconnected")}";

            // A null or empty callsign shows the same dash that the disconnect reset uses.
            if (_callsignMenuItem != null)
                _callsignMenuItem.Header = $"Callsign: {(string.IsNullOrEmpty(e.Callsign) ? "—" : e.Callsign)}";
        });
    }

    private void OnScreenshotReady(object? sender, ScreenshotReadyEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            Log.Information("Screenshot ready: {CaptureId}, showing preview", e.CaptureId);
            // Each event opens a new, untracked preview window, so several can be open at once.
            // The null-forgiving operator relies on this handler being subscribed only after
            // _pipeClient is assigned.
            var preview = new PreviewWindow(e, _pipeClient!);
            preview.Show();
        });
    }

    private void OnPhaseUpdate(object? sender, Bridge.Contracts.Ipc.Messages.PhaseUpdateMessage e)
    {
        Dispatcher.Invoke(() =>
        {
            var phaseText = FormatPhase(e.Phase);
            // For example, Cruise with AutoDetected true gives "Phase: Cruise (auto)";
            // FlightActive is only logged.
            var sourceText = e.AutoDetected ? " (auto)" : " (manual)";
            if (_phaseMenuItem != null)
                _phaseMenuItem.Header = $"Phase: {phaseText}{sourceText}";
            Log.Information("Phase updated: {Phase}, auto={AutoDetected}, active={FlightActive}",
                e.Phase, e.AutoDetected, e.FlightActive);
        });
    }

    /// <summary>
    /// Any enum value without a case falls back to its ToString name.
    /// </summary>
    private static string FormatPhase(Bridge.Contracts.Ipc.Messages.FlightPhase phase) => phase switch
    {
        Bridge.Contracts.Ipc.Messages.FlightPhase.Unknown => "Unknown",
        Bridge.Contracts.Ipc.Messages.FlightPhase.AtGate => "At Gate",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Boarding => "Boarding",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Taxi => "Taxi",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Takeoff => "Takeoff",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Climb => "Climb",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Cruise => "Cruise",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Descent => "Descent",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Approach => "Approach",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Landing => "Landing",
        Bridge.Contracts.Ipc.Messages.FlightPhase.Arrived => "Arrived",
        _ => phase.ToString()
    };

    private void EnterPairingCode_Click(object sender, RoutedEventArgs e)
    {
        // Opens the dialog modally; its DialogResult is not used here.
        var dialog = new PairingCodeDialog();
        dialog.ShowDialog();
    }

    private void WatchDirectories_Click(object sender, RoutedEventArgs e)
    {
        // This checks only that the client object exists, not whether the pipe is currently
        // connected.
        if (_pipeClient == null)
        {
            WpfMessageBox.Show(
                "Bridge service not yet connected.",
                "Watch Directories",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // An open window is brought forward instead of creating a second one that talks to the
        // same pipe client.
        if (_watchDirectoriesWindow != null && _watchDirectoriesWindow.IsLoaded)
        {
            _watchDirectoriesWindow.Activate();
            return;
        }

        _watchDirectoriesWindow = new WatchDirectoriesWindow(_pipeClient);
        _watchDirectoriesWindow.Closed += (_, _) => _watchDirectoriesWindow = null;
        _watchDirectoriesWindow.Show();
    }

    private void OpenPanel()
    {
        // Besides activating the existing panel, this restores it from minimized so the request is
        // visible.
        if (_panelWindow != null && _panelWindow.IsLoaded)
        {
            _panelWindow.Activate();
            if (_panelWindow.WindowState == WindowState.Minimized)
                _panelWindow.WindowState = WindowState.Normal;
            return;
        }

        _panelWindow = new PanelWindow();
        _panelWindow.Closed += (s, args) => _panelWindow = null;
        _panelWindow.Show();
        Log.Information("Panel window opened");
    }

    private void OpenPanel_Click(object sender, RoutedEventArgs e) => OpenPanel();

    private void OnOpenPanelRequested(object? sender, EventArgs e)
    {
        // The pipe raises this request and OpenPanel touches windows, so it is run on the UI
        // thread.
        Dispatcher.Invoke(() =>
        {
            Log.Information("Auto-opening panel (flight detected with no panel open)");
            OpenPanel();
        });
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Shutdown leads to OnExit, which releases the pipe and tray icon.
        Shutdown();
    }

    private void OnAllowLanStateReceived(object? sender, Bridge.Contracts.Ipc.Messages.AllowLanStateMessage e)
    {
        Dispatcher.Invoke(() =>
        {
            // The checkbox is written only when it differs, so a broadcast that matches the
            // current tick changes nothing and is just logged.
            if (_allowMobileMenuItem != null && _allowMobileMenuItem.IsChecked != e.AllowLan)
            {
                _suppressAllowLanClickEcho = true;
                try
                {
                    _allowMobileMenuItem.IsChecked = e.AllowLan;
                }
                finally
                {
                    _suppressAllowLanClickEcho = false;
                }
            }
            Log.Debug("AllowLan state updated from service: {AllowLan}", e.AllowLan);
        });
    }

    private async void AllowMobile_Click(object sender, RoutedEventArgs e)
    {
        // Returns early while the tick is being set from code, or before startup has created the
        // client and found the menu item.
        if (_suppressAllowLanClickEcho || _pipeClient == null || _allowMobileMenuItem == null)
            return;

        // Sends the checkbox value as it stands when Click runs; the continuation after the await
        // comes back on the UI thread, so the rollback below can touch the menu item.
        var desired = _allowMobileMenuItem.IsChecked;
        try
        {
            await _pipeClient.SetAllowLanAsync(desired);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to send SetAllowLan({Desired})", desired);
            // Roll the checkbox back to its previous value so it doesn't lie about state
            // we never confirmed.
            _suppressAllowLanClickEcho = true;
            try { _allowMobileMenuItem.IsChecked = !desired; }
            finally { _suppressAllowLanClickEcho = false; }
        }
    }

    private async void PairMobile_Click(object sender, RoutedEventArgs e)
    {
        if (_pipeClient == null)
        {
            WpfMessageBox.Show(
                "Bridge service not yet connected.",
                "Pair Mobile Device",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // 1. Force LAN on, ticking the checkbox without letting it echo a Click.
        if (_allowMobileMenuItem != null && !_allowMobileMenuItem.IsChecked)
        {
            _suppressAllowLanClickEcho = true;
            try
            {
                _allowMobileMenuItem.IsChecked = true;
                await _pipeClient.SetAllowLanAsync(true);
            }
            catch (Exception ex)
            {
                // LAN was never turned on, so the tick goes back while the echo is still
                // suppressed.
                Log.Warning(ex, "Failed to send SetAllowLan({Desired})", true);
                _allowMobileMenuItem.IsChecked = false;
            }
            finally
            {
                _suppressAllowLanClickEcho = false;
            }
        }

        // 2. Show the dialog and request the code. The service will broadcast it back
        // via MobilePairingCodeReceived; OnMobilePairingCodeReceived fills the textbox.
        if (_pairMobileWindow != null && _pairMobileWindow.IsLoaded)
        {
            _pairMobileWindow.Activate();
        }
        else
        {
            _pairMobileWindow = new PairMobileWindow(_pipeClient);
            _pairMobileWindow.Closed += (_, _) => _pairMobileWindow = null;
            _pairMobileWindow.Show();
        }

        try
        {
            await _pipeClient.RequestMobilePairingAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to request mobile pairing code");
            // The null-conditional covers the case where the window was closed while the request
            // was awaited.
            _pairMobileWindow?.ShowError("Failed to request a pairing code from the bridge service.");
        }
    }

    private void OnMobilePairingCodeReceived(object? sender, Bridge.Contracts.Ipc.Messages.MobilePairingCodeMessage e)
    {
        Dispatcher.Invoke(() =>
        {
            // If no pairing window is open, the received code is dropped.
            _pairMobileWindow?.UpdateCode(e);
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Order matters: the token is cancelled first to stop the connection work, windows and the
        // pipe are released next, and the log is flushed last so the shutdown messages are
        // written.
        Log.Information("Bridge Agent shutting down...");
        _cts.Cancel();
        _panelWindow?.Close();
        _pipeClient?.Dispose();
        _trayIcon?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
