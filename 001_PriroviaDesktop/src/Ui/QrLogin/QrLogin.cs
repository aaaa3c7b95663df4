/*
 * Runs a desktop QR sign-in against the account service over HTTP/JSON, proving ownership of each
 * login with an S256 code verifier that never leaves the desktop except in direct calls to that
 * service. CreateAsync makes a verifier, posts its challenge, checks the returned QR content and
 * records a Handshake keyed by login id. PollAsync, CompleteAsync and CancelAsync look that
 * handshake up and send its verifier. CompleteAsync redeems the confirmed login at the token
 * endpoint and hands the tokens to the injected sign-in callback, or revokes them if the login was
 * abandoned meanwhile. A lock guards the handshake map, and each create clears the map, cancelling
 * older entries, before storing the new one.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Ui.QrLogin;

/// <summary>The desktop asking to be signed in (CD_DESKTOP_QR_LOGIN_20260722).</summary>
public sealed record QrLoginDesktop(string Platform, string DeviceName, string AppVersion);

/// <summary>
/// The app's own app-session tokens, handed over by the redeem
/// answer. Only an https endpoint or a loopback one is ever assigned, so the
/// refresh credential does not travel in cleartext.
/// </summary>
public sealed record QrLoginTokens(
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    string? Scope,
    Uri TokenEndpoint,
    Uri RevocationEndpoint);

/// <summary>
/// The account service's account.qr_login.v1, as seen from the desktop: no
/// shared gRPC session the app does not yet have, so one HTTP/JSON resource
/// per step.
/// </summary>
public sealed partial class HttpQrLoginClient : IQrLoginClient
{
    /// <summary>The account service caps wait_ms at 25000.</summary>
    public const int LongPollMilliseconds = 25000;

    /// <summary>
    /// Copied unchanged into every ticket CreateAsync returns, beside the poll interval the service
    /// chose.
    /// </summary>
    public static readonly TimeSpan StatusGap = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Custom grant_type sent in the form body of the token request in CompleteAsync.
    /// </summary>
    private const string GrantType = "urn:prirovia:params:oauth:grant-type:qr-login";

    private readonly HttpClient http;
    private readonly string root;
    private readonly QrLoginDesktop desktop;
    /// <summary>
    /// Installs the redeemed tokens; its string result becomes CompleteAsync's result, and its
    /// token is cancelled when the handshake is abandoned or the caller cancels.
    /// </summary>
    private readonly Func<QrLoginTokens, CancellationToken, Task<string>> signIn;
    /// <summary>
    /// Given a byte count, returns that many random bytes; CreateAsync asks for 32.
    /// </summary>
    private readonly Func<int, byte[]> random;
    private readonly Lock gate = new();
    /// <summary>
    /// Maps login id to the verifier, last seen state and abandonment source of a code; guarded by
    /// gate.
    /// </summary>
    private readonly Dictionary<string, Handshake> handshakes = new();

    /// <param name="accountBaseUrl">
    /// Origin + root path of the account service; /v1 <em>and</em> the account
    /// ceremony slug are appended here.
    /// </param>
    /// <param name="random">The service's entropy (CD_DESKTOP_IDENTITY_AND_API_LIVE_20260722's CSPRNG); tests inject a fixed source.</param>
    public HttpQrLoginClient(
        HttpClient http,
        Uri accountBaseUrl,
        QrLoginDesktop desktop,
        Func<QrLoginTokens, CancellationToken, Task<string>> signIn,
        Func<int, byte[]>? random = null)
    {
        // Only loopback hosts may use plain http; since token and revocation endpoints are built
        // from root, they inherit this check.
        if (accountBaseUrl.Scheme != Uri.UriSchemeHttps && !accountBaseUrl.IsLoopback)
        {
            throw new ArgumentException("account base URL must be https", nameof(accountBaseUrl));
        }

        this.http = http;
        // Trailing slashes are trimmed, so a base ending in /api/ and one ending in /api both
        // become .../api/v1/account/qr-login/.
        this.root = accountBaseUrl.AbsoluteUri.TrimEnd('/') + "/v1/account/qr-login/";
        this.desktop = desktop;
        this.signIn = signIn;
        this.random = random ?? RandomNumberGenerator.GetBytes;
    }

    /// <summary>
    /// Built from root on each read; also placed inside the tokens given to the sign-in callback.
    /// </summary>
    public Uri TokenEndpoint => new(this.root + "token");

    public Uri RevocationEndpoint => new(this.root + "revoke");

    /// <summary>
    /// The login id of a QR code the service actually issues — anything else is
    /// refused before a request is ever sent.
    /// </summary>
    [GeneratedRegex(@"^prirovia://qr-login\?v=1&id=(qrl_[A-Za-z0-9_-]{43})\z")]
    private static partial Regex QrContent();

    /// <summary>Unpadded base64url, the service's <c>UnpaddedBase64</c> dialect.</summary>
    public static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The code_challenge for an S256 code_verifier.</summary>
    public static string Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    public async Task<QrLoginTicket> CreateAsync(CancellationToken cancel)
    {
        // 32 random bytes encode to 44 base64 characters with one '=' of padding, trimmed to a
        // 43-character verifier.
        string verifier = Base64Url(this.random(32));
        JsonObject body = new()
        {
            ["schemaVersion"] = 1,
            ["codeChallenge"] = Challenge(verifier),
            ["codeChallengeMethod"] = "S256",
            ["client"] = new JsonObject()
            {
                ["platform"] = this.desktop.Platform,
                ["deviceName"] = DeviceName(this.desktop.DeviceName),
                ["appVersion"] = this.desktop.AppVersion,
            },
        };
        (HttpStatusCode status, JsonNode? json) = await this.PostJsonAsync("sessions", body, cancel);
        // Any status but 201 becomes an exception through Failure, so nothing is recorded in
        // handshakes.
        if (status != HttpStatusCode.Created)
        {
            throw Failure(status, json);
        }

        string? ticket = Text(json?["loginId"]);
        string? qrContent = Text(json?["qrContent"]);

        Match? match = qrContent is null ? null : QrContent().Match(qrContent);
        // The QR text must match the accepted pattern and embed exactly the returned loginId, so a
        // code pointing at another login is refused.
        if (ticket is null || match is null || !match.Success || match.Groups[1].Value != ticket)
        {
            throw new InvalidDataException("qr-login: malformed create answer");
        }

        DateTimeOffset expires = Instant(json!["expiresAt"]) ?? throw new InvalidDataException("qr-login: expiresAt missing");
        // A missing or out-of-range interval falls back to 2000 ms: 0 or 90000 gives 2000, while
        // 1500 is kept.
        int pollMilliseconds = json!["pollIntervalMs"] is JsonValue interval && interval.TryGetValue<int>(out int milliseconds) &&
            milliseconds > 0 && milliseconds <= 60000
                ? milliseconds
                : 2000;

        // Clearing and storing under one lock means a poll or redeem for an older ticket finds
        // nothing afterwards.
        using (this.gate.EnterScope())
        {
            // Only the newest code this desktop just showed may ever complete
            // the redeem — an abandoned one is refused before the service is
            // even asked.
            foreach (Handshake abandoned in this.handshakes.Values)
            {
                abandoned.Abandoned.Cancel();
            }

            this.handshakes.Clear();
            this.handshakes[ticket] = new Handshake(verifier);
        }

        return new QrLoginTicket(ticket, qrContent!, expires, StatusGap, TimeSpan.FromMilliseconds(pollMilliseconds));
    }

    public async Task<QrLoginPoll> PollAsync(QrLoginTicket ticket, CancellationToken cancel)
    {
        // A ticket replaced by a newer create, cancelled or already completed is not found, so
        // this throws before any request is sent.
        Handshake handshake = this.Find(ticket) ?? throw new InvalidOperationException("qr-login: unknown handshake");
        // knownState reports the last state this desktop saw, starting at created, alongside the
        // long-poll wait.
        JsonObject body = new()
        {
            ["schemaVersion"] = 1,
            ["loginId"] = ticket.TicketId,
            ["codeVerifier"] = handshake.Verifier,
            ["knownState"] = handshake.Known,
            ["waitMs"] = LongPollMilliseconds,
        };
        (HttpStatusCode status, JsonNode? json) = await this.PostJsonAsync("sessions/status", body, cancel);
        if (status != HttpStatusCode.OK)
        {
            // Non-200 answers are turned by Terminal into a final Denied or Expired poll, or an
            // exception.
            return Terminal(status, json);
        }

        string? state = Text(json?["state"]);
        if (state is not null)
        {
            // Kept only when present; a missing state still falls to the default arm below, since
            // null matches no string, and throws.
            handshake.Known = state;
        }

        // expired, cancelled and consumed all map to Expired; any unlisted state throws.
        QrLoginPollStatus mapped = state switch
        {
            "created" => QrLoginPollStatus.Pending,
            "scanned" => QrLoginPollStatus.Scanned,
            "confirmed" => QrLoginPollStatus.Confirmed,
            "denied" => QrLoginPollStatus.Denied,
            "expired" or "cancelled" or "consumed" => QrLoginPollStatus.Expired,
            _ => throw new InvalidDataException("qr-login: unknown state"),
        };
        return new QrLoginPoll(mapped, Instant(json?["expiresAt"]));
    }

    /// <summary>
    /// The result is the sign-in callback's result, CancelledCode, or an error code string; the
    /// finally block drops the handshake in every case.
    /// </summary>
    public async Task<string?> CompleteAsync(QrLoginTicket ticket, CancellationToken cancel)
    {
        Handshake handshake = this.Find(ticket) ?? throw new InvalidOperationException("qr-login: unknown handshake");
        using HttpRequestMessage request = new(HttpMethod.Post, this.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(
            [
                new KeyValuePair<string, string>("grant_type", GrantType),
                new KeyValuePair<string, string>("login_id", ticket.TicketId),
                new KeyValuePair<string, string>("code_verifier", handshake.Verifier),
            ]),
        };
        request.Headers.Accept.ParseAdd("application/json");
        try
        {
            using HttpResponseMessage response = await this.http.SendAsync(request, CancellationToken.None);
            // Send and read use CancellationToken.None, so a caller cancelling mid-request cannot
            // lose a pair the service already minted; cancellation is checked after the answer
            // instead.
            JsonNode? json = await ReadJsonAsync(response, CancellationToken.None);

            // The account service is not serving this route at all.
            if (response.StatusCode == HttpStatusCode.NotFound && Code(json) == "not-found")
            {
                throw new QrLoginUnavailableException();
            }

            // 429 becomes an HttpRequestException, the same type Failure uses for retriable
            // statuses.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new HttpRequestException("qr-login: slow_down");
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                // After abandonment any failure reads as CancelledCode; otherwise prirovia_error,
                // then error, then a code such as qr-login-http-400.
                return handshake.Abandoned.IsCancellationRequested
                    ? CancelledCode
                    : Text(json?["prirovia_error"]) ?? Text(json?["error"])
                      ?? $"qr-login-http-{(int)response.StatusCode}";
            }

            string? access = Text(json?["access_token"]);
            string? refresh = Text(json?["refresh_token"]);
            string? tokenType = Text(json?["token_type"]);
            // A missing or non-integer expires_in becomes 0, which the check below rejects.
            int expiresIn = json?["expires_in"] is JsonValue value && value.TryGetValue<int>(out int seconds) ? seconds : 0;
            if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh) ||
                !string.Equals(tokenType, "Bearer", StringComparison.OrdinalIgnoreCase) || expiresIn <= 0)
            {
                throw new InvalidDataException("qr-login: malformed token answer");
            }

            if (handshake.Abandoned.IsCancellationRequested || cancel.IsCancellationRequested)
            {
                // Abandoned after the service answered but before sign-in (the
                // window closed): the minted pair would otherwise live on with no
                // app to ever use it — revoke it instead, best effort.
                await this.RevokeQuietly(refresh);
                // Returned after revocation whether or not it succeeded.
                return CancelledCode;
            }

            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(handshake.Abandoned.Token, cancel);
            // The linked token lets either a newer create or CancelAsync, or the caller's token,
            // abort sign-in.
            return await this.signIn(
                new QrLoginTokens(access!, refresh!, expiresIn, Text(json!["scope"]), this.TokenEndpoint, this.RevocationEndpoint),
                linked.Token);
        }
        finally
        {
            using (this.gate.EnterScope())
            {
                // Removes the entry only if it is still this handshake, so one stored later under
                // the same id is left in place.
                if (this.handshakes.TryGetValue(ticket.TicketId, out Handshake? current) && ReferenceEquals(current, handshake))
                {
                    this.handshakes.Remove(ticket.TicketId);
                }
            }
        }
    }

    /// <summary>
    /// Result of CompleteAsync when the handshake was abandoned or the caller cancelled.
    /// </summary>
    public const string CancelledCode = "qr-login-cancelled";

    private async Task RevokeQuietly(string refreshToken)
    {
        // Explicit and bounded (RFC 7009) — and failure only leaves the pair
        // to expire on its own.
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            using HttpRequestMessage request = new(HttpMethod.Post, this.RevocationEndpoint)
            {
                Content = new FormUrlEncodedContent(
                [
                    new KeyValuePair<string, string>("token", refreshToken),
                    new KeyValuePair<string, string>("token_type_hint", "refresh_token"),
                ]),
            };
            // Only transport, I/O and cancellation errors, including the 5-second timeout, are
            // swallowed; the answer's status is never inspected.
            request.Headers.Accept.ParseAdd("application/json");
            using HttpResponseMessage response = await this.http.SendAsync(request, timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
        }
    }

    public async Task CancelAsync(QrLoginTicket ticket)
    {
        // Unknown tickets are a no-op, so cancelling twice sends only one request.
        Handshake? handshake = this.Find(ticket);
        if (handshake is null)
        {
            return;
        }

        // Cancelled before removal so a CompleteAsync already in flight sees the handshake as
        // abandoned and revokes or reports CancelledCode.
        handshake.Abandoned.Cancel();
        using (this.gate.EnterScope())
        {
            this.handshakes.Remove(ticket.TicketId);
        }

        // Dismissal is tell-the-service — but the answer is
        // unread: the dying window cannot usefully show it.
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
        // The verifier shows the service this desktop owns the login; the 5-second timeout bounds
        // the wait.
        await this.PostJsonAsync("sessions/cancel", new JsonObject
        {
            ["schemaVersion"] = 1,
            ["loginId"] = ticket.TicketId,
            ["codeVerifier"] = handshake.Verifier,
        }, timeout.Token);
    }

    /// <summary>
    /// Non-blank, no control characters, at most 64 grapheme clusters — the
    /// same rules the server enforces.
    /// </summary>
    public static string DeviceName(string name)
    {
        string stripped = new(name.Where(c => !char.IsControl(c)).ToArray());
        string trimmed = stripped.Trim();
        if (trimmed.Length == 0)
        {
            // Blank or all-control names are replaced by a fixed fallback name.
            return "这台电脑";
        }

        StringInfo info = new(trimmed);
        // Counting text elements keeps combined characters whole; the cut at 64 is trimmed again
        // so it ends with no trailing space.
        return info.LengthInTextElements > 64 ? info.SubstringByTextElements(0, 64).Trim() : trimmed;
    }

    private Handshake? Find(QrLoginTicket ticket)
    {
        using (this.gate.EnterScope())
        {
            return this.handshakes.GetValueOrDefault(ticket.TicketId);
        }
    }

    /// <summary>
    /// Per-login state: Known starts at created and follows polls; Abandoned is cancelled by a
    /// newer create or CancelAsync.
    /// </summary>
    private sealed class Handshake(string verifier)
    {
        public string Verifier { get; } = verifier;

        public string Known { get; set; } = "created";

        public CancellationTokenSource Abandoned { get; } = new();
    }

    private static QrLoginPoll Terminal(HttpStatusCode status, JsonNode? json)
    {
        string? code = Code(json);
        // Service-wide not-found means the feature is unavailable; Gone with qr-login-denied is
        // Denied, other Gone, an unknown login or a verifier mismatch read as Expired, and
        // anything else throws.
        return status switch
        {
            HttpStatusCode.NotFound when code == "not-found" => throw new QrLoginUnavailableException(),
            HttpStatusCode.Gone when code == "qr-login-denied" => new QrLoginPoll(QrLoginPollStatus.Denied, null),
            HttpStatusCode.Gone => new QrLoginPoll(QrLoginPollStatus.Expired, null),
            HttpStatusCode.NotFound when code == "qr-login-not-found" => new QrLoginPoll(QrLoginPollStatus.Expired, null),
            HttpStatusCode.Forbidden when code == "qr-login-verifier-mismatch" => new QrLoginPoll(QrLoginPollStatus.Expired, null),
            _ => throw Failure(status, json),
        };
    }

    private static Exception Failure(HttpStatusCode status, JsonNode? json)
    {
        if (status == HttpStatusCode.NotFound && Code(json) == "not-found")
        {
            return new QrLoginUnavailableException();
        }

        // Retriable problems say so.
        if ((status >= HttpStatusCode.InternalServerError) || ((int)status == 429))
        {
            return new HttpRequestException($"qr-login: HTTP {(int)status}");
        }

        return new InvalidDataException($"qr-login: HTTP {(int)status} {Code(json)}");
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;

    /// <summary>
    /// Reads error.code only when error is an object; a flat string error gives null.
    /// </summary>
    private static string? Code(JsonNode? json) =>
        json?["error"] is JsonObject error ? Text(error["code"]) : null;

    /// <summary>
    /// Missing, non-string or unparsable values give null; parsing uses the invariant culture and
    /// keeps the stated offset.
    /// </summary>
    private static DateTimeOffset? Instant(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out string? text) &&
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset instant)
            ? instant
            : null;

    /// <summary>
    /// Returns status and parsed body without judging the status; each caller decides what counts
    /// as success.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonNode? Json)> PostJsonAsync(string path, JsonObject body, CancellationToken cancel)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(this.root + path))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Accept.ParseAdd("application/json");
        using HttpResponseMessage response = await this.http.SendAsync(request, cancel);
        return (response.StatusCode, await ReadJsonAsync(response, cancel));
    }

    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancel);
        // The whole body is read first, then anything over 65536 bytes is refused.
        if (bytes.Length > 64 * 1024)
        {
            throw new InvalidDataException("qr-login: answer too large");
        }

        if (bytes.Length == 0)
        {
            // An empty body reads as null, so status-based handling still applies.
            return null;
        }

        try
        {
            return JsonNode.Parse(bytes);
        }
        catch (JsonException)
        {
            // A non-JSON body also reads as null instead of throwing, leaving the status to
            // decide.
            return null;
        }
    }
}
