/*
 * Wraps the app's JSON HTTP API. Public methods name an endpoint and build a body. GetAsync and
 * PostAsync pass it to JsonAsync, which serializes it, calls SendAsync and parses the reply as a
 * JSON object. SendAsync tries the base URLs in turn, starting from the last one that answered,
 * and adds the User-Agent, Accept, bearer token and device headers to each attempt. Only transport
 * failures move on to the next address; any HTTP answer ends the loop, and a non-2xx status
 * becomes an ApiException carrying the server's text. The subscription body is returned raw and
 * can go through a local proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TordaNia.Core.Storage;

namespace TordaNia.Core.Api
{
    /// <summary>
    /// JSON API приложения (пути — shared/API.md). Каждый запрос несёт токен сессии, User-Agent и
    /// заголовки устройства. Прямое соединение, мимо системного прокси (он может указывать на
    /// наше же ядро). При сбое соединения — следующий адрес API.
    /// </summary>
    internal sealed class MobileApi
    {
        /// <summary>
        /// The limit applies to each address separately, so with three addresses that all time out
        /// a call can wait about 60 seconds before it fails.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

        private readonly SessionStore _session;
        private readonly string[] _baseUrls;
        private readonly HttpClient _http;
        /// <summary>
        /// Lifting MaxJsonLength keeps large subscription or config answers from being rejected by
        /// the serializer's default length limit.
        /// </summary>
        private readonly JavaScriptSerializer _ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // Адрес, который ответил последним: с него начинаем следующий запрос.
        private int _current;

        public MobileApi(SessionStore session, string[] baseUrls = null)
        {
            _session = session;
            // An empty override array falls back to the configured list. Trailing slashes are
            // stripped so that paths beginning with "/" join without a double slash.
            _baseUrls = (baseUrls != null && baseUrls.Length > 0 ? baseUrls : AppConfig.ApiBaseUrls())
                .Select(u => u.Trim().TrimEnd('/')).ToArray();
            // This client is reused for every JSON call. Only FetchSubscriptionBodyAsync with a
            // proxy builds a separate one.
            _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = RequestTimeout };
        }

        /// <summary>Имена хостов API (идут мимо тоннеля).</summary>
        public IEnumerable<string> Hosts
        {
            get
            {
                // The list is rebuilt on each access. Entries that are not absolute URIs are
                // skipped, and two addresses on the same host with different ports give one name.
                var hosts = new List<string>();
                foreach (string u in _baseUrls)
                {
                    Uri uri;
                    if (Uri.TryCreate(u, UriKind.Absolute, out uri) && !hosts.Contains(uri.Host)) hosts.Add(uri.Host);
                }
                return hosts;
            }
        }

        // ── Вход ────────────────────────────────────────────────────────

        public Task<Dictionary<string, object>> LoginAsync(string email, string password)
        {
            return PostAsync("/auth/login", new Dictionary<string, object> { { "email", email }, { "password", password } });
        }

        public Task<Dictionary<string, object>> RegisterAsync(string email, string password, string cabinetKey, string referralCode)
        {
            // A blank key or referral arrives here as null from AuthService and is serialized as a
            // JSON null.
            return PostAsync("/auth/register", new Dictionary<string, object>
            {
                { "email", email }, { "password", password }, { "cabinet_key", cabinetKey }, { "referral_code", referralCode },
            });
        }

        public Task<Dictionary<string, object>> TelegramStartAsync() { return PostAsync("/auth/telegram/start"); }

        /// <summary>202 (без токена) — бот ещё не подтвердил.</summary>
        public Task<Dictionary<string, object>> TelegramPollAsync(string state)
        {
            // A null state is sent as an empty parameter instead of throwing.
            return GetAsync("/auth/telegram/poll?state=" + Uri.EscapeDataString(state ?? ""));
        }

        public Task<Dictionary<string, object>> QrStartAsync() { return PostAsync("/auth/qr/start"); }

        public Task<Dictionary<string, object>> QrPollAsync(string state)
        {
            return GetAsync("/auth/qr/poll?state=" + Uri.EscapeDataString(state ?? ""));
        }

        public Task<Dictionary<string, object>> LogoutAsync() { return PostAsync("/auth/logout"); }

        // ── Аккаунт ─────────────────────────────────────────────────────

        public Task<Dictionary<string, object>> FetchMeAsync() { return GetAsync("/me"); }

        public Task<Dictionary<string, object>> FetchDevicesAsync() { return GetAsync("/devices"); }

        /// <summary>Заблокировать устройство (освобождает слот).</summary>
        public Task<Dictionary<string, object>> BlockDeviceAsync(int id) { return PostAsync("/devices/" + id + "/block"); }

        /// <summary>
        /// The id is an int, so it goes into the path without escaping.
        /// </summary>
        public Task<Dictionary<string, object>> UnblockDeviceAsync(int id) { return PostAsync("/devices/" + id + "/unblock"); }

        public Task<Dictionary<string, object>> ResetDevicesAsync() { return PostAsync("/devices/reset"); }

        public Task<Dictionary<string, object>> FetchReferralAsync() { return GetAsync("/referral"); }

        public Task<Dictionary<string, object>> FetchTariffsAsync() { return GetAsync("/tariffs"); }

        public Task<Dictionary<string, object>> CheckoutAsync(string routeKey, string plane, string method)
        {
            return PostAsync("/checkout", new Dictionary<string, object>
            {
                { "route_key", routeKey }, { "plane", plane }, { "method", method },
            });
        }

        public Task<Dictionary<string, object>> NotificationsInboxAsync() { return GetAsync("/notifications"); }

        public Task<Dictionary<string, object>> NotificationsUnreadAsync() { return GetAsync("/notifications/unread"); }

        public Task<Dictionary<string, object>> MarkNotificationReadAsync(int id) { return PostAsync("/notifications/" + id + "/read"); }

        public Task<Dictionary<string, object>> MarkAllNotificationsReadAsync() { return PostAsync("/notifications/read_all"); }

        // ── Приложение и VPN ────────────────────────────────────────────

        public Task<Dictionary<string, object>> ClientConfigAsync() { return GetAsync("/client_config"); }

        public Task<Dictionary<string, object>> AppUpdateAsync() { return GetAsync("/app_update"); }

        public Task<Dictionary<string, object>> RankingAsync(string network)
        {
            // A null network is sent as "network=".
            return GetAsync("/vpn/ranking?network=" + Uri.EscapeDataString(network ?? ""));
        }

        public Task TelemetryAsync(Dictionary<string, object> ev)
        {
            // The event is wrapped under an "event" key. The parsed answer is discarded because
            // the method returns the plain Task.
            return PostAsync("/telemetry", new Dictionary<string, object> { { "event", ev } });
        }

        /// <summary>
        /// Тело подписки (JSON-массив конфигов) как есть. proxy — "http://127.0.0.1:port" локального
        /// ядра, через которое идти; null — напрямую.
        /// </summary>
        public async Task<string> FetchSubscriptionBodyAsync(string proxy)
        {
            // With no proxy, the shared client is used and bypasses any system proxy.
            if (proxy == null) return await SendAsync(HttpMethod.Get, "/subscription", null, _http).ConfigureAwait(false);
            // The second WebProxy argument is false, so even local addresses go through the given
            // proxy. This client is disposed after the call but still uses the same address
            // rotation.
            var handler = new HttpClientHandler { Proxy = new WebProxy(proxy, false), UseProxy = true };
            using (var client = new HttpClient(handler) { Timeout = RequestTimeout })
                return await SendAsync(HttpMethod.Get, "/subscription", null, client).ConfigureAwait(false);
        }

        // ── Транспорт ───────────────────────────────────────────────────

        private Task<Dictionary<string, object>> GetAsync(string path)
        {
            return JsonAsync(HttpMethod.Get, path, null);
        }

        private Task<Dictionary<string, object>> PostAsync(string path, Dictionary<string, object> body = null)
        {
            // A POST always has a body; a null body is sent as "{}".
            return JsonAsync(HttpMethod.Post, path, body ?? new Dictionary<string, object>());
        }

        private async Task<Dictionary<string, object>> JsonAsync(HttpMethod method, string path, Dictionary<string, object> body)
        {
            string text = await SendAsync(method, path, body == null ? null : _ser.Serialize(body), _http).ConfigureAwait(false);
            // An empty or whitespace body counts as success with an empty map, so callers read
            // missing keys instead of failing.
            if (string.IsNullOrWhiteSpace(text)) return new Dictionary<string, object>();
            object parsed;
            try { parsed = _ser.DeserializeObject(text); }
            catch { throw new ApiException(200, "Некорректный ответ сервера"); }
            var map = parsed as Dictionary<string, object>;
            // JSON that parses but is not an object, such as an array, is rejected with the same
            // status 200 error as unparsable text.
            if (map == null) throw new ApiException(200, "Некорректный ответ сервера");
            return map;
        }

        /// <summary>Тело ответа 2xx; иначе ApiException. Сбой соединения — пробуем следующий адрес.</summary>
        private async Task<string> SendAsync(HttpMethod method, string path, string json, HttpClient client)
        {
            int start = _current;
            Exception last = null;
            for (int i = 0; i < _baseUrls.Length; i++)
            {
                // With three addresses and _current = 2, the attempts go to indexes 2, 0, 1.
                int index = (start + i) % _baseUrls.Length;
                // A new message is built on each attempt because HttpClient refuses to send the
                // same request message twice.
                using (var request = new HttpRequestMessage(method, _baseUrls[index] + path))
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", AppConfig.ClientUserAgent);
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    // The token is read per attempt, and an empty token sends no Authorization
                    // header.
                    string token = _session == null ? null : _session.Token;
                    if (!string.IsNullOrEmpty(token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    foreach (var h in DeviceIdentity.SubscriptionHeaders())
                        request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    HttpResponseMessage response;
                    try { response = await client.SendAsync(request).ConfigureAwait(false); }
                    catch (Exception ex) when (IsTransport(ex)) { last = ex; continue; }
                    using (response)
                    {
                        // The body is read before the status check so an error reply's text can
                        // feed ServerMessage.
                        string text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Any HTTP answer, even a 500, marks this address as current, because the
                        // server was reachable.
                        _current = index;
                        int code = (int)response.StatusCode;
                        if (code < 200 || code > 299) throw new ApiException(code, ServerMessage(text));
                        return text;
                    }
                }
            }
            // last stays null only when the address list is empty.
            throw last ?? new HttpRequestException("Адрес API не задан");
        }

        /// <summary>
        /// Returns the first non-blank string among message, error and detail. Non-JSON text, a
        /// non-object or non-string values give null, and ApiException then falls back to its
        /// generic text.
        /// </summary>
        private string ServerMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                var map = _ser.DeserializeObject(text) as Dictionary<string, object>;
                if (map == null) return null;
                foreach (string key in new[] { "message", "error", "detail" })
                {
                    object v;
                    if (map.TryGetValue(key, out v) && v is string && !string.IsNullOrWhiteSpace((string)v)) return (string)v;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Walks the InnerException chain, so a wrapped SocketException still counts.
        /// ApiErrorMessage also uses this to pick its no-connection message.
        /// </summary>
        internal static bool IsTransport(Exception ex)
        {
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
                if (cur is HttpRequestException || cur is WebException || cur is TaskCanceledException
                    || cur is SocketException || cur is IOException)
                    return true;
            return false;
        }
    }
}
