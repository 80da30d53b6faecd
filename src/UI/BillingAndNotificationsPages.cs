/*
 * Two inbox-style pages and a shared message sheet, each rebuilt by clearing and refilling Body
 * from fields. BillingPage fetches tariffs on its first appearance and keeps them in one list
 * tagged by plane. A segmented switch picks which plane's tiles are shown. Tapping a tile may ask
 * for a payment method, requests a checkout and opens the returned URL in the browser.
 * NotificationsPage loads the inbox once and draws a NotifTile per item. Opening an item marks it
 * read, then routes its deeplink to BillingPage, AccountPage or a MessageSheet that can launch an
 * http(s) link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>Tariff selection and checkout in the browser.</summary>
    internal sealed class BillingPage : PageView
    {
        /// <summary>
        /// Server-supplied hint text keyed by plane. Render looks up the current plane here and
        /// falls back to built-in text when the lookup yields null.
        /// </summary>
        private Dictionary<string, object> _hints;
        /// <summary>
        /// Set from payment_methods.crypto. It switches the footer text, and it makes PayAsync ask
        /// for a method instead of defaulting to card.
        /// </summary>
        private bool _crypto;
        /// <summary>
        /// Blocks a second checkout while one is in flight. PayAsync clears it in its finally
        /// block.
        /// </summary>
        private bool _paying;
        /// <summary>
        /// Makes OnAppearing start the fetch only the first time the page appears.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Tariffs of both planes in one flat list. Render filters it by _plane on every rebuild.
        /// </summary>
        private readonly List<Dictionary<string, object>> _tariffs = new List<Dictionary<string, object>>();
        /// <summary>
        /// Starts true and is only read when building PayMethodSheet, to decide whether the card
        /// button exists.
        /// </summary>
        private bool _cardEnabled = true;
        /// <summary>
        /// Selected segment, either "private" or "family". Because it is a field, the choice
        /// survives the full re-render that each switch triggers.
        /// </summary>
        private string _plane = "private";

        public BillingPage() : base("Оплата")
        {
            Body.Inner = new Padding(20, 8, 20, 28);
            // Placeholder spinner until ReloadAsync or ShowError clears Body.
            Body.Add(new SpinnerView(48), 158);
        }

        public override void OnAppearing()
        {
            if (_loaded) return;
            _loaded = true;
            // Not awaited. ReloadAsync catches its own exceptions, so nothing escapes into the
            // appearing callback.
            ReloadAsync();
        }

        private async Task ReloadAsync()
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which Render and ShowError need
                // because they touch controls.
                Dictionary<string, object> data = await S.Api.FetchTariffsAsync().ConfigureAwait(true);
                _tariffs.Clear();
                // Tariffs come as two lists keyed by plane. An item without its own "plane" gets
                // stamped with the list key, so Render's filter matches it.
                foreach (string plane in new[] { "private", "family" })
                {
                    foreach (Dictionary<string, object> t in UiData.List(data, plane))
                    {
                        if (UiData.Str(t, "plane") == null) t["plane"] = plane;
                        _tariffs.Add(t);
                    }
                }
                // Fallback shapes: a flat "items" list, then "tariffs". Their items keep whatever
                // plane they carry, and Render treats a missing plane as private.
                if (_tariffs.Count == 0)
                {
                    _tariffs.AddRange(UiData.List(data, "items"));
                    if (_tariffs.Count == 0) _tariffs.AddRange(UiData.List(data, "tariffs"));
                }
                Dictionary<string, object> pm = UiData.Map(data, "payment_methods");
                _crypto = pm != null && UiData.Bool(pm, "crypto");
                // Card is disabled only by an explicit non-true "card" entry. For example,
                // {"crypto":true} keeps card on, while {"card":false} turns it off.
                _cardEnabled = pm == null || !pm.ContainsKey("card") || UiData.Bool(pm, "card");
                _hints = UiData.Map(data, "plane_hints");
                // The page may have been closed during the await, so rendering is skipped then.
                if (!IsDisposed) Render();
            }
            catch (Core.Api.ApiException e) when (e.StatusCode == 404)
            {
                // A 404 means checkout isn't served to the app. The button therefore opens the web
                // cabinet instead of retrying.
                ShowError("Оплата пока на сайте", "Откройте кабинет в браузере — там те же тарифы и карта.", true);
            }
            catch (Exception e)
            {
                // Uses the cleaned server or exception message when one exists, else a generic
                // connectivity hint, and offers a retry.
                ShowError("Не удалось загрузить тарифы",
                    UiData.Clean(Core.Api.ApiErrorMessage.FromException(e))
                    ?? "Проверьте интернет и попробуйте снова.", false);
            }
        }

        /// <summary>
        /// Replaces the whole body with an icon, title, text and one button. With cabinet true the
        /// button opens the browser, otherwise it shows a spinner and calls ReloadAsync again.
        /// </summary>
        private void ShowError(string title, string body, bool cabinet)
        {
            if (IsDisposed) return;
            Body.BeginUpdate();
            Body.Clear();
            Body.Inner = new Padding(48, 8, 48, 32);
            Body.Add(new IconView(Glyph.Card, 44, BrandColors.Muted), 129);
            Body.Add(new TextBlock(title, F.B(17), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 14);
            Body.Add(new TextBlock(body, F.M(14), BrandColors.Muted, 1.35f) { Align = StringAlignment.Center }, 8);
            BrandButton b = new BrandButton(cabinet ? "Открыть кабинет" : "Повторить", ButtonKind.Filled, 0);
            b.Click += async (s, e) =>
            {
                // Built from the first configured API base with trailing slashes trimmed. For
                // example, a base "host/" becomes "host/cabinet".
                if (cabinet) OpenUrl(AppConfig.ApiBaseUrls()[0].TrimEnd('/') + "/cabinet");
                else { Body.Clear(); Body.Add(new SpinnerView(48), 80); await ReloadAsync(); }
            };
            Body.Add(b, 20);
            Body.EndUpdate();
        }

        /// <summary>
        /// Full rebuild, called after loading and after every segment change. The new Segmented is
        /// preselected from _plane.
        /// </summary>
        private void Render()
        {
            Body.BeginUpdate();
            Body.Clear();
            Body.Inner = new Padding(20, 8, 20, 28);

            Segmented seg = new Segmented(new[] { "Личная", "Семейная" })
            {
                SelectedIndex = _plane == "family" ? 1 : 0,
            };
            // Maps index 1 to family and anything else to private, then rebuilds the whole body
            // including this control.
            seg.SelectedChanged += (s, e) => { _plane = seg.SelectedIndex == 1 ? "family" : "private"; Render(); };
            Body.Add(seg, 0);

            string hint = UiData.Str(_hints, _plane)
                ?? (_plane == "family" ? "Семейная — до 6 устройств" : "Личная — до 3 устройств");
            Body.Add(new TextBlock(hint, F.S(13), BrandColors.Muted, 1.22f) { Align = StringAlignment.Center }, 10);

            bool any = false;
            foreach (Dictionary<string, object> t in _tariffs)
            {
                // Case-insensitive plane match. A tariff without a plane is shown under the
                // private segment.
                if (!string.Equals(UiData.Str(t, "plane") ?? "private", _plane, StringComparison.OrdinalIgnoreCase))
                    continue;
                any = true;
                Body.Add(TariffTile(t), 10);
            }
            // Shows an empty-state text when no tariff matched the selected plane.
            if (!any)
                Body.Add(new TextBlock("Нет тарифов", F.M(14), BrandColors.Muted, 1.22f) { Align = StringAlignment.Center }, 40);

            // The footer mentions crypto only when the server enabled it.
            Body.Add(new TextBlock(_crypto
                    ? "После выбора тарифа можно оплатить картой или криптовалютой — как в боте."
                    : "Оплата картой в браузере. После оплаты вернитесь в приложение.",
                F.M(13), BrandColors.Muted, 1.35f)
            {
                Align = StringAlignment.Center,
            }, 16);
            Body.EndUpdate();
        }

        /// <summary>
        /// Headline is the label, or the derived period if there is no label. The period goes in
        /// the subline only when it differs from the label, and a positive discount is appended.
        /// E.g. label "Pro", 30 days, discount 15 gives "Pro" over "на месяц · выгода 15%".
        /// </summary>
        private Tile TariffTile(Dictionary<string, object> t)
        {
            string title = UiData.Clean(UiData.Str(t, "label"));
            string period = Period(t);
            // Prefers price_rub, then price, else 0.
            long priceRub = UiData.Long(t, "price_rub", UiData.Long(t, "price", 0));
            int disc = UiData.Int(t, "discount", 0);
            // A missing route key becomes an empty string, which is passed to checkout as is.
            string routeKey = UiData.Str(t, "route_key") ?? "";
            string plane = UiData.Str(t, "plane") ?? "private";
            string head = !string.IsNullOrEmpty(title) ? title : period;
            string subline = null;
            bool titleIsPeriod = !string.IsNullOrEmpty(title)
                && string.Equals(title.Trim(), period, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(title) && !titleIsPeriod)
                subline = period;
            if (disc > 0)
                subline = (subline != null ? subline + " · " : "") + "выгода " + disc + "%";

            Tile tile = new Tile
            {
                Card = true,
                Lead = Lead.None,
                Title = head,
                Subtitle = subline,
                Trail = Trail.Text,
                TrailText = priceRub.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")) + " ₽",
                TrailFont = F.B(18),
                TrailColor = BrandColors.Text,
                Pad = new Padding(18, 16, 12, 16),
            };
            // Sizes the tile before it is added to Body.
            tile.Fit();
            // The handler captures this tile's values, so later changes to the tile list don't
            // affect it.
            tile.Tap += async (s, e) => await PayAsync(tile, routeKey, plane, head, priceRub);
            return tile;
        }

        /// <summary>
        /// A route key containing "forever" wins. Otherwise seconds are rounded to whole days and
        /// bucketed: 7776000 s = 90 days gives "на 3 месяца", and 172800 s = 2 days gives "на 2
        /// дн.". One day or less falls back to the label or "Тариф".
        /// </summary>
        private static string Period(Dictionary<string, object> t)
        {
            string key = (UiData.Str(t, "route_key") ?? "").ToLowerInvariant();
            if (key.Contains("forever")) return "навсегда";
            long sec = UiData.Long(t, "seconds", 0);
            int d = (int)Math.Round(sec / 86400.0);
            if (d >= 3000) return "навсегда";
            if (d >= 300) return "на год";
            if (d >= 150) return "на 6 месяцев";
            if (d >= 80) return "на 3 месяца";
            if (d >= 25) return "на месяц";
            if (d > 1) return "на " + d + " дн.";
            return UiData.Str(t, "label") ?? "Тариф";
        }

        /// <summary>
        /// Chooses a method, shows a spinner on the tile, requests checkout and opens the returned
        /// URL. Problems are reported by toast or dialog, and the tile's trail is restored
        /// afterwards.
        /// </summary>
        private async Task PayAsync(Tile tile, string routeKey, string plane, string title, long priceRub)
        {
            if (_paying) return;
            string method = "card";
            // Without crypto the method stays "card" and no sheet is shown.
            if (_crypto)
            {
                PayMethodSheet sheet = new PayMethodSheet(title, priceRub, _cardEnabled);
                method = await Host.ShowSheet(sheet).ConfigureAwait(true);
                // Cancel yields null, so anything other than the two known methods returns before
                // _paying or the spinner is touched.
                if (method != "card" && method != "crypto") return;
            }
            _paying = true;
            // Keeps the price trail so the finally block can put it back.
            Trail prev = tile.Trail;
            tile.Trail = Trail.Spinner;
            try
            {
                Dictionary<string, object> r = await S.Api.CheckoutAsync(routeKey, plane, method).ConfigureAwait(true);
                // Accepts the payment link under any of three keys, checked in this order.
                string url = UiData.Str(r, "confirmation_url") ?? UiData.Str(r, "url") ?? UiData.Str(r, "payment_url");
                if (string.IsNullOrWhiteSpace(url)) { Toast("Не удалось создать оплату. Попробуйте ещё раз."); return; }
                // If the browser can't be launched, the link is put on the clipboard instead. A
                // clipboard failure is swallowed.
                if (!OpenUrl(url))
                {
                    try { Clipboard.SetText(url); } catch { /* ignore */ }
                    Toast("Не удалось открыть браузер — ссылка скопирована");
                    return;
                }
                // A server warning gets a dialog that must be dismissed; otherwise a passing toast
                // is enough.
                string note = UiData.Str(r, "warning_note");
                if (!string.IsNullOrWhiteSpace(note))
                    await Host.Dialog(Glyph.Card, "Оплата открыта в браузере", UiData.Clean(note), "Понятно");
                else
                    Toast("Оплата открыта в браузере. После оплаты вернитесь в приложение.");
            }
            catch (Core.Api.ApiException e) when (e.StatusCode == 401) { Toast("Войдите снова"); }
            catch (Exception e)
            {
                // Any non-401 failure shows a red dialog with the cleaned error message.
                await Host.Dialog(Glyph.Card, "Не удалось создать оплату",
                    UiData.Clean(Core.Api.ApiErrorMessage.FromException(e)), "Понятно", null, BrandColors.Red);
            }
            finally
            {
                _paying = false;
                // The tile may have been disposed during the await, for example after a re-render.
                if (!tile.IsDisposed) tile.Trail = prev;
            }
        }

        /// <summary>
        /// Hands the URL to the shell and returns false if Process.Start throws, so callers can
        /// fall back.
        /// </summary>
        private static bool OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns "card", "crypto" or null on cancel through Close. The card button exists only
        /// when card is enabled, and crypto becomes the filled button when it is the only choice.
        /// The price here is the raw number without grouping.
        /// </summary>
        private sealed class PayMethodSheet : SheetView
        {
            public PayMethodSheet(string title, long priceRub, bool card) : base(null, null, 28)
            {
                Body.Inner = new Padding(20, 0, 20, 20);
                Body.Add(new TextBlock(title, F.B(18), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 0);
                Body.Add(new TextBlock(priceRub + " ₽ · выберите способ оплаты", F.S(14), BrandColors.Muted, 1.22f)
                {
                    Align = StringAlignment.Center,
                }, 6);
                if (card)
                {
                    BrandButton b1 = new BrandButton("Картой", ButtonKind.Filled, 0);
                    b1.Click += (s, e) => Close("card");
                    Body.Add(b1, 18);
                }
                {
                    BrandButton b2 = new BrandButton("Криптовалютой", card ? ButtonKind.Tonal : ButtonKind.Filled, 0);
                    b2.Click += (s, e) => Close("crypto");
                    Body.Add(b2, 10);
                }
                BrandButton c = new BrandButton("Отмена", ButtonKind.Text, 0);
                c.Click += (s, e) => Close(null);
                Body.Add(c, 4);
            }
        }
    }

    /// <summary>Notification inbox.</summary>
    internal sealed class NotificationsPage : PageView
    {
        /// <summary>
        /// One parsed inbox entry. Read is changed locally by OpenAsync and ReadAllAsync.
        /// </summary>
        private sealed class Item
        {
            public int Id;
            public string Title;
            public string Body;
            public string Deeplink;
            public bool Read;
            public DateTime? Created;
        }

        /// <summary>
        /// Header action shown only while at least one item is unread; Render toggles it.
        /// </summary>
        private readonly BrandButton _readAll;
        private bool _loaded;
        /// <summary>
        /// Replaced whole only after a complete successful parse, so a failed load never leaves a
        /// half-filled list.
        /// </summary>
        private List<Item> _items = new List<Item>();

        public NotificationsPage() : base("Уведомления")
        {
            _readAll = new BrandButton("Прочитать все", ButtonKind.Text, 0).Hug(12);
            _readAll.Visible = false;
            _readAll.Click += async (s, e) => await ReadAllAsync();
            AddAction(_readAll);
            Body.Inner = new Padding(16, 8, 16, 24);
            Body.Gap = 10;
            // Placeholder spinner until ReloadAsync renders or shows the error view.
            Body.Add(new SpinnerView(200), 0);
        }

        public override void OnAppearing()
        {
            if (_loaded) return;
            _loaded = true;
            ReloadAsync();
        }

        private async Task ReloadAsync()
        {
            try
            {
                Dictionary<string, object> raw = await S.Api.NotificationsInboxAsync().ConfigureAwait(true);
                List<Item> items = new List<Item>();
                // Title defaults to a generic word, body falls back to "message", and deeplink to
                // "action" then "url". An item counts as read if the flag is true or read_at is
                // present.
                foreach (Dictionary<string, object> n in UiData.List(raw, "items"))
                {
                    items.Add(new Item
                    {
                        Id = UiData.Int(n, "id", 0),
                        Title = UiData.Clean(UiData.Str(n, "title")) ?? "Уведомление",
                        Body = UiData.Clean(UiData.Str(n, "body") ?? UiData.Str(n, "message")) ?? "",
                        Deeplink = UiData.Str(n, "deeplink") ?? UiData.Str(n, "action") ?? UiData.Str(n, "url") ?? "",
                        Read = UiData.Bool(n, "read") || UiData.Str(n, "read_at") != null,
                        Created = UiData.Time(n, "created_at"),
                    });
                }
                _items = items;
                if (!IsDisposed) Render();
            }
            catch (Exception e)
            {
                // The error view is skipped if the page closed during the await.
                if (IsDisposed) return;
                Body.Clear();
                Body.Add(new IconView(Glyph.WifiOff, 44, BrandColors.Muted) { Height = 44 }, 120);
                Body.Add(new TextBlock("Не удалось загрузить", F.B(18), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 16);
                Body.Add(new TextBlock(UiData.Clean(Core.Api.ApiErrorMessage.FromException(e))
                    ?? "Проверьте интернет и попробуйте ещё раз",
                    F.M(14), BrandColors.Muted, 1.40f) { Align = StringAlignment.Center }, 8);
                BrandButton retry = new BrandButton("Повторить", ButtonKind.Filled, 0).Hug(28);
                // The retry restores the spinner and reloads. _loaded stays true, so only this
                // button reloads.
                retry.Click += async (s, a) =>
                {
                    Body.Clear();
                    Body.Add(new SpinnerView(200), 0);
                    await ReloadAsync();
                };
                Body.AddCentered(retry, 20);
            }
        }

        private void Render()
        {
            Body.BeginUpdate();
            Body.Clear();
            int unread = 0;
            foreach (Item n in _items) if (!n.Read) unread++;
            // Counts unread items to decide whether "read all" is offered.
            _readAll.Visible = unread > 0;
            if (_items.Count == 0)
            {
                Body.Add(new IconView(Glyph.Bell, 48, BrandColors.Muted) { Height = 48 }, 120);
                Body.Add(new TextBlock("Пока тихо", F.B(18), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 16);
                Body.Add(new TextBlock("Здесь появятся новости и важные сообщения.", F.M(14), BrandColors.Muted, 1.40f) { Align = StringAlignment.Center }, 8);
            }
            else
            {
                foreach (Item n in _items)
                {
                    NotifTile tile = new NotifTile(n);
                    // Each handler captures its own Item, so opening one tile affects only that
                    // entry.
                    tile.Click += async (s, a) => await OpenAsync(n);
                    Body.Add(tile, -1);
                }
            }
            Body.EndUpdate();
        }

        /// <summary>
        /// Marks the item read locally and re-renders before calling the server. A server failure
        /// is ignored and the item stays read locally.
        /// </summary>
        private async Task OpenAsync(Item n)
        {
            if (!n.Read)
            {
                n.Read = true;
                Render();
                try { await S.Api.MarkNotificationReadAsync(n.Id).ConfigureAwait(true); }
                catch { /* ignore */ }
            }
            // Lower-cased, trimmed copy used only for matching routes.
            string link = (n.Deeplink ?? "").Trim().ToLowerInvariant();
            // Exact "billing" or "pay", or any link containing "billing", opens a new BillingPage.
            if (link == "billing" || link == "pay" || link.Contains("billing"))
            {
                Host.Push(new BillingPage());
                return;
            }
            if (link == "account" || link == "devices")
            {
                Host.Push(new AccountPage());
                return;
            }
            // The http(s) test uses the lowered copy, but the URL opened is the original trimmed
            // deeplink, so its letter case is kept.
            string url = link.StartsWith("http://") || link.StartsWith("https://") ? n.Deeplink.Trim() : null;
            string which = await Host.ShowSheet(new MessageSheet(n.Title, n.Body, url != null ? "Открыть" : "Понятно"));
            // Only MessageSheet's own button result "ok" opens the link; launch errors are
            // ignored.
            if (url != null && which == "ok")
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url, UseShellExecute = true,
                    });
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// The server call comes first. On failure a toast is shown and local state is left as it
        /// was. On success every item is marked read and the list re-rendered.
        /// </summary>
        private async Task ReadAllAsync()
        {
            try { await S.Api.MarkAllNotificationsReadAsync().ConfigureAwait(true); }
            catch (Exception e) { Toast(Core.Api.ApiErrorMessage.FromException(e)); return; }
            foreach (Item n in _items) n.Read = true;
            Render();
        }

        /// <summary>
        /// Owner-drawn tile whose height follows its text. OnResize and Draw must use the same
        /// layout numbers.
        /// </summary>
        private sealed class NotifTile : Surface
        {
            private readonly Item _n;
            private bool _hover;
            /// <summary>
            /// Left edge of the text column: the 40 px badge at x 14 plus a 12 px gap.
            /// </summary>
            private const float TextX = 66;

            public NotifTile(Item n)
            {
                _n = n;
                Cursor = Cursors.Hand;
                Height = 90;
            }

            /// <summary>
            /// The text column starts at TextX, leaves a 14 px right margin, and reserves another 16 px
            /// for the unread dot. For example, a 400 px tile gives 304 px unread and 320 px read.
            /// </summary>
            private float TextW { get { return Width - TextX - 14 - (_n.Read ? 0 : 16); } }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // A zero-width tile can't lay out text, so resizing waits for a real width.
                if (Width <= 0) return;
                // Height is 14 top + title line + 4 + body (at most 2 lines) + optional 6 and date
                // line + 14 bottom, with a minimum of 68. This mirrors the y steps in Draw.
                int h = (int)Math.Ceiling(14 + Gfx.LineHeight(F.B(15), 1.22f) + 4
                    + Gfx.ParagraphHeight(_n.Body, F.M(13), TextW, 1.35f, 2)
                    + (_n.Created.HasValue ? 6 + Gfx.LineHeight(F.M(11), 1.22f) : 0) + 14);
                h = Math.Max(h, 68);
                // Setting Height only when it changes avoids repeated resize work.
                if (Height != h) Height = h;
            }

            /// <summary>
            /// Hover state only changes the tint, so a repaint is enough.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void Draw(Graphics g)
            {
                bool unread = !_n.Read;
                // Inset by half a pixel so the 1 px border sits on whole pixels; corner radius is
                // 18.
                using (System.Drawing.Drawing2D.GraphicsPath path = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 18))
                {
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillPath(b, path);
                    if (_hover)
                        using (SolidBrush b = new SolidBrush(Gfx.Alpha(BrandColors.Text, 8)))
                            g.FillPath(b, path);
                    // Unread items get a translucent orange border, read items the normal line
                    // color.
                    using (Pen p = new Pen(unread ? Gfx.Alpha(BrandColors.Orange, 115) : BrandColors.Line, 1))
                        g.DrawPath(p, path);
                }
                RectangleF badge = new RectangleF(14, 14, 40, 40);
                using (SolidBrush b = new SolidBrush(unread ? Gfx.Alpha(BrandColors.Orange, 26) : BrandColors.BlueSoft))
                    g.FillEllipse(b, badge);
                Glyphs.Draw(g, unread ? Glyph.Bell : Glyph.Bell2,
                    new RectangleF(badge.X + 10, badge.Y + 10, 20, 20), unread ? BrandColors.Orange : BrandColors.Blue);
                float w = TextW;
                // Unread titles are bold and read ones semibold, at the same size, so the title
                // line height barely shifts.
                Font tf = unread ? F.B(15) : F.S(15);
                float y = 14;
                float th = Gfx.LineHeight(tf, 1.22f);
                Gfx.Text(g, _n.Title, tf, BrandColors.Text, new RectangleF(TextX, y, w, th), StringAlignment.Near, StringAlignment.Center);
                y += th + 4;
                // Body is capped at two lines inside a 200 px box. The returned height moves y
                // down for the date.
                y += Gfx.Paragraph(g, _n.Body, F.M(13), BrandColors.Muted, new RectangleF(TextX, y, w, 200), StringAlignment.Near, 1.35f, 2);
                if (_n.Created.HasValue)
                {
                    y += 6;
                    Gfx.Text(g, UiData.When(_n.Created.Value), F.M(11), BrandColors.Muted,
                        new RectangleF(TextX, y, w, Gfx.LineHeight(F.M(11), 1.22f)),
                        StringAlignment.Near, StringAlignment.Center);
                }
                // An 8 px dot 14 px from the right edge, inside the 16 px that TextW reserves for
                // unread items.
                if (unread)
                    using (SolidBrush b = new SolidBrush(BrandColors.Orange))
                        g.FillEllipse(b, Width - 14 - 8, 20, 8, 8);
            }
        }
    }

    /// <summary>Simple OK / link sheet.</summary>
    internal sealed class MessageSheet : SheetView
    {
        /// <summary>
        /// Plain title-and-text sheet with one filled button that closes it with "ok". OpenAsync
        /// checks for that result before launching a link.
        /// </summary>
        public MessageSheet(string title, string body, string button = "Понятно") : base(null, null, 28)
        {
            Body.Inner = new Padding(20, 0, 20, 24);
            Body.Add(new TextBlock(title, F.B(20), BrandColors.Text, 1.22f), 0);
            Body.Add(new TextBlock(body, F.M(15), BrandColors.Text, 1.45f), 10);
            BrandButton ok = new BrandButton(button, ButtonKind.Filled, 0);
            ok.Click += (s, e) => Close("ok");
            Body.Add(ok, 20);
        }
    }
}
