/*
 * Lets the user pick installed programs that either bypass the tunnel or are the only ones sent
 * through it. OnAppearing copies the saved lists and mode from S.Cm and, the first time only,
 * starts LoadAsync, which lists apps and extracts their icons on a background thread, drops
 * selections that are no longer installed, then calls Rebuild. Rebuild draws one AppRow per app
 * matching the search box, with selected apps first, and each row's toggle edits the set for the
 * current mode. Two sets are kept apart so switching modes keeps both choices, but SaveAsync
 * writes only the one for the active mode, applies it live, shows a toast and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core.Vpn;

namespace TordaNia.UI
{
    /// <summary>Выбор приложений. Два режима: «мимо VPN» (исключения) и «только выбранные» (включения).</summary>
    internal sealed class AppsPage : PageView
    {
        /// <summary>
        /// Process names chosen in the "Мимо VPN" mode, compared ignoring case so "Chrome" and
        /// "chrome" count once; _included plays the same role for the other mode.
        /// </summary>
        readonly HashSet<string> _excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Segmented _mode;
        readonly BrandInput _search;
        readonly TextBlock _hint;
        readonly BrandButton _save;
        readonly Timer _debounce;

        /// <summary>
        /// Null until LoadAsync finishes; Rebuild, SaveAsync and the mode-change handler all do
        /// nothing with rows while it is null.
        /// </summary>
        List<InstalledApp> _apps;
        /// <summary>
        /// Starts true so the save button stays disabled before the first load has finished.
        /// </summary>
        bool _loading = true;
        /// <summary>
        /// Filled from a background thread during loading, so every access, Dispose's too, goes
        /// under lock(_icons); once Dispose has released them (_iconsReleased) none is added.
        /// </summary>
        readonly Dictionary<string, Image> _icons = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        bool _iconsReleased;
        /// <summary>
        /// Only the controls added below the hint; ClearRows removes exactly these, so the mode
        /// switch, search box and hint stay in place.
        /// </summary>
        readonly List<Control> _rows = new List<Control>();

        public AppsPage() : base("Приложения")
        {
            _mode = new Segmented(new[] { "Мимо VPN", "Только выбранные" }) { Height = 46 };
            // Row order and check marks depend on Selected, so a mode switch rebuilds the list
            // once apps are loaded.
            _mode.SelectedChanged += delegate { UpdateHint(); UpdateSave(); if (_apps != null) Rebuild(); };

            _search = new BrandInput("Найти приложение", Glyph.Search, false);

            _hint = new TextBlock("", F.M(13), BrandColors.Muted, 1.35f);

            _save = new BrandButton("Сохранить", ButtonKind.Filled);
            _save.Enabled = false;
            _save.Click += async delegate { await SaveAsync(); };

            SetFooter(_save, 76, new Padding(16, 8, 16, 12));

            Body.Inner = new Padding(16, 4, 16, 16);
            Body.Gap = 0;
            Body.Add(_mode, 0);
            Body.Add(_search, 10);
            Body.Add(_hint, 8);
            // Spinner placeholder until LoadAsync replaces it with app rows.
            ShowLoadingRow();

            _debounce = new Timer { Interval = 200 };
            _debounce.Tick += delegate { _debounce.Stop(); Rebuild(); };
            // Stop then Start restarts the 200 ms countdown, so fast typing leads to one Rebuild
            // after the last keystroke.
            _search.Box.TextChanged += delegate { _debounce.Stop(); _debounce.Start(); };
        }

        /// <summary>
        /// Index 1 is the "Только выбранные" segment.
        /// </summary>
        bool Include { get { return _mode.SelectedIndex == 1; } }
        /// <summary>
        /// Resolved on every access, so counts, sorting and toggles always work on the set of the
        /// mode shown right now.
        /// </summary>
        HashSet<string> Selected { get { return Include ? _included : _excluded; } }

        public override void OnAppearing()
        {
            // Adds saved names to the existing sets; the mode becomes index 1 only for the exact
            // string "include", any other value maps to the exclusion mode.
            foreach (var p in S.Cm.ExcludedApps) _excluded.Add(p);
            foreach (var p in S.Cm.IncludedApps) _included.Add(p);
            _mode.SelectedIndex = S.Cm.AppFilterMode == "include" ? 1 : 0;
            UpdateHint();
            UpdateSave();
            // Loading runs once per page instance; later appearances reuse _apps.
            if (_apps == null) LoadAsync();
        }

        void UpdateHint()
        {
            // The text depends on both the mode and whether the tunnel is connected, because only
            // a connected tunnel applies changes immediately.
            if (Include)
                _hint.Text = S.Cm.State == TunnelState.Connected
                    ? "Через VPN пойдут только отмеченные, остальное — напрямую. Изменения применятся сразу."
                    : "Через VPN пойдут только отмеченные программы, остальное — напрямую.";
            else
                _hint.Text = S.Cm.State == TunnelState.Connected
                    ? "Отмеченные идут напрямую. Изменения применятся сразу, без отключения VPN."
                    : "Отмеченные работают напрямую, без VPN. Удобно для банков и госуслуг.";
        }

        void UpdateSave()
        {
            // With three programs checked the button reads "Сохранить · 3".
            _save.Text = Selected.Count == 0 ? "Сохранить" : "Сохранить · " + Selected.Count;
            // Disabled while loading, before any list exists, and while an apply is in progress.
            _save.Enabled = !_loading && _apps != null && !_save.Busy;
            _save.Invalidate();
        }

        void ShowLoadingRow()
        {
            ClearRows();
            var sp = new SpinnerView(36) { Height = 120 };
            _rows.Add(sp);
            Body.Add(sp, 48);
        }

        void ClearRows()
        {
            foreach (var c in _rows) Body.Remove(c);
            _rows.Clear();
        }

        async Task LoadAsync()
        {
            _loading = true;
            UpdateSave();

            List<InstalledApp> apps;
            // If listing the apps throws, the list becomes empty and Rebuild shows "Приложения не
            // найдены".
            try
            {
                // Listing and icon extraction stay off the UI thread; ConfigureAwait(true) resumes
                // on the UI thread so the sets and controls below are touched from that thread.
                apps = await Task.Run(delegate
                {
                    var a = InstalledAppsEnumerator.List();
                    // заодно достанем иконки exe, пока фоновый поток
                    foreach (var app in a)
                    {
                        // A failure for one executable only skips its icon, and that row later
                        // draws the fallback glyph.
                        try
                        {
                            // The Icon is disposed after being copied into a Bitmap kept in _icons
                            // keyed by process name; if two apps share a process name, the later
                            // bitmap replaces the earlier one.
                            using (var ico = Icon.ExtractAssociatedIcon(app.ExePath))
                            {
                                if (ico != null)
                                    lock (_icons) if (!_iconsReleased) _icons[app.ProcessName] = ico.ToBitmap();
                            }
                        }
                        catch { }
                    }
                    return a;
                }).ConfigureAwait(true);
            }
            catch { apps = new List<InstalledApp>(); }

            // The page may have been closed while the background work ran.
            if (IsDisposed) return;

            // из выбранных убираем то, чего больше нет на компьютере
            var installed = new HashSet<string>(apps.Select(a => a.ProcessName), StringComparer.OrdinalIgnoreCase);
            // Keeps saved selections in step with this machine; for example, a saved name whose
            // program is gone is dropped, so it is neither counted nor saved again.
            _excluded.RemoveWhere(p => !installed.Contains(p));
            _included.RemoveWhere(p => !installed.Contains(p));

            _apps = apps;
            _loading = false;
            Rebuild();
        }

        void Rebuild()
        {
            if (_apps == null || IsDisposed) return;

            Body.BeginUpdate();
            ClearRows();

            // The query is trimmed and lowercased, then matched as a substring of the lowercased
            // display or process name, so "tele" finds "Telegram". OrderByDescending on a bool
            // puts selected apps before unselected ones, and ThenBy sorts each part by display
            // name ignoring case.
            var q = (_search.Text ?? "").Trim().ToLowerInvariant();

            // Сначала сами выбранные, потом по алфавиту
            var filtered = _apps
                .Where(delegate (InstalledApp a)
                {
                    if (q.Length == 0) return true;
                    return (a.DisplayName ?? "").ToLowerInvariant().Contains(q) ||
                           (a.ProcessName ?? "").ToLowerInvariant().Contains(q);
                })
                .OrderByDescending(delegate (InstalledApp a) { return Selected.Contains(a.ProcessName); })
                .ThenBy(delegate (InstalledApp a) { return a.DisplayName; }, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            if (filtered.Count == 0)
            {
                // Distinguishes no apps at all from no match for the current query.
                var empty = new TextBlock(_apps.Count == 0 ? "Приложения не найдены" : "Ничего не нашли по запросу",
                                          F.M(14), BrandColors.Muted, 1.22f)
                {
                    Align = StringAlignment.Center,
                    Height = 80,
                };
                _rows.Add(empty);
                Body.Add(empty, 32);
            }
            else
            {
                // The first row gets 4 as its Body.Add value and every later row gets 6.
                bool first = true;
                foreach (var app in filtered)
                {
                    Image icon;
                    // Read under the lock as the _icons rule requires; a missing entry leaves icon
                    // null and the row draws its fallback.
                    lock (_icons) _icons.TryGetValue(app.ProcessName, out icon);

                    // The title falls back to the process name when UiData.Clean returns null; the
                    // subtitle is always the process name.
                    var row = new AppRow(UiData.Clean(app.DisplayName) ?? app.ProcessName, app.ProcessName, icon, Selected.Contains(app.ProcessName));
                    // The handler edits Selected as resolved at click time; that matches the row's
                    // mode because any mode switch rebuilds all rows.
                    row.Toggled += delegate
                    {
                        if (row.On) Selected.Add(app.ProcessName);
                        else Selected.Remove(app.ProcessName);
                        UpdateSave();
                    };
                    _rows.Add(row);
                    Body.Add(row, first ? 4 : 6);
                    first = false;
                }
            }

            Body.EndUpdate();
            // Refreshes the count and the enabled state after every rebuild, including the first
            // one after loading.
            UpdateSave();
        }

        async Task SaveAsync()
        {
            // Ignores clicks while an apply is running or before the apps have loaded.
            if (_save.Busy || _apps == null) return;

            // Выбор приложений работает только на TUN. Если компонента нет — честно
            // говорим, иначе пользователь выберет программу и не поймёт, почему она через VPN.
            if (Selected.Count > 0)
            {
                // These checks run only when something is selected; saving an empty selection
                // skips them and just clears the filter.
                if (!WindowsVpnEngine.TunAvailable())
                {
                    await Host.Dialog(Glyph.Apps, "Фильтр недоступен",
                        "В этой сборке нет компонента для работы с отдельными программами. " +
                        "Переустановите VPN Ducks с сайта.", "Понятно", null, BrandColors.Red);
                    return;
                }
                // If the engine is not a WindowsVpnEngine, the mode check is skipped and saving
                // goes on.
                var eng = S.Cm.Engine as WindowsVpnEngine;
                if (eng != null && eng.PreferredMode != "tun")
                {
                    var ok = await Host.Confirm(Glyph.Lan, "Включить «Все программы через VPN»?",
                        "Выбор отдельных программ работает только в этом режиме. Windows попросит права администратора.",
                        "Включить", "Отмена");
                    if (!ok) return;
                    // Switched only after the user confirms; Cancel returns before any setting is
                    // written.
                    eng.PreferredMode = "tun";
                }
            }

            // Only include mode with at least one selection writes an include list. Every other
            // case stores exclude mode, and include mode with nothing checked clears both lists,
            // which matches the "Все приложения снова через VPN" toast.
            if (Include && Selected.Count > 0)
            {
                S.Cm.SetAppFilterMode("include");
                S.Cm.SetIncludedApps(_included);
                S.Cm.SetExcludedApps(Enumerable.Empty<string>());
            }
            else
            {
                S.Cm.SetAppFilterMode("exclude");
                S.Cm.SetExcludedApps(Include ? Enumerable.Empty<string>() : _excluded);
                S.Cm.SetIncludedApps(Enumerable.Empty<string>());
            }

            // Busy is set after the settings are written and just before the live apply; on
            // failure it is cleared and the error is shown while the page stays open.
            _save.Busy = true;
            UpdateSave();
            try
            {
                await S.Cm.ApplyAppFilterLiveAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _save.Busy = false;
                UpdateSave();
                await Host.Dialog(Glyph.Apps, "Не удалось применить", UiData.Clean(ex.Message), "Понятно", null, BrandColors.Red);
                return;
            }

            string msg;
            // For example, include mode with two programs checked gives "Через VPN только: 2".
            if (Selected.Count == 0) msg = "Все приложения снова через VPN";
            else if (Include) msg = "Через VPN только: " + Selected.Count;
            else msg = "Мимо VPN: " + Selected.Count;

            Toast(msg);
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Bitmaps are disposed under the lock and _iconsReleased is set there, so a loader
                // still running cannot add new ones afterwards.
                _debounce.Dispose();
                lock (_icons)
                {
                    foreach (var kv in _icons) kv.Value.Dispose();
                    _icons.Clear();
                    _iconsReleased = true;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One selectable card: icon, title, process name and a checkbox. A click flips its own
        /// state and raises Toggled, and the page updates its set from On.
        /// </summary>
        sealed class AppRow : Surface
        {
            const int H = 56, Icon = 38, Radius = 16;
            readonly string _title, _sub;
            /// <summary>
            /// Not disposed by the row; the page's _icons dictionary holds the bitmap and disposes
            /// it in the page's Dispose.
            /// </summary>
            readonly Image _icon;
            bool _on, _hover;

            public event EventHandler Toggled;
            public bool On { get { return _on; } }

            public AppRow(string title, string sub, Image icon, bool on)
            {
                _title = title ?? "";
                _sub = sub ?? "";
                _icon = icon;
                _on = on;
                Height = H;
                Cursor = Cursors.Hand;
            }

            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // Toggles only on a left-button release inside the row, so pressing and then
                // dragging off the row does nothing.
                if (e.Button != MouseButtons.Left || !ClientRectangle.Contains(e.Location)) return;
                _on = !_on;
                Invalidate();
                if (Toggled != null) Toggled(this, EventArgs.Empty);
            }

            protected override void Draw(Graphics g)
            {
                // The fill path is inset half a pixel; the hover tint is drawn over the white fill
                // at alpha 6.
                using (var p = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), Radius))
                {
                    using (var bg = new SolidBrush(Color.White)) g.FillPath(bg, p);
                    if (_hover) using (var hv = new SolidBrush(Gfx.Alpha(BrandColors.Text, 6))) g.FillPath(hv, p);
                    // The border path is inset by half the pen width so the stroke stays inside
                    // the bounds; when on, the 1.5 px pen draws on a rect starting at 0.75 with
                    // size Width − 1.5.
                    var width = _on ? 1.5f : 1f;
                    using (var pp = Gfx.Round(new RectangleF(width / 2f, width / 2f, Width - width, Height - width), Radius))
                    using (var pen = new Pen(_on ? BrandColors.Orange : BrandColors.Line, width))
                        g.DrawPath(pen, pp);
                }

                float cy = Height / 2f;

                // A 38 px square at x = 12, centered vertically and clipped to a rounded rect of
                // radius 10; Save and Restore undo the clip and the interpolation change.
                var ir = new RectangleF(12, cy - Icon / 2f, Icon, Icon);
                using (var clip = Gfx.Round(ir, 10))
                {
                    var st = g.Save();
                    g.SetClip(clip);
                    if (_icon != null)
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(_icon, ir);
                    }
                    else
                    {
                        using (var fb = new SolidBrush(BrandColors.BlueSoft)) g.FillRectangle(fb, ir);
                        // The 24 px fallback glyph is offset by 7 on each side, since 7 + 24 + 7 =
                        // 38.
                        Glyphs.Draw(g, Glyph.Apps, new RectangleF(ir.X + 7, ir.Y + 7, 24, 24), BrandColors.Muted, 0);
                    }
                    g.Restore(st);
                }

                // Text starts at 12 + 38 + 12 = 62 and leaves 40 px for the checkbox plus a 4 px
                // right margin; a 300 px row gives 300 − 4 − 62 − 40 = 194 px of text width, and
                // never less than 20.
                float x = 12f + Icon + 12f;
                float sw = 40f;
                float tw = Math.Max(20f, Width - 4 - x - sw);
                var tf = F.S(15);
                var sf = F.M(11.5f);
                float th = Gfx.LineHeight(tf, 1.22f);
                float sh = Gfx.LineHeight(sf, 1.22f);
                // Title and subtitle are stacked as one block centered on cy.
                float ty = cy - (th + sh) / 2f;

                Gfx.Text(g, _title, tf, BrandColors.Text, new RectangleF(x, ty, tw, th), StringAlignment.Near, StringAlignment.Center, false);
                Gfx.Text(g, _sub, sf, BrandColors.Muted, new RectangleF(x, ty + th, tw, sh), StringAlignment.Near, StringAlignment.Center, false);

                // A 40×40 checkbox at the right edge, 4 px in, centered vertically.
                Gfx.Checkbox(g, new RectangleF(Width - 4 - sw, cy - 20, sw, 40), _on);
            }
        }
    }
}
