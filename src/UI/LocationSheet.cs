/*
 * Sheet listing connection targets: an "Авто" tile, a YouTube tile when that option is on, then
 * one tile per server group, where tapping a tile closes the sheet with its key. Opening the sheet
 * starts a group ping, whose results are kept in _pings and shown by RefreshTiles, which only
 * updates labels, while Rebuild recreates every tile. The header button reloads servers, rebuilds
 * and pings again, and _pinging stops overlapping pings and drives the "Проверяем…" label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core.Vpn;

namespace TordaNia.UI
{
    /// <summary>Выбор локации: «Авто», YouTube без рекламы и группы серверов. Здесь же пинг.</summary>
    internal sealed class LocationSheet : SheetView
    {
        readonly ConnectionManager _cm;
        readonly RoundIconButton _refresh;
        /// <summary>
        /// True while PingAsync runs; it blocks a second ping or refresh and makes tiles without a
        /// fresh result show "Проверяем…".
        /// </summary>
        bool _pinging;

        readonly Dictionary<string, Tile> _tiles = new Dictionary<string, Tile>();
        /// <summary>
        /// Latest ping results by group key; replaced only when a new list arrives and emptied on
        /// refresh.
        /// </summary>
        readonly Dictionary<string, GroupPingResult> _pings = new Dictionary<string, GroupPingResult>();

        /// <summary>
        /// The header button comes from a static method because base-constructor arguments cannot
        /// use instance members.
        /// </summary>
        public LocationSheet(ConnectionManager cm) : base("Локация", MakeRefresh(), 28)
        {
            _cm = cm;
            _refresh = (RoundIconButton)HeaderAction;
            _refresh.GlyphColor = BrandColors.Blue;
            _refresh.Tap += async delegate { await RefreshAllAsync(); };

            Body.Inner = new Padding(16, 0, 16, 16);
            Body.Gap = 8;
            Rebuild();
        }

        static RoundIconButton MakeRefresh()
        {
            return new RoundIconButton(Glyph.Refresh, 48, true);
        }

        protected override void OnOpened()
        {
            PingAsync();
        }

        /// <summary>Обновить только метки и спиннер, без пересборки списка.</summary>
        public void RefreshTiles()
        {
            if (IsDisposed) return;
            // Selection follows the manager's current key, so labels and radios stay correct after
            // the list is rebuilt.
            var sel = _cm.SelectedGroupKey;

            foreach (var kv in _tiles)
            {
                var t = kv.Value;
                t.Selected = kv.Key == sel;
                // The two auto tiles get fixed subtitles and never show a ping; every other key
                // goes through ApplyPing.
                if (kv.Key == ConnectionManager.AutoGroupKey)
                {
                    t.Subtitle = "Быстрый рабочий сервер";
                    t.SubColor = null;
                }
                else if (kv.Key == ConnectionManager.AutoYoutubeGroupKey)
                {
                    t.Subtitle = _cm.HasYoutubeNoAdsHosts
                        ? "Сначала серверы без рекламы"
                        : "Список ещё обновляется — попробуем сами";
                    t.SubColor = null;
                }
                else ApplyPing(t, kv.Key);
                t.Fit();
                t.Invalidate();
            }
            FitHeight();
        }

        void ApplyPing(Tile t, string key)
        {
            // The subtitle source comes from a fixed order: a fresh result that has a delay, then
            // "Проверяем…" during a ping, then the cached value, then the original subtitle; a
            // fresh result with a null delay and a cached 120 shows "120 мс".
            GroupPingResult ping;
            _pings.TryGetValue(key, out ping);
            int? cached = _cm.GetCachedGroupPing(key);

            if (ping != null && ping.DelayMs != null)
            {
                t.Subtitle = ping.DelayMs.Value + " мс";
                t.SubColor = Gfx.PingColor(ping.DelayMs.Value);
                return;
            }
            if (_pinging)
            {
                t.Subtitle = "Проверяем…";
                t.SubColor = null;
                return;
            }
            if (cached != null)
            {
                t.Subtitle = cached.Value + " мс";
                t.SubColor = Gfx.PingColor(cached.Value);
                return;
            }
            // Tag holds the subtitle given to AddTile, which is empty for server groups.
            t.Subtitle = t.Tag as string;
            t.SubColor = null;
        }

        void Rebuild()
        {
            Body.BeginUpdate();
            Body.Clear();
            _tiles.Clear();

            AddTile(ConnectionManager.AutoGroupKey, "Авто", "Быстрый рабочий сервер", null, Glyph.Bolt, true);
            if (_cm.YoutubeNoAdsEnabled)
                AddTile(ConnectionManager.AutoYoutubeGroupKey, "YouTube без рекламы",
                    _cm.HasYoutubeNoAdsHosts ? "Сначала серверы без рекламы" : "Список ещё обновляется — попробуем сами",
                    null, Glyph.PlayCircle, true);

            if (_cm.Groups.Count > 0)
                Body.Add(new CapsLabel("СЕРВЕРЫ"), 16);

            foreach (var g in _cm.Groups)
            {
                string code, name;
                // The title is split into a flag code and a display name.
                UiData.Country(g.Title, out code, out name);
                AddTile(g.Key, name, "", code, Glyph.Globe, false);
            }
            Body.EndUpdate();
            RefreshTiles();
        }

        void AddTile(string key, string title, string sub, string code, Glyph glyph, bool accent)
        {
            var t = new Tile
            {
                Card = true,
                Title = title, Subtitle = sub, Flag = code,
                Icon = glyph, Highlight = accent || key == _cm.SelectedGroupKey,
                Lead = Lead.Flag, Trail = Trail.Radio,
                Tag = sub,
                Selected = key == _cm.SelectedGroupKey,
            };
            t.Fit();
            // The closure captures this tile's key, so the sheet closes with it.
            t.Tap += delegate { Close(key); };
            _tiles[key] = t;
            Body.Add(t, 8);
        }

        async Task PingAsync()
        {
            // With no groups there is nothing to ping, and the spinner is left unchanged.
            if (_pinging || _cm.Groups.Count == 0) return;
            _pinging = true;
            _refresh.Spinning = true;
            RefreshTiles();
            try
            {
                var list = await _cm.PingGroupsAsync(6).ConfigureAwait(true);
                // Old results are cleared only after a new list arrives; if the ping throws, the
                // previous results stay.
                _pings.Clear();
                if (list == null) list = new List<GroupPingResult>();
                foreach (var r in list) _pings[r.Key] = r;
            }
            catch { }
            finally
            {
                // Reset even after disposal; controls are touched only while the sheet still
                // exists.
                _pinging = false;
                if (!IsDisposed)
                {
                    _refresh.Spinning = false;
                    RefreshTiles();
                }
            }
        }

        async Task RefreshAllAsync()
        {
            if (_pinging) return;
            _refresh.Spinning = true;
            // Server refresh errors are swallowed and the tiles are rebuilt from whatever groups
            // exist.
            try { await _cm.RefreshServersAsync().ConfigureAwait(true); } catch { }
            if (IsDisposed) return;
            _pings.Clear();
            Rebuild();
            await PingAsync().ConfigureAwait(true);
            // PingAsync stops the spinner itself when it runs; this covers its early return when
            // there are no groups.
            if (!IsDisposed && !_pinging) _refresh.Spinning = false;
        }
    }
}
