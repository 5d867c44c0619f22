/*
 * Tests the pay-notice handlers, the unified-order, order-query and refund functions of three
 * payment handlers, and the two photo-upload handlers, all over HTTP through Site. Notice builds a
 * signed notice, and Site.PaySign re-signs it after each change, so only the fault a test intends
 * reaches the handler. An order is paid by posting to the Site.Stubs pay endpoint between placing
 * and querying it. JpegSize reads the size of returned thumbnails, and Form wraps Photo or other
 * bytes as a multipart image part.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Xunit;

namespace WeChatWeb.Tests;

/// <summary>Jobs 16–22: pay notices, unified orders / order query / refund, photo uploads with thumbnails.</summary>
public class PayPictureTests
{
    /// <summary>
    /// Sixteen hex characters of a new GUID make order numbers, users and folders distinct on every
    /// run.
    /// </summary>
    static string Id(string prefix) => prefix + Guid.NewGuid().ToString("N")[..16];

    /// <summary>A signed code-coupon notice.</summary>
    static Dictionary<string, string> Notice(string no, string appid = null, string returnCode = "SUCCESS")
    {
        var f = new Dictionary<string, string>
        {
            ["appid"] = appid ?? Site.Setting("appId"), ["attach"] = "att", ["bank_type"] = "CFT", ["cash_fee"] = "100",
            ["fee_type"] = "CNY", ["is_subscribe"] = "Y", ["mch_id"] = Site.Setting("mch_id"), ["nonce_str"] = Id("n"),
            ["openid"] = Id("o"), ["out_trade_no"] = no, ["result_code"] = "SUCCESS", ["return_code"] = returnCode,
            ["time_end"] = "20240101120000", ["total_fee"] = "100", ["trade_type"] = "JSAPI", ["transaction_id"] = Id("42"),
        };
        // The sign covers only the fields present right now, so any later change needs a new
        // PaySign unless the test means the check to fail.
        f["sign"] = Site.PaySign(f);
        return f;
    }

    static async Task<JsonElement> Call(string url, string body = null)
    {
        // A null body means GET and anything else means POST; a reply that is not JSON throws from
        // JsonDocument.Parse and fails the test.
        var (_, text) = body == null ? await Site.Get(url) : await Site.Post(url, body);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>Width and height from the JPEG's SOFn marker.</summary>
    static (int W, int H) JpegSize(byte[] b)
    {
        // A JPEG opens with the SOI marker FF D8, so the segment walk starts at offset 2.
        Assert.True(b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8, "not a JPEG");
        // Each step skips the two marker bytes plus the big-endian segment length, which counts
        // its own two bytes: an APP0 at offset 2 with length 16 moves i to 20. The bound i + 9 <
        // b.Length keeps every read up to b[i + 8] inside the array.
        for (int i = 2; i + 9 < b.Length; i += 2 + (b[i + 2] << 8 | b[i + 3]))
        {
            byte m = b[i + 1];
            // C0 to CF are start-of-frame codes except C4, C8 and CC; after the length and one
            // precision byte come the height at i+5 and the width at i+7, each big-endian.
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        }
        // A file without a frame header is reported as a test failure.
        throw new Xunit.Sdk.XunitException("no SOF marker");
    }

    // 64×47 JPEG
    static readonly byte[] Photo = Convert.FromBase64String("/9j/4AAQSkZJRgABAQAAAQABAAD/2wCDEAAoABwAHgAjAB4AGQAoACMAIQAjAC0AKwAoADAAPABkAEEAPAA3ADcAPAB7AFgAXQBJAGQAkQCAAJkAlgCPAIAAjACKAKAAtADmAMMAoACqANoArQCKAIwAyAERAMsA2gDuAPUBAgEEAQIAmwDBARsBLwEYAPoBLADmAP0BAgD4/9sAQwErLS08NTx2QUF2+KWMpfj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4+Pj4/8EAEQgALwBAAwEiAAIRAQMRAf/EAB8AAAEFAQEBAQEBAAAAAAAAAAABAgMEBQYHCAkKC//EALUQAAIBAwMCBAMFBQQEAAABfQECAwAEEQUSITFBBhNRYQcicRQygZGhCCNCscEVUtHwJDNicoIJChYXGBkaJSYnKCkqNDU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6g4SFhoeIiYqSk5SVlpeYmZqio6Slpqeoqaqys7S1tre4ubrCw8TFxsfIycrS09TV1tfY2drh4uPk5ebn6Onq8fLz9PX29/j5+v/EAB8BAAMBAQEBAQEBAQEAAAAAAAABAgMEBQYHCAkKC//EALURAAIBAgQEAwQHBQQEAAECdwABAgMRBAUhMQYSQVEHYXETIjKBCBRCkaGxwQkjM1LwFWJy0QoWJDThJfEXGBkaJicoKSo1Njc4OTpDREVGR0hJSlNUVVZXWFlaY2RlZmdoaWpzdHV2d3h5eoKDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uLj5OXm5+jp6vLz9PX29/j5+v/aAAwDAQACEQMRAD8AbRRSqpY4FbN21ZilcSirCxqvbJ96fXLLFJbI3VB9WVKKtFQeoBqGSLaMr0qoYiMnZ6EyouKuR0UUV0mQVPCMJn1qCpoWGNp69q58Sm4aGtFrm1JaKKK847AoopCQBk9KAK8gw5FNpWO5iaSvXjflVzz5Wu7BRRRTESrN/eH5U/zU9f0qvRWEsPBmqrSROZlHTJqJ3L9enpTaKqFGENUTKpKW4UUUVsQf/9k=");

    static MultipartFormDataContent Form(string field, string fileName, byte[] content = null)
    {
        var file = new ByteArrayContent(content ?? Photo);
        // The part is labelled image/jpeg even when its bytes are not a picture.
        file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        return new MultipartFormDataContent { { file, field, fileName } };
    }

    [Fact]
    public async Task PayNotice_IsRelayedToCrmAndItsAnswerReturned()
    {
        var url = "WeChatPayInformation.ashx";
        // A notice carrying out_trade_no comes back SUCCESS, while one with only attach is
        // answered FAIL, naming the missing field.
        var (_, ok) = await Site.Post(url, Site.PayXml(new Dictionary<string, string> { ["return_code"] = "SUCCESS", ["out_trade_no"] = Id("N") }), "text/xml");
        Assert.Contains("<return_code><![CDATA[SUCCESS]]></return_code>", ok);
        var (_, fail) = await Site.Post(url, Site.PayXml(new Dictionary<string, string> { ["return_code"] = "SUCCESS", ["attach"] = "no order number" }), "text/xml");
        Assert.Contains("<return_code><![CDATA[FAIL]]></return_code>", fail);
        Assert.Contains("out_trade_no missing", fail);
    }

    [Fact]   // signed over the fields it has: without attach, with coupon_fee; a purchase the CRM refuses is FAIL
    public async Task CodePayNotice_SignedIsPassedToCrmAndAcknowledged()
    {
        var f = Notice(Id("C"));
        // Dropping attach and adding coupon_fee, then re-signing, shows that the sign is checked
        // over whatever fields arrive.
        f.Remove("attach");
        f["coupon_fee"] = "10";
        f["sign"] = Site.PaySign(f);
        var (_, body) = await Site.Post("WeChatPayCodeInformation.ashx", Site.PayXml(f), "text/xml");
        Assert.Equal("<xml><return_code><![CDATA[SUCCESS]]></return_code><return_msg><![CDATA[OK]]></return_msg></xml>", body);
        // Freshly signed but without out_trade_no, the notice passes the checks and reaches the
        // refusal, which comes back as FAIL with "code missing".
        f.Remove("out_trade_no");
        f["sign"] = Site.PaySign(f);
        (_, body) = await Site.Post("WeChatPayCodeInformation.ashx", Site.PayXml(f), "text/xml");
        Assert.Equal("<xml><return_code><![CDATA[FAIL]]></return_code><return_msg><![CDATA[code missing]]></return_msg></xml>", body);
    }

    // A notice failing a check is not passed on: the reply is empty (an error page on Mono), never SUCCESS.
    [Theory]
    [InlineData("sign")]
    [InlineData("appid")]
    [InlineData("return_code")]
    [InlineData("result_code")]
    public async Task CodePayNotice_FailingCheckGetsNoSuccess(string bad)
    {
        // Each case breaks one check: a different appid, a failed return_code, a field altered
        // after signing, or a correctly signed failed result_code.
        var f = bad switch { "appid" => Notice(Id("C"), appid: "wx0000000000000000"), "return_code" => Notice(Id("C"), returnCode: "FAIL"), _ => Notice(Id("C")) };
        if (bad == "sign") f["total_fee"] = "1";   // changed after signing
        if (bad == "result_code")   // a failed payment, signed
        {
            f["result_code"] = "FAIL";
            f["sign"] = Site.PaySign(f);
        }
        var (_, body) = await Site.Post("WeChatPayCodeInformation.ashx", Site.PayXml(f), "text/xml");
        Assert.DoesNotContain("SUCCESS", body);
    }

    /// <summary>
    /// The '#' in billId is replaced with each test's order number, and totalMoney 12.34 is 1234
    /// fen, the total the query must report.
    /// </summary>
    const string Coupon = "{\"couponId\":\"C9\",\"billId\":\"#\",\"storeId\":\"S1\",\"couponNumber\":2,\"totalMoney\":12.34,\"couponMoney\":6.17,\"validDate\":\"2026-12-31\"}";

    // Unified order (paySign checked) → paid at the stand-in → order query → partial refund → query shows REFUND.
    [Theory]
    [InlineData("WeChatPromotion/WeChatBuyCouponsIF.ashx", "setPayUnifiedorder", Coupon, "1234")]
    [InlineData("WeChatPromotion/WeChatBuyCouponsIF.ashx", "setBMQPayUnifiedorder", Coupon, "1234")]
    [InlineData("WeChatPromotion/WeChatGIftCardPaymentIF.ashx", "setPayUnifiedorder&goumaitype=1",
        "{\"billId\":\"#\",\"totalMoney\":100,\"payAmount\":98.5,\"quantity\":2,\"faceAmount\":50,\"cardImgId\":\"img1\",\"cardType\":\"T1\"}", "9850")]
    [InlineData("WeChatPromotion/WeChatGIftCardPaymentIF.ashx", "setBMQPayUnifiedorder", Coupon, "1234")]
    [InlineData("WeChatMallIntroduction/WeChatParkingPaymentIF.ashx", "setPayUnifiedorder", "{\"orderNo\":\"#\",\"totalMoney\":8}", "800")]
    [InlineData("WeChatMallIntroduction/WeChatParkingPaymentIF.ashx", "setBMQPayUnifiedorder", Coupon, "1234")]
    public async Task PayOrder_QueryAndRefund(string handler, string func, string body, string fen)
    {
        // The user parameter supplies the payer's openid; the refusal test shows the order is
        // refused without it.
        string no = Id("P"), user = "&user=" + Id("o") + "&userId=77";
        var order = await Call(handler + "?func=" + func + user, body.Replace("#", no));
        Assert.Equal(0, order.GetProperty("errCode").GetInt32());
        var r = order.GetProperty("result");
        string S(string k) => r.GetProperty(k).GetString();
        Assert.Equal(Site.Setting("appId"), S("appId"));
        Assert.StartsWith("prepay_id=wx", S("package"));
        // The paySign must equal PaySign over appId, timeStamp, nonceStr, package and signType as
        // returned, with S serving as the value selector for each key.
        Assert.Equal(Site.PaySign(new[] { "appId", "timeStamp", "nonceStr", "package", "signType" }.ToDictionary(k => k, S)), S("paySign"));

        // Marking the order paid at Site.Stubs is what makes the next query report SUCCESS.
        await Site.Post(Site.Stubs + "stub/pay?out_trade_no=" + no, "");
        var q = (await Call(handler + "?func=chackBrand&code=" + no)).GetProperty("result");
        // total_fee is in fen: 12.34 gives 1234, 8 gives 800, and for the gift card with
        // goumaitype=1 the payAmount 98.5 gives 9850 rather than totalMoney 100.
        Assert.Equal((no, "SUCCESS", fen), (q.GetProperty("out_trade_no").GetString(), q.GetProperty("trade_state").GetString(), q.GetProperty("total_fee").GetString()));
        Assert.StartsWith("42", q.GetProperty("transaction_id").GetString());

        // Refunding 2.34 leaves part of the order unrefunded, yet the later query still shows
        // REFUND.
        var refund = await Call(handler + "?func=backMoney&code=" + no + "&money=2.34" + user);
        Assert.Equal(0, refund.GetProperty("errCode").GetInt32());
        Assert.Contains("退款退券成功", refund.GetProperty("result").GetString());
        Assert.Equal("REFUND", (await Call(handler + "?func=chackBrand&code=" + no)).GetProperty("result").GetProperty("trade_state").GetString());
    }

    // WeChat Pay's refusals come back as errCode 1000 with its message.
    [Theory]
    [InlineData("WeChatPromotion/WeChatBuyCouponsIF.ashx", Coupon)]
    [InlineData("WeChatPromotion/WeChatGIftCardPaymentIF.ashx", Coupon)]
    [InlineData("WeChatMallIntroduction/WeChatParkingPaymentIF.ashx", "{\"orderNo\":\"#\",\"totalMoney\":12.34}")]
    public async Task PayOrder_RefusalsAreErrorAnswers(string handler, string body)
    {
        string no = Id("E"), user = "&user=" + Id("o") + "&userId=78";
        async Task Refused(string url, string msg, string post = null)
        {
            var e = await Call(handler + url, post);
            Assert.Equal((1000, msg), (e.GetProperty("errCode").GetInt32(), e.GetProperty("errMessage").GetString()));
        }
        // The parking handler is called with setPayUnifiedorder, the other two with
        // setBMQPayUnifiedorder.
        string func = handler.Contains("Parking") ? "setPayUnifiedorder" : "setBMQPayUnifiedorder";
        // This order leaves out the user parameter, so no openid is sent, and it takes a number of
        // its own so that no stays unplaced.
        await Refused("?func=" + func + "&userId=78", "trade_type=JSAPI时，openid为必填参数", body.Replace("#", Id("E")));
        // Order no has not been placed yet, so the query finds no order.
        await Refused("?func=chackBrand&code=" + no, "订单不存在");
        Assert.Equal(0, (await Call(handler + "?func=" + func + user, body.Replace("#", no))).GetProperty("errCode").GetInt32());
        // A refund asked before the stub payment is refused as unpaid.
        await Refused("?func=backMoney&code=" + no + "&money=1" + user, "订单未支付");
        await Site.Post(Site.Stubs + "stub/pay?out_trade_no=" + no, "");
        // Every body totals 12.34, so 12.35 is one fen more than can be refunded.
        await Refused("?func=backMoney&code=" + no + "&money=12.35" + user, "退款金额超过订单可退金额");
        // A money value that is not a number is echoed back inside the refusal.
        await Refused("?func=backMoney&code=" + no + "&money=abc" + user, "退款金额错误：abc");
    }

    [Fact]
    public async Task UploadPhoto_SavesItAndAThirdSizeJpeg()
    {
        string hyid = Id("u");
        var (_, url) = await Site.Send(HttpMethod.Post, "WeChatPromotion/UpLoaPictures.ashx?HYID=" + hyid, Form("file", "receipt.jpg"));
        // The reply is the thumbnail's URL under /point2/, named from the HYID, digits and
        // Jifen.jpg.
        Assert.Matches("^" + Site.Setting("PicturePointIP") + "/point2/" + hyid + @"\d+Jifen\.jpg$", url);
        Assert.Equal((21, 15), JpegSize(await Site.Http.GetByteArrayAsync(url)));   // 64×47 / 3, truncated
        // The original is kept byte for byte under /point/.
        Assert.Equal(Photo, await Site.Http.GetByteArrayAsync(url.Replace("/point2/", "/point/")));
        // Bytes that are not an image, though labelled image/jpeg, get the same upload error as a
        // bad name.
        var (_, notPhoto) = await Site.Send(HttpMethod.Post, "WeChatPromotion/UpLoaPictures.ashx?HYID=" + hyid, Form("file", "receipt.jpg", "not a photo"u8.ToArray()));
        Assert.Equal("本地文件上传报错！", notPhoto);
    }

    [Theory]
    [InlineData("ok", "receipt.exe")]
    [InlineData("../up", "receipt.jpg")]
    public async Task UploadPhoto_BadNameIsRefused(string hyid, string fileName)
    {
        // Id("") appends 16 hex characters so each run uses a new HYID; EscapeDataString encodes
        // the slash, so ../ arrives intact once the query is decoded.
        var (_, body) = await Site.Send(HttpMethod.Post, "WeChatPromotion/UpLoaPictures.ashx?HYID=" + Uri.EscapeDataString(hyid + Id("")), Form("file", fileName));
        Assert.Equal("本地文件上传报错！", body);
    }

    [Fact]
    public async Task WxUploadPhoto_FetchesTheMediaAndThumbnailsIt()
    {
        // The access token comes from the Site.Stubs token endpoint with the configured appId and
        // appsecret and is used for the media uploads below.
        var token = JsonDocument.Parse(await Site.Http.GetStringAsync(Site.Stubs + "cgi-bin/token?grant_type=client_credential&appid="
            + Site.Setting("appId") + "&secret=" + Site.Setting("appsecret"))).RootElement.GetProperty("access_token").GetString();
        // Uploads the bytes as image media and returns the media_id that is later passed to the
        // handler.
        async Task<string> Upload(string fileName, byte[] content = null) => JsonDocument.Parse((await Site.Send(HttpMethod.Post,
            Site.Stubs + "cgi-bin/media/upload?type=image&access_token=" + token, Form("media", fileName, content))).Body).RootElement.GetProperty("media_id").GetString();
        var media = await Upload("a.jpg");
        // Keeps the JPEG's first three bytes and appends text, giving media that starts like a
        // JPEG but cannot be read as one.
        var broken = await Upload("b.jpg", Photo[..3].Concat("broken"u8.ToArray()).ToArray());

        string hyid = Id("w"), url = "WeChatPromotion/WxUpLoaPictures.ashx?optype=wechatimg&hyid=" + hyid;
        // The handler fetches the media by mediaid, stores it and answers with the thumbnail URL
        // in data.
        var r = await Call(url + "&mediaid=" + media);
        Assert.Equal("0", r.GetProperty("code").GetString());
        var thumb = r.GetProperty("data").GetString();
        Assert.Matches("/point2/" + hyid + @"\d+Jifen\.jpg$", thumb);
        Assert.Equal((64, 47), JpegSize(await Site.Http.GetByteArrayAsync(thumb)));   // scale 1: same size, re-encoded
        // As with a direct upload, the original bytes are kept under /point/.
        Assert.Equal(Photo, await Site.Http.GetByteArrayAsync(thumb.Replace("/point2/", "/point/")));

        var bad = await Call(url + "&mediaid=" + broken);
        // Unreadable media is answered with code 1 and a processing-failure message.
        Assert.Equal(("1", "服务器处理上传图片失败"), (bad.GetProperty("code").GetString(), bad.GetProperty("msg").GetString()));
        // Leaving out mediaid gives code 1 with the missing-information message.
        var missing = await Call(url);
        Assert.Equal(("1", "图片处理失败，信息缺失。"), (missing.GetProperty("code").GetString(), missing.GetProperty("msg").GetString()));
    }
}
