namespace Prirovia.Desktop.Feedback;

public sealed record ProductFeedbackServiceOptions
{
    public required string AccountBaseUrl { get; init; }

    public required HttpClient Http { get; init; }
    public required Func<string?> SignedInAccountId { get; init; }
    public required Func<Task<string?>> AccessToken { get; init; }
    // When set, all POST attempts + their keys run under ONE account-epoch session (one owner token,
    // fresh Bearer on each attempt retry, re-key per fresh acceptance request); otherwise the legacy
    // per-attempt access proof is used (planning harnesses).
    public Func<Func<string, Task<ProductFeedbackClientOutcome>>, Task<ProductFeedbackClientOutcome>>? OwnerAccess { get; init; }
    /// <summary>
    /// Optional, like OwnerAccess; when unset nothing pins a session.
    /// </summary>
    public Func<object?>? SessionPin { get; init; }

    // Long poll must exceed the deterministic origin wait (24s) plus envelope overhead/queueing.
    public int TimeoutMs { get; init; } = 25000;
}

// Planning-only refusal when the session epoch changed by USER action (signout/switch/revoke) while
// answer persistence failed. The caller (shell) signs the account out — no persistence dialog.
public sealed class ProductFeedbackSessionRefusal(string code, ProductFeedbackClientOutcome outcome) : Account.AccountDeviceContractException(code, "登录已失效，请重新登录。")
{
    public ProductFeedbackClientOutcome Outcome { get; } = outcome;
}
