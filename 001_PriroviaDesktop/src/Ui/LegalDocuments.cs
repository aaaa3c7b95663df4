/*
 * Defines the constants, URL checks and status page of the public legal documents, and a reader
 * that drives a view through loading them. LegalReader.Load shows a status page as a data URI;
 * when that navigation completes in the Status phase, the reader starts a timeout and navigates to
 * the document's page. NavigationStarting admits only expected status pages, the pinned document
 * page and the retry link. HTTP errors, non-aborted failures and the timeout all lead to
 * ShowFailure, whose status page offers a retry. A generation counter keeps stale timers from
 * acting on a newer load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Prirovia.Desktop.Ui;

/// <summary>The public legal pages the Controller can read without opening a browser.</summary>
public static class LegalDocuments
{
    public const double Width = 800, Height = 720, MinWidth = 480, MinHeight = 360;
    public const string Background = "#111111";
    /// <summary>
    /// The failure page links here; NavigationStarting maps it to Retry only while failed, and
    /// blocks it otherwise.
    /// </summary>
    public const string RetryUrl = "prirovia-policy:retry";

    /// <summary>
    /// Counted from the completion of the loading status page; the timer is cleared only by a
    /// successful navigation to an allowed URL.
    /// </summary>
    public static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(15);

    public static readonly IReadOnlyList<string> Kinds =
        ["terms", "privacy", "account-deletion"];

    /// <summary>
    /// Unknown about-link names give null; the camel-case name maps to the hyphenated kind.
    /// </summary>
    public static string? KindFromAboutLink(string link) => link switch
    {
        "terms" => "terms",
        "privacy" => "privacy",
        "accountDeletion" => "account-deletion",
        _ => null
    };

    /// <summary>The localized title of a document.</summary>
    public static string Title(string kind) => kind switch
    {
        "terms" => UiL10n.Text("legal.terms_title"),
        "privacy" => UiL10n.Text("legal.privacy_title"),
        _ => UiL10n.Text("legal.deletion_title")
    };

    /// <summary>The public page of a document, under <c>en/</c> for English.</summary>
    public static string Url(string kind) =>
        "https://legal-pages.example/" +
            (DisplayLanguage.Resolved == "en-US" ? "en/" : "") + kind + "/";

    /// <summary>
    /// The path must match exactly: for "privacy" under en-US only "/en/privacy/" passes, so adding
    /// "?x=1" fails on the query.
    /// </summary>
    public static bool AllowsNavigation(string kind, string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            uri.Host == "legal-pages.example" &&
            uri.IsDefaultPort &&
            Kinds.Contains(kind) &&
            uri.UserInfo.Length == 0 &&
            uri.Query.Length == 0 &&
            uri.AbsolutePath == new Uri(Url(kind)).AbsolutePath;

    /// <summary>
    /// Unlike navigation, any path on the host is accepted, but only for GET.
    /// </summary>
    public static bool AllowsRequest(string value, string method) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            uri.Host == "legal-pages.example" &&
            uri.IsDefaultPort &&
            uri.UserInfo.Length == 0 &&
            method == "GET";

    /// <summary>
    /// The page's policy forbids scripts and remote loads, and the localized messages are
    /// HTML-encoded.
    /// </summary>
    public static string StatusHtml(string kind, bool failed) =>
        $$"""
        <!doctype html><html lang="{{DisplayLanguage.Resolved}}"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'"><title>{{Title(kind)}}</title><style>
          :root{color-scheme:dark}body{margin:0;background:{{Background}};color:#f3f3f3;font:16px system-ui,sans-serif;line-height:1.7}header{padding:20px 24px;border-bottom:1px solid #353535;font-size:22px;font-weight:600}main{padding:48px 24px;text-align:center;color:#c0c0c0}a{color:#52cf9f;display:inline-block;padding:12px 24px}a:focus-visible{outline:2px solid #52cf9f;outline-offset:3px}
          </style><header>{{Title(kind)}}</header><main role="status">{{(failed
            ? WebUtility.HtmlEncode(UiL10n.Text("legal.load_failed")) +
                $"<br><a href=\"{RetryUrl}\">" + WebUtility.HtmlEncode(UiL10n.Text("common.retry")) + "</a>"
            : WebUtility.HtmlEncode(UiL10n.Text("legal.loading")))}}</main></html>
        """;
}

/// <summary>
/// Navigation policy for one public document. Status pages are the only
/// data URIs allowed; document navigation stays pinned to the document's
/// HTTPS page.
/// </summary>
public sealed class LegalReader(string kind, ILegalReaderView view)
{
    /// <summary>
    /// Failure is kept apart from Status so that completing the failure page does not start a
    /// document load.
    /// </summary>
    enum Phase { None, Status, Document, Failure }
    /// <summary>
    /// Bumped by Load, ShowFailure and Closed; a timer callback acts only if the value it captured
    /// is still current.
    /// </summary>
    int generation;
    Phase phase;
    bool failed, closed;
    /// <summary>
    /// Counts status pages requested but not yet matched by a data: or about:blank navigation
    /// start.
    /// </summary>
    int pendingStatus;
    bool pendingDocument;
    ulong? statusNavigation, documentNavigation;
    IDisposable? timer;
    public string Kind => kind;
    public string Title => LegalDocuments.Title(kind);
    public string Url => LegalDocuments.Url(kind);
    public bool Failed => failed;
    public bool IsClosed => closed;
    void ClearTimer() { timer?.Dispose(); timer = null; }
    /// <summary>
    /// Counting before calling the view means the status navigation is already expected when it
    /// starts.
    /// </summary>
    void LoadStatus(bool failure) { pendingStatus++; view.ShowStatus(LegalDocuments.StatusHtml(kind, failure)); }
    public void Load()
    {
        if (closed) return;
        generation++; failed = false; ClearTimer(); phase = Phase.Status;
        pendingDocument = false; documentNavigation = null; LoadStatus(false);
    }
    public void ShowFailure()
    {
        // Once failed, later errors and timeouts do nothing until Load clears the flag.
        if (closed || failed) return;
        failed = true; generation++; ClearTimer(); view.Stop(); phase = Phase.Failure;
        pendingDocument = false; documentNavigation = null; LoadStatus(true);
    }
    public LegalNavigation NavigationStarting(ulong id, string uri, bool redirected)
    {
        if (closed) return LegalNavigation.Block;
        // A redirect away from the pinned page fails the load, or is only blocked if the load has
        // already failed.
        if (redirected)
            return LegalDocuments.AllowsNavigation(kind, uri)
                ? LegalNavigation.Allow
                : failed ? LegalNavigation.Block : LegalNavigation.Fail;
        if (pendingStatus > 0 &&
            (uri.StartsWith("data:", StringComparison.Ordinal) || uri == "about:blank"))
        { pendingStatus--; statusNavigation = id; return LegalNavigation.Allow; }
        // Document navigations are one-shot: only the first start at Url after a status completion
        // is recorded.
        if (pendingDocument && uri == Url) { pendingDocument = false; documentNavigation = id; return LegalNavigation.Allow; }
        if (uri == LegalDocuments.RetryUrl) return failed ? LegalNavigation.Retry : LegalNavigation.Block;
        return LegalDocuments.AllowsNavigation(kind, uri) ? LegalNavigation.Allow : LegalNavigation.Block;
    }
    public void NavigationCompleted(ulong id, bool success, bool aborted, int httpStatus, string currentUri)
    {
        if (closed) return;
        if (statusNavigation == id)
        {
            statusNavigation = null; view.Show();
            // A failure page is shown but starts no document load.
            if (phase != Phase.Status) return;
            phase = Phase.Document; var revision = generation;
            timer = view.StartTimer(LegalDocuments.LoadTimeout, () =>
            { if (revision == generation) ShowFailure(); });
            pendingDocument = true; view.Navigate(Url); return;
        }
        // An aborted navigation that did not succeed is not treated as a failure.
        if (httpStatus >= 400 || (!success && !aborted)) { ShowFailure(); return; }
        if (success && LegalDocuments.AllowsNavigation(kind, currentUri)) ClearTimer();
        if (success) view.Show();
    }
    public void Closed() { closed = true; generation++; ClearTimer(); }
}
