using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Xunit;

namespace WeChatWeb.Tests;

/// <summary>SendMessage.ashx (the CRM's BFCRMXML frames), the CRM relays and the car park relay.</summary>
public class CrmParkTests
{
    static string Uid() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>Posts "BFCRMXML" + code + 8-digit byte length (UTF-8, Mono's Encoding.Default) + xml; the raw answer.</summary>
    static async Task<string> Frame(string code, string xml, string magic = "BFCRMXML", int? length = null)
    {
        var bytes = Encoding.UTF8.GetBytes(xml);
        var body = Encoding.UTF8.GetBytes(magic + code + (length ?? bytes.Length).ToString("D8")).Concat(bytes).ToArray();
        return (await Site.Send(HttpMethod.Post, "SendMessage.ashx", new ByteArrayContent(body))).Body;
    }

    /// <summary>The XML of an answer frame, after checking its magic and byte length.</summary>
    static async Task<XElement> Answer(string code, string xml)
    {
        var frame = await Frame(code, xml);
        Assert.StartsWith("BFCRMXML", frame);
        var rest = frame[16..];
        Assert.Equal(int.Parse(frame[8..16]), Encoding.UTF8.GetByteCount(rest));
        return XElement.Parse(rest);
    }

    static string SaveMsgLog()
    {
        var log = Path.Combine(Site.Root, Site.Setting("log.message"));
        return string.Concat(Directory.GetFiles(log, "savemsg_*.log").Select(File.ReadAllText));
    }

    static void Same(string expected, JsonNode actual) =>
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(expected), actual), expected + " != " + actual?.ToJsonString());

    static async Task<JsonNode> Json(Task<(HttpStatusCode Status, string Body)> call)
    {
        var (status, body) = await call;
        Assert.Equal(HttpStatusCode.OK, status);
        return JsonNode.Parse(body);
    }

    [Theory]   // 0502 sale / 0503 points used: sent as template message, msgid back, saved with is_save_msg=Y
    [InlineData("0502", "<sale>128.50</sale><cent>12</cent><valid_cent>345</valid_cent>", "tplSale0001", "可用积分345")]
    [InlineData("0503", "<cent>30</cent><vip_name>张三</vip_name><valid_cent>70</valid_cent>", "tplCent0001", "尊敬的张三")]
    public async Task SendMessage_SendsTemplateAndReturnsMsgId(string code, string fields, string template, string text)
    {
        var openid = "o" + Uid();
        var resp = await Answer(code, $"<bfcrm_req><openid>{openid}</openid><member_id>M{Uid()}</member_id><member_code>C9</member_code>"
            + $"<store_name>一号店</store_name>{fields}<is_save_msg>Y</is_save_msg></bfcrm_req>");
        Assert.Equal("bfcrm_resp", resp.Name.LocalName);
        Assert.Equal("Y", (string)resp.Attribute("success"));
        var msgId = (string)resp.Element("serverMsgID");
        Assert.Matches("^[0-9]+$", msgId);
        var line = SaveMsgLog().Split('\n').Single(l => l.Contains("\"touser\":\"" + openid + "\""));
        Assert.Contains("msgid:" + msgId + " ", line);
        Assert.Contains(template, line);
        Assert.Contains(text, line);
        Assert.Contains("一号店", line);
    }

    [Fact]   // 0504: the openid of the payer behind a WeChat Pay payment code; a code WeChat rejects -> logic
    public async Task SendMessage_OpenIdFromAuthCode()
    {
        async Task<XElement> Ask(string authCode) =>
            await Answer("0504", $"<bfcrm_req><mch_id>{Site.Setting("mch_id")}</mch_id><auth_code>{authCode}</auth_code></bfcrm_req>");
        foreach (var authCode in new[] { "134567890123456789", "100000000000000001" })
        {
            var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Site.Setting("appId") + "|payer:" + authCode)));
            var resp = await Ask(authCode);
            Assert.Equal("Y", (string)resp.Attribute("success"));
            Assert.Equal("o" + hash.Replace('+', '-').Replace('/', '_')[..27], (string)resp.Element("OpenId"));
        }
        var bad = await Ask("994567890123456789");
        Assert.Equal(("N", "logic"), ((string)bad.Attribute("success"), (string)bad.Element("fail_type")));
        Assert.NotEmpty((string)bad.Element("message"));
    }

    [Theory]   // fields the handler requires, and requests it cannot process
    [InlineData("0502", "<bfcrm_req><member_id>M1</member_id></bfcrm_req>", "reqdata", "openid")]
    [InlineData("0502", "<bfcrm_req><openid>o1</openid></bfcrm_req>", "reqdata", "member_id")]
    [InlineData("0503", "<bfcrm_req><openid>o1</openid><member_id></member_id></bfcrm_req>", "reqdata", "member_id")]
    [InlineData("0503", "<bfcrm_req><member_id>M1</member_id></bfcrm_req>", "reqdata", "openid")]
    [InlineData("0504", "<bfcrm_req><mch_id>1</mch_id></bfcrm_req>", "reqdata", "auth_code")]
    [InlineData("0504", "<bfcrm_req><auth_code>134567890123456789</auth_code></bfcrm_req>", "reqdata", "mch_id")]
    [InlineData("0509", "<bfcrm_req><openid>o1</openid></bfcrm_req>", "serverproc", "0509")]
    [InlineData("0502", "<bfcrm_req><openid>o1", "serverproc", "")]
    public async Task SendMessage_FailAnswers(string code, string xml, string failType, string message)
    {
        var resp = await Answer(code, xml);
        Assert.Equal("bfwx_resp", resp.Name.LocalName);
        Assert.Equal(("N", failType), ((string)resp.Attribute("success"), (string)resp.Element("fail_type")));
        Assert.Contains(message, (string)resp.Element("message"));
    }

    [Fact]   // frames shorter than the header, with a wrong magic or a length other than the body's: no answer
    public async Task SendMessage_BadFrameGetsEmptyAnswer()
    {
        const string xml = "<bfcrm_req><openid>o1</openid><member_id>M1</member_id></bfcrm_req>";
        Assert.Equal("", await Frame("0502", xml, magic: "XXCRMXML"));
        Assert.Equal("", await Frame("0502", xml, length: xml.Length + 5));
        Assert.Equal("", (await Site.Post("SendMessage.ashx", "BFCRMXML0502", "text/plain")).Body);
    }

    [Theory]   // the query goes to the CRM's WXHandler.ashx, string-wrapped JSON is unwrapped; the counted path too
    [InlineData("WeChat.getMemberInfo")]
    [InlineData("WeChat.submitBuyCouponUnifiedorder")]
    public async Task WeChatInterface_RelaysToCrm(string service)
    {
        var id = Uid();
        var query = "?service=" + service + "&id=" + id;
        var o = await Json(Site.Post("WeChatInterface.ashx" + query, "{\"openid\":\"o" + id + "\",\"data\":\"{\\\"n\\\":2}\"}"));
        Assert.Equal(0, (int)o["apiStatus"]);
        Assert.Equal("WXHandler.ashx" + query, (string)o["data"]["service"]);
        Same("{\"openid\":\"o" + id + "\",\"data\":{\"n\":2}}", o["data"]["request"]);
    }

    [Fact]   // the counted path gives its place back after each call: more calls than the maximum all go through
    public async Task WeChatInterface_CounterIsReleased()
    {
        int max = int.Parse(Site.Setting("maxpoolcoupon"));
        for (int i = 0; i <= max; i++)
            Assert.Equal(0, (int)(await Json(Site.Post("WeChatInterface.ashx?service=WeChat.submitBuyCouponUnifiedorder", "{}")))["apiStatus"]);
    }

    [Fact]   // only POST is relayed
    public async Task WeChatInterface_GetIsIllegal()
    {
        var o = await Json(Site.Get("WeChatInterface.ashx?service=WeChat.getMemberInfo"));
        Assert.Equal((1, "非法请求"), ((int)o["apiStatus"], (string)o["info"]));
    }

    [Fact]   // the body goes to CRMUrl and the CRM's answer comes back as is, a refusal too; GET sends nothing
    public async Task WeChatCRMInterface_RelaysBody()
    {
        var id = Uid();
        var o = await Json(Site.Post("WeChatCRMInterface.ashx", "{\"vip\":\"" + id + "\",\"名\":\"李四\"}"));
        Assert.Equal(0, (int)o["apiStatus"]);
        Assert.Equal(new Uri(Site.Setting("CRMUrl")).Segments.Last(), (string)o["data"]["service"]);
        Same("{\"vip\":\"" + id + "\",\"名\":\"李四\"}", o["data"]["request"]);
        var refused = await Json(Site.Post("WeChatCRMInterface.ashx", "vip=" + id, "text/plain"));
        Assert.Equal(1, (int)refused["apiStatus"]);
        Assert.Equal("vip=" + id, (string)refused["data"]["request"]);
        Assert.Equal("", (await Site.Get("WeChatCRMInterface.ashx")).Body);
    }

    [Fact]   // form field json goes to the CRM's AppHandler.ashx with the query; GET sends nothing
    public async Task AppHandler_PostsJsonField()
    {
        var id = Uid();
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["json"] = "{\"vip\":\"" + id + "\",\"n\":3}" });
        var o = JsonNode.Parse((await Site.Send(HttpMethod.Post, "AppHandler.ashx?method=GetVip&id=" + id, form)).Body);
        Assert.Equal("AppHandler.ashx?method=GetVip&id=" + id, (string)o["data"]["service"]);
        Same("{\"vip\":\"" + id + "\",\"n\":3}", o["data"]["request"]);
        Assert.Equal("", (await Site.Get("AppHandler.ashx?method=GetVip")).Body);
    }

    [Theory]   // each service to its route, the body 3DES-encrypted (GB2312, key ParkingKey, IV yyyyMMdd): the park decrypts what was sent
    [InlineData("GetFreeSpaceNum", "find/GetFreeSpaceNum")]
    [InlineData("GetReserveRoute", "find/GetReserveRoute")]
    [InlineData("GetCarLocRoute", "find/GetCarLocRoute")]
    [InlineData("GetCarLocInfo", "find/GetCarLocInfo")]
    [InlineData("GetFuzzyCarInfo", "pay/GetFuzzyCarInfo")]
    [InlineData("GetParkingPaymentInfo", "pay/GetParkingPaymentInfo")]
    [InlineData("GetPayDetailInfo", "pay/GetPayDetailInfo")]
    [InlineData("GetPaymentRecharge", "pay/GetPaymentRecharge")]
    [InlineData("PayParkingFee", "pay/PayParkingFee")]
    public async Task WeChatParkInterface_EncryptsToRoute(string service, string route)
    {
        var sent = "{\"carNo\":\"粤B" + Random.Shared.Next(10000, 99999) + "\",\"id\":\"" + Uid() + "\"}";
        var o = await Json(Site.Post("WeChatParkInterface.ashx?service=" + service, sent));
        Assert.Equal((0, route), ((int)o["resCode"], (string)o["route"]));
        Same(sent, o["request"]);
    }

    [Fact]   // a service the handler does not know: 500, nothing sent
    public async Task WeChatParkInterface_UnknownServiceIs500()
    {
        var (status, body) = await Site.Post("WeChatParkInterface.ashx?service=GetNothing", "{\"carNo\":\"粤B12345\"}");
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal("", body);
    }
}
