/*
 * Drives the signed-in dashboard window: it shows account data from the login result, connects and
 * disconnects the VPN over WireGuard or an IKEv2 path chosen by the user's protocol, and keeps
 * status, elapsed time, public IP and a server heartbeat current through three dispatcher timers.
 * A connect runs under a one-slot gate with its own cancellation source. A disconnect cancels that
 * source and sets a flag, so whichever handler finishes reads the shared _connected,
 * _disconnecting and _connStart fields to decide the final UI. Closing, logging out and repairing
 * the network each tear the tunnel down before doing their own work.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DALTAVIO.Core;

namespace DALTAVIO.Views;

public partial class DashboardWindow : Window
{
    /// <summary>
    /// Only one connect may run at a time; OnConnectClick takes this gate with a zero timeout, so a
    /// click while it is held returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _connGate = new(1, 1);
    private LoginResult? _user;
    /// <summary>
    /// Set only once a tunnel or link is checked as up; the heartbeat tick, ApplyLang,
    /// FillExitIpAsync, the menu actions and both click handlers branch on it.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Last node reported by the server; each login or config response updates it, and the IKEv2
    /// setup reads it.
    /// </summary>
    private string? _currentServer;
    /// <summary>
    /// Null while disconnected, in which case UpdateConnTime shows zeros.
    /// </summary>
    private DateTime? _connStart;
    private readonly DispatcherTimer _ipTimer;
    private readonly DispatcherTimer _connTimer;
    private readonly DispatcherTimer _hbTimer;
    /// <summary>
    /// Replaced on each connect; cancelling it is how a disconnect, a close or a newer connect
    /// tells a running connect to stop at its next check.
    /// </summary>
    private CancellationTokenSource? _connCts;
    /// <summary>
    /// True from the start of a disconnect until its UI reset is done; it blocks new connects and
    /// keeps the connect handler's finally block from resetting the UI mid-teardown.
    /// </summary>
    private volatile bool _disconnecting;

    public DashboardWindow(LoginResult user)
    {
        InitializeComponent();
        _user = user;
        _currentServer = user.Server;
        Height = 500; Width = 380;
        WindowIcon.Apply(this, "assets/super.ico", "assets/app.ico");

        // Populate info
        AccountText.Text = user.Username;
        ValAccount.Text = user.Username;
        // The day count is followed directly by the localized unit text with no separator, so any
        // spacing must come from the unit string.
        ValDays.Text = user.Days + Lang.T("DaysUnit");
        ValExpire.Text = user.Expire;
        UpdateServerUi();

        // ApplyLang runs once now and again on every language change; the Closed handler
        // unsubscribes it.
        ApplyLang();
        Lang.Changed += ApplyLang;

        // Start disconnected.
        SetDisconnectedUi();

        // Public IP is re-read every 15 seconds; the timer is started only in OnLoaded, after the
        // first read.
        _ipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _ipTimer.Tick += async (_, _) => await RefreshIpAsync();

        // Elapsed-time clock; it runs only while connected, started after a verified connect and
        // stopped on disconnect.
        _connTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _connTimer.Tick += (_, _) => UpdateConnTime();

        // The tick also checks _connected, so a tick that fires just after a disconnect sends
        // nothing.
        _hbTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _hbTimer.Tick += async (_, _) =>
        {
            if (_connected && _user != null)
                await SessionApi.HeartbeatAsync(_user.Username, _user.Password);
        };

        Loaded += OnLoaded;
        // On close the tunnel is removed and the session logged out, in that order, after stopping
        // timers so no tick runs during teardown. The language handler goes too, so the closed
        // window is no longer held and updated.
        Closed += async (_, _) =>
        {
            Lang.Changed -= ApplyLang;
            // Stops a connect that is still running at its next token check, so it does not go on
            // after the window has closed.
            try { _connCts?.Cancel(); } catch { }
            _ipTimer.Stop(); _connTimer.Stop(); _hbTimer.Stop();
            try
            {
                if (_user != null)
                    await Task.Run(() => WgService.Disconnect(_user.Username, uninstallTunnel: true));
            }
            catch { }
            if (_user != null)
                await SessionApi.LogoutAsync(_user.Username, _user.Password);
        };
    }

    /// <summary>
    /// Rewrites every localized label from Lang.T; because it reruns on Lang.Changed, any new label
    /// must be set here to follow a language switch.
    /// </summary>
    private void ApplyLang()
    {
        Title = Lang.T("AppTitle");
        // The brand line is a fixed string and does not change with the language.
        TitleBrand.Text = "LANDATIX · 유동vpn";
        LblService.Text = Lang.T("ServiceStatus");
        LblIp.Text = Lang.T("Ip");
        LblDays.Text = Lang.T("DaysLeft");
        LblExpire.Text = Lang.T("Expire");
        LblConnTime.Text = Lang.T("ConnTime");
        LblProto.Text = Lang.T("Protocol");
        ConnBtn.Content = Lang.T("Connect");
        DiscBtn.Content = Lang.T("Disconnect");
        BtnLang.Content = Lang.T("LangSwitch");
        // Badge text is derived from _connected alone.
        if (!_connected) StateBadge.Text = Lang.T("Disconnected");
        else StateBadge.Text = Lang.T("Connected");
        LblAccount.Text = Lang.T("Account");
        BtnList.Content = Lang.T("List");
        BtnExtend.Content = Lang.T("Extend");
        // The days text is rebuilt because its unit suffix is localized.
        if (_user != null) ValDays.Text = _user.Days + Lang.T("DaysUnit");
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Orphaned tunnels are cleaned up before any install or connect; failures are ignored
            // so the window still finishes loading.
            await Task.Run(() => WgService.CleanupOrphanDaltavioTunnels());
        }
        catch { }
        if (!WgInstallHelper.IsInstalled())
            await WgInstallHelper.EnsureInstalledAsync();
        // Protocols other than WireGuard need the certificate and a connection entry for the
        // current server before the first connect; a null protocol counts as wireguard.
        if ((_user!.Protocol ?? "wireguard").ToLowerInvariant() != "wireguard")
        {
            if (!VpnService.IsCertInstalled(_currentServer))
                await Task.Run(() => VpnService.InstallCert());
            await Task.Run(() => VpnService.EnsureVpnConnection(_currentServer!));
        }
        await RefreshIpAsync();
        _ipTimer.Start();
        // The update check stays silent when the launcher is already current.
        await UpdateService.CheckAndPromptAsync(this, "launcher", silentIfLatest: true);
    }

    private void UpdateConnTime()
    {
        if (_connStart == null) { ValConnTime.Text = "00:00:00"; return; }
        var dt = DateTime.Now - _connStart.Value;
        // Hours come from TotalHours, so they pass 24 instead of wrapping: 26 h 3 min 4 s shows
        // "26:03:04".
        ValConnTime.Text = $"{(int)dt.TotalHours:00}:{dt:mm\\:ss}";
    }

    private async Task RefreshIpAsync()
    {
        var ip = await VpnService.GetPublicIpAsync();
        // A null or empty result shows "--".
        ValIp.Text = string.IsNullOrEmpty(ip) ? "--" : ip;
    }

    /// <summary>
    /// Logs in again to learn the assigned server. The user record and labels change only when
    /// login succeeds with a non-empty server; otherwise the previous server stays. Returns that
    /// server, or a fixed fallback host name if none was ever known.
    /// </summary>
    private async Task<string> RefreshServerAsync()
    {
        var r = await ApiClient.LoginAsync(_user!.Username, _user.Password);
        if (r.Ok && !string.IsNullOrEmpty(r.Server))
        {
            _currentServer = r.Server;
            _user.Server = r.Server;
            _user.Protocol = r.Protocol;
            _user.Days = r.Days;
            _user.Expire = r.Expire;
            ValDays.Text = r.Days + Lang.T("DaysUnit");
            ValExpire.Text = r.Expire;
            UpdateServerUi();
        }
        return _currentServer ?? "node01.example";
    }

    private void UpdateServerUi()
    {
        // Shows the protocol in upper case, and WIREGUARD when it is unset.
        var protocol = (_user?.Protocol ?? "wireguard").ToUpperInvariant();
        RbProtocol.Content = protocol;
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        // Re-entrancy guard: a second click (or a click during a pending
        // disconnect / previous connect cycle) must not start another
        // connect.
        if (_connected || _disconnecting) return;
        if (!await _connGate.WaitAsync(0)) return;
        try
        {
            // Any earlier source is cancelled before a fresh one is made, so only the newest
            // connect responds to this token.
            try { _connCts?.Cancel(); } catch { }
            _connCts = new CancellationTokenSource();
            CancellationToken ct = _connCts.Token;
            ConnBtn.IsEnabled = false;
            StateBadge.Text = Lang.T("Connecting");

            // If the user declines the route-conflict warning, the return falls through to
            // finally, which restores the disconnected UI.
            var (routeConflict, routeWarn) = VpnService.DetectRouteConflicts();
            if (routeConflict)
            {
                var msg = Lang.T("RouteConflict") + "\n" + routeWarn.Trim();
                if (MessageBox.Show(msg, "DALTAVIO", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            // A disconnect clicked while the dialog was open has already cancelled the token.
            if (ct.IsCancellationRequested)
                return;

            if ((_user!.Protocol ?? "wireguard").ToLowerInvariant() == "wireguard")
            {
                if (!WgInstallHelper.IsInstalled())
                {
                    var (okInst, instMsg) = await WgInstallHelper.EnsureInstalledAsync();
                    if (!okInst)
                    {
                        MessageBox.Show(instMsg, Lang.T("ConnFail"));
                        return;
                    }
                }

                // Nodes to avoid, compared case-insensitively. The set starts with the current and
                // the stored server, and each node that fails below is added, so every later round
                // passes a larger set to the login.
                var exclude = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(_currentServer)) exclude.Add(_currentServer);
                if (!string.IsNullOrWhiteSpace(_user?.Server)) exclude.Add(_user.Server);

                // Each round is one login plus up to three connect tries. If all eight config
                // requests fail, the loop ends with lastFail holding the eighth error; a failed
                // login ends it at once.
                const int maxNodeAttempts = 8;
                string? lastFail = null;
                for (int attempt = 0; attempt < maxNodeAttempts && !ct.IsCancellationRequested; attempt++)
                {
                    var login = await ApiClient.LoginAsync(_user.Username, _user.Password, exclude, null, default);
                    if (!login.Ok)
                    {
                        lastFail = login.Error;
                        break;
                    }

                    _currentServer = login.Server;
                    _user.Server = login.Server;
                    _user.Protocol = login.Protocol;
                    _user.Days = login.Days;
                    _user.Expire = login.Expire;
                    ValDays.Text = login.Days + Lang.T("DaysUnit");
                    ValExpire.Text = login.Expire;
                    UpdateServerUi();

                    var serverForRequest = login.Server;
                    // The config is requested for the node just assigned, with mode "global" and
                    // no reset. On failure the node is excluded, any partial tunnel is removed,
                    // and the next round starts.
                    var wg = await ApiClient.WgConfigAsync(_user.Username, _user.Password, serverForRequest, "global", reset: false);
                    if (!wg.Ok || string.IsNullOrWhiteSpace(wg.Config))
                    {
                        lastFail = wg.Error;
                        if (!string.IsNullOrWhiteSpace(serverForRequest)) exclude.Add(serverForRequest);
                        try
                        {
                            await Task.Run(() => WgService.Disconnect(_user.Username, uninstallTunnel: true));
                        }
                        catch { }
                        continue;
                    }
                    // The config response can name a server other than the login's; that one then
                    // replaces it.
                    if (!string.IsNullOrEmpty(wg.Server))
                    {
                        _currentServer = wg.Server;
                        _user.Server = wg.Server;
                        UpdateServerUi();
                    }
                    // Waits for the server to report the peer ready; attempt 1 marks the first
                    // config.
                    await ApiClient.WaitPeerReadyAsync(
                        _user.Username, _user.Password, wg.PeerCommandId, attempt: 1, ct);
                    if (ct.IsCancellationRequested)
                        return;

                    bool useWss = wg.WssEnabled
                        && !string.IsNullOrEmpty(wg.WssHost)
                        && !string.IsNullOrEmpty(wg.WssPath);
                    // First try: a plain connect with the received config, removing any existing
                    // tunnel first.
                    var (ok1, msg1) = await Task.Run(() =>
                        WgService.Connect(_user.Username, wg.Config, reinstall: false,
                            uninstallFirst: true, forceRefreshKeys: false, useWss: false,
                            wssHost: null, wssPort: 443, wssPath: null), ct);

                    // Second try: a config requested with reset true and waited on as attempt 2.
                    // wg is replaced, so the third try uses the new config and its WSS settings.
                    if (!ok1 && !ct.IsCancellationRequested)
                    {
                        var refreshed = await ApiClient.WgConfigAsync(_user.Username, _user.Password, serverForRequest, "global", reset: true);
                        if (refreshed.Ok && !string.IsNullOrWhiteSpace(refreshed.Config))
                        {
                            await ApiClient.WaitPeerReadyAsync(
                                _user.Username, _user.Password, refreshed.PeerCommandId, attempt: 2, ct);
                            if (ct.IsCancellationRequested)
                                return;
                            wg = refreshed;
                            useWss = wg.WssEnabled
                                && !string.IsNullOrEmpty(wg.WssHost)
                                && !string.IsNullOrEmpty(wg.WssPath);
                            (ok1, msg1) = await Task.Run(() =>
                                WgService.Connect(_user.Username, refreshed.Config, reinstall: false,
                                    uninstallFirst: true, forceRefreshKeys: false, useWss: false,
                                    wssHost: null, wssPort: 443, wssPath: null), ct);
                        }
                    }

                    // Third try: reinstalls the tunnel without uninstalling first. WSS transport
                    // is used only when the config sets WssEnabled with both a host and a path.
                    if (!ok1 && !ct.IsCancellationRequested)
                    {
                        (ok1, msg1) = await Task.Run(() =>
                            WgService.Connect(_user.Username, wg.Config, reinstall: true,
                                uninstallFirst: false, forceRefreshKeys: false, useWss: useWss,
                                wssHost: wg.WssHost, wssPort: wg.WssPort, wssPath: wg.WssPath), ct);
                    }

                    // A disconnect clicked while Connect ran wins: the node then counts as failed,
                    // so the tunnel it brought up is removed below and the loop stops.
                    if (ok1 && !ct.IsCancellationRequested)
                    {
                        // A success from Connect counts only if the tunnel is still running
                        // afterward; otherwise the node counts as failed.
                        _connected = WgService.IsTunnelRunning(_user.Username);
                        if (_connected)
                        {
                            _connStart = DateTime.Now;
                            _connTimer.Start();
                            _hbTimer.Start();
                            // The first heartbeat is sent at once rather than after 30 s. The IP
                            // field shows a status text until FillExitIpAsync replaces it with the
                            // exit IP.
                            _ = SessionApi.HeartbeatAsync(_user.Username, _user.Password);
                            SetConnectedUi("Tunnel connected");
                            _ = FillExitIpAsync();
                            return;
                        }
                        lastFail = "WireGuard tunnel did not remain running";
                    }
                    else
                    {
                        lastFail = msg1;
                    }

                    // The failed node is excluded and its tunnel removed before the next round.
                    if (!string.IsNullOrWhiteSpace(serverForRequest)) exclude.Add(serverForRequest);
                    try
                    {
                        await Task.Run(() => WgService.Disconnect(_user.Username, uninstallTunnel: true));
                    }
                    catch { }
                }

                // The error dialog is shown only when not cancelled, so a user's disconnect brings
                // no failure message.
                if (!_connected && !ct.IsCancellationRequested)
                    MessageBox.Show(lastFail ?? Lang.T("ConnFail"), Lang.T("ConnFail"));
                return;
            }

            // IKEv2 path
            var serverId = await RefreshServerAsync();
            if (ct.IsCancellationRequested)
                return;
            await Task.Run(() =>
            {
                // Any existing link is hung up, waiting at most 1500 ms, and the connection entry
                // is set to serverId before dialing.
                VpnService.ForceDisconnectAndWait(maxWaitMs: 1500);
                VpnService.EnsureVpnConnection(serverId);
            });
            // Connect returns a text message, which is shown if verification fails.
            var connectResult = await Task.Run(() => VpnService.Connect(_user.Username, _user.Password));
            var (vpnUp, _, exitIp) = await VpnService.VerifyConnectionAsync();
            // A disconnect clicked while dialing or verifying wins; its hang-up may have come before
            // the dial, so the link is dropped once more.
            if (ct.IsCancellationRequested)
            {
                await Task.Run(() => VpnService.ForceDisconnectAndWait(maxWaitMs: 1500));
                return;
            }
            // The link counts as up only from VerifyConnectionAsync, not from Connect's result.
            _connected = vpnUp;

            if (_connected)
            {
                _connStart = DateTime.Now;
                _connTimer.Start();
                _hbTimer.Start();
                _ = SessionApi.HeartbeatAsync(_user.Username, _user.Password);
                SetConnectedUi(exitIp);
            }
            else
            {
                MessageBox.Show(connectResult, Lang.T("ConnFail"), MessageBoxButton.OK, MessageBoxImage.Warning);
                SetDisconnectedUi();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // If a disconnect is in progress, that handler owns the UI reset. The gate is released
            // on every path, including early returns and cancellation.
            if (!_connected && !_disconnecting)
                SetDisconnectedUi();
            else if (_connected)
                ConnBtn.IsEnabled = false; // finished; keep button disabled while connected
            _connGate.Release();
        }
    }

    private async void OnDisconnectClick(object sender, RoutedEventArgs e)
    {
        // Re-entrancy guard: a second click must not start a duplicate
        // teardown, and must not re-enable ConnBtn mid-teardown.
        if (_disconnecting) return;
        _disconnecting = true;
        // Cancelling first lets a running connect see the token and stop, or drop what it dialed.
        try { _connCts?.Cancel(); } catch { }
        DiscBtn.IsEnabled = false;
        ConnBtn.IsEnabled = false;
        StateBadge.Text = Lang.T("Disconnecting");
        // The heartbeat stops before teardown; the connection clock stops only in finally.
        _hbTimer.Stop();
        try
        {
            await Task.Run(() =>
            {
                // The protocol decides the teardown: the WireGuard tunnel is removed, otherwise
                // the link is hung up, waiting at most 1500 ms.
                if ((_user?.Protocol ?? "wireguard").ToLowerInvariant() == "wireguard")
                    WgService.Disconnect(_user?.Username, uninstallTunnel: true);
                else
                    VpnService.ForceDisconnectAndWait(maxWaitMs: 1500);
            });
            if (_user != null)
                await SessionApi.LogoutAsync(_user.Username, _user.Password);
        }
        finally
        {
            // State is reset in finally, so a failed teardown or logout still leaves the window
            // showing disconnected.
            _connected = false;
            _connStart = null;
            _connTimer.Stop();
            SetDisconnectedUi();
            await RefreshIpAsync();
            DiscBtn.IsEnabled = true;
            // Cleared last, after the IP refresh, so a connect click cannot start until the whole
            // reset is done.
            _disconnecting = false;
        }
    }

    /// <summary>
    /// Callers pass either the verified exit IP or a status text; a null shows "--". The connect
    /// button is greyed and disabled.
    /// </summary>
    private void SetConnectedUi(string? ip)
    {
        StateDot.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));
        StateBadge.Text = Lang.T("Connected");
        StateBadge.Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));
        ValIp.Text = ip ?? "--";
        ConnBtn.Background = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
        ConnBtn.Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
        ConnBtn.IsEnabled = false;
    }

    /// <summary>
    /// Resolves the exit IP once the WireGuard tunnel is up. If the exit IP
    /// cannot be confirmed, the dash keeps its connection-status value;
    /// updates are applied on the UI thread and only while still connected.
    /// </summary>
    private async Task FillExitIpAsync()
    {
        try
        {
            var (ok, exitIp) = await WgService.VerifyAsync(_user?.Username);
            if (!_connected || !ok || string.IsNullOrEmpty(exitIp)) return;
            await Dispatcher.InvokeAsync(() =>
            {
                if (_connected) ValIp.Text = exitIp;
            });
        }
        catch { }
    }

    /// <summary>
    /// Restores the idle look and re-enables connect; the IP field is left alone, so callers
    /// refresh it themselves.
    /// </summary>
    private void SetDisconnectedUi()
    {
        StateDot.Fill = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
        StateBadge.Text = Lang.T("Disconnected");
        StateBadge.Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));
        ConnBtn.Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));
        ConnBtn.Foreground = System.Windows.Media.Brushes.White;
        ConnBtn.IsEnabled = true;
        ValConnTime.Text = "00:00:00";
    }

    /// <summary>
    /// The open menu popup, kept so the next menu click can close it before building another.
    /// </summary>
    private System.Windows.Controls.Primitives.Popup? _menuPopup;

    private void BtnMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_menuPopup != null) _menuPopup.IsOpen = false;
        // Each entry pairs a Lang key with its action; Logout goes through OnLogout.
        _menuPopup = MenuPopupHelper.Create(BtnMenu, new[]
        {
            ("RepairNetwork", new Action(() => _ = RunRepairNetworkAsync())),
            ("CheckUpdate", new Action(async () => await UpdateService.CheckAndPromptAsync(this, "launcher"))),
            ("LangSwitch", new Action(() => Lang.Toggle())),
            ("About", new Action(() => MessageBox.Show(
                $"{Lang.T("AppTitle")}\n{Lang.T("Version")}: v{UpdateService.CurrentVersion}", Lang.T("About")))),
            ("Support", new Action(() => MessageBox.Show(Lang.T("Support"), Lang.T("Menu")))),
            ("Logout", new Action(OnLogout))
        });
        _menuPopup.IsOpen = true;
    }

    /// <summary>
    /// On Yes, drops any live connection first, ignoring errors, then runs the repair on a worker
    /// thread and shows its log, or the exception message if it throws.
    /// </summary>
    private async Task RunRepairNetworkAsync()
    {
        if (MessageBox.Show(
                Lang.T("RepairNetworkConfirm"),
                Lang.T("RepairNetwork"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            if (_connected)
            {
                if ((_user?.Protocol ?? "wireguard").ToLowerInvariant() == "wireguard")
                    await Task.Run(() => WgService.Disconnect(_user!.Username, uninstallTunnel: true));
                else
                    await Task.Run(() => VpnService.ForceDisconnectAndWait(maxWaitMs: 1500));
                // The heartbeat tick sends nothing once _connected is false.
                _connected = false;
                _connStart = null;
                _connTimer.Stop();
                SetDisconnectedUi();
            }
        }
        catch { }
        try
        {
            var log = await Task.Run(() => WgService.SafeRepairNetwork());
            MessageBox.Show(Lang.T("RepairNetworkDone") + "\n(" + log + ")", Lang.T("RepairNetwork"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Lang.T("RepairNetwork"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Each step has its own try, so a failed teardown or logout does not stop the credential
    /// update or the return to the login window.
    /// </summary>
    private async void OnLogout()
    {
        try { _hbTimer.Stop(); } catch { }
        try
        {
            if (_connected)
            {
                if ((_user!.Protocol ?? "wireguard").ToLowerInvariant() == "wireguard")
                    await Task.Run(() => WgService.Disconnect(_user.Username, uninstallTunnel: true));
                else
                    await Task.Run(() => VpnService.ForceDisconnectAndWait(maxWaitMs: 1500));
            }
        }
        catch { }
        try
        {
            if (_user != null)
                await SessionApi.LogoutAsync(_user.Username, _user.Password);
        }
        catch { }
        try
        {
            // Saved credentials are rewritten: the password is kept only when Remember is set, and
            // the last two flags are passed as false. With nothing saved, the current user is
            // stored with remember true.
            var saved = CredStore.Load();
            if (saved != null)
                CredStore.Save(saved.Username,
                    saved.Remember ? saved.Password : "",
                    saved.Remember, false, false);
            else if (_user != null)
                CredStore.Save(_user.Username, _user.Password, remember: true);
        }
        catch { }
        // The login window opens with auto-login skipped. Close then raises the Closed handler,
        // which removes the tunnel and logs out again.
        new LoginWindow(skipAutoLogin: true).Show();
        Close();
    }

    private void BtnLang_Click(object sender, RoutedEventArgs e) => Lang.Toggle();
    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click on the title bar is ignored; only a left press
        // starts a drag. DragMove throws when the button is no longer down.
        if (e.ClickCount == 2) return;
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        try { DragMove(); } catch { }
    }

    /// <summary>
    /// Drags the borderless window by any empty area (glass panels, margins).
    /// Buttons and other interactive controls are excluded.
    /// </summary>
    private void Window_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        if (e.ClickCount != 1) return;
        if (IsInteractive(e.OriginalSource as DependencyObject)) return;
        try { DragMove(); } catch { }
    }

    /// <summary>
    /// Walks from the clicked element up through its visual parents and returns true if any is a
    /// button, text or password box, combo box, thumb or scroll bar, so a drag does not take their
    /// clicks.
    /// </summary>
    private static bool IsInteractive(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase
                || source is System.Windows.Controls.TextBox
                || source is System.Windows.Controls.PasswordBox
                || source is System.Windows.Controls.ComboBox
                || source is System.Windows.Controls.Primitives.Thumb
                || source is System.Windows.Controls.Primitives.ScrollBar)
                return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }
    private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void BtnList_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show(Lang.T("Support"), Lang.T("List"));
    private void BtnExtend_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://www.service.example") { UseShellExecute = true });
}
