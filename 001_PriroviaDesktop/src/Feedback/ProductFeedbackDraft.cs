/*
 * Immutable feedback draft; Empty starts as a suggestion with blank details and reply email.
 */
namespace Prirovia.Desktop.Feedback;

public sealed record ProductFeedbackDraft(
    string Kind,
    string Details,
    string ReplyEmail
)
{
    public static readonly ProductFeedbackDraft Empty = new(
        "suggestion",
        string.Empty,
        string.Empty);
}
