/*
 * Checks whether the host directory view held by the server still matches an expected view key. It
 * returns "unchanged", "changed" or "unknown" and stores the full attempt in LastAttempt, where
 * the warmer reads it. Each attempt first requires a signed-in, idle account, an active lifecycle
 * for that same account with its refresh more than a minute away, and a context, base URL and
 * identity. Only then does it read the view, sending the ETag from the last confirmation when
 * context and key still match.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

public sealed class HostDirectoryViewConfirmer : IHostDirectoryViewConfirmer
{
  private HostDirectoryViewConfirmerPorts ports;
  private Confirmed? confirmed;
  private System.Net.Http.HttpClient? defaultHttp;

  public HostDirectoryViewConfirmer(HostDirectoryViewConfirmerPorts ports)
  {
    this.ports = ports;
  }

  private static bool Truthy(double? value) => value is double d && d != 0 && !double.IsNaN(d);

  public HostDirectoryViewAttempt? LastAttempt { get; set; }

  public async System.Threading.Tasks.Task<string> Confirm(string expectedViewKey)
  {
    var attempt = await Attempt(expectedViewKey);
    LastAttempt = attempt;
    return attempt.Verdict;
  }

  private async System.Threading.Tasks.Task<HostDirectoryViewAttempt> Attempt(string expectedViewKey)
  {
    var now = ports.Now?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var account = ports.Service();
    var auth = account?.View();
    string? accountId = auth is not null && JsJson.Str(auth.Value.View["status"]) == "signed-in"
      ? JsJson.Str(auth.Value.View["account"]?["accountId"])
      : null;
    var lifecycle = ports.Lifecycle();
    string? refreshAfter = lifecycle?.RefreshAfter;
    double refreshMs = refreshAfter is not null && refreshAfter.Length > 0 ? JsDate.Parse(refreshAfter) : double.NaN;
    string? context = ports.Context();
    string baseUrl = ports.BaseUrl();
    JsonObject? identity = ports.Identity();
    // Any unmet condition gives unknown/not-ready without a request. A missing refreshAfter parses
    // to NaN, which fails the 60000 test.
    if (account is null || auth is null || auth.Value.State != "idle" || accountId is null || context is null ||
        lifecycle?.Phase != "active" || lifecycle.AccountId != accountId || !(refreshMs - now > 60000) ||
        ports.ViewKey() != expectedViewKey || string.IsNullOrEmpty(baseUrl) || identity is null)
      return new HostDirectoryViewAttempt("unknown", "not-ready");
    string? accessToken;
    // A token failure is reported as not-ready rather than thrown.
    try { accessToken = await account.CurrentAccessToken(); }
    catch (System.Exception) { return new HostDirectoryViewAttempt("unknown", "not-ready"); }
    var cached = confirmed;
    // The ETag is reused only for the same context and key, so a change to either forces a full
    // read.
    string? ifNoneMatch = (object?)cached is not null && cached.Context == context && cached.ViewKey == expectedViewKey ? cached.Etag : null;
    // When no client is supplied, one is created on first use and then kept.
    var outcome = await HostAuthorityDirectoryRevalidation.ReadHostDirectoryView(
      baseUrl, accessToken!, accountId, identity, ports.Sign, ifNoneMatch,
      ports.Http ?? (defaultHttp ??= Prirovia.Desktop.Account.AccountFetch.CreateClient()),
      ports.TimeoutMs, ports.Now);

    switch (outcome.Kind)
    {
      case "not-modified":
        return new HostDirectoryViewAttempt("unchanged", outcome.Kind);
      case "view":
        if (outcome.Key == expectedViewKey)
        {
          // A matching view records its ETag so that the next read can come back not-modified.
          confirmed = new Confirmed(context!, expectedViewKey, outcome.Etag);
          return new HostDirectoryViewAttempt("unchanged", outcome.Kind);
        }
        confirmed = null;
        return new HostDirectoryViewAttempt("changed", outcome.Kind);
      case "refused":
        confirmed = null;
        return new HostDirectoryViewAttempt("changed", outcome.Kind);
      case "rate-limited":
        return new HostDirectoryViewAttempt("unknown", outcome.Kind, outcome.RetryAfterMs);
      case "unavailable":
        // A zero or NaN backoff is passed on as null.
        return new HostDirectoryViewAttempt("unknown", outcome.Kind, Truthy(outcome.BackoffMs) ? outcome.BackoffMs : null);
      default:
        confirmed = null;
        // Unrecognised kinds drop the confirmation and ask for a 1800000 ms backoff, which the
        // warmer uses because it exceeds the interval.
        return new HostDirectoryViewAttempt("unknown", outcome.Kind, 1800000);
    }
  }

  /// <summary>
  /// The last successful confirmation, keyed by context and view key.
  /// </summary>
  private sealed record Confirmed(string Context, string ViewKey, string Etag);
}
