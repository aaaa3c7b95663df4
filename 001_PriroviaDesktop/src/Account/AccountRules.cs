/*
 * Provides the shared checks for account and device data and a small HTTP layer for talking to an
 * account server. The regex validators take JSON values through JsJson.Str and JsDate, so a
 * non-string value fails every check. JsUrl.Parse breaks a URL into its parts and
 * NormalizeAccountBase turns an accepted base URL into its origin. AccountFetch.Send does one
 * request with a timeout and returns the status, headers and full body together, never following
 * redirects.
 */
namespace Prirovia.Desktop.Account;

using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

/// <summary>Ported capability-ID/nonce/fingerprint/control-byte/URL/fetch rules.</summary>
public static partial class AccountRules
{
    [GeneratedRegex("^account_[A-Za-z0-9_-]{8,80}\\z")] public static partial Regex AccountId();
    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")] public static partial Regex DeviceId();
    [GeneratedRegex("^[A-Za-z0-9_-]{24,128}\\z")] public static partial Regex Nonce();
    [GeneratedRegex("^[A-Za-z0-9_-]{43}\\z")] public static partial Regex Fingerprint();
    [GeneratedRegex("^[A-Za-z0-9+/]+={0,2}\\z")] public static partial Regex Base64();
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,79}\\z")] public static partial Regex ServiceCode();
    /// <summary>
    /// Matches any single C0 control character or DEL anywhere in the string, so one IsMatch call
    /// rejects the whole value.
    /// </summary>
    [GeneratedRegex("[\\u0000-\\u001f\\u007f]")] public static partial Regex Control();
    /// <summary>
    /// Allows only visible ASCII from '!' to '~', so spaces, tabs and non-ASCII characters fail, as
    /// does an empty string.
    /// </summary>
    [GeneratedRegex(@"^[\x21-\x7e]+\z")] public static partial Regex PrintableToken();

    /// <summary>
    /// A value that JsJson.Str does not read as a string yields null and fails at once, so the
    /// regex never runs on it.
    /// </summary>
    public static bool Test(Regex regex, JsonNode? node) => JsJson.Str(node) is { } s && regex.IsMatch(s);
    public static double ParseTime(JsonNode? node) => JsDate.Parse(JsJson.Str(node));
    /// <summary>
    /// A string that parses to a time and reads back identically in ISO form, as
    /// new Date(value).toISOString() === value; e.g. 2000-01-01T00:00:00.000Z passes and
    /// 2000-01-01T00:00:00Z does not.
    /// </summary>
    public static bool IsIso(JsonNode? node) =>
        JsJson.Str(node) is { } s && JsDate.Parse(s) is var time && !double.IsNaN(time) && JsDate.ToIsoString(time) == s;
    /// <summary>
    /// Counts length in UTF-16 code units, so with maximum 2 "abc" fails, and an empty string
    /// always fails.
    /// </summary>
    public static bool BoundedText(JsonNode? node, int maximum = 128) =>
        JsJson.Str(node) is { Length: > 0 } s && s.Length <= maximum && !Control().IsMatch(s);
    /// <summary>Distinct here means Set(strings).size === length, not UnicodeString identity.</summary>
    public static bool Distinct(JsonArray array) =>
        array.Select(item => item is JsonValue v ? JsJson.Stringify(v) : Guid.NewGuid().ToString())
            .Distinct(StringComparer.Ordinal).Count() == array.Count;
    /// <summary>
    /// Needs 24 to 8192 characters, each of them visible ASCII; null fails.
    /// </summary>
    public static bool OwnerToken(string? token) => token is { Length: >= 24 and <= 8192 } && PrintableToken().IsMatch(token);
}

/// <remarks>JS WHATWG URL for http/https/ws/wss, no slashes awkwardness.</remarks>
internal sealed record JsUrl(string Protocol, string Username, string Password, string Hostname,
    string Port, string Pathname, string Search, string Hash, string Origin)
{
    public static JsUrl? Parse(string? value)
    {
        if (value is null || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var u) || u.IsFile || u.IsUnc) return null;
        if (u.Scheme is not ("http" or "https" or "ws" or "wss")) return null;
        var auth = u.UserInfo;
        var colon = auth.IndexOf(':');
        return new JsUrl(u.Scheme + ":", colon < 0 ? auth : auth[..colon], colon < 0 ? "" : auth[(colon + 1)..],
            u.Host, u.IsDefaultPort ? "" : u.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            u.AbsolutePath, u.Query == "?" ? "" : u.Query, u.Fragment == "#" ? "" : u.Fragment,
            u.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped));
    }
    /// <summary>
    /// Compares against exact host strings, so another 127.x address is not treated as loopback
    /// here.
    /// </summary>
    public bool Loopback => Hostname is "127.0.0.1" or "localhost" or "[::1]";

    /// <summary>
    /// Plain http is allowed only for a loopback host. Any user info, query, fragment or path other
    /// than "/" throws with the given code and schemeMessage. On success only the scheme-and-host
    /// origin is returned.
    /// </summary>
    public static string NormalizeAccountBase(string? value, string code, string invalidMessage, string schemeMessage)
    {
        var u = Parse(value) ?? throw new AccountDeviceContractException(code, invalidMessage);
        if ((u.Protocol != "https:" && !(u.Protocol == "http:" && u.Loopback)) || u.Username != "" || u.Password != "" ||
            u.Search != "" || u.Hash != "" || u.Pathname is not ("" or "/"))
            throw new AccountDeviceContractException(code, schemeMessage);
        return u.Origin;
    }
}

/// <summary>Ported account-client.js bounded fetch wrapper.</summary>
public static class AccountFetch
{
    public sealed class NetworkException(string message, Exception? inner = null) : Exception(message, inner);
    public sealed class TimeoutException() : Exception("aborted");

    public sealed record Response(int Status, HttpResponseHeaders Headers, byte[] Body)
    {
        /// <summary>
        /// Covers only 2xx, so a 3xx from the unfollowed redirect is not Ok.
        /// </summary>
        public bool Ok => Status is >= 200 and <= 299;
        public string Text()
        {
            var s = Utf8.Lenient.GetString(Body);
            // Drops one leading byte-order mark so the text compares and parses as expected.
            return s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
        }
        /// <summary>
        /// Joins several values for the same header with ", ", and returns null when the header is
        /// missing.
        /// </summary>
        public string? Header(string name) => Headers.TryGetValues(name, out var v) ? string.Join(", ", v) : null;
    }

    /// <summary>HttpClient without cookies/redirects to mirror credentials:omit + redirect:manual:
    /// a 3xx response surfaces to the caller (opaqueredirect-style) instead of being followed.
    /// Ported from `fetch(url, { redirect: "manual", credentials: "omit" })`.</summary>
    public static async Task<Response> Send(HttpClient http, HttpMethod method, string url,
        IReadOnlyDictionary<string, string> headers, byte[]? body, string? contentType, int timeoutMs,
        CancellationToken cancellation = default)
    {
        // Linked so that either the caller's token or the timeout set below stops the request.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        using var request = new HttpRequestMessage(method, url);
        foreach (var kv in headers)
        {
            // A header the request headers refuse, such as a content header, makes an empty
            // content object. Once content exists, each header is also offered to the content
            // headers.
            if (!request.Headers.TryAddWithoutValidation(kv.Key, kv.Value))
                request.Content ??= new ByteArrayContent([]);
            if (request.Content is { } content) content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        }
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            if (contentType is not null) request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        try
        {
            // Starts the timer before sending, so one timeout covers both the wait for headers and
            // the body read.
            cts.CancelAfter(timeoutMs);
            // Returns once headers arrive; the body is then read under the same token.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            return new Response((int)response.StatusCode,
                new HttpResponseHeaders(response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => new List<string>(h.Value),
                    StringComparer.OrdinalIgnoreCase)), bytes);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new TimeoutException();
        }
        catch (HttpRequestException ex)
        {
            // Wraps transport failures so callers can catch one network error type.
            throw new NetworkException(ex.Message, ex);
        }
    }

    /// <summary>
    /// A null body sends no content and no Content-Type.
    /// </summary>
    public static Task<Response> SendJson(HttpClient http, HttpMethod method, string url,
        IReadOnlyDictionary<string, string> headers, JsonNode? body, int timeoutMs, CancellationToken cancellation = default) =>
        Send(http, method, url, headers, body is null ? null : JsJson.StringifyUtf8(body), body is null ? null : "application/json", timeoutMs, cancellation);

    /// <summary>application/x-www-form-urlencoded (URLSearchParams-style encode, space as "+").</summary>
    public static byte[] Form(IEnumerable<(string Name, string Value)> pairs) =>
        Encoding.UTF8.GetBytes(string.Join("&", pairs.Select(p => FormEncode(p.Name) + "=" + FormEncode(p.Value))));
    /// <summary>
    /// Encodes each UTF-8 byte on its own. For example "a b/é" becomes "a+b%2F%C3%A9", because the
    /// bytes 0xC3 and 0xA9 are not ASCII letters and get percent-encoded.
    /// </summary>
    public static string FormEncode(string value)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            var c = (char)b;
            if (char.IsAsciiLetterOrDigit(c) || c == '*' || c == '-' || c == '.' || c == '_') sb.Append(c);
            else if (c == ' ') sb.Append('+');
            else sb.Append('%').Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Deliberately environment-bound: SocketsHttpHandler with cookies/redirects off.</summary>
    public static HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.All
    });

    /// <summary>Case-insensitive header lookup, so Response.Header matches JS's Headers.get
    /// no matter the caller's casing (e.g. "Web-login-challenge").</summary>
    public sealed class HttpResponseHeaders
    {
        private readonly Dictionary<string, List<string>> _values;

        public HttpResponseHeaders(Dictionary<string, List<string>> values) => _values = values;

        public bool TryGetValues(string name, out List<string> result)
        {
            // Scans every key with a case-insensitive comparison, so lookups work whatever
            // comparer the dictionary was built with.
            foreach (var kv in _values)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    result = kv.Value;
                    return true;
                }
            }
            // A miss returns an empty list, never null.
            result = [];
            return false;
        }
    }
}

/// <summary>Ported account-device.js client boundary hardening.</summary>
public sealed record AccountControllerIdentitySelection(string AccountKey, string DeviceId, bool UsesUnassignedLegacy, DesktopDeviceClaim Claim);
