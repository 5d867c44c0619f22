/*
 * Shared helpers for the tests. A single HttpClient sends requests to the site or to the server at
 * Stubs and returns the status together with the body text. The appSettings of the checkout's
 * Web.config are read once into a dictionary. Hash helpers recompute the signatures the site must
 * produce. Root is found by walking up from the test binaries and is set before the settings are
 * loaded, so a missing Web.config makes FindRoot throw and the whole class fail to initialize.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace WeChatWeb.Tests;

/// <summary>
/// The site (http://127.0.0.1:8080/) and stand-ins (http://127.0.0.1:8081/) that ./run start brought up,
/// with the secrets of src/Web.config.
/// </summary>
public static class Site
{
    public const string Url = "http://127.0.0.1:8080/";
    public const string Stubs = "http://127.0.0.1:8081/";

    /// <summary>
    /// Redirects are not followed, so Code can read the Location header of the authorize response.
    /// Cookies are off, so each request carries only what the test puts on it. This one instance is
    /// shared by every test.
    /// </summary>
    public static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>The site root, src/ of this checkout.</summary>
    public static readonly string Root = FindRoot();

    /// <summary>
    /// Relies on Root already being set, which holds because static initializers run in textual
    /// order. ToDictionary throws if appSettings has the same key twice.
    /// </summary>
    static readonly Dictionary<string, string> settings = XDocument.Load(Path.Combine(Root, "Web.config"))
        .Descendants("appSettings").Elements("add")
        .ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));

    /// <summary>
    /// Throws KeyNotFoundException for a key that is not in appSettings.
    /// </summary>
    public static string Setting(string key) => settings[key];

    static string FindRoot()
    {
        // Walks from the test output folder up to the file-system root and returns the first src
        // folder that holds Web.config. From a bin folder inside the checkout, this reaches the
        // checkout's src after a few steps.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string root = Path.Combine(dir.FullName, "src");
            if (File.Exists(Path.Combine(root, "Web.config")))
                return root;
        }
        throw new FileNotFoundException("src/Web.config");
    }

    public static async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string url, HttpContent content = null)
    {
        // A url beginning with http is used as it is, as for calls to Stubs; any other url is
        // taken relative to Url.
        using var request = new HttpRequestMessage(method, url.StartsWith("http") ? url : Url + url) { Content = content };
        using var response = await Http.SendAsync(request);
        // The status is returned rather than checked, so each caller decides whether a non-200
        // answer is a failure.
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public static Task<(HttpStatusCode Status, string Body)> Post(string url, string body, string type = "application/json") =>
        Send(HttpMethod.Post, url, new StringContent(body, Encoding.UTF8, type));

    public static Task<(HttpStatusCode Status, string Body)> Get(string url) => Send(HttpMethod.Get, url);

    /// <summary>
    /// Lowercase hex SHA-1 of the UTF-8 text, the form in which the site's signatures are compared.
    /// </summary>
    public static string Sha1(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>WeChat Pay v2 sign: uppercase MD5 of the ordinal-sorted non-empty k=v pairs, then &amp;key=KEY.</summary>
    public static string PaySign(IDictionary<string, string> fields) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(string.Join("&", fields
            .Where(f => f.Key != "sign" && !string.IsNullOrEmpty(f.Value))
            .OrderBy(f => f.Key, StringComparer.Ordinal)
            .Select(f => f.Key + "=" + f.Value)) + "&key=" + Setting("KEY"))));

    /// <summary>
    /// Builds an unindented xml element with one child per field, in the dictionary's order;
    /// XElement escapes the values.
    /// </summary>
    public static string PayXml(IDictionary<string, string> fields) =>
        new XElement("xml", fields.Select(f => new XElement(f.Key, f.Value))).ToString(SaveOptions.DisableFormatting);

    /// <summary>A WeChat code for the user, minted by the stand-in's authorize page for redirect.</summary>
    public static async Task<string> Code(string user, string redirect = Url, string scope = "snsapi_userinfo")
    {
        // The user parameter names who the code is minted for. The code is then read from the
        // query string of the redirect in the Location header.
        using var response = await Http.GetAsync(Stubs + "connect/oauth2/authorize?appid=" + Setting("appId") + "&redirect_uri="
            + Uri.EscapeDataString(redirect) + "&response_type=code&scope=" + scope + "&state=STATE&user=" + user);
        var location = response.Headers.Location.ToString();
        return System.Web.HttpUtility.ParseQueryString(new Uri(location).Query)["code"];
    }
}
