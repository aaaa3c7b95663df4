using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Feedback;

// Account HTTP implementation supplied by the desktop host.
public interface IProductFeedbackAccountPort
{
    /// <summary>
    /// Submit and result share one call value; ResultAsync looks up an earlier submission by its
    /// request id.
    /// </summary>
    Task<ProductFeedbackClientOutcome> SubmitAsync(
        ProductFeedbackAccountCall call, ProductFeedbackSubmission submission);
    Task<ProductFeedbackClientOutcome> ResultAsync(
        ProductFeedbackAccountCall call, string requestId);
}
