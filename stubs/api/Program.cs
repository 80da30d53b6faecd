// Stand-in for the VPN Ducks backend (accounts, sessions, devices, billing, notifications,
// subscription, update files), which can't be had here. It implements shared/API.md on
// http://127.0.0.1:PORT/ and keeps all state in memory, seeded from a JSON file.
// Usage: Api PORT [seed.json]   (default seed: seed.json beside the program)
// Every error answer is {"message": "..."}; 202 (sign-in still waiting) has the same shape.
// Stand-in-only calls (no program here plays these parts):
//   POST /stub/telegram/confirm {state, telegram_id}  the bot pressing Start for a Telegram sign-in
//   POST /stub/qr/confirm {state} + phone's bearer     the signed-in phone scanning a QR code
//   GET  /stub/telemetry                               what POST /telemetry kept
//   POST /stub/client_config {...}                     sets client config fields (e.g. a new epoch)
//   POST /stub/app_update {...}                        sets update info fields (e.g. a new version)
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: Api PORT [seed.json]");
    return 2;
}
var seedPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
var backend = new Backend(JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject());
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"backend stand-in on http://127.0.0.1:{port}/ seeded from {seedPath}");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => backend.HandleAsync(ctx));
}

sealed record Reply(int Status, byte[] Body, string Type);

sealed class User
{
    public int Id;
    public string? Email, Password, TariffLabel, TariffType, ReferralCode;
    public long? TelegramId;
    public DateTime? Until;
    public int? ReferredBy;
    public bool Paid;
    public List<Device> Devices = new();
    public HashSet<int> Read = new();
}

sealed class Device
{
    public int Id;
    public string Hwid = "", Platform = "", Model = "", AppVersion = "", OsVersion = "";
    public DateTime FirstSeen, LastSeen;
    public bool Blocked;
}

sealed class CabinetKey
{
    public string Key = "";
    public string? TariffLabel, TariffType;
    public DateTime? Until;
    public int? LinkedTo;
}

sealed class LoginWait
{
    public DateTime Created = DateTime.UtcNow;
    public int? UserId;
    public bool TrialGranted;
}

sealed class Order
{
    public int Id, UserId;
    public string RouteKey = "", Plane = "", Method = "", Label = "", Status = "unpaid";
    public long PriceRub;
    public DateTime Created = DateTime.UtcNow;
}

sealed class Backend
{
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly TimeSpan LoginLifetime = TimeSpan.FromMinutes(10);

    readonly object _lock = new();
    readonly JsonObject _seed, _clientConfig, _appUpdate;
    readonly List<User> _users = new();
    readonly List<CabinetKey> _keys = new();
    readonly List<JsonObject> _notifications = new();
    readonly List<Order> _orders = new();
    readonly JsonArray _telemetry = new();
    readonly Dictionary<string, int> _sessions = new();
    readonly Dictionary<string, LoginWait> _telegram = new(), _qr = new();
    int _nextDevice = 1, _nextOrder = 1001;

    public Backend(JsonObject seed)
    {
        _seed = seed;
        _clientConfig = seed["client_config"]?.DeepClone().AsObject() ?? new JsonObject();
        _appUpdate = seed["app_update"]?.DeepClone().AsObject() ?? new JsonObject();
        foreach (var s in Items(seed["users"]))
        {
            var u = NewUser();
            u.Email = Str(s["email"]).ToLowerInvariant();
            u.Password = Str(s["password"]);
            u.TariffLabel = StrOrNull(s["tariff"]?["label"]);
            u.TariffType = StrOrNull(s["tariff"]?["type"]);
            u.Until = When(s["subscription_until"]);
            u.ReferralCode = StrOrNull(s["referral_code"]) ?? u.ReferralCode;
            u.Paid = s["paid"]?.GetValue<bool>() ?? false;
            foreach (var d in Items(s["devices"]))
            {
                var seen = When(d["last_seen"]) ?? DateTime.UtcNow;
                u.Devices.Add(new Device
                {
                    Id = _nextDevice++, Hwid = Str(d["hwid"]), Platform = Str(d["platform"]), Model = Str(d["model"]),
                    FirstSeen = seen, LastSeen = seen, Blocked = d["blocked"]?.GetValue<bool>() ?? false,
                });
            }
        }
        foreach (var s in Items(seed["users"]))
            if (StrOrNull(s["referred_by"]) is string by)
                ByEmail(Str(s["email"]))!.ReferredBy = ByEmail(by)?.Id;
        foreach (var k in Items(seed["cabinet_keys"]))
            _keys.Add(new CabinetKey
            {
                Key = Str(k["key"]), TariffLabel = StrOrNull(k["tariff"]?["label"]), TariffType = StrOrNull(k["tariff"]?["type"]),
                Until = When(k["subscription_until"]), LinkedTo = StrOrNull(k["linked_to"]) is string owner ? ByEmail(owner)?.Id : null,
            });
        foreach (var n in Items(seed["notifications"]))
        {
            var item = n.DeepClone().AsObject();
            item["created_at"] = Iso(When(n["created_at"]) ?? DateTime.UtcNow);
            _notifications.Add(item);
        }
        _notifications.Sort((a, b) => string.CompareOrdinal(Str(b["created_at"]), Str(a["created_at"])));

    }

    public async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        Reply r;
        try
        {
            var body = new JsonObject();
            if (req.HasEntityBody)
            {
                using var sr = new StreamReader(req.InputStream, Encoding.UTF8);
                var text = await sr.ReadToEndAsync();
                if (text.Trim().Length > 0) body = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            lock (_lock) r = Route(req, body);
        }
        catch (JsonException) { r = Error(400, "Некорректный JSON"); }
        catch (Exception ex) { r = Error(500, ex.Message); }
        Console.WriteLine($"{req.HttpMethod} {req.Url?.PathAndQuery} -> {r.Status}");
        try
        {
            ctx.Response.StatusCode = r.Status;
            ctx.Response.ContentType = r.Type;
            ctx.Response.ContentLength64 = r.Body.Length;
            await ctx.Response.OutputStream.WriteAsync(r.Body);
            ctx.Response.Close();
        }
        catch (Exception) { /* the client went away */ }
    }

    Reply Route(HttpListenerRequest req, JsonObject b)
    {
        string path = "/" + req.Url!.AbsolutePath.Trim('/');
        string[] seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string baseUrl = req.Url.GetLeftPart(UriPartial.Authority);
        string hwid = (req.Headers["X-Hwid"] ?? "").Trim();
        string state = req.QueryString["state"] ?? Str(b["state"]);
        var user = SessionUser(req);

        switch (req.HttpMethod + " " + path)
        {
            case "POST /auth/login": return Login(b);
            case "POST /auth/register": return Register(b);
            case "POST /auth/telegram/start": return TelegramStart();
            case "GET /auth/telegram/poll": return Poll(_telegram, state, true);
            case "POST /auth/qr/start": return QrStart(baseUrl);
            case "GET /auth/qr/poll": return Poll(_qr, state, false);
            case "GET /tariffs": return Json(_seed["tariffs"]?.DeepClone() ?? new JsonObject());
            case "GET /client_config": return Json(_clientConfig.DeepClone());
            case "GET /app_update": return AppUpdate(baseUrl);
            case "GET /vpn/ranking": return Ranking(req.QueryString["network"] ?? "");
            case "POST /telemetry":
                _telemetry.Add(new JsonObject { ["received_at"] = Iso(DateTime.UtcNow), ["user_id"] = user?.Id, ["body"] = b });
                return Json(new JsonObject());
            case "GET /downloads/vpn-ducks/TordaNia-Setup-x64.zip": return new Reply(200, UpdateZip(), "application/zip");
            case "GET /downloads/vpn-ducks/TordaNia-Setup-x64.exe":
                return new Reply(200, Encoding.UTF8.GetBytes("TordaNia-Setup-x64.exe placeholder, version " + UpdateVersion() + "\n"), "application/octet-stream");
            // Stand-in only: the bot pressing Start for a Telegram sign-in state.
            case "POST /stub/telegram/confirm": return TelegramConfirm(state, b["telegram_id"]);
            // Stand-in only: what POST /telemetry kept.
            case "GET /stub/telemetry": return Json(new JsonObject { ["items"] = _telemetry.DeepClone() });
            // Stand-in only: sets client config fields, e.g. a new force_refresh_epoch.
            case "POST /stub/client_config":
                foreach (var kv in b) _clientConfig[kv.Key] = kv.Value?.DeepClone();
                return Json(_clientConfig.DeepClone());
            // Stand-in only: sets update info fields, e.g. a newer version to offer.
            case "POST /stub/app_update":
                foreach (var kv in b) _appUpdate[kv.Key] = kv.Value?.DeepClone();
                return Json(_appUpdate.DeepClone());
        }
        if (req.HttpMethod == "GET" && seg.Length == 2 && seg[0] == "pay") return PayPage(seg[1]);

        if (user == null) return Error(401, "Войдите в аккаунт");
        switch (req.HttpMethod + " " + path)
        {
            case "POST /auth/logout":
                _sessions.Remove(Token(req)!);
                return Json(new JsonObject());
            case "GET /me": return Me(user);
            case "GET /devices": return Json(DevicesOf(user, hwid));
            case "POST /devices/reset":
                return Json(new JsonObject { ["deleted"] = user.Devices.RemoveAll(d => d.Hwid != hwid) });
            case "GET /referral": return Referral(user, baseUrl);
            case "POST /checkout": return Checkout(user, b, baseUrl);
            case "GET /notifications": return Inbox(user);
            case "GET /notifications/unread":
                return Json(new JsonObject { ["unread"] = _notifications.Count(n => !user.Read.Contains(Int(n["id"]))) });
            case "POST /notifications/read_all":
                foreach (var n in _notifications) user.Read.Add(Int(n["id"]));
                return Json(new JsonObject());
            case "GET /subscription": return Subscription(user, req, hwid);
            // Stand-in only: the signed-in phone (this bearer) scanning the QR code of a state.
            case "POST /stub/qr/confirm":
                if (!_qr.TryGetValue(state, out var wait)) return Error(404, "QR-код не найден или устарел");
                wait.UserId = user.Id;
                return Json(new JsonObject());
        }
        if (req.HttpMethod == "POST" && seg.Length == 3 && seg[0] == "devices" && int.TryParse(seg[1], out var deviceId))
        {
            var d = user.Devices.Find(x => x.Id == deviceId);
            if (d == null) return Error(404, "Устройство не найдено");
            if (seg[2] == "block")
            {
                if (d.Hwid == hwid) return Error(403, "Нельзя заблокировать устройство, с которого вы вошли");
                d.Blocked = true;
                return Json(new JsonObject());
            }
            if (seg[2] == "unblock")
            {
                d.Blocked = false;
                return Json(new JsonObject());
            }
        }
        if (req.HttpMethod == "POST" && seg.Length == 3 && seg[0] == "notifications" && seg[2] == "read" && int.TryParse(seg[1], out var nid))
        {
            if (!_notifications.Any(n => Int(n["id"]) == nid)) return Error(404, "Уведомление не найдено");
            user.Read.Add(nid);
            return Json(new JsonObject());
        }
        return Error(404, "Не найдено");
    }

    // ---- sign-in ----

    Reply Login(JsonObject b)
    {
        string email = Str(b["email"]).Trim().ToLowerInvariant(), password = Str(b["password"]);
        if (email.Length == 0 || password.Length == 0) return Error(400, "Введите email и пароль");
        var u = ByEmail(email);
        if (u == null || u.Password != password) return Error(401, "Неверный email или пароль");
        return Json(new JsonObject { ["token"] = NewSession(u), ["trial_granted"] = false });
    }

    Reply Register(JsonObject b)
    {
        string email = Str(b["email"]).Trim().ToLowerInvariant(), password = Str(b["password"]);
        int at = email.IndexOf('@');
        if (at < 1 || email.LastIndexOf('.') < at + 2 || email.EndsWith('.') || email.Contains(' '))
            return Error(400, "Некорректный email");
        if (password.Length < 8) return Error(400, "Пароль должен быть не короче 8 символов");
        if (ByEmail(email) != null) return Error(409, "Этот email уже зарегистрирован");

        var u = NewUser();
        u.Email = email;
        u.Password = password;
        string code = Str(b["referral_code"]).Trim();
        var referrer = code.Length == 0 ? null : _users.Find(x => string.Equals(x.ReferralCode, code, StringComparison.OrdinalIgnoreCase));
        u.ReferredBy = referrer?.Id;
        // The key may come as the key itself or inside a subscription link.
        string keyText = Str(b["cabinet_key"]).Trim();
        var key = keyText.Length == 0 ? null : _keys.Find(k => k.LinkedTo == null && keyText.Contains(k.Key, StringComparison.OrdinalIgnoreCase));
        if (key != null)
        {
            key.LinkedTo = u.Id;
            u.TariffLabel = key.TariffLabel;
            u.TariffType = key.TariffType;
            u.Until = key.Until;
        }
        // An invited friend gets the trial (see referral_description); a linked key brings its own plan.
        bool trial = key == null && referrer != null;
        if (trial) GrantTrial(u);
        return Json(new JsonObject { ["token"] = NewSession(u), ["linked"] = key != null, ["trial_granted"] = trial });
    }

    Reply TelegramStart()
    {
        string state = NewId(12);
        _telegram[state] = new LoginWait();
        var o = new JsonObject { ["bot_url"] = Str(_seed["telegram_bot"]) + "?start=auth_" + state, ["state"] = state };
        if (_seed["assist"] is JsonObject a)
            o["assist"] = new JsonObject
            {
                ["enabled"] = a["enabled"]?.DeepClone(),
                ["max_seconds"] = a["max_seconds"]?.DeepClone(),
                ["recommended_hosts"] = a["recommended_hosts"]?.DeepClone() ?? new JsonArray(),
                ["profiles"] = new JsonArray(Items(a["profiles"]).Select(p => ServerByRemarks(Str(p)))
                    .Where(s => s != null).Select(s => XrayConfig(s!)).ToArray()),
                ["config"] = ServerByRemarks(Str(a["config"])) is JsonObject c ? XrayConfig(c) : null,
            };
        return Json(o);
    }

    Reply TelegramConfirm(string state, JsonNode? telegramId)
    {
        if (!_telegram.TryGetValue(state, out var wait)) return Error(404, "Вход не найден или устарел");
        if (!long.TryParse(Str(telegramId), out var tid) || tid <= 0) return Error(400, "Нужен telegram_id");
        var u = _users.Find(x => x.TelegramId == tid);
        bool created = u == null;
        if (u == null)
        {
            u = NewUser();
            u.TelegramId = tid;
            GrantTrial(u);
        }
        wait.UserId = u.Id;
        wait.TrialGranted = created;
        return Json(new JsonObject { ["user_id"] = u.Id, ["created"] = created });
    }

    Reply QrStart(string baseUrl)
    {
        string state = NewId(12);
        _qr[state] = new LoginWait();
        byte[] png = PngByteQRCodeHelper.GetQRCode(baseUrl + "/qr/" + state, QRCodeGenerator.ECCLevel.M, 8);
        return Json(new JsonObject { ["qr_png_base64"] = Convert.ToBase64String(png), ["state"] = state });
    }

    Reply Poll(Dictionary<string, LoginWait> waits, string state, bool telegram)
    {
        if (!waits.TryGetValue(state, out var wait) || DateTime.UtcNow - wait.Created > LoginLifetime)
        {
            waits.Remove(state);
            return Error(404, "Вход устарел — начните заново");
        }
        if (wait.UserId == null) return Error(202, "Ждём подтверждения");
        waits.Remove(state);
        var o = new JsonObject { ["token"] = NewSession(_users.Find(u => u.Id == wait.UserId)!) };
        if (telegram) o["trial_granted"] = wait.TrialGranted;
        return Json(o);
    }

    // ---- account ----

    Reply Me(User u) => Json(new JsonObject
    {
        ["id"] = u.Id,
        ["email"] = u.Email,
        ["telegram_id"] = u.TelegramId,
        ["subscription_active"] = Active(u),
        ["subscription_until"] = u.Until is DateTime until ? Iso(until) : null,
        ["tariff"] = u.TariffType == null ? null : new JsonObject { ["label"] = u.TariffLabel, ["type"] = u.TariffType },
    });

    JsonObject DevicesOf(User u, string hwid)
    {
        var items = new JsonArray();
        var blocked = new JsonArray();
        foreach (var d in u.Devices.OrderBy(d => d.FirstSeen))
            (d.Blocked ? blocked : items).Add(new JsonObject
            {
                ["id"] = d.Id, ["platform"] = d.Platform, ["display_name"] = d.Model, ["model"] = d.Model, ["name"] = d.Model,
                ["is_current"] = hwid.Length > 0 && d.Hwid == hwid, ["last_seen"] = Iso(d.LastSeen),
                ["last_seen_human"] = Ago(d.LastSeen), ["app_version"] = d.AppVersion, ["os_version"] = d.OsVersion,
            });
        int limit = Limit(u);
        return new JsonObject
        {
            ["items"] = items, ["blocked_items"] = blocked, ["used"] = items.Count, ["limit"] = limit,
            ["unlimited"] = false, ["over_limit"] = items.Count > limit, ["blocked_count"] = blocked.Count,
        };
    }

    Reply Referral(User u, string baseUrl) => Json(new JsonObject
    {
        ["web_url"] = baseUrl + "/r/" + u.ReferralCode,
        ["bot_url"] = Str(_seed["telegram_bot"]) + "?start=ref_" + u.ReferralCode,
        ["code"] = u.ReferralCode,
        ["description"] = StrOrNull(_seed["referral_description"]),
        ["invited"] = _users.Count(x => x.ReferredBy == u.Id),
        ["paid"] = _users.Count(x => x.ReferredBy == u.Id && x.Paid),
    });

    // ---- billing: an order is created unpaid and nothing here marks it paid ----

    Reply Checkout(User u, JsonObject b, string baseUrl)
    {
        string routeKey = Str(b["route_key"]), plane = Str(b["plane"]), method = Str(b["method"]);
        if (method.Length == 0) method = "card";
        var tariffs = _seed["tariffs"] as JsonObject;
        var planes = plane.Length > 0 ? new[] { plane } : new[] { "private", "family" };
        foreach (var p in planes)
            foreach (var t in Items(tariffs?[p]))
            {
                if (Str(t["route_key"]) != routeKey) continue;
                if (!(tariffs?["payment_methods"]?[method]?.GetValue<bool>() ?? false))
                    return Error(400, "Этот способ оплаты недоступен");
                var order = new Order
                {
                    Id = _nextOrder++, UserId = u.Id, RouteKey = routeKey, Plane = p, Method = method,
                    Label = Str(t["label"]), PriceRub = long.Parse(Str(t["price_rub"]), CultureInfo.InvariantCulture),
                };
                _orders.Add(order);
                var o = new JsonObject
                {
                    ["confirmation_url"] = baseUrl + "/pay/" + order.Id, ["order_id"] = order.Id,
                    ["status"] = order.Status, ["price_rub"] = order.PriceRub,
                };
                if (StrOrNull(_seed["checkout_notes"]?[method]) is string note) o["warning_note"] = note;
                return Json(o);
            }
        return Error(404, "Тариф не найден");
    }

    Reply PayPage(string id)
    {
        var order = _orders.Find(o => o.Id.ToString() == id);
        if (order == null) return Error(404, "Заказ не найден");
        string html = $"<!doctype html><meta charset=\"utf-8\"><title>Заказ {order.Id}</title>"
            + $"<p>Заказ {order.Id}: {WebUtility.HtmlEncode(order.Label)} ({order.Plane}), {order.PriceRub} ₽, {order.Method}.</p>"
            + $"<p>Статус: {(order.Status == "unpaid" ? "не оплачен" : order.Status)}.</p>";
        return new Reply(200, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");
    }

    Reply Inbox(User u)
    {
        var items = new JsonArray();
        foreach (var n in _notifications)
        {
            var item = n.DeepClone().AsObject();
            item["read"] = u.Read.Contains(Int(n["id"]));
            items.Add(item);
        }
        return Json(new JsonObject { ["items"] = items });
    }

    // ---- VPN ----

    /// <summary>
    /// Registers the device of X-Hwid on its first call. An inactive subscription, a blocked
    /// device or a device past the tariff's slots (by first-seen order) gets an empty array.
    /// </summary>
    Reply Subscription(User u, HttpListenerRequest req, string hwid)
    {
        Device? d = null;
        if (hwid.Length > 0)
        {
            d = u.Devices.Find(x => x.Hwid == hwid);
            if (d == null)
            {
                d = new Device { Id = _nextDevice++, Hwid = hwid, FirstSeen = DateTime.UtcNow };
                u.Devices.Add(d);
            }
            d.LastSeen = DateTime.UtcNow;
            d.Platform = (req.Headers["X-Device-Os"] ?? d.Platform).Trim().ToLowerInvariant();
            d.Model = (req.Headers["X-Device-Model"] ?? d.Model).Trim();
            d.AppVersion = (req.Headers["X-App-Version"] ?? d.AppVersion).Trim();
            d.OsVersion = (req.Headers["X-Ver-Os"] ?? d.OsVersion).Trim();
        }
        bool serve = Active(u) && (d == null || !d.Blocked
            && u.Devices.Where(x => !x.Blocked).OrderBy(x => x.FirstSeen).ToList().IndexOf(d) < Limit(u));
        var configs = new JsonArray();
        if (serve)
            foreach (var s in Items(_seed["servers"])) configs.Add(XrayConfig(s.AsObject()));
        return Json(configs);
    }

    /// <summary>An xray client config for one seeded server: local socks/http inbounds, the
    /// server as the "proxy" outbound, then direct and block.</summary>
    static JsonObject XrayConfig(JsonObject s)
    {
        string protocol = Str(s["protocol"]);
        var address = new JsonObject { ["address"] = Str(s["host"]), ["port"] = Int(s["port"]) };
        JsonObject settings;
        if (protocol == "vmess")
        {
            address["users"] = new JsonArray(new JsonObject { ["id"] = Str(s["id"]), ["alterId"] = 0, ["security"] = "auto" });
            settings = new JsonObject { ["vnext"] = new JsonArray(address) };
        }
        else settings = new JsonObject { ["servers"] = new JsonArray(address) };
        return new JsonObject
        {
            ["remarks"] = Str(s["remarks"]),
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(
                new JsonObject
                {
                    ["tag"] = "socks", ["listen"] = "127.0.0.1", ["port"] = 10808, ["protocol"] = "socks",
                    ["settings"] = new JsonObject { ["udp"] = true, ["auth"] = "noauth" },
                    ["sniffing"] = new JsonObject { ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls") },
                },
                new JsonObject { ["tag"] = "http", ["listen"] = "127.0.0.1", ["port"] = 10809, ["protocol"] = "http", ["settings"] = new JsonObject() }),
            ["outbounds"] = new JsonArray(
                new JsonObject { ["tag"] = "proxy", ["protocol"] = protocol, ["settings"] = settings },
                new JsonObject { ["protocol"] = "freedom", ["tag"] = "direct" },
                new JsonObject { ["protocol"] = "blackhole", ["tag"] = "block" }),
        };
    }

    JsonObject? ServerByRemarks(string remarks) =>
        Items(_seed["servers"]).FirstOrDefault(s => Str(s["remarks"]) == remarks)?.AsObject();

    /// <summary>The seed's "default" ranking, overlaid by the entry of the network's kind
    /// (the part of the network id before ':' — wifi, eth, cell).</summary>
    Reply Ranking(string network)
    {
        var ranking = _seed["ranking"] as JsonObject;
        var o = ranking?["default"]?.DeepClone().AsObject() ?? new JsonObject();
        if (ranking?[network.Split(':')[0]] is JsonObject kind)
            foreach (var kv in kind) o[kv.Key] = kv.Value?.DeepClone();
        o["network"] = network;
        return Json(o);
    }

    Reply AppUpdate(string baseUrl)
    {
        var o = _appUpdate.DeepClone().AsObject();
        if (StrOrNull(o["installer_url"]) == null) o["installer_url"] = baseUrl + "/downloads/vpn-ducks/TordaNia-Setup-x64.exe";
        return Json(o);
    }

    string UpdateVersion() => Str(_appUpdate["latest_version_name"]);

    // The update files: the zip holds the app files the update applies (TordaNia.exe), the .exe is
    // the installer; both are placeholders of the version on offer.
    byte[] UpdateZip()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("TordaNia.exe").Open()))
                w.Write("TordaNia.exe placeholder, version " + UpdateVersion() + "\n");
        return ms.ToArray();
    }

    // ---- helpers ----

    User NewUser()
    {
        var u = new User { Id = _users.Count == 0 ? 1 : _users.Max(x => x.Id) + 1, ReferralCode = NewId(3).ToUpperInvariant() };
        _users.Add(u);
        return u;
    }

    void GrantTrial(User u)
    {
        var t = _seed["trial"];
        u.TariffLabel = StrOrNull(t?["label"]) ?? "Пробный период";
        u.TariffType = StrOrNull(t?["type"]) ?? "private";
        u.Until = DateTime.UtcNow.AddDays(t?["days"]?.GetValue<double>() ?? 3);
    }

    static bool Active(User u) => u.Until is DateTime until && until > DateTime.UtcNow;
    static int Limit(User u) => u.TariffType == "family" ? 6 : 3;

    User? ByEmail(string email) => _users.Find(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    string NewSession(User u)
    {
        string token = NewId(24);
        _sessions[token] = u.Id;
        return token;
    }

    static string? Token(HttpListenerRequest req)
    {
        string auth = req.Headers["Authorization"] ?? "";
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
    }

    User? SessionUser(HttpListenerRequest req) =>
        Token(req) is string t && _sessions.TryGetValue(t, out var id) ? _users.Find(u => u.Id == id) : null;

    static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    static IEnumerable<JsonNode> Items(JsonNode? n) => n is JsonArray a ? a.OfType<JsonNode>() : Enumerable.Empty<JsonNode>();
    static string Str(JsonNode? n) => n?.ToString() ?? "";
    static string? StrOrNull(JsonNode? n) => n == null || n.ToString().Length == 0 ? null : n.ToString();
    static int Int(JsonNode? n) => int.TryParse(Str(n), out var i) ? i : 0;
    static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>A seed date: ISO 8601, or an offset from now such as "+30d", "-2h", "-15m".</summary>
    static DateTime? When(JsonNode? n)
    {
        string s = Str(n).Trim();
        if (s.Length == 0) return null;
        if ((s[0] == '+' || s[0] == '-') && double.TryParse(s[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return s[^1] switch
            {
                'd' => DateTime.UtcNow.AddDays(v), 'h' => DateTime.UtcNow.AddHours(v), 'm' => DateTime.UtcNow.AddMinutes(v),
                _ => null,
            };
        return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    static string Ago(DateTime d)
    {
        var span = DateTime.UtcNow - d;
        if (span.TotalMinutes < 1) return "только что";
        if (span.TotalHours < 1) return (int)span.TotalMinutes + " мин назад";
        if (span.TotalDays < 1) return (int)span.TotalHours + " ч назад";
        return (int)span.TotalDays + " дн назад";
    }

    static Reply Json(JsonNode node, int status = 200) =>
        new(status, Encoding.UTF8.GetBytes(node.ToJsonString(Out)), "application/json; charset=utf-8");

    static Reply Error(int status, string message) => Json(new JsonObject { ["message"] = message }, status);
}
