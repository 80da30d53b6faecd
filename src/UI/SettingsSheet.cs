using System.Drawing;
using System.Windows.Forms;
using TordaNia.Core;
using TordaNia.Core.Vpn;

namespace TordaNia.UI
{
    /// <summary>Настройки: переключатели подключения и переходы к аккаунту, приложениям и выходу.</summary>
    internal sealed class SettingsSheet : SheetView
    {
        readonly HomeView _home;

        public SettingsSheet(HomeView home) : base("Настройки", null, 28)
        {
            _home = home;
            ConnectionManager cm = S.Cm;
            var engine = cm.Engine as WindowsVpnEngine;
            // The switch starts on only when the engine is a WindowsVpnEngine whose PreferredMode
            // is "tun"; any other engine shows the proxy hint with the switch off.
            bool tunOn = engine != null && engine.PreferredMode == "tun";

            Body.Inner = new Padding(12, 0, 12, 16);

            // Переключатели действуют сразу, лист остаётся открытым.
            var toggles = new CardGroup { Inner = new Padding(0, 4, 0, 4), DividerIndent = 54, DividerEndIndent = 16 };
            var kill = Toggle(Glyph.Shield, "Kill switch", "Без VPN интернет блокируется", cm.KillSwitch);
            // The value is written to the manager on every flip, so closing the sheet needs no
            // save step.
            kill.Toggled += delegate { cm.KillSwitch = kill.On; };
            toggles.Add(kill);

            var auto = Toggle(Glyph.Bolt, "Автоподключение", "Подключаться при запуске", cm.AutoConnect);
            auto.Toggled += delegate { cm.AutoConnect = auto.On; };
            toggles.Add(auto);

            var allApps = Toggle(Glyph.Lan, "Все программы через VPN", ModeHint(tunOn), tunOn);
            allApps.Toggled += async delegate
            {
                // These are the same two strings the constructor compares with to set tunOn. The
                // subtitle is updated before the live switch is awaited, so the row shows the new
                // mode while it is being applied.
                engine.PreferredMode = allApps.On ? "tun" : "proxy";
                allApps.Subtitle = ModeHint(allApps.On);
                allApps.Invalidate();
                await cm.ApplyModeLiveAsync().ConfigureAwait(true);
            };
            toggles.Add(allApps);

            var startup = Toggle(Glyph.Power, "Запускать при входе в Windows", "Свёрнуто в трей", Autostart.IsEnabled);
            startup.Toggled += delegate
            {
                try { Autostart.SetEnabled(startup.On, Application.ExecutablePath); }
                catch
                {
                    // Put the switch back so it shows the autostart state still in force, not the
                    // one that just failed to be written.
                    startup.On = !startup.On;
                    startup.Invalidate();
                    Toast("Не удалось изменить автозапуск");
                }
            };
            toggles.Add(startup);
            Body.Add(toggles, 0);

            // Переходы закрывают лист; HomeView передаёт результат в ApplyChoice.
            var actions = new CardGroup { Inner = new Padding(0, 4, 0, 4), DividerIndent = 54, DividerEndIndent = 16 };
            // Each choice string must match a case in ApplyChoice; a string that matches none
            // closes the sheet and does nothing else.
            actions.Add(Action(Glyph.Person, "Аккаунт", "Подписка и устройства", "account"));
            actions.Add(Action(Glyph.Apps, "Приложения", "Что идёт мимо VPN", "apps"));
            actions.Add(Action(Glyph.Refresh, "Обновить серверы", "Загрузить список заново", "refresh"));
            var logout = Action(Glyph.Logout, "Выйти", null, "logout");
            logout.TitleColor = BrandColors.Red;
            logout.IconColor = BrandColors.Red;
            actions.Add(logout);
            Body.Add(actions, 12);
        }

        static string ModeHint(bool on)
        {
            return on ? "Весь трафик через TUN" : "Сейчас системный прокси";
        }

        // A 32 px lead and a 14 px title keep «Запускать при входе в Windows» clear of the switch.
        static Tile Row(Glyph glyph, string title, string sub, Trail trail)
        {
            return new Tile
            {
                Lead = Lead.Square, LeadSize = 32, LeadGap = 10, Icon = glyph, TitleFont = F.S(14),
                Title = title, Subtitle = sub, Trail = trail,
            };
        }

        static Tile Toggle(Glyph glyph, string title, string sub, bool on)
        {
            Tile t = Row(glyph, title, sub, Trail.Switch);
            t.On = on;
            return t.Fit();
        }

        Tile Action(Glyph glyph, string title, string sub, string choice)
        {
            // This is an instance method, unlike Toggle, because the Tap handler closes this
            // sheet.
            Tile t = Row(glyph, title, sub, Trail.Chevron).Fit();
            t.Tap += delegate { Close(choice); };
            return t;
        }

        /// <summary>Выполнить выбранный в листе переход (null — лист просто закрыли).</summary>
        public async void ApplyChoice(string choice)
        {
            // A null choice (sheet closed without a tap) and any unknown string fall through with
            // no action.
            switch (choice)
            {
                case "account": _home.OpenAccount(); break;
                case "apps": _home.OpenApps(); break;
                case "refresh": await _home.ForceRefreshServersAsync().ConfigureAwait(true); break;
                case "logout": await _home.LogoutAsync().ConfigureAwait(true); break;
            }
        }
    }
}
