/*
 * Drives CALVOLIO.ashx over HTTP and checks its text answers, XML replies and encrypted frames.
 * Sign rebuilds the sorted SHA-1 signatures the handler verifies, and Msg builds the inbound
 * message XML. Encrypt and Decrypt mirror the handler's AES framing, so a test can send a payload
 * the handler accepts and also open the reply it sends back. A fresh GUID nonce in each test keeps
 * users and echo strings apart between runs.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace WeChatWeb.Tests;

// CALVOLIO.ashx: WeChat's server check and the messages WeChat forwards, plain and encrypted.
public class MessageTests
{
    /// <summary>
    /// The same value is signed and sent unchanged, so the handler recomputes the same hash; Msg
    /// also uses it as CreateTime.
    /// </summary>
    const string Ts = "1700000000";

    /// <summary>
    /// Parts are sorted ordinally before joining, so argument order does not matter: Sign("b", "a")
    /// hashes "ab".
    /// </summary>
    static string Sign(params string[] parts) => Site.Sha1(string.Concat(parts.Order(StringComparer.Ordinal)));

    static string Msg(string from, string type) => "<xml><ToUserName><![CDATA[gh_mall]]></ToUserName><FromUserName><![CDATA[" + from
        + "]]></FromUserName><CreateTime>" + Ts + "</CreateTime><MsgType><![CDATA[" + type + "]]></MsgType><Content><![CDATA[你好]]></Content></xml>";

    // WeChat's message encryption: AES-256-CBC, key = Base64(EncodingAESKey + "="), IV = its first 16 bytes.
    static Aes Cipher()
    {
        var aes = Aes.Create();
        // Only the key is set here; the IV is passed to each call as the key's first 16 bytes.
        aes.Key = Convert.FromBase64String(Site.Setting("EncodingAESKey") + "=");
        return aes;
    }

    static string Encrypt(string message, string appId)
    {
        byte[] msg = Encoding.UTF8.GetBytes(message), len = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, msg.Length);
        // The layout is 16 random bytes, the message length as a big-endian Int32, the UTF-8
        // message, then the appId.
        var plain = RandomNumberGenerator.GetBytes(16).Concat(len).Concat(msg).Concat(Encoding.UTF8.GetBytes(appId)).ToList();
        // The plaintext is padded by hand to a multiple of 32, hence PaddingMode.None: 70 bytes
        // give 70 % 32 = 6, so 26 bytes of value 26 follow, and an exact multiple gains a full 32.
        int pad = 32 - plain.Count % 32;
        plain.AddRange(Enumerable.Repeat((byte)pad, pad));
        var aes = Cipher();
        return Convert.ToBase64String(aes.EncryptCbc(plain.ToArray(), aes.Key[..16], PaddingMode.None));
    }

    static (string Message, string AppId) Decrypt(string base64)
    {
        var aes = Cipher();
        var plain = aes.DecryptCbc(Convert.FromBase64String(base64), aes.Key[..16], PaddingMode.None);
        int len = BinaryPrimitives.ReadInt32BigEndian(plain.AsSpan(16));
        // The appId ends where the padding starts, and the padding's size is read from the last
        // byte: 96 bytes with pad 26 and a 40-byte message leave 96 − 26 − 20 − 40 = 10 bytes of
        // appId.
        return (Encoding.UTF8.GetString(plain, 20, len), Encoding.UTF8.GetString(plain, 20 + len, plain.Length - plain[^1] - 20 - len));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task ServerCheck_EchoesOnlyWhenSigned(bool signed, bool withEcho)
    {
        string nonce = Guid.NewGuid().ToString("N"), echo = "echo" + nonce[..8];
        var sig = Sign(signed ? Site.Setting("token") : "wrongtoken", Ts, nonce);
        var (_, body) = await Site.Get("CALVOLIO.ashx?signature=" + sig + "&timestamp=" + Ts + "&nonce=" + nonce + (withEcho ? "&echostr=" + echo : ""));
        // Without echostr the body is empty whatever the signature; with it, a valid signature
        // gets the echo back and a wrong one gets "False".
        Assert.Equal(!withEcho ? "" : signed ? echo : "False", body);
    }

    [Fact]
    public async Task RawMessage_TextGoesToCustomerService_EventIsAcknowledged_UnsignedIsRefused()
    {
        string nonce = Guid.NewGuid().ToString("N"), user = "o" + nonce[..12], query = "CALVOLIO.ashx?timestamp=" + Ts + "&nonce=" + nonce;
        string signed = query + "&signature=" + Sign(Site.Setting("token"), Ts, nonce);

        var reply = XElement.Parse((await Site.Post(signed, Msg(user, "text"), "text/xml")).Body);
        // The text message is handed to customer service, with To and From swapped in the reply.
        Assert.Equal((user, "gh_mall", "transfer_customer_service"), ((string)reply.Element("ToUserName"), (string)reply.Element("FromUserName"), (string)reply.Element("MsgType")));
        Assert.Equal("success", (await Site.Post(signed + "&encrypt_type=raw", Msg(user, "event"), "text/xml")).Body);
        // A wrong signature and a missing signature are both answered "False".
        Assert.Equal("False", (await Site.Post(query + "&signature=" + Sign("wrongtoken", Ts, nonce), Msg(user, "text"), "text/xml")).Body);
        Assert.Equal("False", (await Site.Post(query, Msg(user, "text"), "text/xml")).Body);
    }

    [Theory]
    [InlineData("text", null)]
    [InlineData("event", "success")]
    public async Task AesMessage_IsDecryptedAndTheReplyEncrypted(string type, string plainReply)
    {
        string nonce = Guid.NewGuid().ToString("N"), user = "o" + nonce[..12], encrypted = Encrypt(Msg(user, type), Site.Setting("appId"));
        // In AES mode the Encrypt text is signed as a fourth part, alongside the token, timestamp
        // and nonce.
        var (_, body) = await Site.Post("CALVOLIO.ashx?encrypt_type=aes&timestamp=" + Ts + "&nonce=" + nonce + "&msg_signature="
            + Sign(Site.Setting("token"), Ts, nonce, encrypted), "<xml><ToUserName>gh_mall</ToUserName><Encrypt>" + encrypted + "</Encrypt></xml>", "text/xml");
        var frame = XElement.Parse(body);
        var cipher = (string)frame.Element("Encrypt");
        // The reply is signed over its own TimeStamp and Nonce, so both are read from the frame
        // rather than taken from the request.
        Assert.Equal(Sign(Site.Setting("token"), (string)frame.Element("TimeStamp"), (string)frame.Element("Nonce"), cipher), (string)frame.Element("MsgSignature"));
        var (reply, appId) = Decrypt(cipher);
        Assert.Equal(Site.Setting("appId"), appId);
        // A null plainReply marks the text case, whose decrypted reply is XML; an event must
        // decrypt to exactly "success".
        if (plainReply != null)
            Assert.Equal(plainReply, reply);
        else
            Assert.Equal((user, "transfer_customer_service"), ((string)XElement.Parse(reply).Element("ToUserName"), (string)XElement.Parse(reply).Element("MsgType")));
    }

    [Theory]
    [InlineData("signature", -40001)]
    [InlineData("xml", -40002)]
    [InlineData("appid", -40005)]
    public async Task AesMessage_DecryptErrors(string fault, int code)
    {
        string nonce = Guid.NewGuid().ToString("N");
        // Each case breaks one thing while the rest stays valid: a different appId inside the
        // payload, a wrong token, or the closing tags left off.
        var encrypted = Encrypt(Msg("o" + nonce[..12], "text"), fault == "appid" ? "wx0000000000000000" : Site.Setting("appId"));
        var sig = Sign(fault == "signature" ? "wrongtoken" : Site.Setting("token"), Ts, nonce, encrypted);
        var post = "<xml><ToUserName>gh_mall</ToUserName><Encrypt>" + encrypted + (fault == "xml" ? "" : "</Encrypt></xml>");
        var (_, body) = await Site.Post("CALVOLIO.ashx?encrypt_type=aes&timestamp=" + Ts + "&nonce=" + nonce + "&msg_signature=" + sig, post, "text/xml");
        Assert.Equal("ERR: Decrypt fail, ret: " + code, body);
    }
}
