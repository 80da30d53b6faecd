using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TordaNia.Core.Api;
using TordaNia.Core.Storage;

namespace TordaNia.Core.Auth
{
    /// <summary>Начатый вход через Telegram: ссылка на бота, state для опроса, данные окна обхода (или null).</summary>
    internal sealed class TelegramStart
    {
        public string BotUrl { get; set; }
        public string State { get; set; }
        public Dictionary<string, object> Assist { get; set; }
    }

    /// <summary>Начатый вход по QR: PNG кода в base64 и state для опроса.</summary>
    internal sealed class QrStart
    {
        public string QrPngBase64 { get; set; }
        public string State { get; set; }
    }

    /// <summary>Вход и выход: email, регистрация, Telegram, QR. Токен кладётся в SessionStore.</summary>
    internal sealed class AuthService
    {
        /// <summary>Код друга, сохранённый до регистрации; подставляется в форму регистрации.</summary>
        public const string KPendingReferral = "pending_referral_code";

        private readonly MobileApi _api;
        private readonly SessionStore _session;
        private readonly KvStore _store;

        public AuthService(MobileApi api, SessionStore session, KvStore store)
        {
            _api = api;
            _session = session;
            _store = store;
        }

        public bool HasSession { get { return _session.HasSession; } }

        /// <summary>Последний вход выдал бесплатный пробный доступ.</summary>
        public bool LastTrialGranted { get; private set; }

        public string PendingReferralCode { get { return _store.Get(KPendingReferral, null); } }

        public async Task LoginEmailAsync(string email, string password)
        {
            Accept(await _api.LoginAsync(email, password).ConfigureAwait(false), true);
        }

        /// <summary>Регистрация; true — указанный ключ подписки привязан к новому аккаунту.</summary>
        public async Task<bool> RegisterAsync(string email, string password, string key, string referral)
        {
            var answer = await _api.RegisterAsync(email, password, NullIfBlank(key), NullIfBlank(referral)).ConfigureAwait(false);
            Accept(answer, true);
            _store.Set(KPendingReferral, null);
            return Bool(answer, "linked");
        }

        public async Task<TelegramStart> StartTelegramAsync()
        {
            var answer = await _api.TelegramStartAsync().ConfigureAwait(false);
            return new TelegramStart
            {
                BotUrl = Str(answer, "bot_url"),
                State = Str(answer, "state"),
                Assist = TelegramAuthAssistVpn.ParseAssist(answer),
            };
        }

        /// <summary>true — бот подтвердил вход и сессия сохранена; false — ещё ждём.</summary>
        public async Task<bool> PollTelegramAsync(string state)
        {
            return Accept(await _api.TelegramPollAsync(state).ConfigureAwait(false), false);
        }

        public async Task<QrStart> StartQrAsync()
        {
            var answer = await _api.QrStartAsync().ConfigureAwait(false);
            return new QrStart { QrPngBase64 = Str(answer, "qr_png_base64"), State = Str(answer, "state") };
        }

        public async Task<bool> PollQrAsync(string state)
        {
            return Accept(await _api.QrPollAsync(state).ConfigureAwait(false), false);
        }

        /// <summary>Забыть сессию на этом компьютере (сервер уже не принимает токен).</summary>
        public void ClearLocal()
        {
            _session.Clear();
            LastTrialGranted = false;
        }

        /// <summary>Выход на сервере; локальная сессия забывается в любом случае.</summary>
        public async Task LogoutAsync()
        {
            try { await _api.LogoutAsync().ConfigureAwait(false); }
            finally { ClearLocal(); }
        }

        /// <summary>Сохранить токен из ответа. required — ответ без токена считается ошибкой.</summary>
        private bool Accept(Dictionary<string, object> answer, bool required)
        {
            string token = Str(answer, "token");
            if (string.IsNullOrWhiteSpace(token))
            {
                if (required) throw new Exception("Сервер не вернул сессию. Попробуйте ещё раз.");
                return false;
            }
            _session.Token = token;
            LastTrialGranted = Bool(answer, "trial_granted");
            return true;
        }

        private static string NullIfBlank(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static string Str(Dictionary<string, object> map, string key)
        {
            object v;
            return map != null && map.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        private static bool Bool(Dictionary<string, object> map, string key)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v);
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
