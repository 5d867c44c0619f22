// Stand-ins on http://127.0.0.1:8081/ for the outside servers the site calls, so it runs and is tested offline:
// the WeChat API (api.weixin.qq.com) with its authorize page (open.weixin.qq.com, standing in for the WeChat
// client: it mints a code for user `user=` and redirects back) and the JS-SDK image upload; WeChat Pay v2
// (api.mch.weixin.qq.com: XML, MD5 sign checked on requests, set on replies); the mall's CRM (/crm/); the car
// park system (/park/, 3DES). State is in memory. appId, appsecret, KEY, mch_id, ParkingKey are read from the
// site's Web.config: first argument, else env STUBS_WEBCONFIG, else src/Web.config found upwards from the
// current or the program's folder.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Q = System.Collections.Specialized.NameValueCollection;
using Dict = System.Collections.Generic.Dictionary<string, string>;
using Res = (string? Code, string? Des);   // WeChat Pay business outcome: null code = SUCCESS

const string Base = "http://127.0.0.1:8081/", BadToken = "invalid credential, access_token is invalid or not latest";
string AppId = "", Secret = "", Key = "", MchId = "", ParkKey = "";
int UserPage = 10000;   // cgi-bin/user/get page size (env STUBS_USER_PAGE, to test paging)
var L = new object();   // each request's work on the state below runs under this lock
var Tokens = new Dictionary<string, DateTime>();   // cgi-bin access_token -> expiry
var Codes = new Dictionary<string, (string User, string Scope, DateTime Exp)>();   // OAuth2 codes, used once
var SnsTokens = new Dictionary<string, (string OpenId, string UnionId, string User)>();
var Followers = new List<string>();   // openids seen, in order
var Cards = new Dictionary<string, Card>();   // member card code -> state
var Media = new Dictionary<string, (byte[] Data, string Type)>();
var Orders = new Dictionary<string, Order>();   // out_trade_no -> order
string? Menu = null;
long Seq = 1000;
var JOpt = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string[] GetApis = ["ticket/getticket", "menu/get", "user/get", "media/get"], PostApis = ["menu/create", "message/template/send", "media/upload",   // cgi-bin/...
    "card/code/decrypt", "card/membercard/activate/geturl", "card/membercard/activatetempinfo/get", "card/membercard/activate", "card/code/unavailable", "card/membercard/userinfo/get"];
string[] ParkRoutes = ["find/GetFreeSpaceNum", "find/GetReserveRoute", "find/GetCarLocRoute", "find/GetCarLocInfo", "pay/GetFuzzyCarInfo",
    "pay/GetParkingPaymentInfo", "pay/GetPayDetailInfo", "pay/GetPaymentRecharge", "pay/PayParkingFee"];

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var path = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("STUBS_WEBCONFIG") ?? FindConfig();
var cfg = XDocument.Load(path).Descendants("appSettings").Elements("add").ToDictionary(e => (string)e.Attribute("key")!, e => (string?)e.Attribute("value") ?? "");
(AppId, Secret, Key, MchId, ParkKey) = (Get(cfg, "appId"), Get(cfg, "appsecret"), Get(cfg, "KEY"), Get(cfg, "mch_id"), Get(cfg, "ParkingKey"));
if (int.TryParse(Environment.GetEnvironmentVariable("STUBS_USER_PAGE"), out var n) && n > 0) UserPage = n;
var http = new HttpListener();
http.Prefixes.Add(Base);
http.Start();
Console.WriteLine($"stand-ins on {Base}, settings from {Path.GetFullPath(path)}");
while (true) { var c = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); }

string FindConfig()
{
    foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "src", "Web.config"))) return Path.Combine(d.FullName, "src", "Web.config");
    return "../src/Web.config";
}

void Serve(HttpListenerContext c)
{
    var (rq, rs) = (c.Request, c.Response);
    var path = rq.Url!.AbsolutePath.TrimStart('/');
    Reply r;
    try { using var ms = new MemoryStream(); rq.InputStream.CopyTo(ms); lock (L) r = Route(rq.HttpMethod, path, rq.Url.Query, rq.QueryString, rq.ContentType, ms.ToArray()); }
    catch (Exception e) { r = Text(500, e.Message); }
    try
    {
        (rs.StatusCode, rs.ContentType, rs.ContentLength64) = (r.Status, r.Type, r.Body.Length);
        if (r.Location != null) rs.RedirectLocation = r.Location;
        rs.OutputStream.Write(r.Body);
        rs.Close();
    }
    catch { }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {rq.HttpMethod} /{path} -> {r.Status}");
}

// ---------- helpers ----------
Reply Text(int status, string s, string type = "text/plain; charset=utf-8") => new(status, type, Encoding.UTF8.GetBytes(s));
Reply Json(JsonNode o, int status = 200) => Text(status, o.ToJsonString(JOpt), "application/json; charset=utf-8");
JsonObject O(params (string K, JsonNode? V)[] kv) { var o = new JsonObject(); foreach (var (k, v) in kv) o[k] = v; return o; }
Reply Err(int code, string msg) => Json(O(("errcode", code), ("errmsg", msg)));
Reply Ok(params (string, JsonNode?)[] kv) => Json(O([("errcode", 0), ("errmsg", "ok"), .. kv]));
string Rand() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
string Hash(string s) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Replace('+', '-').Replace('/', '_')[..27];
string OpenId(string user) => "o" + Hash(AppId + "|" + user);   // per app and user
string Get(Dict d, string k) => d.GetValueOrDefault(k, "");
string Now(string f) => DateTime.Now.ToString(f);

Reply Route(string method, string path, string query, Q q, string? ctype, byte[] body)
{
    var text = Encoding.UTF8.GetString(body);
    if (path.StartsWith("crm/")) return Crm(path[4..], query, method, text);
    if (path.StartsWith("park/")) return Park(path[5..], text);
    return path switch
    {
        "pay/unifiedorder" or "pay/orderquery" or "secapi/pay/refund" or "tools/authcodetoopenid" => Pay(path, text),
        // The stand-in's own control endpoint (no real server has it): POST /stub/pay?out_trade_no=...
        // marks a unified order paid, in place of the user paying in the WeChat client.
        "stub/pay" => method == "POST" ? MarkPaid(q["out_trade_no"] ?? "") : Text(405, "POST only"),
        "connect/oauth2/authorize" => Authorize(q),
        "sns/oauth2/access_token" => SnsToken(q),
        "sns/userinfo" => SnsUser(q),
        "cgi-bin/token" => Creds(q, "client_credential") ?? NewToken(),
        _ => Api(method, path, q, ctype, body, text),
    };
}

// ---------- WeChat API ----------
Reply? Creds(Q q, string grant) => q["grant_type"] != grant ? Err(40002, "invalid grant_type")
    : q["appid"] != AppId ? Err(40013, "invalid appid") : q["secret"] != Secret ? Err(40125, "invalid appsecret") : null;

Reply NewToken()
{
    var t = Rand() + Rand();
    // Each call mints a new token, and earlier ones stay valid until their own expiry, unlike
    // WeChat, where fetching a new token makes the previous one invalid after a short overlap.
    Tokens[t] = DateTime.UtcNow.AddSeconds(7200);
    return Json(O(("access_token", t), ("expires_in", 7200)));
}

Reply Authorize(Q q)   // stands in for the WeChat client on the authorize page
{
    string ru = q["redirect_uri"] ?? "", scope = q["scope"] ?? "";
    var why = q["appid"] != AppId ? "appid参数错误" : q["response_type"] != "code" ? "response_type参数错误"
        : scope is not ("snsapi_base" or "snsapi_userinfo") ? "scope参数错误"
        : !Uri.TryCreate(ru, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") ? "redirect_uri参数错误" : null;
    if (why != null) return Text(400, why);
    var code = Rand();
    Codes[code] = (q["user"] is { Length: > 0 } user ? user : "testuser", scope, DateTime.UtcNow.AddMinutes(5));
    var loc = ru.Split('#')[0] + (ru.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(q["state"] ?? "");
    return Text(302, loc) with { Location = loc };
}

Reply SnsToken(Q q)
{
    if (Creds(q, "authorization_code") is { } bad) return bad;
    if (!Codes.Remove(q["code"] ?? "", out var c) || c.Exp < DateTime.UtcNow) return Err(40029, "invalid code");
    string openid = OpenId(c.User), union = "u" + Hash("union|" + c.User), at = Rand() + Rand();   // unionid per user
    SnsTokens[at] = (openid, union, c.User);
    // Every user who logs in here is added as a follower, unlike WeChat, whose follower list holds
    // only users who follow the account.
    if (!Followers.Contains(openid)) Followers.Add(openid);
    var o = O(("access_token", at), ("expires_in", 7200), ("refresh_token", Rand() + Rand()), ("openid", openid), ("scope", c.Scope));
    if (c.Scope == "snsapi_userinfo") o["unionid"] = union;
    return Json(o);
}

Reply SnsUser(Q q)
{
    if (string.IsNullOrEmpty(q["access_token"])) return Err(41001, "access_token missing");
    if (!SnsTokens.TryGetValue(q["access_token"]!, out var t)) return Err(40001, BadToken);
    if (q["openid"] != t.OpenId) return Err(40003, "invalid openid");
    return Json(O(("openid", t.OpenId), ("nickname", t.User), ("headimgurl", ""), ("privilege", new JsonArray()), ("unionid", t.UnionId)));
}

Reply Api(string method, string path, Q q, string? ctype, byte[] body, string text)
{
    var api = path.StartsWith("cgi-bin/") ? path[8..] : path;
    if (!GetApis.Contains(api) && !PostApis.Contains(api)) return Text(404, "no such endpoint: /" + path);
    var tok = q["access_token"];
    if (string.IsNullOrEmpty(tok)) return Err(41001, "access_token missing");
    if (!Tokens.TryGetValue(tok, out var exp) || exp < DateTime.UtcNow) return Err(40001, BadToken);
    if (PostApis.Contains(api) && method != "POST") return Err(43002, "require POST method");
    if (path == "cgi-bin/media/upload") return Upload(ctype, q["type"], body);
    JsonObject? j = null;
    if (method == "POST") { try { j = JsonNode.Parse(text) as JsonObject; } catch { } if (j == null) return Err(47001, "data format error"); }
    string F(string k) => j?[k]?.ToString() ?? "";
    string code = F("code"), cardId = F("card_id");
    Card? cd;
    switch (path)
    {
        case "cgi-bin/ticket/getticket":
            return q["type"] is "jsapi" or "wx_card" ? Ok(("ticket", Rand() + Rand()), ("expires_in", 7200)) : Err(40097, "invalid args");
        case "cgi-bin/menu/create":
            if (j!["button"] is not JsonArray { Count: > 0 and <= 3 }) return Err(40016, "invalid button size");
            Menu = j.ToJsonString(JOpt);
            return Ok();
        case "cgi-bin/menu/get":
            return Menu == null ? Err(46003, "menu no exist") : Json(O(("menu", JsonNode.Parse(Menu))));
        case "cgi-bin/user/get":
            var next = q["next_openid"] ?? "";
            var start = next == "" ? 0 : Followers.IndexOf(next) + 1;
            if (start == 0 && next != "") return Err(40003, "invalid openid");
            var page = Followers.Skip(start).Take(UserPage).ToList();
            var o = O(("total", Followers.Count), ("count", page.Count));
            if (page.Count > 0) o["data"] = O(("openid", new JsonArray(page.Select(x => (JsonNode?)x).ToArray())));
            o["next_openid"] = page.LastOrDefault() ?? "";
            return Json(o);
        case "cgi-bin/message/template/send":
            // Any non-empty touser and template_id succeed here; WeChat also rejects unknown
            // templates and users who do not follow the account.
            return F("touser") == "" ? Err(40003, "invalid openid") : F("template_id") == "" ? Err(40037, "invalid template_id") : Ok(("msgid", ++Seq));
        case "cgi-bin/media/get":
            return Media.TryGetValue(q["media_id"] ?? "", out var m) ? new(200, m.Type, m.Data) : Err(40007, "invalid media_id");
        case "card/code/decrypt":   // the stand-in's encrypt_code is Base64 of the code
            try { code = Encoding.UTF8.GetString(Convert.FromBase64String(F("encrypt_code").Replace(' ', '+'))); } catch { code = ""; }
            if (!Regex.IsMatch(code, "^[0-9A-Za-z]{1,32}$")) return Err(40056, "invalid code");
            Cards.TryAdd(code, new Card());
            return Ok(("code", code));
        case "card/membercard/activate/geturl":
            return cardId == "" ? Err(40073, "invalid card id") : Ok(("url",
                $"{Base}bizmall/activatemembercard?action=preshow&card_id={Uri.EscapeDataString(cardId)}&outer_str={Uri.EscapeDataString(F("outer_str"))}#wechat_redirect"));
        case "card/membercard/activatetempinfo/get":   // the form the user filled in, derived from the ticket
            if (F("activate_ticket") == "") return Err(40097, "invalid args");
            var h = SHA256.HashData(Encoding.UTF8.GetBytes(F("activate_ticket")));
            JsonNode Fld(string n, string v) => O(("name", n), ("value", v));
            return Ok(("info", O(("common_field_list", new JsonArray(Fld("USER_FORM_INFO_FLAG_MOBILE", "13" + (BitConverter.ToUInt64(h) % 1_000_000_000).ToString("D9")),
                Fld("USER_FORM_INFO_FLAG_NAME", "member" + Convert.ToHexString(h)[..6]))), ("custom_field_list", new JsonArray()))));
        case "card/membercard/activate":
            if (code == "" || cardId == "" || F("membership_number") == "") return Err(40097, "invalid args");
            Cards.TryGetValue(code, out cd);
            if (cd != null && cd.CardId != "" && cd.CardId != cardId) return Err(40073, "invalid card id");
            if (cd?.Status == "UNAVAILABLE") return Err(40056, "invalid code");
            cd ??= Cards[code] = new Card();
            (cd.CardId, cd.Number, cd.Active) = (cardId, F("membership_number"), true);
            return Ok();
        default:   // card/code/unavailable, card/membercard/userinfo/get: the code must be known
            if (!Cards.TryGetValue(code, out cd)) return Err(40056, "invalid code");
            if (path.EndsWith("userinfo/get") && cardId == "") return Err(40097, "invalid args");
            if (cardId != "" && cd.CardId != "" && cd.CardId != cardId) return Err(40073, "invalid card id");
            if (path == "card/code/unavailable") { cd.Status = "UNAVAILABLE"; return Ok(); }
            return Ok(("openid", OpenId("card:" + code)), ("nickname", "member " + code), ("membership_number", cd.Number),
                ("bonus", 0), ("user_card_status", cd.Status), ("has_active", cd.Active));
    }
}

Reply Upload(string? ctype, string? type, byte[] body)   // stands in for the JS-SDK image upload
{
    // Only image is accepted; WeChat's upload also takes voice, video and thumb, which get 40004
    // here.
    if (type != "image") return Err(40004, "invalid media type");
    var bm = Regex.Match(ctype ?? "", "boundary=\"?([^\";]+)");
    var b = Encoding.ASCII.GetBytes("--" + bm.Groups[1].Value);
    int Find(byte[] pat, int from) { var i = body.AsSpan(from).IndexOf(pat); return i < 0 ? -1 : i + from; }
    for (int s = bm.Success ? Find(b, 0) : -1, h, e; s >= 0; s = e)
    {
        if ((h = Find("\r\n\r\n"u8.ToArray(), s)) < 0 || (e = Find(b, h + 4)) < 0) break;
        if (!Encoding.UTF8.GetString(body, s, h - s).Contains("filename=")) continue;
        var data = body[(h + 4)..Math.Max(h + 4, e - 2)];
        bool Is(params byte[] magic) => data.AsSpan().StartsWith(magic);
        var mime = Is(0xFF, 0xD8, 0xFF) ? "image/jpeg" : Is(0x89, 0x50, 0x4E, 0x47) ? "image/png" : Is(0x47, 0x49, 0x46, 0x38) ? "image/gif" : Is(0x42, 0x4D) ? "image/bmp" : null;
        if (mime == null) return Err(40005, "invalid file type");
        var id = Rand() + Rand();
        Media[id] = (data, mime);
        return Json(O(("type", "image"), ("media_id", id), ("created_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
    }
    return Err(41005, "media data missing");
}

// ---------- WeChat Pay v2 ----------
Dict Xml(string s) => XDocument.Parse(s).Root!.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
Reply XmlReply(Dict d) => Text(200, "<xml>" + string.Concat(d.Select(kv => $"<{kv.Key}><![CDATA[{kv.Value}]]></{kv.Key}>")) + "</xml>", "text/xml; charset=utf-8");
Reply PayFail(string msg) => XmlReply(new() { ["return_code"] = "FAIL", ["return_msg"] = msg });
// uppercase hex MD5 of the ascii-sorted non-empty k=v pairs (sign excluded) joined by &, plus &key=KEY
string Sign(Dict p) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(string.Join("&",
    p.Where(kv => kv.Key != "sign" && kv.Value != "").OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)) + "&key=" + Key)));

Reply Pay(string path, string text)
{
    Dict p;
    try { p = Xml(text); } catch { return PayFail("XML格式错误"); }
    if (new[] { "appid", "mch_id", "nonce_str", "sign" }.FirstOrDefault(k => Get(p, k) == "") is { } miss) return PayFail("缺少参数" + miss);
    if (p["mch_id"] != MchId) return PayFail("mch_id参数错误");
    if (p["appid"] != AppId) return PayFail("appid参数错误");
    // sign_type is ignored and only MD5 is checked, while WeChat Pay v2 also accepts HMAC-SHA256
    // signatures.
    if (p["sign"] != Sign(p)) return PayFail("签名错误");
    var r = new Dict { ["return_code"] = "SUCCESS", ["return_msg"] = "OK", ["appid"] = AppId, ["mch_id"] = MchId, ["nonce_str"] = Rand() };
    var (code, des) = path switch { "pay/unifiedorder" => UnifiedOrder(p, r), "pay/orderquery" => OrderQuery(p, r), "secapi/pay/refund" => Refund(p, r), _ => AuthCode(p, r) };
    r["result_code"] = code == null ? "SUCCESS" : "FAIL";
    if (code != null) (r["err_code"], r["err_code_des"]) = (code, des!);
    r["sign"] = Sign(r);
    return XmlReply(r);
}

Res Missing(Dict p, params string[] keys) => keys.FirstOrDefault(k => Get(p, k) == "") is { } k ? ("PARAM_ERROR", "缺少参数" + k) : (null, null);
Res NoOrderKey(Dict p) => Get(p, "transaction_id") == "" && Get(p, "out_trade_no") == "" ? ("PARAM_ERROR", "缺少参数out_trade_no或transaction_id") : (null, null);
Order? FindOrder(Dict p) => Get(p, "transaction_id") is { Length: > 0 } t ? Orders.Values.FirstOrDefault(o => o.TxId == t) : Orders.GetValueOrDefault(Get(p, "out_trade_no"));

Res UnifiedOrder(Dict p, Dict r)
{
    if (Missing(p, "body", "out_trade_no", "total_fee", "spbill_create_ip", "notify_url", "trade_type") is { Code: not null } miss) return miss;
    var tt = p["trade_type"];
    if (!int.TryParse(p["total_fee"], out var fee) || fee <= 0) return ("PARAM_ERROR", "total_fee参数错误");
    if (tt is not ("JSAPI" or "NATIVE" or "APP" or "MWEB")) return ("PARAM_ERROR", "trade_type参数错误");
    if (tt == "JSAPI" && Get(p, "openid") == "") return ("PARAM_ERROR", "trade_type=JSAPI时，openid为必填参数");
    if (Orders.TryGetValue(p["out_trade_no"], out var o))   // the same unpaid order again gets the same prepay_id
    {
        if (o.State != "NOTPAY") return ("ORDERPAID", "该订单已支付");
        if (o.Fee != fee || Get(o.Req, "openid") != Get(p, "openid")) return ("INVALID_REQUEST", "201 商户订单号重复");
    }
    else Orders[p["out_trade_no"]] = o = new Order { Req = p, Fee = fee, PrepayId = "wx" + Now("ddHHmmssfff") + Rand()[..21] };
    (r["trade_type"], r["prepay_id"]) = (tt, o.PrepayId);
    return (null, null);
}

Res OrderQuery(Dict p, Dict r)
{
    if (NoOrderKey(p) is { Code: not null } bad) return bad;
    if (FindOrder(p) is not { } o) return ("ORDERNOTEXIST", "订单不存在");
    (r["out_trade_no"], r["trade_state"], r["total_fee"], r["openid"], r["attach"]) = (o.Req["out_trade_no"], o.State, o.Fee.ToString(), Get(o.Req, "openid"), Get(o.Req, "attach"));
    r["trade_state_desc"] = o.State switch { "NOTPAY" => "订单未支付", "REFUND" => "订单发生过退款", _ => "支付成功" };
    if (o.TxId != "")
        (r["transaction_id"], r["time_end"], r["trade_type"], r["cash_fee"]) = (o.TxId, o.TimeEnd, o.Req["trade_type"], o.Fee.ToString());
    return (null, null);
}

// No client certificate is required here, while WeChat Pay asks for the merchant certificate on
// this refund call.
Res Refund(Dict p, Dict r)   // no more than paid minus refunded; a repeated out_refund_no gets the same refund
{
    if (Missing(p, "out_refund_no", "total_fee", "refund_fee") is { Code: not null } miss) return miss;
    if (NoOrderKey(p) is { Code: not null } bad) return bad;
    if (!int.TryParse(p["total_fee"], out var tf) || !int.TryParse(p["refund_fee"], out var rf) || rf <= 0) return ("PARAM_ERROR", "total_fee或refund_fee参数错误");
    if (FindOrder(p) is not { } o) return ("ORDERNOTEXIST", "订单不存在");
    if (o.TxId == "") return ("TRADE_STATE_ERROR", "订单未支付");
    if (tf != o.Fee) return ("INVALID_REQUEST", "订单金额与之前请求不一致");
    var no = p["out_refund_no"];
    if (o.Refunds.TryGetValue(no, out var prev)) { if (prev.Fee != rf) return ("INVALID_REQUEST", "退款金额与之前请求不一致"); }
    else if (rf > o.Fee - o.Refunded) return ("INVALID_REQUEST", "退款金额超过订单可退金额");
    else { o.Refunds[no] = prev = ("50" + Now("yyyyMMddHHmmss") + (++Seq).ToString("D12"), rf); o.Refunded += rf; o.State = "REFUND"; }
    (r["transaction_id"], r["out_trade_no"], r["out_refund_no"], r["refund_id"]) = (o.TxId, o.Req["out_trade_no"], no, prev.Id);
    (r["refund_fee"], r["total_fee"], r["cash_fee"]) = (rf.ToString(), o.Fee.ToString(), o.Fee.ToString());
    return (null, null);
}

Res AuthCode(Dict p, Dict r)
{
    if (Missing(p, "auth_code") is { Code: not null } miss) return miss;
    if (!Regex.IsMatch(p["auth_code"], "^1[0-5][0-9]{16}$")) return ("AUTH_CODE_INVALID", "请扫描微信支付授权码");
    r["openid"] = OpenId("payer:" + p["auth_code"]);
    return (null, null);
}

Reply MarkPaid(string no)
{
    if (!Orders.TryGetValue(no, out var o)) return Json(O(("error", "unknown out_trade_no")), 404);
    // Nothing is sent to the order's notify_url, whereas WeChat Pay posts a payment notice there
    // once the user pays.
    if (o.State == "NOTPAY") (o.State, o.TxId, o.TimeEnd) = ("SUCCESS", "4200000" + Now("yyyyMMdd") + (++Seq).ToString("D13"), Now("yyyyMMddHHmmss"));
    return Json(O(("out_trade_no", no), ("trade_state", o.State), ("transaction_id", o.TxId), ("time_end", o.TimeEnd), ("total_fee", o.Fee)));
}

// ---------- the mall's CRM ----------
Reply Crm(string rest, string query, string method, string text)
{
    if (rest == "WeChatPay.ashx")   // the pay notice the site forwards
    {
        string? why;
        try { var p = Xml(text); why = Get(p, "return_code") != "SUCCESS" ? "return_code is not SUCCESS" : Get(p, "out_trade_no") == "" ? "out_trade_no missing" : null; }
        catch (Exception e) { why = "notice is not XML: " + e.Message; }
        return XmlReply(new() { ["return_code"] = why == null ? "SUCCESS" : "FAIL", ["return_msg"] = why ?? "OK" });
    }
    var o = O(("apiStatus", 0), ("sysStatus", 0), ("timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds()), ("isVip", 0), ("info", "ok"));
    JsonNode? req = null;
    if (text.Trim() != "")
        try { req = JsonNode.Parse(text); }
        catch { req = text; if (method == "POST") (o["apiStatus"], o["info"]) = (1, "request body is not valid JSON"); }
    if (rest == "WeChat.submitBuyCodeCouponPay" && (req?["data"]?["code"]?.ToString() ?? "") == "")   // the paid code coupon
        (o["apiStatus"], o["info"]) = (1, "code missing");
    o["data"] = O(("service", rest + query), ("request", req));
    return Json(o);
}

// ---------- the car park system ----------
// Body {"data":"<base64>"}: 3DES-CBC, PKCS7, key = ParkingKey, IV = yyyyMMdd (GB2312 bytes), as
// WeChatParkInterface.DES3Encrypt. A body it cannot decrypt gets {"resCode":1,"resMsg":...} with status 200.
Reply Park(string route, string text)
{
    JsonObject Msg(int c, string m) => O(("resCode", c), ("resMsg", m));
    if (!ParkRoutes.Contains(route)) return Json(Msg(1, "unknown route " + route), 404);
    byte[] cipher;
    try { cipher = Convert.FromBase64String(JsonNode.Parse(text)?["data"]?.GetValue<string>() ?? throw new Exception()); }
    catch { return Json(Msg(1, "body must be {\"data\":\"<base64 of the 3DES ciphertext>\"}")); }
    var gb = Encoding.GetEncoding("GB2312");
    using var des = TripleDES.Create();
    des.Key = gb.GetBytes(ParkKey);
    foreach (var day in new[] { DateTime.Now, DateTime.Now.AddDays(-1) })   // yesterday too, for calls across midnight
        try
        {
            var plain = gb.GetString(des.DecryptCbc(cipher, gb.GetBytes(day.ToString("yyyyMMdd"))));
            var o = Msg(0, "ok");
            (o["route"], o["request"]) = (route, plain.Trim() == "" ? null : JsonNode.Parse(plain));
            return Json(o);
        }
        catch { }
    return Json(Msg(1, "cannot decrypt data (3DES key/date) or it is not JSON"));
}

record Reply(int Status, string Type, byte[] Body, string? Location = null);
class Card { public string CardId = "", Status = "NORMAL", Number = ""; public bool Active; }
class Order { public Dict Req = new(); public string PrepayId = "", State = "NOTPAY", TxId = "", TimeEnd = ""; public int Fee, Refunded; public Dictionary<string, (string Id, int Fee)> Refunds = new(); }
