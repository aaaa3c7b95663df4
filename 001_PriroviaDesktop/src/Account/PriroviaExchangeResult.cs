/*
 * Holds an exchange's outcome, with its tokens on success or a failure code.
 */
namespace Prirovia.Desktop.Account;

public sealed record PriroviaExchangeResult(
    PriroviaExchangeOutcome Outcome,
    NativeOidcTokenSet? Tokens,
    string? Code);
