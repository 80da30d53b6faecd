/*
 * Keeps server-sent client settings in the local store and reads them back with defaults and lower
 * bounds. SyncAsync fetches the config and writes the refresh and poll intervals and the YouTube
 * flag. It raises FeaturesChanged only when that flag flips, and returns true when the server
 * epoch is above the stored one. The getters read the store on each call, so values a sync writes
 * are seen at once. IsSubscriptionRefreshDue and MarkSubscriptionRefreshed share the last-refresh
 * timestamp key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TordaNia.Core.Api;

namespace TordaNia.Core
{
    /// <summary>Настройки из /client_config: epoch ротации, интервалы, фичи. Требует локальный сохран (KvStore).</summary>
    internal sealed class ClientConfigSync
    {
        /// <summary>
        /// These are local store keys, separate from the response keys that SyncAsync reads from
        /// the server dictionary.
        /// </summary>
        private const string KEpoch = "client_force_refresh_epoch";
        private const string KSubRefresh = "client_subscription_refresh_seconds";
        private const string KPoll = "client_config_poll_seconds";
        private const string KLastSubRefresh = "client_last_sub_refresh_ms";
        private const string KYoutube = "client_feature_youtube_no_ads";

        private readonly MobileApi _api;
        private readonly KvStore _store;

        public ClientConfigSync(MobileApi api, KvStore store)
        {
            _api = api;
            _store = store;
        }

        /// <summary>Срабатывает после синка, если флаг фичи поменялся.</summary>
        public event Action FeaturesChanged;

        /// <summary>
        /// Seconds between subscription refreshes. The default is 3600 when the value is missing or
        /// not an integer, and it is raised to at least 60, so a stored 10 gives 60.
        /// </summary>
        public int SubscriptionRefreshSeconds
        {
            get
            {
                int v;
                if (!int.TryParse(_store.Get(KSubRefresh, "3600"), out v)) v = 3600;
                return Math.Max(60, v);
            }
        }

        /// <summary>
        /// The poll interval defaults to 300 when missing or unparsable and is clamped up to at
        /// least 30.
        /// </summary>
        public int ConfigPollSeconds
        {
            get
            {
                int v;
                if (!int.TryParse(_store.Get(KPoll, "300"), out v)) v = 300;
                return Math.Max(30, v);
            }
        }

        /// <summary>
        /// Only the exact stored string "1" counts as on; SyncAsync writes only "1" or "0".
        /// </summary>
        public bool YoutubeNoAdsEnabled =>
            (_store.Get(KYoutube, "0") ?? "0") == "1";

        /// <summary>
        /// Due once the interval has passed since the stored Unix-millisecond stamp. A missing or
        /// unparsable stamp leaves last at 0, so it is due at once. With the 3600 default, a stamp
        /// 3,599,000 ms old is not due and one 3,600,000 ms old is.
        /// </summary>
        public bool IsSubscriptionRefreshDue()
        {
            long.TryParse(_store.Get(KLastSubRefresh, "0"), out var last);
            var interval = SubscriptionRefreshSeconds * 1000L;
            return NowMs() - last >= interval;
        }

        public void MarkSubscriptionRefreshed()
        {
            _store.Set(KLastSubRefresh, NowMs().ToString());
        }

        public async Task<bool> SyncAsync()
        {
            var cfg = await _api.ClientConfigAsync().ConfigureAwait(false);

            // Values are stored as their string form without checking; the getters parse and clamp
            // them when read.
            if (cfg.TryGetValue("subscription_refresh_seconds", out var subObj))
                _store.Set(KSubRefresh, Convert.ToString(subObj));

            if (cfg.TryGetValue("config_poll_seconds", out var pollObj))
                _store.Set(KPoll, Convert.ToString(pollObj));

            // The previous flag is read before the store is overwritten, so a change can be
            // detected.
            var prevYoutubeOn = YoutubeNoAdsEnabled;
            var youtubeOn = false;
            // A missing "features" entry, or one that isn't a dictionary, turns the feature off,
            // and "0" is stored.
            if (cfg.TryGetValue("features", out var featObj) && featObj is Dictionary<string, object> features)
            {
                youtubeOn = FeatureBool(features, "youtube_no_ads");
            }

            _store.Set(KYoutube, youtubeOn ? "1" : "0");
            if (youtubeOn != prevYoutubeOn)
                FeaturesChanged?.Invoke();

            // A missing or unparsable server epoch stays 0, which never exceeds a non-negative
            // local value, so no refresh is forced.
            var epoch = 0;
            if (cfg.TryGetValue("force_refresh_epoch", out var epObj))
                int.TryParse(Convert.ToString(epObj), out epoch);

            var localEpoch = 0;
            int.TryParse(_store.Get(KEpoch, "0"), out localEpoch);

            // Only a strictly larger epoch returns true. Storing it and stamping the refresh time
            // stop the same epoch from firing again: server 5 over local 4 returns true once, then
            // false.
            if (epoch > localEpoch)
            {
                _store.Set(KEpoch, epoch.ToString());
                MarkSubscriptionRefreshed();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a bool, a nonzero int or long, or text that trims and lowercases to "1", "true"
        /// or "yes"; everything else, including null or a missing key, is off.
        /// </summary>
        private static bool FeatureBool(Dictionary<string, object> map, string key)
        {
            if (map == null || !map.TryGetValue(key, out var o) || o == null)
                return false;
            if (o is bool b) return b;
            if (o is int i) return i != 0;
            if (o is long l) return l != 0;
            var s = Convert.ToString(o)?.Trim().ToLowerInvariant();
            return s == "1" || s == "true" || s == "yes";
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, the format stored under the last-refresh key.
        /// </summary>
        private static long NowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
