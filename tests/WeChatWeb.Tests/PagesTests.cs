/*
 * Tests the WeChat login flow of member pages, pages that open without login, the TestConnection
 * page, the WeChatUser.ashx JSON endpoint and the start-up log. A member page redirects to the
 * authorize URL and, once back with a code, embeds the user's ids in a script. Sns exchanges a
 * separate fresh code for the same user at Site.Stubs to learn the unionid and openid that are
 * expected. User posts JSON to WeChatUser.ashx and unpacks the reply.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using Xunit;

namespace WeChatWeb.Tests;

// Member pages (BasePage login), plain pages, TestConnection, WeChatUser.ashx, application start.
public class PagesTests
{
    /// <summary>
    /// Ten hex characters of a new GUID keep each test's user apart from every other.
    /// </summary>
    static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    // What WeChat says of the user: a fresh code of theirs exchanged at the stand-in.
    static async Task<JsonNode> Sns(string user) => JsonNode.Parse((await Site.Get(Site.Stubs
        + "sns/oauth2/access_token?appid=" + Site.Setting("appId") + "&secret=" + Site.Setting("appsecret") + "&code="
        + await Site.Code(user) + "&grant_type=authorization_code")).Body);

    static async Task<(string Code, string Msg, string FirstId, string SecoundId, string TempToken)> User(string json)
    {
        var r = JsonNode.Parse((await Site.Post("WeChatUser.ashx", json)).Body);
        // A field missing from the reply casts to null, which the expected tuples use to assert
        // that it is absent.
        return ((string)r["code"], (string)r["msg"], (string)r["firstId"], (string)r["secoundId"], (string)r["temptoken"]);
    }

    [Fact]
    public async Task MemberPage_RedirectsToAuthorize_ThenWritesIdentityAndSettingsScript()
    {
        string user = Unique("page"), page = Site.Url + "WeChatMallIntroduction/Park.aspx?x=" + user;
        using var first = await Site.Http.GetAsync(page);
        var authorize = first.Headers.Location.ToString();
        Assert.StartsWith(Site.Setting("wxOpenUrl") + "connect/oauth2/authorize?appid=" + Site.Setting("appId") + "&", authorize);
        // The redirect_uri must decode back to the exact page URL, query included, so the login
        // returns to the page that was asked for.
        Assert.Equal(page, HttpUtility.ParseQueryString(new Uri(authorize).Query)["redirect_uri"]);

        // the user lets WeChat log them in: the authorize page sends them back with a code
        using var back = await Site.Http.GetAsync(authorize.Split('#')[0] + "&user=" + user);
        var (status, body) = await Site.Get(back.Headers.Location.ToString());
        // The ids come from a different code for the same user, so they must match those the page
        // got from its own code.
        var me = await Sns(user);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Matches("<title>\\s*" + Site.Setting("title") + "\\s*</title>", body);
        Assert.Contains("var firstId='" + me["unionid"] + "',secoundId='" + me["openid"] + "',publicId=" + Site.Setting("publicid")
            + ",interfaceUrl='" + Site.Setting("interfaceUrl") + "'", body);

        // a code is good once: opened again, the page carries no identity
        (status, body) = await Site.Get(back.Headers.Location.ToString());
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.DoesNotContain("firstId", body);
    }

    [Theory]
    [InlineData("WeChatUpdate.aspx")]
    [InlineData("WeChatPromotion/GiftCardAccountSafe.aspx")]
    [InlineData("WeChatPromotion/Waiting.aspx")]
    [InlineData("WeChatVip/newVadio.aspx")]
    public async Task PlainPage_OpensWithoutLogin(string path)
    {
        var (status, body) = await Site.Get(path);
        Assert.Equal(HttpStatusCode.OK, status);
        // The form posts back to its own file name: for WeChatPromotion/Waiting.aspx the action is
        // Waiting.aspx.
        Assert.Contains("<form method=\"post\" action=\"" + path.Split('/')[^1] + "\" id=\"form1\">", body);
    }

    [Fact]
    public async Task GetCouponsInfo_ShowsStrHtmlEncoded()
    {
        string user = Unique("cp"), page = Site.Url + "WeChatPromotion/getCouponsInfo.aspx?str=" + Uri.EscapeDataString("a&b \"" + user + "\" > '券'");
        // The code is issued for this exact page URL, which lets the page exchange it and show the
        // identity asserted below.
        var (_, body) = await Site.Get(page + "&code=" + await Site.Code(user, page));
        // Ampersand, double quote, > and apostrophe become entities, while the Chinese character
        // passes through unchanged.
        Assert.Contains("a&amp;b &quot;" + user + "&quot; &gt; &#39;券&#39;", body);
        Assert.Contains("var firstId='" + (await Sns(user))["unionid"] + "'", body);
    }

    [Fact]
    public async Task TestConnection_ShowsTheCrmReply()
    {
        var (_, body) = await Site.Get("TestConnection.aspx");
        // The JSON is written before the page markup, so only the text up to <!DOCTYPE is parsed;
        // if that marker is absent, IndexOf gives -1 and the slice throws.
        var reply = JsonNode.Parse(body[..body.IndexOf("<!DOCTYPE")]);
        Assert.Equal((0, "WXHandler.ashx"), ((int)reply["apiStatus"], (string)reply["data"]["service"]));
        // The reply's Unix timestamp must lie within 300 seconds of this machine's clock.
        Assert.InRange((long)reply["timestamp"] - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -300, 300);
    }

    [Fact]
    public async Task WeChatUser_GetSecoundId_GivesOpenIdAndUnionId_CodeGoodOnce()
    {
        string user = Unique("wu"), ask = "{\"optype\":\"getsecoundid\",\"code\":\"" + await Site.Code(user) + "\"}";
        var me = await Sns(user);
        Assert.Equal(("0", null, (string)me["unionid"], (string)me["openid"], null), await User(ask));
        // Asking again with the same code fails with code 1 and no ids.
        Assert.Equal(("1", "微信会员信息获取失败", null, null, null), await User(ask));
    }

    [Fact]
    public async Task WeChatUser_BaseCode_GivesTempToken_GetFirstIdReadsUnionIdWithIt()
    {
        string user = Unique("wf");
        // A snsapi_base code yields the openid and a temptoken but no firstId; getfirstid then
        // trades the temptoken and secoundId for the unionid.
        var r = await User("{\"optype\":\"getsecoundid\",\"code\":\"" + await Site.Code(user, Site.Url, "snsapi_base") + "\"}");
        var me = await Sns(user);
        Assert.Equal(("0", null, (string)me["openid"]), (r.Code, r.FirstId, r.SecoundId));
        Assert.NotEmpty(r.TempToken);
        var first = await User("{\"optype\":\"getfirstid\",\"temptoken\":\"" + r.TempToken + "\",\"secoundId\":\"" + r.SecoundId + "\"}");
        Assert.Equal(("0", null, (string)me["unionid"], (string)me["openid"], null), first);
    }

    /// <summary>
    /// A GET, a missing optype or an unknown one give code 1, unparsable JSON gives code 2, and a
    /// valid getpagestatus gives code 0 with no msg.
    /// </summary>
    [Theory]
    [InlineData("GET", "{\"optype\":\"getpagestatus\"}", "1", "参数无效")]
    [InlineData("POST", "{\"code\":\"x\"}", "1", "参数无效")]
    [InlineData("POST", "{\"optype\":\"nosuch\"}", "1", "请求类型无效")]
    [InlineData("POST", "{\"optype\":", "2", "服务器繁忙，请稍后重试。")]
    [InlineData("POST", "{\"optype\":\"getpagestatus\",\"counterType\":\"coupon\"}", "0", null)]
    public async Task WeChatUser_Answers(string method, string body, string code, string msg)
    {
        var r = JsonNode.Parse((await Site.Send(new HttpMethod(method), "WeChatUser.ashx", new StringContent(body, Encoding.UTF8, "application/json"))).Body);
        Assert.Equal((code, msg), ((string)r["code"], (string)r["msg"]));
    }

    [Fact]
    public async Task ApplicationStart_GetsTheAccessTokenAndLogsIt()
    {
        await Site.Get("WeChatUpdate.aspx");   // the site has started
        // Log files are read in name order and joined, so the last start line found belongs to the
        // latest start; if there is none, FindLastIndex gives -1 and the index below throws.
        var lines = Directory.GetFiles(Path.Combine(Site.Root, Site.Setting("log.path")), "BfLog_*.log").Order().SelectMany(File.ReadLines).ToList();
        int start = lines.FindLastIndex(l => l.Contains(" INFO WeChatPlatform.InitiateData | "));
        Assert.EndsWith("access token ready", lines[start]);
        // The background process must report started at or after that start line, not only during
        // an earlier run.
        Assert.Contains(lines.Skip(start), l => l.EndsWith("INFO WeChatBackgroundProc | started"));
    }
}
