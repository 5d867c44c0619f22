/*
 * End-to-end tests that call the running site's handlers over HTTP and check their JSON answers,
 * the files they write under Site.Root, and signatures recomputed with the Site helpers. Json is
 * the common path: it fails the test on any non-200 status, so a handler reporting a failed call
 * must still answer 200, with errCode 1000 and the message that AssertError compares. Unique makes
 * fresh identifiers so that tests sharing the site and its saved files don't collide. Tickets are
 * fetched from SaveWeChatData just before use, so each signature is checked against the ticket the
 * handler signs with.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace WeChatWeb.Tests;

/// <summary>SaveWeChatData, WXJSSDK, WeChatAPPHandle, WeChatCardActivate and SendModelMessage (WeChat API, JS-SDK, member card).</summary>
public class WeChatApiTests
{
    /// <summary>
    /// A null body sends a GET; any other string, even an empty one, is POSTed as application/json.
    /// The assertion message carries the url, status and body to show why a call failed.
    /// </summary>
    static async Task<JsonNode> Json(string url, string body = null)
    {
        var (status, text) = body == null ? await Site.Get(url) : await Site.Post(url, body);
        Assert.True(status == HttpStatusCode.OK, url + " → " + status + " " + text);
        return JsonNode.Parse(text);
    }

    /// <summary>
    /// The prefix plus the first 12 hex digits of a new GUID, so Unique("m") gives a 13-character
    /// name.
    /// </summary>
    static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// errCode 1000 is how the handlers report a failed call. errMessage must match exactly,
    /// including the empty string expected for an unknown func.
    /// </summary>
    static void AssertError(JsonNode r, string errMessage)
    {
        Assert.Equal(1000, (int)r["errCode"]);
        Assert.Equal(errMessage, (string)r["errMessage"]);
    }

    [Fact]
    public async Task SaveWeChatData_Get_GivesAWorkingAccessTokenAndBothTickets()
    {
        // A GET with no func answers the access token in result, together with two tickets that
        // must be distinct.
        var r = await Json("SaveWeChatData.ashx");
        Assert.Equal(0, (int)r["errCode"]);
        Assert.NotEqual("", (string)r["ticket"]);
        Assert.NotEqual("", (string)r["ticket_wxcard"]);
        Assert.NotEqual((string)r["ticket"], (string)r["ticket_wxcard"]);
        // The token is shown to be usable by calling user/get on Stubs with it directly; an error
        // answer there would contain errcode.
        var (_, check) = await Site.Get(Site.Stubs + "cgi-bin/user/get?access_token=" + (string)r["result"]);
        Assert.DoesNotContain("errcode", check);
    }

    [Fact]
    public async Task SaveWeChatData_Menu_IsCreatedThenSavedToMenuInfo_AndABadMenuIsRefused()
    {
        string name = Unique("m");
        var menu = "{\"button\":[{\"type\":\"click\",\"name\":\"" + name + "\",\"key\":\"K1\"}]}";
        // Order matters: SetMenuToWechat sends the menu, then SetMenu writes MenuInfo.json, whose
        // first button must carry the fresh name.
        Assert.Equal("ok", (string)(await Json("SaveWeChatData.ashx?func=SetMenuToWechat", menu))["result"]);
        Assert.Equal("ok", (string)(await Json("SaveWeChatData.ashx?func=SetMenu", ""))["result"]);
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(Site.Root, "WeChatData/MenuInfo.json")));
        Assert.Equal(name, (string)saved["button"][0]["name"]);

        // An empty button array, a body that is not JSON and an unknown func each come back with
        // status 200 and errCode 1000.
        AssertError(await Json("SaveWeChatData.ashx?func=SetMenuToWechat", "{\"button\":[]}"), "invalid button size");
        AssertError(await Json("SaveWeChatData.ashx?func=SetMenuToWechat", "not a menu"), "data format error");
        AssertError(await Json("SaveWeChatData.ashx?func=NoSuchFunc", ""), "");
    }

    [Fact]
    public async Task SaveWeChatData_SetUserAttention_SavesEveryFollowersOpenId()
    {
        // Minting a code for a new user and exchanging it for an openid yields an openid that the
        // test then expects to find in the saved follower list.
        string code = await Site.Code(Unique("fan"));
        var (_, token) = await Site.Get(Site.Stubs + "sns/oauth2/access_token?appid=" + Site.Setting("appId") + "&secret="
            + Site.Setting("appsecret") + "&code=" + code + "&grant_type=authorization_code");
        string openid = (string)JsonNode.Parse(token)["openid"];
        Assert.Equal("ok", (string)(await Json("SaveWeChatData.ashx?func=SetUserAttention", ""))["result"]);
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(Site.Root, "WeChatData/UserAttention.json"))).AsArray();
        Assert.Contains(openid, saved.Select(x => (string)x));
    }

    [Fact]
    public async Task WXJSSDK_ShareConfig_IsSignedWithTheJsapiTicket()
    {
        string ticket = (string)(await Json("SaveWeChatData.ashx"))["ticket"];
        // A unique page url makes the echoed url proof that the handler signed the url it was
        // given.
        string url = "http://mall.example/page?id=" + Unique("p");
        var r = await Json("WXCRM/WX_WEB/WXJSSDK.ashx?func=shareconfig", "{\"url\":\"" + url + "\"}");
        Assert.Equal(0, (int)r["errCode"]);
        var c = r["result"];
        Assert.Equal(url, (string)c["url"]);
        Assert.Equal(Site.Setting("appId"), (string)c["appId"]);
        // SHA-1 over jsapi_ticket, noncestr, timestamp and url, joined as query pairs in that
        // order, using the nonce and timestamp the handler returned.
        Assert.Equal(Site.Sha1("jsapi_ticket=" + ticket + "&noncestr=" + c["nonceStr"] + "&timestamp=" + c["timestamp"] + "&url=" + url), (string)c["signature"]);
    }

    [Fact]
    public async Task WXJSSDK_EmptyBodyIsAnErrorAnswer_UnknownFuncIs500()
    {
        // An empty body gets status 200 with errCode 1000, while an unknown func gives a 500. That
        // is why Site.Post is called directly here instead of Json.
        AssertError(await Json("WXCRM/WX_WEB/WXJSSDK.ashx?func=shareconfig", ""), "微信处理错误！");
        var (status, _) = await Site.Post("WXCRM/WX_WEB/WXJSSDK.ashx?func=NoSuchFunc", "{}");
        Assert.Equal(HttpStatusCode.InternalServerError, status);
    }

    [Fact]
    public async Task WeChatAPPHandle_AddCard_IsSignedWithTheSortedCardTicketTimestampCardIdNonce()
    {
        string ticket = (string)(await Json("SaveWeChatData.ashx"))["ticket_wxcard"];
        // The body is empty; the card id expected back comes from the cardId setting.
        var r = await Json("WeChatAPPHandle.ashx?service=addCard", "");
        Assert.Equal(0, (int)r["errCode"]);
        var c = r["result"];
        Assert.Equal(Site.Setting("cardId"), (string)c["cardId"]);
        // The card signature sorts the ticket, timestamp, cardId and nonce_str ordinally and
        // hashes their plain concatenation, with no separators.
        var parts = new[] { ticket, (string)c["timestamp"], (string)c["cardId"], (string)c["nonce_str"] };
        Array.Sort(parts, StringComparer.Ordinal);
        Assert.Equal(Site.Sha1(string.Concat(parts)), (string)c["signature"]);
    }

    [Fact]
    public async Task WeChatAPPHandle_MemberCard_FromEncryptedCodeToActivatedThenUnavailable()
    {
        const string u = "WeChatAPPHandle.ashx?service=";
        string code = Unique("C"), cardId = Unique("p"), number = Unique("M");
        // A bare GET and SendWXMESSAGETest with an empty object both answer ok.
        Assert.Equal("ok", (string)(await Json("WeChatAPPHandle.ashx"))["result"]);
        Assert.Equal("ok", (string)(await Json(u + "SendWXMESSAGETest", "{}"))["result"]);
        // encrypt_code is the Base64 of the code, and getCode must return the original code, so
        // the round-trip is checked.
        Assert.Equal(code, (string)(await Json(u + "getCode", "{\"encrypt_code\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(code)) + "\"}"))["result"]);
        string url = (string)(await Json(u + "geturl", "{\"card_id\":\"" + cardId + "\",\"outer_str\":\"shop7\"}"))["result"];
        Assert.Contains("card_id=" + cardId, url);
        Assert.Contains("outer_str=shop7", url);
        // getInfo returns the form info as a JSON string inside result, hence the second parse;
        // the mobile field is listed first.
        var info = JsonNode.Parse((string)(await Json(u + "getInfo", "{\"activate_ticket\":\"" + Unique("t") + "\"}"))["result"]);
        Assert.Equal("USER_FORM_INFO_FLAG_MOBILE", (string)info["common_field_list"][0]["name"]);
        string card = "{\"code\":\"" + code + "\",\"card_id\":\"" + cardId + "\"";
        // The steps must run in this order: activation stores the membership number, getuserInfo
        // then shows it with status NORMAL, and after unActivateCard the same card reads
        // UNAVAILABLE.
        Assert.Equal("ok", (string)(await Json(u + "ActivateCard", card + ",\"membership_number\":\"" + number + "\"}"))["result"]);
        var user = (await Json(u + "getuserInfo", card + "}"))["result"];
        Assert.Equal(number, (string)user["membership_number"]);
        Assert.Equal("NORMAL", (string)user["user_card_status"]);
        Assert.Equal("ok", (string)(await Json(u + "unActivateCard", card + ",\"reason\":\"lost\"}"))["result"]);
        Assert.Equal("UNAVAILABLE", (string)(await Json(u + "getuserInfo", card + "}"))["result"]["user_card_status"]);
    }

    /// <summary>
    /// Each case leaves out or spoils one argument, for example "!!" is not Base64. It expects
    /// status 200 with errCode 1000 and the given message.
    /// </summary>
    [Theory]
    [InlineData("getCode", "{\"encrypt_code\":\"!!\"}", "invalid code")]
    [InlineData("geturl", "{\"outer_str\":\"shop7\"}", "invalid card id")]
    [InlineData("getInfo", "{}", "invalid args")]
    [InlineData("ActivateCard", "{\"code\":\"Act1\",\"card_id\":\"pX\"}", "invalid args")]
    [InlineData("getuserInfo", "{\"code\":\"NeverSeen0\",\"card_id\":\"pX\"}", "invalid code")]
    [InlineData("unActivateCard", "{\"code\":\"NeverSeen0\",\"card_id\":\"pX\",\"reason\":\"x\"}", "invalid code")]
    [InlineData("SendWXMESSAGE", "{\"CardCode\":\"C1\",\"Sale\":\"10\"}", "invalid openid")]
    public async Task WeChatAPPHandle_WeChatErrorBecomesErrCode1000WithItsErrmsg(string service, string body, string errmsg) =>
        AssertError(await Json("WeChatAPPHandle.ashx?service=" + service, body), errmsg);

    [Fact]
    public async Task WeChatAPPHandle_SendWXMESSAGE_SendsTheSaleTemplateAndSavesIt()
    {
        // The unique openid lets the test pick exactly one line out of all the savemsg log files.
        string openid = Unique("o"), sale = "123.45";
        var body = "{\"OpenId\":\"" + openid + "\",\"CardCode\":\"V001\",\"StoreName\":\"Shop\",\"TimeShopping\":\"2024-05-01 10:00\",\"Sale\":\""
            + sale + "\",\"Cent\":\"12\",\"ValidCent\":\"300\",\"IsSaveMsg\":\"Y\"}";
        Assert.Equal("ok", (string)(await Json("WeChatAPPHandle.ashx?service=SendWXMESSAGE", body))["result"]);
        // With IsSaveMsg set to Y, the sent message is expected under log/message. Single fails if
        // the openid appears on no line or on several lines.
        var line = Directory.GetFiles(Path.Combine(Site.Root, "log/message"), "savemsg_*.log").SelectMany(File.ReadAllLines).Single(l => l.Contains(openid));
        // The saved line must carry a numeric msgid, the sale template id from the settings and
        // the sale amount.
        Assert.Matches("msgid:\\d+", line);
        Assert.Contains(Site.Setting("TemplateSale"), line);
        Assert.Contains(sale, line);
    }

    [Fact]
    public async Task WeChatCardActivate_EveryFunc_AndWeChatErrorsBecomeErrCode1000()
    {
        const string u = "WeChatCardActivate.ashx?func=";
        string code = Unique("A"), cardId = Unique("p");
        string enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(code));
        // Unlike WeChatAPPHandle, this handler takes its arguments inside a data object. The code
        // again round-trips through Base64.
        Assert.Equal(code, (string)(await Json(u + "getCode", "{\"apiStatus\":0,\"data\":{\"encrypt_code\":\"" + enc + "\"}}"))["result"]);
        var info = JsonNode.Parse((string)(await Json(u + "getInfo", "{\"data\":{\"activate_ticket\":\"" + Unique("t") + "\"}}"))["result"]);
        // The name field is the second entry of common_field_list.
        Assert.Equal("USER_FORM_INFO_FLAG_NAME", (string)info["common_field_list"][1]["name"]);
        string card = "{\"code\":\"" + code + "\",\"card_id\":\"" + cardId + "\"";
        Assert.Equal("ok", (string)(await Json(u + "ActivateCard", card + ",\"membership_number\":\"N1\"}"))["result"]);
        Assert.Equal("ok", (string)(await Json(u + "unActivateCard", card + ",\"reason\":\"lost\"}"))["result"]);

        // Activating the same card again after unActivateCard fails with invalid code. So do an
        // encrypt_code that is not Base64, a missing activate_ticket and a code never issued.
        AssertError(await Json(u + "ActivateCard", card + ",\"membership_number\":\"N1\"}"), "invalid code");
        AssertError(await Json(u + "getCode", "{\"data\":{\"encrypt_code\":\"%%\"}}"), "invalid code");
        AssertError(await Json(u + "getInfo", "{\"data\":{}}"), "invalid args");
        AssertError(await Json(u + "unActivateCard", "{\"code\":\"" + Unique("Z") + "\",\"card_id\":\"pX\"}"), "invalid code");
    }

    [Fact]
    public async Task SendModelMessage_SendPark_SendsTheParkingTemplate_OrAnswersWeChatsError()
    {
        // A full parking message to a fresh openid succeeds. Without openid the answer is errCode
        // 1000, and an empty body is refused with its own message.
        var body = "{\"openid\":\"" + Unique("o") + "\",\"carNo\":\"A12345\",\"inTime\":\"2024-05-01 09:00\",\"payTime\":\"2024-05-01 11:00\",\"parkTime\":\"2h\",\"payMoney\":\"10.00\"}";
        var r = await Json("SendModelMessage.ashx?func=SendPark", body);
        Assert.Equal(0, (int)r["errCode"]);
        Assert.Equal("ok", (string)r["result"]);
        AssertError(await Json("SendModelMessage.ashx?func=SendPark", "{\"carNo\":\"A12345\"}"), "invalid openid");
        AssertError(await Json("SendModelMessage.ashx?func=SendPark", ""), "请求数据为空");
    }
}
