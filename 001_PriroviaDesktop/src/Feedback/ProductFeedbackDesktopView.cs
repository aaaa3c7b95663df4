using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using static Prirovia.Desktop.Protocol.JsJson;

namespace Prirovia.Desktop.Feedback;

/// <summary>
/// The UI's snapshot of the report — what draft, phase/notice and the local identity preview are on screen,
/// and what recipient the panel announces. JSON keys: schemaVersion scope signedIn phase busy notice
/// retryable draft identityLine recipient identity (camelCase, <c>null</c> for an absent identity).
/// </summary>
public sealed record ProductFeedbackDesktopView(string Scope, bool SignedIn, string Phase, string? Busy,
    string? Notice, bool Retryable, ProductFeedbackDraft Draft, string IdentityLine, string Recipient,
    ProductFeedbackIdentity? Identity = null)
{
    /// <summary>
    /// schemaVersion is always written as 1 and FromJson never reads it back, so it is output only.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["schemaVersion"] = 1, ["scope"] = Scope, ["signedIn"] = SignedIn, ["phase"] = Phase,
        ["busy"] = Busy, ["notice"] = Notice, ["retryable"] = Retryable,
        ["draft"] = ProductFeedback.ToJson(Draft), ["identityLine"] = IdentityLine, ["recipient"] = Recipient,
        ["identity"] = Identity is { } id ? new JsonObject
        {
            ["platform"] = id.Platform, ["appVersion"] = id.AppVersion, ["supportIdentity"] = id.SupportIdentity,
        } : null,
    };

    private static ProductFeedbackIdentity? ReadIdentity(JsonNode? node)
    {
        if (node is null) return null;
        // An identity that fails contract validation is dropped to null rather than failing the
        // whole view, so a bad identity only hides the preview.
        try { return ProductFeedbackContract.ValidateClientIdentity(node); }
        catch (ProductFeedbackContractException) { return null; }
    }

    public static ProductFeedbackDesktopView? FromJson(JsonNode? node)
    {
        // Without a JSON object or a draft that ParseDraft accepts there is no view at all; every
        // other field falls back to a default instead, so a payload missing only "phase" still
        // loads as "editing".
        if (node is not JsonObject o || ProductFeedback.ParseDraft(o["draft"]) is not ProductFeedbackDraft draft) return null;
        return new(Str(o["scope"]) ?? "", Bool(o["signedIn"]) ?? false, Str(o["phase"]) ?? "editing",
            Str(o["busy"]), Str(o["notice"]), Bool(o["retryable"]) ?? false, draft,
            Str(o["identityLine"]) ?? "", Str(o["recipient"]) ?? "", ReadIdentity(o["identity"]));
    }
}

/// <summary>
/// The result of sending the report by mail — a status (<c>blocked</c> when nothing usable came back),
/// whether the body was included, whether it was copied, and optional field errors.
/// JSON keys: status bodyIncluded copied errors. <see cref="Blocked"/> is the
/// "can't even read the reply" sentinel.
/// </summary>
public sealed record ProductFeedbackMailResult(string Status, bool BodyIncluded = false, bool Copied = false,
    ProductFeedbackFieldErrors? Errors = null)
{
    public static readonly ProductFeedbackMailResult Blocked = new("blocked");

    public JsonObject ToJson() => new()
    {
        ["status"] = Status, ["bodyIncluded"] = BodyIncluded, ["copied"] = Copied,
        ["errors"] = Errors is { } err ? new JsonObject { ["details"] = err.Details, ["replyEmail"] = err.ReplyEmail } : null,
    };

    public static ProductFeedbackMailResult FromJson(JsonNode? node)
    {
        // Anything that is not a JSON object, including null, maps to the shared Blocked instance,
        // so callers can compare by reference.
        if (node is not JsonObject o) return Blocked;
        // A missing status reads as "blocked" and missing flags as false, so a partial reply never
        // reports the body as included or copied.
        return new(Str(o["status"]) ?? "blocked", Bool(o["bodyIncluded"]) ?? false, Bool(o["copied"]) ?? false,
            o["errors"] is JsonObject e ? new(Str(e["details"]), Str(e["replyEmail"])) : null);
    }
}

/// <summary>The result of copying the report to the clipboard — a status, an optional <c>target</c>,
/// and optional field <c>errors</c>. JSON keys: status target errors. <see cref="Blocked"/> is the sentinel.</summary>
public sealed record ProductFeedbackCopyResult(string Status, string? Target = null, ProductFeedbackFieldErrors? Errors = null)
{
    public static readonly ProductFeedbackCopyResult Blocked = new("blocked");

    public JsonObject ToJson() => new()
    {
        ["status"] = Status, ["target"] = Target,
        ["errors"] = Errors is { } err ? new JsonObject { ["details"] = err.Details, ["replyEmail"] = err.ReplyEmail } : null,
    };

    public static ProductFeedbackCopyResult FromJson(JsonNode? node)
    {
        // Same fallback as the mail result: a non-object reply becomes the shared Blocked instance
        // and a missing status reads as "blocked".
        if (node is not JsonObject o) return Blocked;
        return new(Str(o["status"]) ?? "blocked", Str(o["target"]),
            o["errors"] is JsonObject e ? new(Str(e["details"]), Str(e["replyEmail"])) : null);
    }
}

/// <summary>
/// Signals that a product-feedback request was rejected as invalid. The message is a fixed, stable reason.
/// </summary>
public sealed class ProductFeedbackDesktopRequestException : System.Exception
{
    /// <summary>
    /// The message is a fixed code with no request detail, so callers can match on it.
    /// </summary>
    public ProductFeedbackDesktopRequestException() : base("product-feedback-request-invalid") { }
}
