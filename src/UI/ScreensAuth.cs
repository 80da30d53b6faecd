/*
 * Sign-in and sign-up screens: LoginView offers Telegram or email-password login, QrWaitView shows
 * a QR code and waits for another device to approve it, and RegisterView creates an email account.
 * The Telegram and QR logins both ask S.Auth to start a session and then poll with the returned
 * state every 2 seconds. Polling stops on success, on an API error other than status 202, on
 * cancellation, or at a deadline of 4 or 3 minutes. Each view keeps busy and waiting flags that
 * disable controls and refuse a second flow while one runs. Every successful path replaces the
 * root view with HomeView.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core.Api;
using TordaNia.Core.Auth;

namespace TordaNia.UI
{
    /// <summary>Sign in with Telegram (default) or email-password.</summary>
    internal sealed class LoginView : View
    {
        /// <summary>
        /// Shown under the Telegram button while no wait is running; StopTelegramAsync puts it back
        /// whenever a wait ends without success.
        /// </summary>
        private const string IdleTelegramHint =
            "Откроется бот VPN Ducks. Нажмите в нём «Start» или «Запустить» — вход завершится сам. " +
            "Не открывайте бота из списка чатов вручную.\n\n" +
            "Новый аккаунт Telegram получит бесплатный пробный доступ. " +
            "Без оплаты и без поддельных ссылок, только ваш бот.";

        /// <summary>
        /// Swapped in by DoTelegramAsync for the length of a Telegram wait.
        /// </summary>
        private const string WaitingTelegramHint =
            "Что сделать сейчас\n" +
            "1. Откроется Telegram и чат бота VPN Ducks\n" +
            "2. Нажмите «Start» или «Запустить» именно в этом чате\n" +
            "3. Вернитесь сюда — вход подтвердится сам";

        /// <summary>
        /// Store keys for the last email used and for whether to prefill it; OnAppearing reads both
        /// and PersistEmail writes both.
        /// </summary>
        private const string KEmail = "login_email";
        private const string KRemember = "login_remember";

        /// <summary>
        /// Build fills this container, and Relayout is called after hint or button text changes so
        /// heights follow the new text.
        /// </summary>
        private readonly ScrollView _body = new ScrollView
        {
            Inner = new Padding(24, 16, 24, 24),
            Gap = 0,
            Dock = DockStyle.Fill,
        };
        private readonly BrandInput _email = new BrandInput("Email", Glyph.Mail);
        private readonly BrandInput _password = new BrandInput("Пароль", Glyph.Lock, password: true);
        /// <summary>
        /// The buttons are built in the constructor so their Click handlers can reach the view's
        /// other fields.
        /// </summary>
        private readonly BrandButton _telegram;
        private readonly BrandButton _qr;
        private readonly BrandButton _login;
        private readonly BrandButton _register;
        private readonly BrandButton _cancelWait;
        private readonly TextBlock _sub;
        private readonly TextBlock _tgHint;

        /// <summary>
        /// _tgCts is replaced at each Telegram start and cancelled by CancelTelegramAsync;
        /// _waitingTg marks a running Telegram wait and _busy any running login, and SetBusy reads
        /// both.
        /// </summary>
        private CancellationTokenSource _tgCts;
        private bool _waitingTg;
        private bool _busy;

        public LoginView()
        {
            _telegram = new BrandButton("Войти через Telegram", ButtonKind.Filled)
            {
                Fill = Color.FromArgb(42, 171, 238),
                Icon = Glyph.Send,
            };
            // The same button starts a wait or, while one runs, cancels it; SetBusy leaves it
            // enabled during a wait so this toggle stays reachable.
            _telegram.Click += async (s, e) =>
            {
                if (_waitingTg) { await CancelTelegramAsync(); return; }
                await DoTelegramAsync();
            };

            _qr = new BrandButton("Войти по QR с другого телефона", ButtonKind.Text)
            {
                Icon = Glyph.QrCode,
            };
            _qr.Click += (s, e) =>
            {
                // QR login is refused while another login runs, so this screen never starts two
                // sessions at once.
                if (_busy || _waitingTg) return;
                Host.Push(new QrWaitView());
            };

            _cancelWait = new BrandButton("Отмена", ButtonKind.Text) { Visible = false };
            _cancelWait.Click += async (s, e) => await CancelTelegramAsync();

            _login = new BrandButton("Войти", ButtonKind.Filled);
            _login.Click += async (s, e) => await DoEmailAsync();

            _register = new BrandButton("Регистрация", ButtonKind.OutlinedRect);
            // Passes the typed email so the registration page opens prefilled.
            _register.Click += (s, e) => Host.Push(new RegisterView(_email.Text));

            _password.Box.KeyDown += (s, e) =>
            {
                // Enter in the password box submits, and SuppressKeyPress keeps the key from
                // reaching the box; the task is not awaited, so DoEmailAsync's own guard is what
                // blocks overlapping attempts.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoEmailAsync(); }
            };

            _sub = new TextBlock("Telegram или email из кабинета", F.M(14), BrandColors.Muted, 1.22f) { Align = StringAlignment.Center };
            _tgHint = new TextBlock(IdleTelegramHint, F.M(12.5f), BrandColors.Muted, 1.35f) { Align = StringAlignment.Near };

            Controls.Add(_body);
        }

        public override void PaintSurface(Graphics g)
        {
            Paint3Stops(g, ClientRectangle, BrandColors.Sky, Color.White, Color.White);
        }

        public override void OnAppearing()
        {
            Host.CloseToTray = false;
            // The remember flag defaults to true, so with nothing stored the saved email, or an
            // empty string, is loaded.
            if (S.Store != null && S.Store.GetBool(KRemember, true))
            {
                _email.Text = S.Store.Get(KEmail, "") ?? "";
            }
            // Build runs on every appearance and clears the body first, so returning to this view
            // doesn't duplicate controls.
            Build();
        }

        /// <summary>
        /// Returns true only while a Telegram wait is running.
        /// </summary>
        public override bool HandleBack() => _waitingTg;

        /// <summary>
        /// Items are added top to bottom. _cancelWait is added here but stays hidden until a
        /// Telegram wait starts.
        /// </summary>
        private void Build()
        {
            _body.Fill = BrandColors.Sky;
            _body.BeginUpdate();
            _body.Clear();
            _body.AddCentered(new DuckAvatar(104));
            _body.AddCentered(new Wordmark(26), 16);
            _body.Add(new TextBlock("Вход", F.B(22), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 24);
            _body.Add(_sub, 6);
            _body.Add(_telegram, 24);
            _body.Add(_cancelWait, 8);
            _body.Add(_tgHint, 10);
            _body.Add(new OrLine(), 18);
            _body.Add(_email, 16);
            _body.Add(_password, 12);
            _body.Add(_login, 20);
            _body.Add(_register, 12);
            _body.Add(_qr, 8);
            _body.EndUpdate();
        }

        /// <summary>
        /// Each input is enabled only when neither a login nor a Telegram wait is running. The
        /// Telegram button is left untouched during a wait so it can act as cancel.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _login.Enabled = !busy && !_waitingTg;
            _register.Enabled = !busy && !_waitingTg;
            _email.Enabled = !busy && !_waitingTg;
            _password.Enabled = !busy && !_waitingTg;
            _qr.Enabled = !busy && !_waitingTg;
            if (!_waitingTg) _telegram.Enabled = !busy;
        }

        /// <summary>
        /// Saving also sets the remember flag, so the next OnAppearing prefills this trimmed email.
        /// </summary>
        private void PersistEmail()
        {
            if (S.Store == null) return;
            S.Store.SetBool(KRemember, true);
            S.Store.Set(KEmail, _email.Text.Trim());
        }

        /// <summary>
        /// Validation runs before any network call. The returned message picks the field by
        /// substring: one containing "email" marks the email box, one containing "парол" marks the
        /// password box, and a field that doesn't match has its error cleared to null.
        /// </summary>
        private async Task DoEmailAsync()
        {
            if (_busy || _waitingTg) return;
            var v = AuthValidation.ValidateLogin(_email.Text, _password.Text);
            if (v != null)
            {
                _email.Error = v.Contains("email") ? v : null;
                _password.Error = v.Contains("парол") || v.Contains("Парол") ? v : null;
                Toast(v);
                return;
            }
            // The flags are reset only on failure; on success the view is replaced, so they are
            // left set.
            SetBusy(true);
            _login.Busy = true;
            try
            {
                // The email is trimmed here and in PersistEmail, while the password is sent
                // exactly as typed.
                await S.Auth.LoginEmailAsync(_email.Text.Trim(), _password.Text);
                PersistEmail();
                Host.SetRoot(new HomeView());
            }
            catch (Exception ex)
            {
                _login.Busy = false;
                SetBusy(false);
                // Falls back to a generic message when UiData.Clean returns null.
                Toast(UiData.Clean(ex.Message) ?? "Ошибка входа");
            }
        }

        /// <summary>
        /// Sets the waiting state and UI first, then starts the session, optionally starts the
        /// assist helper, opens the bot link and polls. Each exit path other than success or a
        /// quiet cancel goes through StopTelegramAsync, which restores the idle UI.
        /// </summary>
        private async Task DoTelegramAsync()
        {
            // Only _busy is checked here, because the button handler already routes a click during
            // a running wait to cancel.
            if (_busy) return;
            // _waitingTg is set before SetBusy(true) so that SetBusy keeps the Telegram button
            // enabled as cancel.
            _waitingTg = true;
            _tgCts = new CancellationTokenSource();
            _sub.Text = "Сейчас откроется бот. Нажмите в нём Start";
            _tgHint.Text = WaitingTelegramHint;
            _telegram.Text = "Ждём подтверждения…";
            _telegram.SpinIcon = true;
            _telegram.Icon = Glyph.None;
            _telegram.Fill = Color.FromArgb(42, 171, 238);
            _cancelWait.Visible = true;
            SetBusy(true);
            _body.Relayout();

            // Records whether the assist helper started, so the stop paths know whether to stop
            // it.
            var assist = false;
            try
            {
                var started = await S.Auth.StartTelegramAsync();
                if (S.Assist != null && started.Assist != null)
                {
                    assist = await S.Assist.StartAsync(started.Assist);
                    // After a successful assist start, the code pauses 600 ms before opening the
                    // bot link.
                    if (assist) await Task.Delay(600);
                }
                try
                {
                    // UseShellExecute hands the URL to the system's default handler instead of
                    // running it as a program.
                    Process.Start(new ProcessStartInfo { FileName = started.BotUrl, UseShellExecute = true });
                }
                catch
                {
                    Toast("Не удалось открыть Telegram");
                    await StopTelegramAsync(assist);
                    return;
                }

                // With 2-second delays, a 4-minute deadline allows at most about 120 polls, and
                // fewer when each poll itself takes time.
                var deadline = DateTime.UtcNow.AddMinutes(4);
                while (DateTime.UtcNow < deadline && !_tgCts.IsCancellationRequested)
                {
                    // A cancel has already reset the form, so the cancelled wait ends quietly.
                    try { await Task.Delay(2000, _tgCts.Token); } catch (TaskCanceledException) { return; }
                    // A true result ends the flow with success, while false keeps polling.
                    try
                    {
                        if (await S.Auth.PollTelegramAsync(started.State))
                        {
                            if (assist && S.Assist != null) await S.Assist.StopAsync();
                            PersistEmail();
                            // LastTrialGranted is read right after the poll that succeeded.
                            if (S.Auth.LastTrialGranted)
                                Host.Toast("Добро пожаловать! Бесплатный доступ уже на аккаунте.");
                            Host.SetRoot(new HomeView());
                            return;
                        }
                    }
                    catch (ApiException ax)
                    {
                        // Status 202 means the login is not confirmed yet and polling goes on; any
                        // other status ends the wait with its message.
                        if (ax.StatusCode != 202) { Toast(ApiErrorMessage.FromException(ax)); await StopTelegramAsync(assist); return; }
                    }
                    catch (TaskCanceledException) { break; }
                    catch (Exception ex) { Toast(UiData.Clean(ex.Message) ?? "Вход через Telegram не выполнен"); await StopTelegramAsync(assist); return; }
                }
                // Reached on timeout, on a cancel seen by the loop condition, or after a poll's
                // TaskCanceledException breaks the loop. The timeout toast shows only when no
                // cancel was requested.
                await StopTelegramAsync(assist);
                if (!_tgCts.IsCancellationRequested)
                    Toast("Время вышло. Снова нажмите «Войти через Telegram» и в боте нажмите Start / Запустить. " +
                          "Не открывайте бота вручную из списка чатов.");
            }
            catch (Exception ex)
            {
                // Catches failures from StartTelegramAsync and from the assist start.
                Toast(ApiErrorMessage.FromException(ex));
                await StopTelegramAsync(assist);
            }
        }

        /// <summary>
        /// Cancels first so the poll loop's delay throws and that loop returns without touching the
        /// UI again. Stop gets true, so the assist helper is stopped whenever S.Assist exists.
        /// </summary>
        private async Task CancelTelegramAsync()
        {
            _tgCts?.Cancel();
            await StopTelegramAsync(true);
        }

        /// <summary>
        /// Errors from stopping the assist helper are swallowed so the UI is still reset.
        /// _waitingTg is cleared before SetBusy(false) so that every control is re-enabled.
        /// </summary>
        private async Task StopTelegramAsync(bool assist)
        {
            if (assist && S.Assist != null)
            {
                try { await S.Assist.StopAsync(); } catch { }
            }
            _waitingTg = false;
            _telegram.SpinIcon = false;
            _telegram.Icon = Glyph.Send;
            _telegram.Text = "Войти через Telegram";
            _telegram.Fill = Color.FromArgb(42, 171, 238);
            _cancelWait.Visible = false;
            _sub.Text = "Telegram или email из кабинета";
            _tgHint.Text = IdleTelegramHint;
            SetBusy(false);
            _body.Relayout();
        }

        /// <summary>
        /// A divider with centered text, drawn as two 1 px lines that run from each edge to 12 px
        /// short of the measured text.
        /// </summary>
        private sealed class OrLine : Surface
        {
            public OrLine() { Height = 20; }

            protected override void Draw(Graphics g)
            {
                var font = F.M(12);
                var t = "или email";
                // The text is measured with a 10000 limit so it stays on one line. For example,
                // Width 300 and text width 60 give x = 120, with lines from 0 to 108 and from 192
                // to 300.
                var w = Gfx.Measure(t, font, 10000).Width;
                var cy = Height / 2f;
                const float gap = 12;
                var x = (Width - w) / 2f;
                using (var p = new Pen(Gfx.Alpha(BrandColors.Muted, 64), 1))
                {
                    g.DrawLine(p, 0, cy, x - gap, cy);
                    g.DrawLine(p, x + w + gap, cy, Width, cy);
                }
                Gfx.Text(g, t, font, Gfx.Alpha(BrandColors.Muted, 230), new RectangleF(x, 0, w + 2, Height), StringAlignment.Center, StringAlignment.Center, false);
            }
        }
    }

    /// <summary>
    /// A page that requests a QR code, shows it, and polls until another device confirms, the
    /// 3-minute deadline passes, or the user cancels.
    /// </summary>
    internal sealed class QrWaitView : PageView
    {
        private readonly QrImageBox _box = new QrImageBox();
        private readonly TextBlock _status = new TextBlock("Готовим код…", F.M(13.5f), BrandColors.Muted, 1.4f) { Align = StringAlignment.Center };
        private readonly BrandButton _action;
        /// <summary>
        /// Replaced at each start and cancelled by CancelAsync, the close button and OnClosed.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True while a code is being fetched or waited on; it decides whether the action button
        /// cancels or starts a new code.
        /// </summary>
        private bool _busy;

        public QrWaitView() : base("Вход по QR")
        {
            Body.Inner = new Padding(24, 8, 24, 24);
            _action = new BrandButton("Отмена", ButtonKind.OutlinedRect);
            // While busy, the action button cancels and closes the page. After a stop, its label
            // offers a new code and a click starts one.
            _action.Click += async (s, e) =>
            {
                if (_busy) { await CancelAsync(); Close(); return; }
                await StartAsync();
            };
            var closeBtn = new BrandButton("Закрыть", ButtonKind.Text);
            // Cancels before stopping so the poll loop's delay throws and the loop returns
            // quietly.
            closeBtn.Click += async (s, e) => { _cts?.Cancel(); await StopAsync(); Close(); };

            Body.AddCentered(new DuckAvatar(104), 8);
            Body.AddCentered(new Wordmark(26), 16);
            Body.Add(new TextBlock("Вход по QR", F.B(22), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 24);
            Body.Add(new TextBlock("Отсканируйте код в VPN Ducks на телефоне, где вы уже вошли", F.M(14), BrandColors.Muted, 1.35f) { Align = StringAlignment.Center }, 6);
            Body.AddCentered(_box, 20);
            Body.Add(_status, 16);
            Body.Add(_action, 16);
            Body.Add(closeBtn, 4);
        }

        public override void PaintSurface(Graphics g)
        {
            Paint3Stops(g, ClientRectangle, BrandColors.Sky, Color.White, Color.White);
        }

        public override void OnAppearing()
        {
            // Starts on every appearance unless a wait is already running. The returned task is
            // discarded, and StartAsync catches its own errors.
            if (!_busy) _ = StartAsync();
        }

        /// <summary>
        /// Cancelling here ends any running poll loop once the page is closed.
        /// </summary>
        public override void OnClosed() { _cts?.Cancel(); }

        private async Task StartAsync()
        {
            if (_busy) return;
            _busy = true;
            _cts = new CancellationTokenSource();
            _box.Clear();
            _status.Text = "Готовим код…";
            _action.Text = "Отмена";
            Body.Relayout();
            try
            {
                var started = await S.Auth.StartQrAsync();
                try
                {
                    // Any failure decoding the base64 PNG is rethrown with a fixed message, which
                    // the outer catch shows.
                    _box.SetPng(Convert.FromBase64String(started.QrPngBase64));
                }
                catch { throw new Exception("Не удалось показать QR"); }
                _status.Text = "Ждём подтверждение на телефоне…";
                Body.Relayout();

                // With 2-second delays, the 3-minute deadline allows about 90 polls at most.
                var deadline = DateTime.UtcNow.AddMinutes(3);
                while (DateTime.UtcNow < deadline && !_cts.IsCancellationRequested)
                {
                    // Cancel and close have already reset or closed the page, so the wait ends quietly.
                    try { await Task.Delay(2000, _cts.Token); } catch (TaskCanceledException) { return; }
                    try
                    {
                        if (await S.Auth.PollQrAsync(started.State))
                        {
                            Host.SetRoot(new HomeView()); return;
                        }
                    }
                    catch (ApiException ax)
                    {
                        // Status 202 means the code is not confirmed yet; any other status stops
                        // the wait with its message.
                        if (ax.StatusCode != 202) { Toast(ApiErrorMessage.FromException(ax)); await StopAsync(); return; }
                    }
                    catch (TaskCanceledException) { break; }
                    catch (Exception ex) { Toast(UiData.Clean(ex.Message) ?? "Вход по QR не выполнен"); await StopAsync(); return; }
                }
                // Reached on timeout or cancellation; the timeout toast shows only when no cancel
                // was requested.
                await StopAsync();
                if (!_cts.IsCancellationRequested) Toast("Время ожидания истекло. Попробуйте снова.");
            }
            catch (Exception ex)
            {
                Toast(ApiErrorMessage.FromException(ex));
                await StopAsync();
            }
        }

        private async Task CancelAsync()
        {
            _cts?.Cancel();
            await StopAsync();
        }

        /// <summary>
        /// Resets the page synchronously and returns a completed task. It leaves the shown image in
        /// place; StartAsync clears it on the next run.
        /// </summary>
        private Task StopAsync()
        {
            _busy = false;
            _status.Text = "Готовим код…";
            _action.Text = "Показать новый код";
            Body.Relayout();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A fixed 228×228 box that draws a rounded white card holding either the QR image or,
        /// while none is set, a small ring.
        /// </summary>
        private sealed class QrImageBox : Surface
        {
            private Image _img;

            public QrImageBox()
            {
                Size = new Size(228, 228);
                MinimumSize = new Size(228, 228);
                MaximumSize = new Size(228, 228);
            }

            /// <summary>
            /// Any previous image is disposed first. Null or empty data leaves the box empty and
            /// returns before Invalidate.
            /// </summary>
            public void SetPng(byte[] png)
            {
                if (_img != null) { _img.Dispose(); _img = null; }
                if (png == null || png.Length == 0) return;
                using (var ms = new System.IO.MemoryStream(png))
                using (var raw = Image.FromStream(ms))
                    _img = new Bitmap(raw);
                Invalidate();
            }

            public void Clear()
            {
                if (_img != null) { _img.Dispose(); _img = null; }
                Invalidate();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && _img != null) { _img.Dispose(); _img = null; }
                base.Dispose(disposing);
            }

            protected override void Draw(Graphics g)
            {
                using (var p = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 18))
                using (var brush = new SolidBrush(Color.White))
                using (var pen = new Pen(BrandColors.Line, 1f))
                {
                    g.FillPath(brush, p);
                    g.DrawPath(pen, p);
                }
                if (_img == null)
                {
                    // Tiny orb while the QR is being rendered.
                    var cx = Width / 2f;
                    var cy = Height / 2f;
                    using (var pen = new Pen(BrandColors.Orange, 2f))
                        g.DrawEllipse(pen, cx - 10, cy - 10, 20, 20);
                    return;
                }
                // The image side is the smaller dimension minus 24, with a minimum of 32. At
                // 228×228 that is 204, centered with a 12 px margin.
                var size = Math.Max(32, Math.Min(Width, Height) - 24);
                var x = (Width - size) / 2f;
                var y = (Height - size) / 2f;
                g.DrawImage(_img, x, y, size, size);
            }
        }
    }

    /// <summary>
    /// Email-password registration with an optional referral code and an optional key field that a
    /// toggle reveals.
    /// </summary>
    internal sealed class RegisterView : PageView
    {
        private readonly BrandInput _email;
        private readonly BrandInput _password;
        private readonly BrandInput _password2;
        private readonly BrandInput _referral;
        private readonly BrandInput _cabinetKey;
        private readonly BrandButton _submit;
        private readonly BrandButton _toggleKey;
        /// <summary>
        /// Tracks the toggle state; the key is sent only while its field is shown.
        /// </summary>
        private bool _showKey;

        public RegisterView(string prefillEmail = null) : base("Регистрация")
        {
            Body.Inner = new Padding(24, 8, 24, 24);
            _email = new BrandInput("Email", Glyph.Mail);
            if (!string.IsNullOrWhiteSpace(prefillEmail)) _email.Text = prefillEmail.Trim();
            _password = new BrandInput("Пароль, от 8 символов", Glyph.Lock, password: true);
            _password2 = new BrandInput("Повторите пароль", Glyph.Lock, password: true);
            _referral = new BrandInput("Код друга (опционально)", Glyph.Gift) { Hint = "если пригласили" };
            // Prefills a referral code that S.Auth holds as pending, when there is one.
            var pending = S.Auth.PendingReferralCode;
            if (!string.IsNullOrEmpty(pending)) _referral.Text = pending;
            _cabinetKey = new BrandInput("Ключ или ссылка подписки", Glyph.Key)
            {
                Hint = "из бота: Помощь → Ключ для сайта",
                Visible = false,
            };
            _toggleKey = new BrandButton("Есть ключ из бота?", ButtonKind.Text) { Icon = Glyph.Key };
            _toggleKey.Hug();
            _toggleKey.Click += (s, e) =>
            {
                // Showing or hiding the key field changes the page height, so Relayout follows.
                _showKey = !_showKey;
                _cabinetKey.Visible = _showKey;
                _toggleKey.Text = _showKey ? "Скрыть ключ" : "Есть ключ из бота?";
                _toggleKey.Icon = _showKey ? Glyph.X : Glyph.Key;
                _toggleKey.Hug();
                Body.Relayout();
            };
            _submit = new BrandButton("Создать аккаунт", ButtonKind.Filled);
            _submit.Click += async (s, e) => await SubmitAsync();

            _password2.Box.KeyDown += (s, e) =>
            {
                // Enter in the repeat-password box submits without awaiting, the same way the
                // login screen does.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SubmitAsync(); }
            };

            Body.AddCentered(new DuckAvatar(104), 8);
            Body.AddCentered(new Wordmark(26), 16);
            Body.Add(new TextBlock("Регистрация", F.B(22), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 24);
            Body.Add(new TextBlock("Email и пароль. Потом сразу в приложение.", F.M(14), BrandColors.Muted, 1.22f) { Align = StringAlignment.Center }, 6);
            Body.Add(_email, 24);
            Body.Add(_password, 12);
            Body.Add(_password2, 12);
            Body.Add(_referral, 12);
            Body.AddCentered(_toggleKey, 8);
            Body.Add(_cabinetKey, 8);
            Body.Add(_submit, 20);
            Body.Add(new InfoNote("Уже пользуетесь ботом? Не создавайте второй аккаунт: укажите ключ выше или войдите через Telegram на экране входа."), 16);
        }

        public override void PaintSurface(Graphics g)
        {
            Paint3Stops(g, ClientRectangle, BrandColors.Sky, Color.White, Color.White);
        }

        /// <summary>
        /// _submit.Busy is the reentry guard. It is cleared only on failure, because success
        /// replaces the root view.
        /// </summary>
        private async Task SubmitAsync()
        {
            if (_submit.Busy) return;
            var v = AuthValidation.ValidateRegister(_email.Text, _password.Text, _password2.Text);
            if (v != null)
            {
                // Routes the validation message by substring: a mention of email goes to the email
                // box, "совпад" to the repeat box, and anything else to the first password box.
                if (v.Contains("email") || v.Contains("Email")) _email.Error = v;
                else if (v.Contains("совпад")) _password2.Error = v;
                else _password.Error = v;
                Toast(v);
                return;
            }
            _submit.Busy = true;
            try
            {
                // The key is passed only while its field is shown, otherwise null; the referral
                // text is passed as typed.
                var linked = await S.Auth.RegisterAsync(
                    _email.Text.Trim(), _password.Text,
                    _showKey ? _cabinetKey.Text : null, _referral.Text);
                // The returned flag picks the toast: true means a key was linked to the new
                // account.
                Toast(linked
                    ? "Ключ привязан. Проверьте почту и подтвердите email."
                    : "Аккаунт создан. Проверьте почту и подтвердите email.");
                Host.SetRoot(new HomeView());
            }
            catch (Exception ex)
            {
                _submit.Busy = false;
                Toast(UiData.Clean(ex.Message) ?? "Ошибка регистрации");
            }
        }

        /// <summary>
        /// A rounded note with an info glyph whose height follows its wrapped text.
        /// </summary>
        private sealed class InfoNote : Surface
        {
            public InfoNote(string text)
            {
                Text = text;
                Height = 72;
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // Wrap width is Width minus 14 padding, 20 glyph, 10 gap and 14 padding, with a
                // floor of 40; text height has a floor of 20. For example, Width 400 gives a wrap
                // width of 342, and a 36 px paragraph gives Height 64.
                var th = (int)Math.Ceiling(Math.Max(20, Gfx.ParagraphHeight(Text, F.S(13), Math.Max(40, Width - 14 - 20 - 10 - 14), 1.35f)));
                var h = 14 + th + 14;
                // Height is set only when it differs, so the resize this causes computes the same
                // value and goes no further.
                if (Height != h) Height = h;
            }

            protected override void Draw(Graphics g)
            {
                using (var p = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 16))
                using (var b = new SolidBrush(BrandColors.BlueSoft))
                    g.FillPath(b, p);
                Glyphs.Draw(g, Glyph.Info, new RectangleF(14, 14, 20, 20), BrandColors.Blue);
                // The text area starts at x 44 (14 + 20 + 10) and is Width − 58 wide, which
                // matches the width used in OnResize.
                Gfx.Paragraph(g, Text, F.S(13), BrandColors.Text,
                    new RectangleF(44, 14, Width - 58, Height - 28), StringAlignment.Near, 1.35f);
            }
        }
    }
}
