/*
 * Builds the main screen: a large power button, status text, a chip row with live stats, and a
 * region card at the bottom, plus a tray icon that mirrors the connection state. State flows one
 * way: S.Cm raises StatusChanged and two timers tick, and each path ends in RefreshUi, which
 * rebuilds every widget from S.Cm. OnAppearing must run first, because it wires the events, starts
 * the timers and creates the tray. OnClosed undoes all of that once, and Dispose calls it too.
 * Async continuations use ConfigureAwait(true) so they resume on the UI thread and may touch
 * controls directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core;
using TordaNia.Core.Api;
using TordaNia.Core.Nodes;
using TordaNia.Core.Update;
using TordaNia.Core.Vpn;

namespace TordaNia.UI
{
    /// <summary>Главный экран: уточка, подключение, регион и уведомления.</summary>
    internal sealed class HomeView : View
    {
        private readonly DuckAvatar _duck;
        private readonly Wordmark _word;
        private readonly RoundIconButton _bell;
        private readonly RoundIconButton _tune;
        private readonly PowerButton _power;
        private readonly StatusBlock _status;
        private readonly ChipRow _stats;
        private readonly LocationCard _location;
        /// <summary>
        /// Drives PollBackgroundAsync; its interval is rewritten from the sync settings on every
        /// tick.
        /// </summary>
        private readonly Timer _pollTimer;
        /// <summary>
        /// Ticks once a second to sample traffic and update the uptime clock while connected.
        /// </summary>
        private readonly Timer _uiTimer;
        /// <summary>
        /// Holds the byte rates shown in the up and down chips; it is sampled only while connected
        /// and reset otherwise.
        /// </summary>
        private readonly TrafficMeter _traffic = new TrafficMeter();
        private NotifyIcon _tray;
        private ToolStripMenuItem _trayToggle;
        private LocationSheet _locationSheet;
        private UpdateBanner _updateBanner;
        /// <summary>
        /// Last state seen by OnCmStatus; it is compared with the new state so a tray balloon
        /// appears only on a real transition.
        /// </summary>
        private TunnelState _lastTrayState;
        /// <summary>
        /// Network kind string from DetectNetwork; an empty string maps to the generic network
        /// chip.
        /// </summary>
        private string _network = "";
        /// <summary>
        /// Set at the start of each update check, so the six-hour repeat in PollBackgroundAsync
        /// counts from the last attempt, successful or not.
        /// </summary>
        private DateTime _lastUpdateCheck = DateTime.MinValue;
        /// <summary>
        /// Unread count from the previous fetch; a balloon appears only when the new count is
        /// higher.
        /// </summary>
        private int _lastUnread;
        /// <summary>
        /// True while a toggle from OnPowerAsync is in flight; RefreshStatus treats it as a
        /// transition even before S.Cm reports Connecting.
        /// </summary>
        private bool _powerBusy;
        /// <summary>
        /// Makes OnAppearing one-shot, so the tray and the event subscriptions are created only
        /// once.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set by OnClosed; every await resumption checks it so a replaced or closed view stops
        /// touching the UI.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Blocks a second update flow once a forced or soft update has begun; it is cleared again
        /// only when a soft install fails.
        /// </summary>
        private bool _updateStarted;

        /// <summary>
        /// Creates the child controls and the timers but starts nothing; the timers stay stopped
        /// until OnAppearing.
        /// </summary>
        public HomeView()
        {
            _duck = new DuckAvatar(40);
            _word = new Wordmark(20f);
            _bell = new RoundIconButton(Glyph.Bell, 44);
            _bell.Tap += delegate { OpenNotifications(); };
            _tune = new RoundIconButton(Glyph.Tune, 48);
            _tune.Tap += delegate { OpenSettings(); };
            _power = new PowerButton();
            _power.Tap += async delegate { await OnPowerAsync(); };
            _status = new StatusBlock();
            _stats = new ChipRow();
            _location = new LocationCard();
            _location.Tap += async delegate { await OnLocationTapAsync(); };

            Controls.Add(_duck);
            Controls.Add(_word);
            Controls.Add(_bell);
            Controls.Add(_tune);
            Controls.Add(_power);
            Controls.Add(_status);
            Controls.Add(_stats);
            Controls.Add(_location);

            // The 60000 ms interval is only an initial value; OnAppearing replaces it from the
            // config before the timer starts.
            _pollTimer = new Timer { Interval = 60000 };
            _pollTimer.Tick += async delegate { await PollBackgroundAsync(); };
            _uiTimer = new Timer { Interval = 1000 };
            _uiTimer.Tick += delegate { OnSecond(); };
        }

        public override void PaintSurface(Graphics g)
        {
            View.Paint3Stops(g, ClientRectangle, Color.White, BrandColors.Sky, BrandColors.SkyDeep);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Layout can run before the constructor has assigned the children, so the pass is
            // skipped until the last field the pass needs exists.
            if (_location == null) { return; }

            // Content width leaves a 20 px margin on each side, e.g. Width 400 gives cw 360.
            int cw = Width - 20 * 2;
            // Компенсируем поле под тень у картинки уточки.
            int pad = _duck.ShadowPad;
            _duck.Location = new Point(20 - pad, 12 - pad);
            // Centers the wordmark inside the 48 px header band that starts at y 8.
            _word.Location = new Point(70, 8 + (48 - _word.Height) / 2);
            _tune.Location = new Point(Width - 20 - 48, 8);
            // The 44 px bell sits 8 px left of the 48 px settings button, and y 10 centers it on
            // the same band (8 + (48 - 44) / 2).
            _bell.Location = new Point(_tune.Left - 8 - 44, 10);

            // The card starts 10 px in and is cw + 20 wide, and its own 10 px inset M brings the
            // visible card back onto the 20 px margins. Its height of 92 is the 72 px visible card
            // plus MTop 6 and MBottom 14 for the shadow.
            _location.SetBounds(LocationCard.M, Height - 20 - 72 - LocationCard.MTop, cw + 20, 92);

            // Top of the visible region card, the lower bound for the centered block above it.
            int top = Height - 20 - 72;
            int statusH = _status.MeasureHeight(cw);
            int statsH = _stats.MeasureHeight(cw);
            int powerSize = 250;
            int contentH = powerSize + 28 + statusH + 16 + statsH;
            int min = 56;
            // Центрируем кнопку между шапкой и карточкой региона
            int powerTop = min + Math.Max(0, (top - min - contentH) / 2);
            _power.SetBounds((Width - powerSize) / 2, powerTop, powerSize, powerSize);
            // The status block goes 28 px below the button and the stats 16 px below the status,
            // the same gaps counted in contentH.
            powerTop += powerSize + 28;
            _status.SetBounds(20, powerTop, cw, statusH);
            powerTop += statusH + 16;
            _stats.SetBounds(20, powerTop, cw, statsH);
        }

        public override void OnAppearing()
        {
            // The host can show this view more than once, and repeating the setup would create
            // duplicate tray icons and double event handlers.
            if (_started) { return; }
            _started = true;
            CreateTray();
            // Closing the window now hides it to the tray instead of exiting, and OnClosed turns
            // this back off.
            Host.CloseToTray = true;
            Host.WentToTray += OnWentToTray;
            S.Cm.StatusChanged += OnCmStatus;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            _network = DetectNetwork();
            // The poll period is clamped to at least 30 seconds, e.g. ConfigPollSeconds 10 gives
            // 30000 ms and 120 gives 120000 ms.
            _pollTimer.Interval = Math.Max(30, S.ConfigSync.ConfigPollSeconds) * 1000;
            _pollTimer.Start();
            _uiTimer.Start();
            RefreshUi();
            // Not awaited, so the view appears at once while the account check and server loading
            // continue in the background.
            StartupAsync();
        }

        public override void OnResumed()
        {
            // Returning to this view from a pushed page re-reads the connection state and the
            // unread badge, which may have changed meanwhile.
            RefreshUi();
            RefreshUnreadAsync();
        }

        public override void OnClosed()
        {
            // Dispose also calls this method, so the flag keeps the teardown from running twice.
            if (_closed) { return; }
            _closed = true;
            // Host and S are null-checked because this can run from Dispose, after they may no
            // longer be set.
            if (Host != null)
            {
                Host.CloseToTray = false;
                Host.WentToTray -= OnWentToTray;
            }
            if (S != null) { S.Cm.StatusChanged -= OnCmStatus; }
            // NetworkChange is a static event, so a handler left attached would keep this view
            // reachable and keep calling it after close.
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _pollTimer.Stop();
            _uiTimer.Stop();
            if (_tray != null)
            {
                // The icon is hidden before disposal so it leaves the notification area at once
                // rather than lingering until the mouse passes over it.
                _tray.Visible = false;
                _tray.ContextMenuStrip?.Dispose();
                _tray.Dispose();
                _tray = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Runs the same teardown as an explicit close before the timers are released.
            if (disposing) { OnClosed(); _pollTimer.Dispose(); _uiTimer.Dispose(); }
            base.Dispose(disposing);
        }

        // ---------- жизненный цикл главной ----------

        private async Task StartupAsync()
        {
            // Only a 401 from FetchMeAsync marks the account as rejected; any other failure, such
            // as no network, leaves the user on this screen.
            bool rejected = false;
            try
            {
                await S.Api.FetchMeAsync().ConfigureAwait(true);
            }
            catch (ApiException exception) when (exception.StatusCode == 401)
            {
                rejected = true;
            }
            catch { /* сервер недоступен — не держим пользователя в офлайне из-за этого */ }

            if (rejected)
            {
                // The rejected account is removed from S.Cm and local auth before returning to
                // login; a failure in the first step is ignored so the logout always completes.
                try { await S.Cm.ForgetAccountAsync().ConfigureAwait(true); } catch { }
                S.Auth.ClearLocal();
                Host.SetRoot(new LoginView());
                return;
            }

            if (S.Auth.LastTrialGranted)
            {
                Toast("Добро пожаловать! Бесплатный доступ уже на аккаунте.");
            }

            S.Cm.StartRankingPrefetch(false);
            // The server refresh starts at once but is awaited only when no groups are cached, so
            // with a saved list the screen goes on without waiting for the network.
            Task serversTask = S.Cm.RefreshServersAsync();
            if (S.Cm.Groups.Count == 0)
            {
                try { await serversTask.ConfigureAwait(true); } catch { }
            }
            // While awaiting, the root may have been replaced, e.g. by a forced update, so the
            // rest is skipped for a closed view.
            if (_closed) { return; }

            RefreshUi();
            RefreshUnreadAsync();
            // Not awaited; the update check runs alongside the auto-connect below.
            CheckUpdateAsync();
            // Auto-connect runs when either setting is on, and only from Disconnected, so a tunnel
            // that is already up or starting is left alone.
            if (S.Cm.AutoConnect || S.Cm.KillSwitch)
            {
                if (S.Cm.State == TunnelState.Disconnected)
                {
                    try { await S.Cm.ConnectAsync().ConfigureAwait(true); } catch { }
                }
            }
            if (!_closed) { RefreshUi(); }
        }

        private async Task CheckUpdateAsync()
        {
            // A forced or soft update is already under way, so a second check would only start a
            // competing flow.
            if (_updateStarted) { return; }
            _lastUpdateCheck = DateTime.UtcNow;
            try
            {
                AppUpdateInfo info = await S.Updates.CheckAsync().ConfigureAwait(true);
                // Also bails out if the view closed during the network call.
                if (_closed || !info.NeedsUpdate) { return; }
                if (info.MustUpdate)
                {
                    // Обязательное обновление — подключение разрешаем только после установки
                    _updateStarted = true;
                    Host.SetRoot(new UpdateView(info));
                    return;
                }
                // A soft update with no installer link is ignored and will be found again by a
                // later check.
                if (string.IsNullOrWhiteSpace(info.InstallerUrl)) { return; }
                await ApplySoftUpdateAsync(info).ConfigureAwait(true);
            }
            catch
            {
                // не получилось — VPN всё равно работает, обновимся при следующей проверке
            }
        }

        private async Task ApplySoftUpdateAsync(AppUpdateInfo info)
        {
            // Set before the banner is created, so a poll tick that lands during the install does
            // not start another one.
            if (_updateStarted) { return; }
            _updateStarted = true;
            // The banner is reused unless it was never made or has been disposed.
            if (_updateBanner == null || _updateBanner.IsDisposed)
            {
                _updateBanner = new UpdateBanner(S.Updates, info, delegate { ExitApp(); });
                _updateBanner.Width = Width - 24;
                // The banner is placed over the bottom of the view with 12 px margins and brought
                // to the front so it covers the region card.
                _updateBanner.Location = new Point(12, Height - 12 - _updateBanner.Height);
                Controls.Add(_updateBanner);
                _updateBanner.BringToFront();
            }
            try
            {
                await _updateBanner.RunAsync().ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // Clearing the flag lets a later check in PollBackgroundAsync retry. The toast
                // falls back to fixed text when UiData.Clean returns null for the exception
                // message.
                _updateStarted = false;
                Toast(UiData.Clean(exception.Message) ?? "Не удалось установить обновление");
            }
        }

        // ---------- трей ----------

        private void CreateTray()
        {
            // Text here is a placeholder; RefreshTray rewrites it with the live status once
            // RefreshUi runs.
            _tray = new NotifyIcon { Text = "VPN Ducks", Icon = BrandIcons.AppIcon, Visible = true };
            _tray.DoubleClick += delegate { Host.ShowFromTray(); };

            ContextMenuStrip menu = new ContextMenuStrip { Font = F.M(13f) };
            menu.Items.Add("Открыть VPN Ducks", null, delegate { Host.ShowFromTray(); });
            // The tray toggle goes through the same OnPowerAsync as the power button, so the busy
            // and cancel rules apply to it too.
            _trayToggle = new ToolStripMenuItem("Подключить", null, async delegate { await OnPowerAsync(); });
            menu.Items.Add(_trayToggle);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Выход", null, delegate { ExitApp(); });
            _tray.ContextMenuStrip = menu;
        }

        private void OnWentToTray()
        {
            // Called when the window hides instead of closing, so the user sees that the app is
            // still running.
            NotifyToast.ShowBalloon(_tray, "VPN Ducks", "VPN Ducks работает в трее");
        }

        private void RefreshTray()
        {
            if (_tray == null) { return; }
            TunnelState state = S.Cm.State;
            bool connected = state == TunnelState.Connected;
            // While connecting, the menu item already offers to disconnect, matching the
            // second-press cancel in OnPowerAsync.
            _trayToggle.Text = connected || state == TunnelState.Connecting ? "Отключить" : "Подключить";
            string status = connected ? "Подключено" :
                state == TunnelState.Connecting ? "Подключаемся…" : "Не подключено";
            if (connected && S.Cm.Current != null)
            {
                status += " · " + UiData.CountryName(S.Cm.Current.Title);
            }
            status = "VPN Ducks — " + status;
            // The tooltip is clipped to 63 characters, so a long country name cannot push the text
            // past the limit the code keeps for NotifyIcon.Text.
            _tray.Text = status.Length > 63 ? status.Substring(0, 63) : status;
        }

        // ---------- обновления ----------

        private void OnCmStatus()
        {
            // The event can come from another thread, and BeginInvoke needs a window handle, so
            // nothing is queued before the handle exists or after disposal.
            if (IsDisposed || !IsHandleCreated) { return; }
            BeginInvoke((Action)delegate
            {
                // Checked again inside because the view may close between queuing and running.
                if (IsDisposed || _closed) { return; }
                RefreshUi();
                // An open region picker gets its tiles refreshed too, so pings and the selection
                // stay current while it is shown.
                if (_locationSheet != null && !_locationSheet.IsDisposed) { _locationSheet.RefreshTiles(); }

                TunnelState state = S.Cm.State;
                // The previous state is captured before the field is overwritten, because the
                // disconnect balloon needs to know the tunnel was Connected.
                bool changed = state != _lastTrayState;
                TunnelState previous = _lastTrayState;
                _lastTrayState = state;
                // Reads as !changed || (visible && not minimized): balloons appear only for real
                // transitions while the window is hidden or minimized. The state is recorded even
                // when the window is visible, so old changes are not announced later.
                if (!changed || Host.Visible && Host.WindowState != FormWindowState.Minimized) { return; }
                if (state == TunnelState.Connected)
                {
                    NotifyToast.ShowBalloon(_tray, "VPN Ducks", "Подключено" + (S.Cm.Current != null ? ": " + UiData.CountryName(S.Cm.Current.Title) : ""));
                }
                else if (state == TunnelState.Disconnected && previous == TunnelState.Connected && !string.IsNullOrEmpty(S.Cm.Message))
                {
                    NotifyToast.ShowBalloon(_tray, "VPN Ducks", UiData.Clean(S.Cm.Message));
                }
            });
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // The detection runs on the thread that raised the event; only the result is handed to
            // the UI thread.
            string kind = DetectNetwork();
            if (IsDisposed || !IsHandleCreated) { return; }
            BeginInvoke((Action)delegate { _network = kind; RefreshStats(); });
        }

        private static string DetectNetwork()
        {
            // An exception or a null result both become an empty string, which NetworkChip shows
            // as a generic network.
            try { return NetworkIdentity.Current() ?? ""; } catch { return ""; }
        }

        private void OnSecond()
        {
            if (S.Cm.State == TunnelState.Connected)
            {
                // The flag passed to Sample says whether the mode is Tun.
                _traffic.Sample(S.Cm.Mode == VpnMode.Tun);
                // Refreshing the status every second keeps the hh:mm:ss uptime moving.
                RefreshStatus();
                RefreshStats();
            }
            else
            {
                // Zeroing the meter while not connected means the next session does not start by
                // showing the old speeds.
                _traffic.Reset();
            }
        }

        // ---------- действия пользователя ----------

        private async Task OnPowerAsync()
        {
            // A press while a toggle is in flight asks for a disconnect to cancel it. _powerBusy
            // is left set, because the finally of the first call clears it.
            if (_powerBusy)
            {
                // Повторное нажатие во время включения отменяет его
                try { await S.Cm.DisconnectAsync().ConfigureAwait(true); } catch { }
                return;
            }
            _powerBusy = true;
            // Redraws before the await so the button shows the connecting look at once, since
            // RefreshStatus counts _powerBusy as a transition.
            RefreshUi();
            try
            {
                await S.Cm.ToggleAsync().ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                Toast(UiData.Clean(exception.Message));
            }
            finally
            {
                _powerBusy = false;
                // A final redraw clears the busy look; it is skipped if the view closed while the
                // toggle ran.
                if (!_closed) { RefreshUi(); }
            }
        }

        private void OpenNotifications()
        {
            Host.Push(new NotificationsPage());
        }

        /// <summary>
        /// async void because it is called straight from the Tap delegate. The choice string from
        /// the sheet goes back to the same sheet to act on, unless the view closed while the sheet
        /// was open.
        /// </summary>
        private async void OpenSettings()
        {
            SettingsSheet sheet = new SettingsSheet(this);
            string choice = await Host.ShowSheet(sheet).ConfigureAwait(true);
            if (IsDisposed || _closed) { return; }
            sheet.ApplyChoice(choice);
        }

        internal void OpenAccount()
        {
            Host.Push(new AccountPage());
        }

        internal void OpenApps()
        {
            Host.Push(new AppsPage());
        }

        internal async Task ForceRefreshServersAsync()
        {
            // A refresh already running is not doubled; the caller just returns.
            if (S.Cm.LoadingServers) { return; }
            RefreshUi();
            try
            {
                await S.Cm.RefreshServersAsync().ConfigureAwait(true);
                // Marks the subscription as fresh only when the refresh did not throw, so the poll
                // schedule restarts from a good load.
                S.ConfigSync.MarkSubscriptionRefreshed();
            }
            catch { }
            if (_closed) { return; }
            RefreshUi();
            // Exceptions above are swallowed, so the toast relies on LastRefreshOk to tell success
            // from the saved-list fallback.
            Toast(S.Cm.LastRefreshOk ? "Серверы обновлены" : "Не удалось обновить серверы, работаем по сохранённому списку");
        }

        internal async Task LogoutAsync()
        {
            // Each step has its own try so a failure in one still runs the other and still returns
            // to the login screen.
            try { await S.Cm.ForgetAccountAsync().ConfigureAwait(true); } catch { }
            try { await S.Auth.LogoutAsync().ConfigureAwait(true); } catch { }
            Host.SetRoot(new LoginView());
        }

        private async Task OnLocationTapAsync()
        {
            // With no servers the card doubles as a refresh button, as its "tap to update"
            // subtitle says; while a load is running the tap does nothing.
            if (S.Cm.Groups.Count == 0)
            {
                if (S.Cm.LoadingServers) { return; }
                await ForceRefreshServersAsync().ConfigureAwait(true);
                return;
            }
            // Kept in a field while open so OnCmStatus can refresh its tiles, and cleared after it
            // closes.
            _locationSheet = new LocationSheet(S.Cm);
            string key = await Host.ShowSheet(_locationSheet).ConfigureAwait(true);
            _locationSheet = null;
            // An empty key means the sheet was dismissed without a choice.
            if (string.IsNullOrEmpty(key) || _closed) { return; }
            try
            {
                await S.Cm.SelectGroupAsync(key).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                Toast(UiData.Clean(exception.Message));
            }
            if (!_closed) { RefreshUi(); }
        }

        // ---------- отрисовка состояния ----------

        private void RefreshUi()
        {
            // Every refresh path ends here, so after close no widget is touched. Status and stats
            // are redrawn first, then the card and the tray.
            if (_closed) { return; }
            RefreshStatus();
            RefreshStats();
            RefreshLocation();
            RefreshTray();
        }

        private void RefreshStatus()
        {
            ConnectionManager cm = S.Cm;
            TunnelState state = cm.State;
            // _powerBusy counts as a transition so a press shows the connecting look before S.Cm
            // changes state.
            bool transitioning = _powerBusy || state == TunnelState.Connecting || state == TunnelState.Disconnecting;
            string progress = UiData.Clean(cm.Progress);
            string message = UiData.Clean(cm.Message);
            // An error is shown only for a settled Disconnected state with a message, and not
            // while servers load, because a message during loading is not a connection failure.
            bool failed = state == TunnelState.Disconnected && !transitioning
                && !string.IsNullOrEmpty(message) && !cm.LoadingServers;
            // Connected but in guard mode, or with progress text, means the tunnel is switching,
            // so the uptime is hidden.
            bool switching = state == TunnelState.Connected && (cm.IsGuard || !string.IsNullOrEmpty(progress));

            string title;
            string sub;
            Color titleColor = BrandColors.Text;
            bool showsTimer = false;
            // Branch order sets the priority: Connected, then any transition, then failure, then
            // idle.
            if (state == TunnelState.Connected)
            {
                _power.Visual = cm.IsGuard ? PowerVisual.Guard : PowerVisual.Connected;
                title = switching ? "Переключаем" : "Подключено";
                if (cm.ConnectedAt.HasValue && !switching && string.IsNullOrEmpty(message))
                {
                    TimeSpan uptime = DateTime.UtcNow - cm.ConnectedAt.Value;
                    // Clamps a ConnectedAt later than the local clock, so the timer shows 00:00:00
                    // instead of negative values.
                    if (uptime < TimeSpan.Zero) { uptime = TimeSpan.Zero; }
                    // Hours come from TotalHours so they do not wrap at a day: 1 day 2 h 3 min 4 s
                    // is shown as 26:03:04.
                    sub = string.Format("{0:00}:{1:00}:{2:00}", (int)uptime.TotalHours, uptime.Minutes, uptime.Seconds);
                    showsTimer = true;
                }
                else
                {
                    // Shows progress, else the message, else the idle hint, relying on
                    // UiData.Clean returning null for missing text.
                    sub = progress ?? message ?? "Нажмите на кнопку, чтобы включить";
                }
            }
            else if (transitioning)
            {
                _power.Visual = PowerVisual.Connecting;
                title = state == TunnelState.Disconnecting ? "Отключаемся" : "Подключаемся";
                sub = progress ?? "Ищем быстрый сервер…";
            }
            else if (failed)
            {
                _power.Visual = PowerVisual.Error;
                title = "Ошибка подключения";
                titleColor = BrandColors.Red;
                sub = message ?? "Попробуйте ещё раз";
            }
            else
            {
                _power.Visual = PowerVisual.Off;
                title = "Не подключено";
                sub = "Нажмите на кнопку, чтобы включить";
            }
            // Set returns true only when the block's measured height changed, so the
            // second-by-second timer updates do not force a relayout.
            if (_status.Set(title, titleColor, sub, showsTimer))
            {
                PerformLayout();
            }
        }

        private void RefreshStats()
        {
            // Stats are hidden in guard mode and when not connected, but the chips are still
            // rebuilt so they are current when they show.
            bool visible = S.Cm.State == TunnelState.Connected && !S.Cm.IsGuard;
            _stats.Visible = visible;
            int? ping = S.Cm.LastDelayMs;
            List<Chip> chips = new List<Chip>();
            chips.Add(new Chip
            {
                Text = ping.HasValue ? ping.Value + " мс" : "… мс",
                Dot = ping.HasValue ? Gfx.PingColor(ping.Value) : BrandColors.Muted
            });
            chips.Add(new Chip { Text = Speed(_traffic.UpBps), Glyph = Glyph.ArrowUp, GlyphColor = BrandColors.Blue });
            chips.Add(new Chip { Text = Speed(_traffic.DownBps), Glyph = Glyph.ArrowDown, GlyphColor = BrandColors.Orange });
            chips.Add(NetworkChip());
            // A chip row whose height changes, e.g. when it wraps to a second row, triggers a
            // relayout so the block above stays centered.
            int before = _stats.Height;
            _stats.SetChips(chips);
            if (_stats.MeasureHeight(_stats.Width) != before) { PerformLayout(); }
        }

        private Chip NetworkChip()
        {
            string network = _network ?? "";
            // Matching is by prefix of the detected kind, e.g. a value starting with "wifi"
            // becomes the Wi-Fi chip; anything unknown, including empty, becomes the generic chip.
            if (network.StartsWith("wifi")) { return new Chip { Text = "Wi-Fi", Glyph = Glyph.Wifi, GlyphSize = 16 }; }
            if (network.StartsWith("cell") || network.StartsWith("mobile") || network.StartsWith("wwan"))
            {
                return new Chip { Text = "Мобильная", Glyph = Glyph.Signal, GlyphSize = 16 };
            }
            if (network.StartsWith("eth")) { return new Chip { Text = "Кабель", Glyph = Glyph.Lan, GlyphSize = 16 }; }
            return new Chip { Text = "Сеть", Glyph = Glyph.Lan, GlyphSize = 16 };
        }

        private static string Speed(long bps)
        {
            // The invariant culture keeps the decimal point a dot whatever the system locale.
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (bps < 1024L) { return bps + " Б/с"; }
            // Worked values: 500 gives "500 Б/с"; 5000 gives 4.88, shown as "4.9 КБ/с" because it
            // is under 10240; 50000 gives 48.8, shown as "49 КБ/с".
            if (bps < 1048576L) { double k = bps / 1024.0; return k.ToString(bps < 10240L ? "0.0" : "0", inv) + " КБ/с"; }
            // At 1 MiB and above one decimal is kept, e.g. 3000000 gives 2.86, shown as "2.9
            // МБ/с".
            double m = bps / 1048576.0;
            return m.ToString("0.0", inv) + " МБ/с";
        }

        private void RefreshLocation()
        {
            ConnectionManager cm = S.Cm;
            LocationCard card = _location;
            bool empty = cm.Groups.Count == 0;
            bool connected = cm.State == TunnelState.Connected;
            ServerGroup displayed = cm.DisplayGroup;
            string flagCode = null;
            string richLabel = null;
            // The label is taken from the display group, which the auto modes use to name the
            // current server country.
            if (displayed != null) { UiData.Country(displayed.Title, out flagCode, out richLabel); }

            // The spinner shows only while an empty list is being loaded; with a cached list, a
            // reload in the background leaves the card as it is.
            card.Loading = empty && cm.LoadingServers;
            card.ShowChevron = !empty;
            // The flag and the highlight are reset before the branches, so a value from an earlier
            // mode does not carry over.
            card.Flag = null;
            card.Highlight = false;
            if (empty)
            {
                card.Title = cm.LoadingServers ? "Загружаем серверы" : "Нет серверов";
                card.Subtitle = cm.LoadingServers ? "Секунду…" : "Нажмите, чтобы обновить";
                card.Icon = Glyph.Refresh;
            }
            else if (cm.IsAutoYoutube)
            {
                card.Title = "YouTube";
                card.Subtitle = connected && richLabel != null ? "Без рекламы · " + richLabel : "Автовыбор без рекламы";
                card.Icon = Glyph.PlayCircle;
                card.Highlight = true;
            }
            else if (cm.IsAuto)
            {
                card.Title = "Авто";
                card.Subtitle = connected && richLabel != null ? "Сейчас: " + richLabel : "Выберем лучший сервер";
                card.Icon = Glyph.Bolt;
                card.Highlight = true;
            }
            else
            {
                ServerGroup group = cm.SelectedGroup;
                // This branch overwrites the display group's values with those of the selected
                // group.
                UiData.Country(group.Title, out flagCode, out richLabel);
                card.Title = richLabel ?? "Страна";
                card.Flag = flagCode;
                card.Icon = Glyph.Globe;
                // When connected the live delay is shown; otherwise the cached ping for that
                // group, which may be absent.
                int? ping = cm.State == TunnelState.Connected ? cm.LastDelayMs : cm.GetCachedGroupPing(group.Key);
                // When connected the subtitle names the actual server, falling back to the country
                // label if the cleaned title is null. When not connected it shows the ping, or
                // nothing.
                card.Subtitle = connected && cm.Current != null
                    ? UiData.Clean(ServerNodes.FriendlyTitle(cm.Current.Title)) ?? richLabel
                    : ping.HasValue ? ping.Value + " мс" : "";
            }
            // The card's properties are plain fields with no change hook, so it has to be
            // repainted by hand.
            card.Invalidate();
        }

        private async Task RefreshUnreadAsync()
        {
            try
            {
                Dictionary<string, object> box = await S.Api.NotificationsUnreadAsync().ConfigureAwait(true);
                if (_closed) { return; }
                int unread = UiData.Int(box, "unread", 0);
                // A balloon appears only when the count rises while the window is hidden or
                // minimized. Since _lastUnread starts at 0, the first fetch can announce existing
                // unread items.
                if (unread > _lastUnread && (!Host.Visible || Host.WindowState == FormWindowState.Minimized))
                {
                    NotifyToast.ShowBalloon(_tray, "VPN Ducks", "Новые уведомления: " + unread);
                }
                _lastUnread = unread;
                // Any failure leaves the badge and the stored count as they were.
                _bell.Badge = unread;
            }
            catch { }
        }

        private async Task PollBackgroundAsync()
        {
            try
            {
                // Re-read each tick, so a changed poll period takes effect from the next cycle and
                // never drops below 30 seconds.
                _pollTimer.Interval = Math.Max(30, S.ConfigSync.ConfigPollSeconds) * 1000;
                // The result tells whether the subscription changed and drives the server reload
                // below; the no-ads flag is pushed to S.Cm on every successful sync.
                bool subscriptionChanged = await S.ConfigSync.SyncAsync().ConfigureAwait(true);
                S.Cm.SetYoutubeNoAdsEnabled(S.ConfigSync.YoutubeNoAdsEnabled);
                // Перечитываем список серверов при смене подписки или по расписанию
                if (subscriptionChanged || S.ConfigSync.IsSubscriptionRefreshDue())
                {
                    await S.Cm.RefreshServersAsync().ConfigureAwait(true);
                    S.ConfigSync.MarkSubscriptionRefreshed();
                    if (!_closed) { RefreshUi(); }
                }
            }
            catch { }
            // Outside the try, so the unread badge still updates when the sync or the server
            // reload fails.
            await RefreshUnreadAsync().ConfigureAwait(true);
            // The update check repeats at most every six hours since the last attempt, and never
            // while an update is under way.
            if (!_closed && !_updateStarted && (DateTime.UtcNow - _lastUpdateCheck).TotalHours >= 6)
            {
                CheckUpdateAsync();
            }
        }

        /// <summary>Заголовок статуса и крупная надпись под тумблером.</summary>
        private sealed class StatusBlock : Surface
        {
            /// <summary>
            /// Cached values let Set detect a no-op and skip both the repaint and the relayout.
            /// </summary>
            private string _title = "";
            private string _sub = "";
            private Color _color = BrandColors.Text;
            private bool _showsTimer;

            public bool Set(string title, Color color, string sub, bool showsTimer)
            {
                // An identical update returns false without invalidating, so calls that change
                // nothing cost no repaint.
                if (_title == title && _sub == sub && _color == color && _showsTimer == showsTimer) { return false; }
                // The height is measured before and after the change, and the result reports
                // whether the parent needs a new layout.
                int before = MeasureHeight(Width);
                _title = title ?? "";
                _sub = sub ?? "";
                _color = color;
                _showsTimer = showsTimer;
                Invalidate();
                return MeasureHeight(Width) != before;
            }

            /// <summary>
            /// The running timer uses its own font and line spacing, so switching between timer and
            /// text can change the measured height.
            /// </summary>
            private Font SubFont { get { return _showsTimer ? F.S(16f) : F.M(14f); } }
            private float SubFactor { get { return _showsTimer ? 1.22f : 1.35f; } }

            public int MeasureHeight(int width)
            {
                float titleH = Gfx.LineHeight(F.B(24f));
                // Width is clamped to at least 50 and the subtitle is wrapped to at most three
                // lines.
                float subH = Gfx.ParagraphHeight(_sub, SubFont, Math.Max(50, width), SubFactor, 3);
                // Title line, a 6 px gap, then the subtitle, never less than one subtitle line, so
                // an empty subtitle does not collapse the block.
                return (int)Math.Ceiling(titleH + 6f + Math.Max(subH, Gfx.LineHeight(SubFont, SubFactor)));
            }

            protected override void Draw(Graphics g)
            {
                Font titleFont = F.B(24f);
                float titleH = Gfx.LineHeight(titleFont);
                // The title is centered in its own line box with the same height the measurement
                // uses.
                Gfx.Text(g, _title, titleFont, _color, new RectangleF(0, 0, Width, titleH),
                    StringAlignment.Center, StringAlignment.Center, false);
                // The subtitle fills the remaining height below the same 6 px gap, with the same
                // font, factor and three-line limit as the measurement, so it matches the height
                // the layout gave.
                Gfx.Paragraph(g, _sub, SubFont, BrandColors.Muted,
                    new RectangleF(0, titleH + 6f, Width, Height - titleH - 6f),
                    StringAlignment.Center, SubFactor, 3);
            }
        }

        /// <summary>Карточка текущего региона. Горизонтальный паддинг 10px по бокам.</summary>
        private sealed class LocationCard : Surface
        {
            /// <summary>
            /// Insets around the visible card that leave room for its shadow: M on both sides, MTop
            /// above and MBottom below.
            /// </summary>
            public const int M = 10;
            public const int MTop = 6;
            public const int MBottom = 14;
            private bool _hover;
            private float _spin;
            private bool _loading;

            public event EventHandler Tap;
            public string Title;
            public string Subtitle;
            public string Flag;
            public bool Highlight;
            public Glyph Icon = Glyph.Bolt;
            public bool ShowChevron = true;

            /// <summary>
            /// The card hooks the shared Anim.Tick only while loading, so it does not redraw every
            /// tick when idle. The cursor loses its hand shape while loading because taps are
            /// ignored then.
            /// </summary>
            public bool Loading
            {
                get { return _loading; }
                set
                {
                    if (_loading == value) { return; }
                    _loading = value;
                    if (value) { Anim.Tick += OnTick; }
                    else { Anim.Tick -= OnTick; }
                    Cursor = value ? Cursors.Default : Cursors.Hand;
                }
            }

            public LocationCard()
            {
                Cursor = Cursors.Hand;
            }

            private void OnTick()
            {
                // Advances the spinner phase by 0.14 per animation tick; Draw passes it to
                // Gfx.Spinner.
                _spin += 0.14f;
                if (!IsDisposed) { Invalidate(); }
            }

            protected override void Dispose(bool disposing)
            {
                // Unhooks the tick handler if the card is disposed while still loading.
                if (_loading) { Anim.Tick -= OnTick; _loading = false; }
                base.Dispose(disposing);
            }

            private RectangleF CardRect
            {
                // The half-pixel offset puts the 1 px border on pixel centers so it draws crisp,
                // and the rectangle shrinks by one pixel to match.
                get { return new RectangleF(M + 0.5f, MTop + 0.5f, Width - M * 2 - 1, Height - MTop - MBottom - 1); }
            }

            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // Only a left click inside the visible card counts, so clicks in the shadow margin
                // or during loading do nothing.
                if (e.Button == MouseButtons.Left && !_loading && CardRect.Contains(e.Location))
                {
                    if (Tap != null) { Tap(this, EventArgs.Empty); }
                }
            }

            protected override void Draw(Graphics g)
            {
                RectangleF r = CardRect;
                // The shadow is drawn first, and the card's fill, hover tint and border are
                // painted over it on the same rounded path.
                Gfx.Shadow(g, r, 20f, Gfx.Alpha(BrandColors.Blue, 18), 20f, 4f, false);
                using (GraphicsPath path = Gfx.Round(r, 20f))
                {
                    using (SolidBrush fill = new SolidBrush(Color.White)) { g.FillPath(fill, path); }
                    if (_hover && !_loading)
                    {
                        using (SolidBrush tint = new SolidBrush(Gfx.Alpha(BrandColors.Text, 8))) { g.FillPath(tint, path); }
                    }
                    using (Pen stroke = new Pen(BrandColors.Line, 1f)) { g.DrawPath(stroke, path); }
                }

                float x = r.X + 14f;
                float centerY = r.Y + r.Height / 2f;
                // A 44 px badge area, vertically centered, 14 px inside the card's left edge.
                RectangleF flag = new RectangleF(x, centerY - 22f, 44f, 44f);
                if (_loading)
                {
                    // The 22 px spinner is inset 11 px so it sits centered in the 44 px badge
                    // area.
                    Gfx.Spinner(g, new RectangleF(flag.X + 11f, flag.Y + 11f, 22f, 22f), BrandColors.Orange, _spin, 2.5f);
                }
                else
                {
                    // A flag code replaces the icon; with no flag the badge shows Icon.
                    Gfx.FlagBadge(g, flag, Flag, Flag != null ? Glyph.None : Icon, Highlight);
                }
                // Text starts after the 44 px badge plus a 12 px gap.
                x += 56f;

                float right = r.Right - 12f;
                if (ShowChevron)
                {
                    using (SolidBrush soft = new SolidBrush(BrandColors.BlueSoft))
                        g.FillEllipse(soft, right - 32f, centerY - 16f, 32f, 32f);
                    Glyphs.Draw(g, Glyph.ChevronRight, new RectangleF(right - 28f, centerY - 12f, 24f, 24f), BrandColors.Blue);
                    // The 32 px chevron circle sits 12 px in from the right, and the text area
                    // then stops 44 px further left so it does not run under it.
                    right -= 44f;
                }

                Font title = F.B(16f);
                Font sub = F.M(13f);
                float th = Gfx.LineHeight(title);
                float sh = Gfx.LineHeight(sub);
                // Title and subtitle are stacked with a 2 px gap and the pair is centered on the
                // card's middle line.
                float top = centerY - (th + 2f + sh) / 2f;
                Gfx.Text(g, Title, title, BrandColors.Text, new RectangleF(x, top, right - x, th),
                    StringAlignment.Near, StringAlignment.Center, false);
                Gfx.Text(g, Subtitle, sub, BrandColors.Muted, new RectangleF(x, top + th + 2f, right - x, sh),
                    StringAlignment.Near, StringAlignment.Center, false);
            }
        }
    }
}
