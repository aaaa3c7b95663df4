/*
 * The four outcomes an exchange attempt can report to its callers.
 */
namespace Prirovia.Desktop.Account;

public enum PriroviaExchangeOutcome
{
    Exchanged,
    Unsupported,
    Invalid,
    Transient
}
