/*
 * Records carry feedback configuration, per-field errors, composed messages, mailto handoff data
 * and prepared attempts between feedback steps; success is read from a non-null payload, and
 * configuration failures throw an exception holding a code.
 */
using System;

namespace Prirovia.Desktop.Feedback;

public sealed record ProductFeedbackConfiguration(string Recipient, ProductFeedbackIdentity Identity, string IdentityLine);

public sealed record ProductFeedbackFieldErrors(string Details, string ReplyEmail)
{
    /// <summary>
    /// A field fails whenever its message is non-null, so None, built from two nulls, reports
    /// false.
    /// </summary>
    public bool Any => Details != null || ReplyEmail != null;

    public static readonly ProductFeedbackFieldErrors None = new(null, null);
}

public sealed record ProductFeedbackMessage(string Kind, string Recipient, string Subject, string Body, string IdentityLine);

public sealed record ProductFeedbackComposeResult(ProductFeedbackMessage Message, ProductFeedbackFieldErrors Errors)
{
    /// <summary>
    /// Success depends on Message alone; Errors is not checked.
    /// </summary>
    public bool Ok => Message != null;
}

public sealed record ProductFeedbackMailto(string Url, bool BodyIncluded);

public sealed record ProductFeedbackHandoffResult(string Status, bool BodyIncluded = false, ProductFeedbackFieldErrors Errors = null);

public sealed record ProductFeedbackAttempt(string AccountId, string RequestId, string ContentKey);

public sealed record ProductFeedbackPrepared(ProductFeedbackSubmission Submission, ProductFeedbackAttempt Attempt, ProductFeedbackFieldErrors Errors)
{
    /// <summary>
    /// As with compose results, only Submission being non-null decides success.
    /// </summary>
    public bool Ok => Submission != null;
}

public sealed class ProductFeedbackConfigurationException : Exception
{
    /// <summary>
    /// The code also becomes the exception message, so it can be read from Code or Message.
    /// </summary>
    public ProductFeedbackConfigurationException(string code) : base(code) { Code = code; }

    public string Code { get; }
}
