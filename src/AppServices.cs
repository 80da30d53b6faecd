/*
 * Creates the app's shared services once, in Create, and wires them together. One KvStore on
 * settings.json backs the session, auth, VPN engine and config sync. One MobileApi instance sends
 * every request and reads the session token from the same SessionStore that AuthService writes, so
 * a fresh login applies to the next request. The ConnectionManager is built last because its
 * callbacks capture the API, the engine and the manager itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using TordaNia.Core;
using TordaNia.Core.Api;
using TordaNia.Core.Auth;
using TordaNia.Core.Storage;
using TordaNia.Core.Update;
using TordaNia.Core.Vpn;
using TordaNia.UI;

namespace TordaNia
{
    /// <summary>Службы приложения: создаются один раз и раздаются экранам как S.</summary>
    internal sealed class AppServices
    {
        public MobileApi Api { get; private set; }
        public AuthService Auth { get; private set; }
        public ConnectionManager Cm { get; private set; }
        public TelegramAuthAssistVpn Assist { get; private set; }
        public KvStore Store { get; private set; }
        public ClientConfigSync ConfigSync { get; private set; }
        public AppUpdateService Updates { get; private set; }
        public WindowsVpnEngine Engine { get; private set; }

        /// <summary>Собрать службы; настройки лежат в settings.json рабочей папки.</summary>
        public static AppServices Create(string workDir = null)
        {
            var s = new AppServices();
            // A null workDir falls back to AppPaths.WorkDir, whose getter also creates the folder,
            // so the settings file always has an existing directory.
            s.Store = new KvStore(Path.Combine(workDir ?? AppPaths.WorkDir, "settings.json"));
            // A single SessionStore is shared by MobileApi, which reads the token for headers, and
            // AuthService, which writes it.
            var session = new SessionStore(s.Store);
            s.Api = new MobileApi(session);
            s.Auth = new AuthService(s.Api, session, s.Store);
            s.Engine = new WindowsVpnEngine(s.Store);
            s.Assist = new TelegramAuthAssistVpn(s.Engine);
            s.ConfigSync = new ClientConfigSync(s.Api, s.Store);
            s.Updates = new AppUpdateService(s.Api);

            MobileApi api = s.Api;
            // The subscription lambda reads s.Cm when it runs, not when it is created. The last
            // argument passes the API host names from MobileApi.Hosts.
            s.Cm = new ConnectionManager(
                s.Engine,
                s.Store,
                () => SubscriptionFetch.LoadAsync(api, s.Engine, s.Cm, s.Store),
                () => Task.FromResult(NetworkInterface.GetIsNetworkAvailable()),
                async cm =>
                {
                    // prefer_lte counts only when it is a JSON boolean true, so a string "true"
                    // reads as false. A network_hint that is not a string becomes null.
                    Dictionary<string, object> r = await api.RankingAsync(cm.NetworkId).ConfigureAwait(false);
                    cm.SetRanking(UiData.Strings(r, "recommended_hosts"), UiData.Strings(r, "youtube_no_ads_hosts"),
                        r.TryGetValue("prefer_lte", out object lte) && lte is bool b && b,
                        r.TryGetValue("network_hint", out object hint) ? hint as string : null);
                },
                api.Hosts);
            // Телеметрия — «выстрелил и забыл»: ошибки отправки не мешают подключению.
            s.Cm.OnTelemetry = evt => { api.TelemetryAsync(evt).ContinueWith(t => { var _ = t.Exception; }); };
            return s;
        }
    }
}
