namespace Prirovia.Desktop.Feedback;

/// <summary>
/// Desktop orchestrator injections. Required deps (configuration / account /
/// service / openExternal / writeClipboard) are <c>required init</c> properties;
/// optional knobs stay at sensible defaults.
/// <para>
/// Wiring:
/// <list type="bullet">
///   <item><c>Configuration</c>: a <see cref="ProductFeedbackConfiguration"/>.</item>
///   <item><c>Account</c>: a Func&lt;string&gt; returning the current
///         authenticated account alias (empty when not signed in).</item>
///   <item><c>Service</c>: <see cref="IProductFeedbackAccountPort"/>, or null
///         when the host wires the feedback handlers to a backend account
///         service directly.</item>
///   <item><c>OpenExternal</c>: a function that opens a URL in the OS default
///         browser.</item>
///   <item><c>WriteClipboard</c>: a function that copies a string to the OS
///         clipboard.</item>
/// </list>
/// </para>
/// </summary>
public sealed record ProductFeedbackDesktopOptions
{
    public required ProductFeedbackConfiguration Configuration { get; init; }
    /// <summary>
    /// A Func rather than a string, so each read sees the current sign-in state.
    /// </summary>
    public required Func<string> Account { get; init; }
    /// <summary>
    /// Service is a factory, so the port is fetched when called rather than fixed at construction,
    /// and the factory may return null.
    /// </summary>
    public required Func<IProductFeedbackAccountPort?> Service { get; init; }
    /// <summary>
    /// Format "D" gives 36 characters, 32 hex digits in hyphenated 8-4-4-4-12 groups. Replace this
    /// to make ids predictable.
    /// </summary>
    public Func<string> RandomUuid { get; init; } = () => Guid.NewGuid().ToString("D");
    public required Func<string, Task> OpenExternal { get; init; }
    public required Action<string> WriteClipboard { get; init; }
    public Action<ProductFeedbackDesktopView>? OnChange { get; init; }
    /// <summary>
    /// Cap on the encoded mailto URI length.
    /// </summary>
    public int? MaxMailtoLength { get; init; }
    /// <summary>
    /// The default of 40000 is 40 seconds.
    /// </summary>
    public int DeadlineMs { get; init; } = 40000;
}
