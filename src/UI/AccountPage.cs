/*
 * Builds the account screen. It loads the profile, the devices and the referral data from the API,
 * then rebuilds the scrolling body into a status card, a billing button, an optional invite card
 * and device lists. OnAppearing starts the first load and OnResumed reloads. ReloadAsync fetches
 * the data in order and hands it to Render, which delegates the device sections to AddDevices. The
 * block, unblock and reset actions each ask for confirmation, call the API and then reload. Two
 * shared flags, _loading and _busy, keep reloads and actions from overlapping, and the nested
 * DeviceRow and StatusHero controls are drawn by hand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core.Api;

namespace TordaNia.UI
{
    internal sealed class AccountPage : PageView
    {
        /// <summary>
        /// True for the whole of ReloadAsync, so a second call made meanwhile returns at once
        /// instead of fetching and rendering a second time.
        /// </summary>
        bool _loading;
        /// <summary>
        /// True while a block, unblock or reset request runs; those methods and the billing button
        /// ignore clicks while it is set.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Makes OnAppearing trigger a load only the first time; later returns to the page go
        /// through OnResumed.
        /// </summary>
        bool _started;

        public AccountPage() : base("Аккаунт")
        {
            // Как на iOS: карточки подступают к шапке вплотную.
            Body.Inner = new Padding(20, 8, 20, 32);
            // The spinner stays until the first ReloadAsync renders, which only begins in
            // OnAppearing.
            ShowLoading();
        }

        public override void OnAppearing()
        {
            if (_started) return;
            _started = true;
            // Not awaited, so OnAppearing returns while the spinner is showing and the fetch
            // continues.
            ReloadAsync();
        }

        /// <summary>
        /// Reloads on every resume; if a load is already running, this call returns at once because
        /// of _loading.
        /// </summary>
        public override void OnResumed() { ReloadAsync(); }

        void ShowLoading()
        {
            // Clears the body and puts a lone spinner in it; ShowError's retry button also uses
            // this before reloading.
            Body.Clear();
            Body.Add(new SpinnerView(48), 158);
        }

        async Task ReloadAsync()
        {
            // A caller that hits this returns without waiting, so an action that reloads during a
            // running load shows whatever that earlier load fetched.
            if (_loading) return;
            _loading = true;
            try
            {
                Dictionary<string, object> me;
                // ConfigureAwait(true) resumes on the UI thread so Body can be changed. A failed
                // profile fetch is the only error that replaces the screen.
                try { me = await S.Api.FetchMeAsync().ConfigureAwait(true); }
                catch
                {
                    // The page may have been closed while the request was pending, so nothing is
                    // drawn into a disposed control.
                    if (!IsDisposed) ShowError();
                    return;
                }

                // Если в профиле нет блока устройств, берём их отдельным запросом.
                var devicesMap = UiData.Map(me, "devices");
                // Falls back to the separate request when the profile has no devices map or the
                // map lacks "items".
                if (devicesMap == null || !devicesMap.ContainsKey("items"))
                {
                    // A failure leaves devicesMap null; Render then passes an empty dictionary and
                    // the empty-slot card appears.
                    try { devicesMap = await S.Api.FetchDevicesAsync().ConfigureAwait(true); }
                    catch { devicesMap = null; }
                }

                // Реферал — отдельный эндпоинт.
                Dictionary<string, object> referral = null;
                // A null referral makes Render skip the invite section entirely.
                try { referral = await S.Api.FetchReferralAsync().ConfigureAwait(true); }
                catch { /* реферал не критичен для экрана */ }

                // The finally below clears _loading on every path, including the early return
                // after ShowError.
                if (!IsDisposed) Render(me, devicesMap, referral);
            }
            finally { _loading = false; }
        }

        void ShowError()
        {
            // The changes are batched between BeginUpdate and EndUpdate.
            Body.BeginUpdate();
            Body.Clear();
            // Wider side padding suits the centred error text; Render restores the normal padding
            // of 20.
            Body.Inner = new Padding(48, 8, 48, 32);
            Body.Add(new IconView(Glyph.WifiOff, 44, BrandColors.Muted), 158);
            Body.Add(new TextBlock("Не удалось загрузить", F.B(17), BrandColors.Text, 1.22f)
                     { Align = StringAlignment.Center }, 14);
            Body.Add(new TextBlock("Проверьте интернет и попробуйте ещё раз", F.M(14), BrandColors.Muted, 1.35f)
                     { Align = StringAlignment.Center }, 8);
            var retry = new BrandButton("Повторить", ButtonKind.Filled);
            // By the time the button can be clicked, the finally in ReloadAsync has cleared
            // _loading, so the retry really refetches.
            retry.Click += async (s, e) => { ShowLoading(); await ReloadAsync(); };
            Body.Add(retry, 20);
            Body.EndUpdate();
        }

        void Render(Dictionary<string, object> me, Dictionary<string, object> devices,
                    Dictionary<string, object> referral)
        {
            float keepY = Body.Offset;
            Body.BeginUpdate();
            Body.Clear();
            // Как на iOS: карточки подступают к шапке вплотную.
            Body.Inner = new Padding(20, 8, 20, 32);

            bool active = UiData.Bool(me, "subscription_active");
            string until = UiData.Date(me, "subscription_until");
            var tariff = UiData.Map(me, "tariff");
            string label = (UiData.Str(tariff, "label") ?? "").Trim();
            string type = (UiData.Str(tariff, "type") ?? "private").ToLowerInvariant();
            // A custom label wins unless it is just "private" or "family". Example: label "Family"
            // with type "family" gives "Семейная". A missing type defaults to "private" and gives
            // "Личная".
            string tariffName = label.Length > 0 && label.ToLowerInvariant() != "private"
                                && label.ToLowerInvariant() != "family"
                                ? label : (type == "family" ? "Семейная" : "Личная");
            string email = UiData.Str(me, "email");

            Body.Add(new StatusHero(active, until, tariffName, email));

            // The caption depends on subscription state; the click is ignored while a device
            // action is busy.
            var billing = new BrandButton(active ? "Продлить" : "Оформить подписку", ButtonKind.Filled);
            billing.Click += (s, e) => { if (!_busy) Host.Push(new BillingPage()); };
            Body.Add(billing, 16);

            // Реферал показываем только при наличии ссылки или кода.
            int next = 20;
            if (referral != null)
            {
                // "web_url" is preferred; "bot_url" is used only when it is absent.
                string share = UiData.Str(referral, "web_url") ?? UiData.Str(referral, "bot_url");
                string code = UiData.Str(referral, "code");
                // The code is used only for this check; it is not displayed.
                if (share != null || code != null)
                {
                    Body.Add(new SectionHeader("Пригласить друзей", null), next);
                    var group = new CardGroup { Dividers = false, Inner = new Padding(16, 14, 16, 14) };
                    string desc = (UiData.Str(referral, "description") ?? "").Trim();
                    // An empty or whitespace description falls back to the built-in text.
                    if (desc.Length == 0)
                        desc = "Отправьте другу ссылку. Он получит пробный доступ, "
                               + "а после его первой оплаты подписки вам добавим бонусные дни.";
                    group.Add(new TextBlock(desc, F.M(13.5f), BrandColors.Muted, 1.4f), 0);
                    group.Add(new TextBlock(
                        "Приглашено " + UiData.Int(referral, "invited") + " · оплатили "
                        + UiData.Int(referral, "paid"),
                        F.S(13), BrandColors.Text, 1.22f), 10);
                    // The copy button appears only when a link exists; a card with only a code has
                    // no button.
                    if (share != null)
                    {
                        var copy = new BrandButton("Скопировать ссылку", ButtonKind.Filled)
                        {
                            Radius = 14, Height = 48, Font = F.S(15)
                        };
                        copy.Click += (s, e) => Copy(share, "Ссылка скопирована");
                        group.Add(copy, 14);
                    }
                    Body.Add(group, 10);
                    next = 16;
                }
            }

            // A null devices map becomes an empty one so AddDevices still draws its header and
            // empty state.
            AddDevices(devices ?? new Dictionary<string, object>(), next);
            Body.EndUpdate();
            Body.ScrollTo(keepY, false);
        }

        void AddDevices(Dictionary<string, object> map, int gap)
        {
            var items = UiData.List(map, "items");
            var blocked = UiData.List(map, "blocked_items");
            int used = UiData.Int(map, "used");
            bool unlimited = UiData.Bool(map, "unlimited");
            string limit = UiData.Str(map, "limit");
            bool over = UiData.Bool(map, "over_limit");

            // Example: used 2 with limit "3" gives "2 из 3"; if the plan is unlimited or has no
            // limit, it gives just "2".
            string suffix = unlimited || limit == null ? used.ToString() : used + " из " + limit;
            Body.Add(new SectionHeader("Устройства", suffix) { TrailingColor = over ? BrandColors.Red : BrandColors.Muted }, gap);

            // The over_limit flag both reddens the header count and adds this warning.
            if (over)
                Body.Add(new TextBlock("Слотов больше лимита — заблокируйте лишние.", F.S(14), BrandColors.Red, 1.3f), 8);

            if (items.Count == 0)
            {
                var empty = new CardGroup { Dividers = false, Inner = new Padding(16, 18, 16, 18) };
                empty.Add(new TextBlock("Пока пусто. Слот появится после первого подключения VPN.",
                    F.M(14), BrandColors.Muted, 1.35f), 0);
                Body.Add(empty, 10);
            }
            else
            {
                // The divider indent of 68 equals DeviceRow's text start: PadL 12 + Badge 40 + 16.
                // Dividers therefore line up under the titles.
                var group = new CardGroup { Inner = new Padding(0, 4, 0, 4), DividerIndent = 68, DividerEndIndent = 16 };
                foreach (var d in items)
                    group.Add(MakeDeviceRow(d, false));
                Body.Add(group, 10);
            }

            if (blocked.Count > 0)
            {
                // The count comes from "blocked_count", with the list length passed as the third
                // argument.
                Body.Add(new SectionHeader("Заблокированные", UiData.Int(map, "blocked_count", blocked.Count).ToString()), 24);
                var group = new CardGroup { Inner = new Padding(0, 4, 0, 4), DividerIndent = 68, DividerEndIndent = 16 };
                foreach (var d in blocked)
                    group.Add(MakeDeviceRow(d, true));
                Body.Add(group, 10);
            }

            // The reset button is shown only when there is at least one active or blocked device.
            if (items.Count > 0 || blocked.Count > 0)
            {
                var wipe = new BrandButton("Сбросить все", ButtonKind.Text)
                {
                    Fore = BrandColors.Muted
                }.Hug(12);
                wipe.Click += async (s, e) => await ResetAsync();
                Body.AddCentered(wipe, 8);
            }
        }

        DeviceRow MakeDeviceRow(Dictionary<string, object> d, bool blocked)
        {
            int id = UiData.Int(d, "id");
            string platform = (UiData.Str(d, "platform") ?? "").Trim();
            // The title is the first present value among display_name, model, name and the
            // platform label. It is then cleaned, and "Устройство" is used if the result is null.
            string title = UiData.Clean(
                UiData.Str(d, "display_name") ?? UiData.Str(d, "model")
                ?? UiData.Str(d, "name") ?? (platform.Length > 0 ? PlatformLabel(platform) : null))
                ?? "Устройство";
            bool current = UiData.Bool(d, "is_current");
            string lastSeen = UiData.Str(d, "last_seen_human");

            // The subtitle joins the present parts with " · ", for example "это устройство ·
            // Android · " followed by the last-seen text.
            var parts = new List<string>();
            if (current) parts.Add("это устройство");
            if (blocked) parts.Add("заблокировано");
            if (platform.Length > 0) parts.Add(PlatformLabel(platform));
            if (lastSeen != null) parts.Add(lastSeen);

            // The last argument is false for a blocked current device, so that row is drawn as a
            // normal blocked row with an unlock action.
            var row = new DeviceRow(title, string.Join(" · ", parts),
                PlatformIcon(platform), blocked, current && !blocked);
            // У текущего устройства действия нет.
            if (!current || blocked)
            {
                // The handler captures the id and title of this row; the blocked flag decides
                // between unblock and block.
                row.ActionTap += async (s, e) =>
                {
                    if (blocked) await UnblockAsync(id, title);
                    else await BlockAsync(id, title);
                };
            }
            return row;
        }

        /// <summary>
        /// Matching is by substring and in order. "mac" shares the phone-style icon, and any value
        /// containing "pc" counts as a laptop.
        /// </summary>
        static Glyph PlatformIcon(string raw)
        {
            string p = (raw ?? "").ToLowerInvariant();
            if (p.Contains("ios") || p.Contains("iphone")) return Glyph.PhoneIphone;
            if (p.Contains("mac")) return Glyph.PhoneIphone;
            if (p.Contains("win") || p.Contains("linux") || p.Contains("desktop") || p.Contains("pc"))
                return Glyph.Laptop;
            return Glyph.Phone; // Android и всё прочее
        }

        static string PlatformLabel(string raw)
        {
            // Matching is exact after lowercasing; unmatched values come back unchanged with their
            // original casing. The caller must pass a non-null string.
            switch (raw.ToLowerInvariant())
            {
                case "android": return "Android";
                case "ios": return "iOS";
                case "mac": return "Mac";
                case "windows": return "Windows";
                case "linux": return "Linux";
                case "unknown": return "неизвестно";
                default: return raw;
            }
        }

        /// <summary>
        /// Turns a failed action into toast text; only ApiException status codes get special
        /// handling.
        /// </summary>
        static string Friendly(Exception ex)
        {
            var api = ex as ApiException;
            if (api != null)
            {
                if (api.StatusCode == 401)
                    return "Сессия истекла — войдите снова";
                if (api.StatusCode == 404)
                    return "Сервер ещё не обновили. Попробуйте позже";
                // 403 «нельзя заблокировать текущее устройство» из панели
                // внятный — его текст сервера и показываем.
                if (api.StatusCode == 403)
                    return UiData.Clean(ApiErrorMessage.FromException(ex)) ?? "Действие недоступно";
            }
            // Covers other status codes and exceptions that are not API errors, using the cleaned
            // server message when there is one.
            return UiData.Clean(ApiErrorMessage.FromException(ex)) ?? "Что-то пошло не так";
        }

        async Task BlockAsync(int id, string title)
        {
            // The busy check runs before the dialog; _busy is set only after confirmation, once
            // the page is known to be alive.
            if (_busy) return;
            bool ok = await Host.Confirm(Glyph.Block, "Заблокировать?",
                title + " перестанет работать с VPN и освободит слот.",
                "Заблокировать", "Отмена", BrandColors.Red).ConfigureAwait(true);
            if (!ok || IsDisposed) return;
            _busy = true;
            try
            {
                await S.Api.BlockDeviceAsync(id).ConfigureAwait(true);
                // A reload after success shows the new slot state; any failure in either call
                // becomes a toast, and finally always clears _busy.
                await ReloadAsync().ConfigureAwait(true);
            }
            catch (Exception ex) { Toast(Friendly(ex)); }
            finally { _busy = false; }
        }

        async Task UnblockAsync(int id, string title)
        {
            if (_busy) return;
            bool ok = await Host.Confirm(Glyph.Unlock, "Разблокировать?",
                title + " снова займёт слот. На устройстве обновите подписку.",
                "Разблокировать", "Отмена").ConfigureAwait(true);
            if (!ok || IsDisposed) return;
            _busy = true;
            try
            {
                await S.Api.UnblockDeviceAsync(id).ConfigureAwait(true);
                // This follows the same confirm, request, reload and toast sequence as BlockAsync.
                await ReloadAsync().ConfigureAwait(true);
            }
            catch (Exception ex) { Toast(Friendly(ex)); }
            finally { _busy = false; }
        }

        async Task ResetAsync()
        {
            if (_busy) return;
            bool ok = await Host.Confirm(Glyph.Devices, "Сбросить устройства?",
                "Удалим все слоты, кроме этого компьютера. Заблокированные тоже снимутся. На других устройствах нужно заново открыть подписку.",
                "Сбросить", "Отмена", BrandColors.Red).ConfigureAwait(true);
            if (!ok || IsDisposed) return;
            _busy = true;
            try
            {
                var r = await S.Api.ResetDevicesAsync().ConfigureAwait(true);
                await ReloadAsync().ConfigureAwait(true);
                // "deleted" is read from the reset response after the reload; zero or a negative
                // value gives the "no other devices" message.
                int n = UiData.Int(r, "deleted");
                Toast(n <= 0 ? "Других устройств не было" : "Сброшено: " + n);
            }
            catch (Exception ex) { Toast(Friendly(ex)); }
            finally { _busy = false; }
        }

        void Copy(string text, string done)
        {
            try
            {
                // The text is trimmed before copying; clipboard exceptions are caught and reported
                // as a toast.
                Clipboard.SetText(text.Trim());
                Toast(done);
            }
            catch
            {
                Toast("Не удалось скопировать");
            }
        }

        // ---- строка устройства ----

        sealed class DeviceRow : Surface
        {
            /// <summary>
            /// H is the row height, Badge the icon size and PadL the left inset. Gap is the right
            /// inset of the current-device marker and Action the side of the square tap target.
            /// </summary>
            const int H = 64, Badge = 40, PadL = 12, Gap = 16, Action = 36;
            readonly string _title, _sub;
            readonly Glyph _icon;
            readonly bool _muted, _current;
            bool _hoverAction;

            public event EventHandler ActionTap;

            public DeviceRow(string title, string sub, Glyph icon, bool muted, bool current)
            {
                _title = title ?? "";
                _sub = sub ?? "";
                _icon = icon;
                _muted = muted;
                _current = current;
                Height = H;
                // У текущего устройства кнопки действия нет.
                Cursor = current ? Cursors.Default : Cursors.Hand;
            }

            /// <summary>
            /// A 36-px square 8 px from the right edge; a top of 14 centres it in the 64-px row,
            /// since (64-36)/2 = 14.
            /// </summary>
            RectangleF ActionRect { get { return new RectangleF(Width - 8 - Action, 14, Action, Action); } }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                // Current rows have no action, so hover is not tracked; the row repaints only when
                // the hover state flips.
                if (_current) return;
                bool on = ActionRect.Contains(e.Location);
                if (on != _hoverAction) { _hoverAction = on; Invalidate(); }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                if (_hoverAction) { _hoverAction = false; Invalidate(); }
                base.OnMouseLeave(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // Fires only on a left-button release inside the action square, and never for the
                // current device.
                if (e.Button != MouseButtons.Left || _current) return;
                if (ActionRect.Contains(e.Location)) ActionTap?.Invoke(this, EventArgs.Empty);
            }

            protected override void Draw(Graphics g)
            {
                float cy = H / 2f;

                var badge = new RectangleF(PadL, cy - Badge / 2f, Badge, Badge);
                Gfx.FlagBadge(g, badge, null, _icon, false);

                // Text stops before the 22-px marker on current rows, or 8 px before the action
                // square otherwise; its width never drops below 20.
                float end = _current ? Width - Gap - 22 - 8 : ActionRect.X - 8;
                int x = PadL + Badge + 16;
                float tw = Math.Max(20, end - x);

                var titleFont = F.S(15);
                var subFont = F.M(13);
                float titleH = Gfx.LineHeight(titleFont, 1.22f);
                float subH = string.IsNullOrEmpty(_sub) ? 0 : Gfx.LineHeight(subFont, 1.22f);
                // Title and subtitle, separated by 2 px, are centred as one block around the row's
                // midline of 32; an empty subtitle leaves only the title.
                float group = titleH + (subH > 0 ? 2 + subH : 0);
                float ty = cy - group / 2f;

                Gfx.Text(g, _title, titleFont, _muted ? BrandColors.Muted : BrandColors.Text,
                    new RectangleF(x, ty, tw, titleH), StringAlignment.Near, StringAlignment.Center);
                if (subH > 0)
                    Gfx.Text(g, _sub, subFont, BrandColors.Muted,
                        new RectangleF(x, ty + titleH + 2, tw, subH), StringAlignment.Near, StringAlignment.Center);

                // Current rows get a blue smartphone marker instead of the action button.
                if (_current)
                {
                    Glyphs.Draw(g, Glyph.Smartphone, new RectangleF(Width - Gap - 22, cy - 11, 22, 22),
                        BrandColors.Blue);
                    return;
                }

                var ar = ActionRect;
                if (_hoverAction)
                    using (var b = new SolidBrush(Gfx.Alpha(BrandColors.Text, 15)))
                        g.FillEllipse(b, ar);
                // Blocked (muted) rows show a blue unlock glyph and other rows a muted block
                // glyph, drawn inside a faint circle while hovered.
                var c = _muted ? BrandColors.Blue : BrandColors.Muted;
                Glyphs.Draw(g, _muted ? Glyph.Unlock : Glyph.Block,
                    new RectangleF(ar.X + 7, ar.Y + 7, 22, 22), c);
            }
        }

        // ---- статус ----

        sealed class StatusHero : Surface
        {
            readonly bool _active;
            readonly string _title, _meta, _email;

            public StatusHero(bool active, string until, string tariff, string email)
            {
                _active = active;
                // "Активна" if the subscription is active, "Истекла" if it is inactive but has a
                // date, "Неактивна" otherwise.
                _title = active ? "Активна" : (until != null ? "Истекла" : "Неактивна");
                var meta = new List<string>();
                // Example: active until X on a private tariff gives "до X · Личная"; when inactive
                // the date appears without "до".
                if (until != null) meta.Add(active ? "до " + until : until);
                if (!string.IsNullOrEmpty(tariff)) meta.Add(tariff);
                _meta = string.Join(" · ", meta);
                _email = email;
                Height = 90;
            }

            /// <summary>
            /// The height is recomputed from the wrapped text at the current width, replacing the
            /// initial 90. It is 16 + max(40, text height) + 16, so the 40-px badge sets the
            /// minimum.
            /// </summary>
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                float w = TextW;
                float title = Gfx.LineHeight(F.B(17), 1.22f);
                float meta = _meta.Length == 0 ? 0 : 4 + Gfx.ParagraphHeight(_meta, F.S(14), w, 1.25f);
                float mail = string.IsNullOrEmpty(_email) ? 0 : 2 + Gfx.ParagraphHeight(_email, F.M(13), w, 1.3f);
                int want = (int)Math.Ceiling(16 + Math.Max(40, title + meta + mail) + 16);
                if (Height != want) Height = want;
            }

            /// <summary>
            /// Width minus the 18 left margin, 40 badge, 14 gap and 18 right margin.
            /// </summary>
            float TextW { get { return Width - 18 - 40 - 14 - 18; } }

            protected override void Draw(Graphics g)
            {
                // The half-pixel inset keeps the 1-px rounded border inside the control.
                using (var p = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 20))
                {
                    using (var b = new SolidBrush(Color.White)) g.FillPath(b, p);
                    using (var pen = new Pen(BrandColors.Line, 1)) g.DrawPath(pen, p);
                }

                var color = _active ? BrandColors.Green : BrandColors.Red;
                var badge = new RectangleF(18, 16, 40, 40);
                using (var b = new SolidBrush(Gfx.Alpha(color, 31))) g.FillEllipse(b, badge);
                Glyphs.Draw(g, _active ? Glyph.CircleCheck : Glyph.Clock, new RectangleF(badge.X + 9, badge.Y + 9, 22, 22), color);

                float x = 18 + 40 + 14;
                float w = TextW;
                float y = 16;
                float h = Gfx.LineHeight(F.B(17), 1.22f);
                Gfx.Text(g, _title, F.B(17), color, new RectangleF(x, y, w, h), StringAlignment.Near, StringAlignment.Center);
                y += h;
                if (_meta.Length > 0)
                {
                    y += 4;
                    // Paragraph returns the height it used, which moves y down before the e-mail
                    // line.
                    y += Gfx.Paragraph(g, _meta, F.S(14), BrandColors.Text, new RectangleF(x, y, w, 100), StringAlignment.Near, 1.25f);
                }
                if (!string.IsNullOrEmpty(_email))
                {
                    y += 2;
                    Gfx.Paragraph(g, _email, F.M(13), BrandColors.Muted, new RectangleF(x, y, w, 60), StringAlignment.Near, 1.3f);
                }
            }
        }
    }
}
