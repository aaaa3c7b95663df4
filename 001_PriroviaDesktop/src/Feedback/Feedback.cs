/*
 * Validates a feedback draft, formats it as a localized plain-text message and hands it to the
 * user's mail client as a mailto URL. The static ProductFeedback helpers normalize the
 * configuration and draft, compose the message, then encode and re-check the URL.
 * ProductFeedbackMailHandoff ties these together: it validates the configuration once when
 * constructed, then composes, builds and checks each URL before passing it to an injected opener.
 * A single in-flight flag refuses a second hand-off while one is still awaiting the opener.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Feedback;

public static partial class ProductFeedback
{
    public const string DefaultRecipient = "support@feedback.example";
    /// <summary>
    /// Upper bound for both an accepted mailto length limit and a message body length; BuildMailto
    /// and IsMailtoUrl reject anything longer.
    /// </summary>
    public const int MailtoHardMaxLength = 32768;
    /// <summary>
    /// Serves three purposes: the default mailto length limit, the code-point cap on details in
    /// DetailsErrorOf, and the denominator shown by CounterText.
    /// </summary>
    public const int DesktopMailtoDefaultMaxLength = 2000;
    public const int DesktopMailtoMinLength = 256;

    public static readonly IReadOnlyDictionary<string, string> KindLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["suggestion"] = "改进建议",
            ["problem"] = "遇到问题",
        };

    /// <summary>
    /// Ordered list of the accepted kinds; IsMailtoUrl tries each one when matching a decoded
    /// subject.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds = ["suggestion", "problem"];

    public static bool IsKind(string value) => ProductFeedbackContract.IsKind(value);

    public static string Trim(string value) => FeedbackText.Trim(value);

    public static string NormalizeDetails(string raw) => FeedbackText.NormalizeDetails(raw);

    /// <summary>
    /// Counts Unicode code points after normalization, so a character outside the BMP counts once
    /// even though it takes two UTF-16 chars.
    /// </summary>
    public static int DetailsLength(string raw) => FeedbackText.CodePoints(NormalizeDetails(raw)).Length;

    public static bool IsValidRecipient(string value) =>
        value is not null &&
        FeedbackText.IsValidAddress(value, strict: false, maxLength: 254, localMax: 64, domainMax: 253);

    public static bool IsValidReplyEmail(string value) =>
        value is not null &&
        FeedbackText.IsValidAddress(value, strict: true, maxLength: 254, localMax: 64, domainMax: 253);

    /// <summary>
    /// Builds the identity line stored on the configuration with a fixed, non-localized version
    /// label, so it stays stable across display languages and AssertUsableConfiguration can compare
    /// it; DisplayIdentity is the localized counterpart shown to users.
    /// </summary>
    private static string IdentityLineOf(ProductFeedbackIdentity identity)
    {
        var parts = new List<string> { identity.Platform, $"版本 {identity.AppVersion}" };
        if (identity.SupportIdentity is not null) parts.Add(identity.SupportIdentity);
        return string.Join(" · ", parts);
    }

    public static string DisplayIdentity(ProductFeedbackIdentity identity)
    {
        var parts = new List<string>
        {
            identity.Platform,
            UiL10n.Format("feedback.identity_version", identity.AppVersion)
        };
        if (identity.SupportIdentity is not null) parts.Add(identity.SupportIdentity);
        return string.Join(" · ", parts);
    }

    private static string EnglishSubject(string kind) => kind switch
    {
        "suggestion" => "Prirovia feedback: Suggestion",
        "problem" => "Prirovia feedback: Problem",
        _ => throw new ArgumentException("product-feedback-kind-invalid")
    };

    /// <summary>
    /// Accepts either the Chinese or the English subject for a kind, because Compose picks the
    /// language at compose time and BuildMailto and IsMailtoUrl must accept both.
    /// </summary>
    private static bool FixedSubject(string kind, string subject) =>
        IsKind(kind) && (subject == Subject(kind) || subject == EnglishSubject(kind));

    public static string MailKind(string kind) => UiL10n.Text(
        kind == "problem" ? "feedback.mailkind.problem" : "feedback.mailkind.suggestion");

    /// <summary>
    /// Any invalid field throws a ProductFeedbackConfigurationException whose message names that
    /// field; a support identity that is null or trims to empty is stored as null rather than
    /// rejected.
    /// </summary>
    public static ProductFeedbackConfiguration CreateConfiguration(
        string platform,
        string appVersion,
        string? supportIdentity = null,
        string? recipient = null)
    {
        recipient ??= DefaultRecipient;
        if (!IsValidRecipient(recipient))
            throw new ProductFeedbackConfigurationException("recipient-invalid");
        var normalizedPlatform = FeedbackText.PublicIdentityText(platform, 40)
            ?? throw new ProductFeedbackConfigurationException("platform-invalid");
        var normalizedVersion = FeedbackText.PublicIdentityText(appVersion, 40)
            ?? throw new ProductFeedbackConfigurationException("app-version-invalid");
        string? normalizedSupport = null;
        if (supportIdentity is not null && Trim(supportIdentity) != "")
        {
            normalizedSupport = FeedbackText.PublicIdentityText(supportIdentity, 64)
                ?? throw new ProductFeedbackConfigurationException("support-identity-invalid");
        }
        var identity = new ProductFeedbackIdentity(normalizedPlatform, normalizedVersion, normalizedSupport);
        return new ProductFeedbackConfiguration(recipient, identity, IdentityLineOf(identity));
    }

    /// <summary>
    /// Rebuilds the configuration from its own fields and requires the same recipient and identity
    /// line, so a configuration assembled by hand with unnormalized fields or a mismatched line is
    /// refused; every field error is reported as configuration-invalid.
    /// </summary>
    private static void AssertUsableConfiguration(ProductFeedbackConfiguration configuration)
    {
        ProductFeedbackConfiguration canonical;
        try
        {
            canonical = CreateConfiguration(
                configuration.Identity.Platform,
                configuration.Identity.AppVersion,
                configuration.Identity.SupportIdentity,
                configuration.Recipient);
        }
        catch (ProductFeedbackConfigurationException)
        {
            throw new ProductFeedbackConfigurationException("configuration-invalid");
        }
        if (canonical.Recipient != configuration.Recipient || canonical.IdentityLine != configuration.IdentityLine)
            throw new ProductFeedbackConfigurationException("configuration-invalid");
    }

    public static string Subject(string kind)
    {
        if (!IsKind(kind)) throw new ArgumentException("product-feedback-kind-invalid");
        return $"Prirovia 反馈：{KindLabels[kind]}";
    }

    public static class Copy
    {
        public static string Title => UiL10n.Text("feedback.copy.title");
        public static string KindGroup => UiL10n.Text("feedback.copy.kindgroup");
        public static string DetailsLabel => UiL10n.Text("feedback.copy.detailslabel");
        public static string DetailsPlaceholder => UiL10n.Text("feedback.copy.detailsplaceholder");
        public static string ReplyEmailLabel => UiL10n.Text("feedback.copy.replyemaillabel");
        public static string ReplyEmailPlaceholder => UiL10n.Text("feedback.copy.replyemailplaceholder");
        public static string Submit => UiL10n.Text("feedback.send_email");
        public static string CopyRecipient => UiL10n.Text("feedback.copy.copyrecipient");
        public static string CopyContent => UiL10n.Text("feedback.copy.copycontent");
        public static string Copied => UiL10n.Text("feedback.copy.copied");
        public static string DetailsEmpty => UiL10n.Text("feedback.copy.detailsempty");
        public static string DetailsTooLong => UiL10n.Text("feedback.copy.detailstoolong");
        public static string ReplyEmailInvalid => UiL10n.Text("feedback.copy.replyemailinvalid");
        public static string HandedToMailClient => UiL10n.Text("feedback.copy.handedtomailclient");
        public static string HandedToMailClientPasteBody => UiL10n.Text("feedback.copy.handedtomailclientpastebody");
        public static string NotOpened => UiL10n.Text("feedback.copy.notopened");
        public static string FooterPrefix => UiL10n.Text("feedback.copy.footerprefix");
    }

    /// <summary>
    /// Returns "empty", "too-long" or null. A details text is too long when it has more than 2000
    /// code points or more than 8000 UTF-8 bytes; for example 2000 four-byte emoji are exactly 8000
    /// bytes and pass, while 2001 fail on the count.
    /// </summary>
    private static string? DetailsErrorOf(string normalized)
    {
        var codePoints = FeedbackText.CodePoints(normalized);
        if (codePoints.Length == 0) return "empty";
        return codePoints.Length > DesktopMailtoDefaultMaxLength || FeedbackText.Utf8ByteLength(codePoints) > 8_000 ? "too-long" : null;
    }

    /// <summary>
    /// An empty or whitespace-only reply address is valid and means no address; otherwise the
    /// trimmed text must pass the strict check, and a failure yields (false, null).
    /// </summary>
    private static (bool ok, string? email) ReplyEmailOf(string raw)
    {
        var trimmed = Trim(raw);
        if (trimmed == "") return (true, null);
        return IsValidReplyEmail(trimmed) ? (true, trimmed) : (false, null);
    }

    public static ProductFeedbackFieldErrors ValidateDraft(ProductFeedbackDraft draft)
    {
        var details = NormalizeDetails(draft.Details);
        var reply = ReplyEmailOf(draft.ReplyEmail);
        return new ProductFeedbackFieldErrors(DetailsErrorOf(details), reply.ok ? null : "invalid");
    }

    /// <summary>
    /// Before the user has tried to send, only the too-long error is shown, so an empty field or a
    /// half-typed address is not flagged while typing.
    /// </summary>
    public static ProductFeedbackFieldErrors VisibleErrors(ProductFeedbackDraft draft, bool attempted)
    {
        var current = ValidateDraft(draft);
        return attempted
            ? current
            : new ProductFeedbackFieldErrors(current.Details == "too-long" ? "too-long" : null, null);
    }

    public static (string? Details, string? ReplyEmail) FieldErrorText(ProductFeedbackFieldErrors errors) =>
        (
            errors.Details == "empty" ? Copy.DetailsEmpty :
            errors.Details == "too-long" ? Copy.DetailsTooLong : null,
            errors.ReplyEmail == "invalid" ? Copy.ReplyEmailInvalid : null
        );

    /// <summary>
    /// Returns field errors and no message when the draft fails validation, but throws for an
    /// unknown kind or an unusable configuration. The body is the normalized details, a blank line,
    /// a separator, the localized kind, the reply address when given and the display identity,
    /// joined with LF.
    /// </summary>
    public static ProductFeedbackComposeResult Compose(
        ProductFeedbackDraft draft,
        ProductFeedbackConfiguration configuration)
    {
        if (!IsKind(draft.Kind)) throw new ArgumentException("product-feedback-kind-invalid");
        AssertUsableConfiguration(configuration);
        var details = NormalizeDetails(draft.Details);
        var replyValue = ReplyEmailOf(draft.ReplyEmail);
        var errors = new ProductFeedbackFieldErrors(DetailsErrorOf(details), replyValue.ok ? null : "invalid");
        if (errors.Any) return new ProductFeedbackComposeResult(null, errors);

        var body = new List<string> { details, "", "——", UiL10n.Format("feedback.email_type", MailKind(draft.Kind)) };
        if (replyValue.email is not null) body.Add(UiL10n.Format("feedback.email_reply", replyValue.email));
        body.Add(DisplayIdentity(configuration.Identity));
        var message = new ProductFeedbackMessage(
            draft.Kind,
            configuration.Recipient,
            DisplayLanguage.Resolved == "en-US" ? EnglishSubject(draft.Kind) : Subject(draft.Kind),
            string.Join("\n", body),
            configuration.IdentityLine);
        return new ProductFeedbackComposeResult(message, ProductFeedbackFieldErrors.None);
    }

    public static string CounterText(int length) => $"{length}/{DesktopMailtoDefaultMaxLength}";

    /// <summary>
    /// Percent-encodes the UTF-8 bytes of the value, keeping only A–Z, a–z, 0–9 and "-_.~" and
    /// using uppercase hex, so "a b" becomes "a%20b". A CJK character is three UTF-8 bytes and so
    /// becomes nine characters.
    /// </summary>
    public static string EncodeMailtoValue(string value)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(value))
        {
            // Casting a byte to char keeps bytes of 0x80 and above outside the ASCII ranges tested
            // below, so they are always encoded.
            char c = (char)b;
            if ((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') ||
                c == '-' || c == '_' || c == '.' || c == '~')
            {
                builder.Append(c);
            }
            else
            {
                builder.Append('%').Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        return builder.ToString();
    }

    private static void AssertMailtoLimit(int maxLength)
    {
        if (maxLength < DesktopMailtoMinLength || maxLength > MailtoHardMaxLength)
            throw new ArgumentOutOfRangeException(nameof(maxLength), "product-feedback-mailto-limit-invalid");
    }

    /// <summary>
    /// Returns the full URL with the body when it fits maxLength; otherwise it falls back to the
    /// subject-only URL with BodyIncluded false, and throws only when even that exceeds the limit.
    /// </summary>
    public static ProductFeedbackMailto BuildMailto(
        ProductFeedbackMessage message,
        int maxLength = DesktopMailtoDefaultMaxLength)
    {
        AssertMailtoLimit(maxLength);
        if (!FixedSubject(message.Kind, message.Subject) ||
            !IsValidRecipient(message.Recipient) ||
            message.Body.Length > MailtoHardMaxLength)
        {
            throw new ArgumentException("product-feedback-message-invalid");
        }
        var subjectOnly = $"mailto:{message.Recipient}?subject={EncodeMailtoValue(message.Subject)}";
        // The body's line breaks are turned into CRLF before encoding, so a bare LF and an
        // existing CRLF both end up as %0D%0A.
        var full = $"{subjectOnly}&body={EncodeMailtoValue(CrLf().Replace(message.Body, "\r\n"))}";
        // The limit applies to the encoded length: 700 CJK characters encode to 6300 characters,
        // far over the default of 2000, so such a message is sent without its body.
        if (full.Length <= maxLength) return new ProductFeedbackMailto(full, true);
        if (subjectOnly.Length > maxLength) throw new ArgumentOutOfRangeException(nameof(maxLength), "product-feedback-mailto-too-long");
        return new ProductFeedbackMailto(subjectOnly, false);
    }

    [GeneratedRegex(@"\r?\n")]
    private static partial Regex CrLf();

    /// <summary>
    /// Matches exactly what EncodeMailtoValue emits: unreserved characters and uppercase %XX
    /// triples, with at least one character required.
    /// </summary>
    [GeneratedRegex(@"^(?:[A-Za-z0-9._~-]|%[0-9A-F]{2})+\z", RegexOptions.CultureInvariant)]
    private static partial Regex MailtoValue();

    /// <summary>
    /// Checks that the URL starts with this exact recipient and subject prefix, that the subject
    /// and any body consist only of encoded characters, and that the decoded subject is one of the
    /// fixed subjects for a known kind.
    /// </summary>
    public static bool IsMailtoUrl(string url, string recipient)
    {
        if (url is null || url.Length > MailtoHardMaxLength) return false;
        if (!IsValidRecipient(recipient)) return false;
        var prefix = $"mailto:{recipient}?subject=";
        if (!url.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var rest = url[prefix.Length..];
        var bodyIndex = rest.IndexOf("&body=", StringComparison.Ordinal);
        var subject = bodyIndex == -1 ? rest : rest[..bodyIndex];
        var body = bodyIndex == -1 ? null : rest[(bodyIndex + "&body=".Length)..];
        if (!MailtoValue().IsMatch(subject) || (body is not null && !MailtoValue().IsMatch(body))) return false;
        var decoded = DecodeUriComponent(subject);
        return decoded is not null && Kinds.Any(kind => FixedSubject(kind, decoded));
    }

    /// <summary>
    /// Relies on the MailtoValue match in IsMailtoUrl having ensured that every '%' is followed by
    /// two hex digits. A byte sequence that the strict UTF-8 decoder rejects yields null.
    /// </summary>
    private static string? DecodeUriComponent(string value)
    {
        var bytes = new List<byte>();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '%')
            {
                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
            }
            else bytes.Add((byte)value[i]);
        }
        try { return Utf8.Strict.GetString([.. bytes]); }
        catch (System.Text.DecoderFallbackException) { return null; }
    }

    /// <summary>
    /// Returns null unless the object has exactly the keys kind, details and replyEmail, all three
    /// read as text, the kind is known, details are at most 20000 UTF-16 chars and the reply
    /// address is at most 320.
    /// </summary>
    public static ProductFeedbackDraft? ParseDraft(JsonNode? value)
    {
        if (value is not JsonObject obj || !JsJson.HasExactKeys(obj, "kind", "details", "replyEmail")) return null;
        var kind = ProductFeedbackContract.Text(obj["kind"]);
        var details = ProductFeedbackContract.Text(obj["details"]);
        var replyEmail = ProductFeedbackContract.Text(obj["replyEmail"]);
        if (!IsKind(kind) || details is null || replyEmail is null) return null;
        if (details.Length > 20_000 || replyEmail.Length > 320) return null;
        return new ProductFeedbackDraft(kind, details, replyEmail);
    }

    /// <summary>
    /// Applies the same kind and length caps as ParseDraft to a draft that was built without going
    /// through JSON.
    /// </summary>
    public static bool IsBoundedDraft(ProductFeedbackDraft? draft) =>
        draft is not null && IsKind(draft.Kind) && draft.Details is not null && draft.ReplyEmail is not null &&
        draft.Details.Length <= 20_000 && draft.ReplyEmail.Length <= 320;

    public static JsonObject ToJson(ProductFeedbackDraft draft) => new()
    {
        ["kind"] = draft.Kind,
        ["details"] = draft.Details,
        ["replyEmail"] = draft.ReplyEmail,
    };

    /// <summary>
    /// A hand-off that dropped the body chooses the message that asks the user to paste the body
    /// themselves; statuses such as busy or invalid map to null.
    /// </summary>
    public static string? HandoffStatusText(ProductFeedbackHandoffResult result) => result.Status switch
    {
        "handed-to-mail-client" => result.BodyIncluded ? Copy.HandedToMailClient : Copy.HandedToMailClientPasteBody,
        "not-opened" => Copy.NotOpened,
        _ => null
    };

    public static string FooterText(ProductFeedbackConfiguration configuration) =>
        Copy.FooterPrefix + DisplayIdentity(configuration.Identity);
}

/// <summary>
/// Keeps one configuration and opener for its lifetime; the inFlight flag allows only one pending
/// call to the opener at a time.
/// </summary>
public sealed class ProductFeedbackMailHandoff
{
    private readonly ProductFeedbackConfiguration configuration;
    private readonly Func<string, Task> openExternal;
    private readonly int maxMailtoLength;
    private bool inFlight;

    public ProductFeedbackMailHandoff(
        ProductFeedbackConfiguration configuration,
        Func<string, Task> openExternal,
        int maxMailtoLength = ProductFeedback.DesktopMailtoDefaultMaxLength)
    {
        // Reject an invalid recipient at construction, not per open.
        ProductFeedback.Compose(new ProductFeedbackDraft("suggestion", "x", ""), configuration);
        // Applies the same bounds as AssertMailtoLimit so that BuildMailto cannot throw on the
        // limit later.
        if (maxMailtoLength is < ProductFeedback.DesktopMailtoMinLength or > ProductFeedback.MailtoHardMaxLength)
        {
            throw new ArgumentOutOfRangeException(nameof(maxMailtoLength), "product-feedback-mailto-limit-invalid");
        }
        this.configuration = configuration;
        this.openExternal = openExternal;
        this.maxMailtoLength = maxMailtoLength;
    }

    public async Task<ProductFeedbackHandoffResult> OpenFromUserAction(ProductFeedbackDraft draft)
    {
        // The result status names the first check that failed: invalid-request for an unbounded
        // draft, invalid with field errors, busy while another open is pending, or not-opened when
        // the URL fails its check or the opener throws.
        if (!ProductFeedback.IsBoundedDraft(draft))
            return new ProductFeedbackHandoffResult("invalid-request", false, null);

        var composed = ProductFeedback.Compose(draft, configuration);
        if (!composed.Ok) return new ProductFeedbackHandoffResult("invalid", false, composed.Errors);
        // Validation runs before the busy check, so an invalid draft reports its field errors even
        // while another open is pending.
        if (inFlight) return new ProductFeedbackHandoffResult("busy", false, null);

        var mailto = ProductFeedback.BuildMailto(composed.Message, maxMailtoLength);
        if (!ProductFeedback.IsMailtoUrl(mailto.Url, configuration.Recipient))
            return new ProductFeedbackHandoffResult("not-opened", false, null);

        // The flag is set before awaiting and cleared in finally, so a throwing or faulted opener
        // does not leave the handoff stuck as busy.
        inFlight = true;
        try { await openExternal(mailto.Url); }
        catch (Exception) { return new ProductFeedbackHandoffResult("not-opened", false, null); }
        finally { inFlight = false; }

        return new ProductFeedbackHandoffResult("handed-to-mail-client", mailto.BodyIncluded, null);
    }
}
