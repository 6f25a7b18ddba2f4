/*
 * Runs the sign-in window: it fills the form from CredStore, and on load it clears leftover
 * tunnels, installs the tunnel components if they are missing, checks for updates and may then
 * sign in automatically. DoLogin sends the typed credentials to ApiClient.LoginAsync, saves them
 * on success, opens DashboardWindow and closes this window. A second path, ConnectSelectAsync,
 * brings up a tunnel straight from a login result, with up to three connect attempts, a
 * slow-connection hint and a 30-second heartbeat. LoginBtn.IsEnabled acts as a shared busy guard,
 * and _selectConnecting, _selectConnected and _selectCts coordinate the connect, cancel and
 * disconnect paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DALTAVIO.Core;

namespace DALTAVIO.Views;

public partial class LoginWindow
{
    /// <summary>
    /// When true, the saved AutoLogin flag is ignored for this window, so it waits for a manual
    /// sign-in.
    /// </summary>
    private readonly bool _skipAutoLogin;

    public LoginWindow() : this(false) { }

    public LoginWindow(bool skipAutoLogin)
    {
        _skipAutoLogin = skipAutoLogin;
        // Language data is loaded before InitializeComponent and the first ApplyLang call.
        Lang.Load();
        InitializeComponent();
        WindowIcon.Apply(this, "assets/super.ico", "assets/app.ico");
        ApplyLang();
        // Language toggles re-run ApplyLang so every label follows the current language, until the
        // window closes.
        Lang.Changed += ApplyLang;
        Closed += (_, _) => Lang.Changed -= ApplyLang;

        // Enter starts a sign-in without awaiting it; repeated presses are stopped by DoLogin's
        // enabled-button check.
        PassBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = DoLogin(); };
        LoginBtn.Click += async (_, _) => await DoLogin();
        ServerPanel.Visibility = Visibility.Collapsed;

        Height = 600; Width = 380;

        var saved = CredStore.Load();
        bool wantAutoLogin = false;
        if (saved != null)
        {
            UserBox.Text = saved.Username ?? "";
            RememberBox.IsChecked = saved.Remember;
            AutoLoginBox.IsChecked = saved.AutoLogin;
            // The username and checkboxes are always restored, but the password only when Remember
            // was saved and the password is not empty.
            if (saved.Remember && !string.IsNullOrEmpty(saved.Password))
                PassBox.Password = saved.Password;
            // All four conditions must hold. If Remember was saved as false, the password box
            // stays empty, so an auto-login started from here stops at the NeedCredentials
            // message.
            wantAutoLogin = !_skipAutoLogin && saved.AutoLogin
                            && !string.IsNullOrEmpty(saved.Username)
                            && !string.IsNullOrEmpty(saved.Password);
        }

        // The startup steps run in sequence, so the automatic sign-in begins only after the
        // cleanup, the install check and the update prompt have finished.
        Loaded += async (_, _) =>
        {
            try
            {
                ShowStatus(Lang.T("CleaningOrphanTunnel"), true);
                // Cleanup runs on a pool thread. The removed tunnel names are shown in the success
                // colour; if nothing was removed or it throws, the status line is hidden.
                var removed = await Task.Run(WgService.CleanupOrphanDaltavioTunnels);
                ShowStatus(removed.Length > 0
                    ? $"{Lang.T("OrphanTunnelCleaned")}: {string.Join(", ", removed)}"
                    : null, removed.Length > 0);
            }
            catch { ShowStatus(null, false); }

            if (!WgInstallHelper.IsInstalled())
            {
                ShowStatus(Lang.T("InstallingNet"));
                var (ok, err) = await WgInstallHelper.EnsureInstalledAsync();
                // A failed install only shows its error; startup still goes on to the update check
                // and auto-login.
                ShowStatus(ok ? null : err);
            }

            await UpdateService.CheckAndPromptAsync(this, "launcher", true);

            if (wantAutoLogin)
                await DoLogin();
        };
    }

    /// <summary>
    /// Clearing first keeps repeated loads from duplicating entries; an empty result leaves the box
    /// with no selection.
    /// </summary>
    private async Task LoadServersAsync()
    {
        ServerBox.Items.Clear();
        var items = await ApiClient.FetchServersAsync();
        if (items.Count == 0)
        {
            ShowStatus(Lang.T("NoServer"));
            return;
        }
        foreach (var it in items)
            ServerBox.Items.Add(it);
        ServerBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Runs at construction and on every language change, so the colours and brand text are reset
    /// each time. LoginBtn's label returns to Login even while a sign-in is running.
    /// </summary>
    private void ApplyLang()
    {
        Title = Lang.T("AppTitle");
        TitleBrand.Text = "LANDATIX";
        TitleSub.Text = Lang.T("ProductSuper");
        TitleSub.Foreground = new SolidColorBrush(Color.FromRgb(0xD3, 0x54, 0x00));
        BrandBadge.Background = new SolidColorBrush(Color.FromRgb(0xE6, 0x7E, 0x22));
        LoginBtn.Background = new SolidColorBrush(Color.FromRgb(0xE6, 0x7E, 0x22));
        LblLogin.Text = Lang.T("Login");
        LblUser.Text = Lang.T("Username");
        LblPass.Text = Lang.T("Password");
        LblServer.Text = Lang.T("SelectServer");
        LblExpire.Text = Lang.T("Expire");
        RememberBox.Content = Lang.T("Remember");
        AutoLoginBox.Content = Lang.T("AutoLogin");
        LoginBtn.Content = Lang.T("Login");
        BtnRepairNet.Content = Lang.T("RepairNetwork");
        BtnLang.Content = Lang.T("LangSwitch");
    }

    /// <summary>
    /// Asks for confirmation first. Both buttons are disabled while the repair runs, which also
    /// makes DoLogin return at once.
    /// </summary>
    private async void BtnRepairNet_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Lang.T("RepairNetworkConfirm"),
                Lang.T("RepairNetwork"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        BtnRepairNet.IsEnabled = false;
        LoginBtn.IsEnabled = false;
        ShowStatus(Lang.T("RepairingNetwork"), true);
        try
        {
            // The repair log is shown in parentheses on a second status line.
            string log = await Task.Run(() => WgService.SafeRepairNetwork());
            ShowStatus(Lang.T("RepairNetworkDone") + "\n(" + log + ")", true);
            MessageBox.Show(Lang.T("RepairNetworkDone"), Lang.T("RepairNetwork"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowStatus(ex.Message); }
        finally
        {
            // Runs whether the repair succeeded or threw, so the buttons can never stay disabled.
            BtnRepairNet.IsEnabled = true;
            LoginBtn.IsEnabled = true;
            LoginBtn.Content = Lang.T("Login");
        }
    }

    private async Task DoLogin()
    {
        // The button is disabled while a sign-in (or a repair) runs, so Enter and auto-login start
        // no second one.
        if (!LoginBtn.IsEnabled) return;
        // Only the username is trimmed; spaces in the password are kept as typed.
        string user = UserBox.Text.Trim();
        string pass = PassBox.Password;
        if (user == "" || pass == "")
        {
            ShowStatus(Lang.T("NeedCredentials"));
            return;
        }

        LoginBtn.IsEnabled = false;
        LoginBtn.Content = Lang.T("LoggingIn");
        ShowStatus(null);

        LoginResult res;
        try
        {
            // The token never cancels, but the catch below still restores the button if LoginAsync
            // throws OperationCanceledException.
            res = await ApiClient.LoginAsync(user, pass, null, null, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            ResetSelectLoginButton();
            ShowStatus(Lang.T("Cancelled"));
            return;
        }

        if (!res.Ok)
        {
            LoginBtn.IsEnabled = true;
            LoginBtn.Content = Lang.T("Login");
            ShowStatus(res.Error ?? Lang.T("LoginFailed"));
            return;
        }

        // Credentials are stored only after a successful login, with the current checkbox states.
        CredStore.Save(user, pass,
            RememberBox.IsChecked == true,
            AutoLoginBox.IsChecked == true, false);

        // The login result is handed to the dashboard. Closing this window also detaches its
        // Lang.Changed handler.
        var dash = new DashboardWindow(res);
        dash.Show();
        Close();
    }

    /// <summary>
    /// True only after a connect reported success and IsTunnelRunning confirmed the tunnel;
    /// heartbeat ticks and the IP lookup check it.
    /// </summary>
    private bool _selectConnected;
    /// <summary>
    /// Set by EnterSelectBusy and cleared on success, cancel, disconnect or reset; the slow-hint
    /// timer stops itself once it is false.
    /// </summary>
    private bool _selectConnecting;
    /// <summary>
    /// Kept so that the heartbeat, cancel and disconnect can use the same username and password.
    /// </summary>
    private LoginResult? _selectUser;
    private DispatcherTimer? _selectHb;
    private DispatcherTimer? _slowTimer;
    private CancellationTokenSource? _selectCts;
    private DateTime _selectStart;
    /// <summary>
    /// Seconds of connecting before the status line switches to the slow-connection hint.
    /// </summary>
    private const int SlowHintSeconds = 12;
    private const bool IsSelectMode = false;

    private async Task ConnectSelectAsync(LoginResult login)
    {
        _selectUser = login;
        // Any earlier attempt is cancelled before a fresh token is made, so only the newest
        // attempt keeps running.
        try { _selectCts?.Cancel(); } catch { }
        _selectCts = new CancellationTokenSource();
        var ct = _selectCts.Token;
        EnterSelectBusy(Lang.T("Connecting"));
        try
        {
            if (!WgInstallHelper.IsInstalled())
            {
                var (inst, instErr) = await WgInstallHelper.EnsureInstalledAsync();
                if (!inst) { ShowStatus(instErr); ResetSelectLoginButton(); return; }
            }

            string server = login.Server;
            var wg = await ApiClient.WgConfigAsync(login.Username,
                login.Password, server, "global", false);

            // A cancelled attempt returns quietly here and after each later await; the cancel or
            // disconnect path resets the UI.
            if (ct.IsCancellationRequested) return;

            if (!wg.Ok || string.IsNullOrWhiteSpace(wg.Config))
            {
                ShowStatus(wg.Error ?? Lang.T("ConnFail"));
                ResetSelectLoginButton();
                return;
            }

            await ApiClient.WaitPeerReadyAsync(login.Username,
                login.Password, wg.PeerCommandId, 1, ct);

            if (ct.IsCancellationRequested) return;

            // Computed here but used only by the third attempt; the first two always pass fixed
            // arguments and port 443.
            bool useWss = wg.WssEnabled
                          && !string.IsNullOrEmpty(wg.WssHost)
                          && !string.IsNullOrEmpty(wg.WssPath);
            var (ok, err) = await Task.Run(() => WgService.Connect(
                login.Username, wg.Config, false, true, false,
                false, null, 443, null), ct);

            // Second attempt: fetch the config again with the last flag set to true, wait for the
            // peer, then connect with the same fixed arguments. If the refetch fails, wg keeps the
            // first config.
            if (!ok && !ct.IsCancellationRequested)
            {
                ShowStatus(Lang.T("Connecting"));
                var refreshed = await ApiClient.WgConfigAsync(login.Username,
                    login.Password, server, "global", true);
                if (refreshed.Ok && !string.IsNullOrWhiteSpace(refreshed.Config))
                {
                    await ApiClient.WaitPeerReadyAsync(login.Username,
                        login.Password, refreshed.PeerCommandId, 1, ct);
                    if (ct.IsCancellationRequested) return;
                    wg = refreshed;
                    useWss = wg.WssEnabled
                              && !string.IsNullOrEmpty(wg.WssHost)
                              && !string.IsNullOrEmpty(wg.WssPath);
                    (ok, err) = await Task.Run(() => WgService.Connect(
                        login.Username, refreshed.Config, false, true, false,
                        false, null, 443, null), ct);
                }
            }

            if (!ok && !ct.IsCancellationRequested)
            {
                (ok, err) = await Task.Run(() => WgService.Connect(
                    login.Username, wg.Config, true, false, false,
                    useWss, wg.WssHost, wg.WssPort, wg.WssPath), ct);
            }

            // A reported success still fails here if the tunnel is not running. err can then be
            // null, so ConnFail is shown, and the tunnel is torn down first.
            if (!ok || !WgService.IsTunnelRunning(login.Username))
            {
                try { await Task.Run(() => WgService.Disconnect(login.Username, true)); } catch { }
                ShowStatus(err ?? Lang.T("ConnFail"));
                ResetSelectLoginButton();
                return;
            }

            StopSlowHint();
            _selectConnecting = false;
            _selectConnected = true;
            LoginBtn.IsEnabled = true;
            LoginBtn.Content = Lang.T("Disconnect");
            LoginBtn.Background = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B));
            ShowStatus(Lang.T("Connected"), true);

            // One heartbeat is sent at once, then every 30 seconds. The timer is created once and
            // reused; removing the handler before adding it keeps a single handler after repeated
            // connects.
            _ = SessionApi.HeartbeatAsync(login.Username, login.Password);
            _selectHb ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _selectHb.Tick -= SelectHbTick;
            _selectHb.Tick += SelectHbTick;
            _selectHb.Start();
            // Fire-and-forget: once verification succeeds, the status line gains the tunnel IP.
            _ = FillSelectIpAsync(login.Username);
        }
        catch (OperationCanceledException)
        {
            ResetSelectLoginButton();
            ShowStatus(Lang.T("Cancelled"));
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message);
            ResetSelectLoginButton();
        }
    }

    /// <summary>
    /// Enters the connecting state: the sign-in button turns into a red "Cancel", and after
    /// SlowHintSeconds a hint says the connection is slow.
    /// </summary>
    private void EnterSelectBusy(string statusLabel)
    {
        _selectConnecting = true;
        _selectStart = DateTime.Now;
        // The button stays enabled while connecting, so it can be pressed to stop.
        LoginBtn.IsEnabled = true;
        LoginBtn.Content = Lang.T("Stop");
        LoginBtn.Background = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B));
        ShowStatus(statusLabel);
        StartSlowHint();
    }

    private void StartSlowHint()
    {
        // Stopping any previous timer first means only one hint timer runs at a time.
        StopSlowHint();
        _slowTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _slowTimer.Tick += (_, _) =>
        {
            if (!_selectConnecting) { StopSlowHint(); return; }
            // Example: 12 seconds after EnterSelectBusy, the tick shows the ConnSlow text with
            // "(12s)", and it updates every second after that.
            int elapsed = (int)(DateTime.Now - _selectStart).TotalSeconds;
            if (elapsed < SlowHintSeconds) return;
            ShowStatus(Lang.T("ConnSlow") + " (" + elapsed + "s)");
        };
        _slowTimer.Start();
    }

    private void StopSlowHint()
    {
        if (_slowTimer == null) return;
        try { _slowTimer.Stop(); } catch { }
        // Clearing the reference makes later StopSlowHint calls return early.
        _slowTimer = null;
    }

    /// <summary>"Cancel" while connecting: cancels all running work, stops the VPN, cleans up and
    /// resets the button.</summary>
    private async Task CancelSelectConnectAsync()
    {
        LoginBtn.IsEnabled = false;
        _selectConnecting = false;
        StopSlowHint();
        try { _selectCts?.Cancel(); } catch { }
        ShowStatus(Lang.T("Cancelling"));

        // Falls back to the typed username when no login result was stored yet.
        var user = _selectUser?.Username ?? UserBox.Text.Trim();
        try { await Task.Run(() => WgService.Disconnect(user, true)); }
        catch { }

        // The logout is sent only when a login result exists, and its failures are ignored like
        // the disconnect's.
        if (_selectUser != null)
        {
            try
            {
                await SessionApi.LogoutAsync(_selectUser.Username, _selectUser.Password);
            }
            catch { }
        }
        ResetSelectLoginButton();
        ShowStatus(Lang.T("Cancelled"));
    }

    private void ShowExpire(LoginResult? login)
    {
        if (login == null)
            return;
        // A blank expiry shows "-", and the day count is appended only when positive. Example:
        // Expire "" with Days 5 gives "-  (5" followed by the DaysUnit label and ")".
        string exp = string.IsNullOrWhiteSpace(login.Expire) ? "-" : login.Expire;
        if (login.Days > 0)
            exp += $"  ({login.Days}{Lang.T("DaysUnit")})";
        ValExpire.Text = exp;
        ExpirePanel.Visibility = Visibility.Visible;
    }

    private async Task FillSelectIpAsync(string username)
    {
        try
        {
            var (verified, wgIp) = await WgService.VerifyAsync(username, null);
            // _selectConnected is checked both before and inside the dispatcher call, because a
            // disconnect can happen while verification is awaited; exceptions are swallowed so the
            // unobserved call cannot fault.
            if (_selectConnected && verified && !string.IsNullOrEmpty(wgIp))
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_selectConnected)
                        ShowStatus(Lang.T("Connected") + "  " + wgIp, true);
                });
            }
        }
        catch { }
    }

    private async void SelectHbTick(object? sender, EventArgs e)
    {
        // Ticks after a disconnect do nothing, even if the timer fired before Stop took effect.
        if (!_selectConnected || _selectUser == null)
            return;
        await SessionApi.HeartbeatAsync(
            _selectUser.Username, _selectUser.Password);
    }

    /// <summary>Disconnects the VPN from select mode and returns to waiting for a connect.
    /// No stop sends a notice; going offline is announced only by the kick notice.</summary>
    private async Task DisconnectSelectAsync()
    {
        LoginBtn.IsEnabled = false;
        _selectConnecting = false;
        StopSlowHint();
        try { _selectCts?.Cancel(); } catch { }
        // The heartbeat stops and _selectConnected is cleared before any await, so a pending tick
        // or IP lookup sees the disconnected state.
        _selectHb?.Stop();
        _selectConnected = false;

        if (_selectUser != null)
        {
            try
            {
                await Task.Run(() => WgService.Disconnect(_selectUser.Username, true));
            }
            catch { }
            await SessionApi.LogoutAsync(_selectUser.Username,
                _selectUser.Password);
        }

        ResetSelectLoginButton();
        ShowStatus(null);
    }

    /// <summary>
    /// The common end state for failure, cancel and disconnect: both flags are cleared, the hint
    /// timer is stopped and the button shows Login again.
    /// </summary>
    private void ResetSelectLoginButton()
    {
        _selectConnected = false;
        _selectConnecting = false;
        StopSlowHint();
        LoginBtn.IsEnabled = true;
        LoginBtn.Content = Lang.T("Login");
        LoginBtn.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5));
    }

    private void ShowStatus(string? text, bool ok = false)
    {
        // Null or empty text hides the line; ok picks the success colour, otherwise the error
        // colour is used.
        StatusText.Visibility = string.IsNullOrEmpty(text)
            ? Visibility.Collapsed
            : Visibility.Visible;
        StatusText.Text = text ?? "";
        StatusText.Foreground = new SolidColorBrush(ok
            ? Color.FromRgb(0x1F, 0x9D, 0x55)
            : Color.FromRgb(0xC0, 0x39, 0x2B));
    }

    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a single left click starts a drag; double clicks and other buttons are ignored.
        if (e.ChangedButton != MouseButton.Left || e.ClickCount != 1) return;
        if (IsInteractive(e.OriginalSource as DependencyObject)) return;
        // DragMove can throw InvalidOperationException when the button is no longer pressed, so
        // the exception is swallowed.
        try { DragMove(); } catch { }
    }

    private static bool IsInteractive(DependencyObject? source)
    {
        // Walks from the clicked element up the visual tree; if any ancestor is an input control
        // or a scroll part, the click keeps its normal behaviour instead of dragging the window.
        for (var d = source; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is ButtonBase || d is TextBox || d is PasswordBox
                || d is ComboBox || d is ComboBoxItem
                || d is Thumb || d is ScrollBar)
                return true;
        }
        return false;
    }

    private void BtnLang_Click(object sender, RoutedEventArgs e) => Lang.Toggle();
    private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
