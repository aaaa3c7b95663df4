/*
 * Defines the exception type for commerce-read contract failures, carrying a code and message.
 */
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed class CommerceReadContractException : ContractException {
  public CommerceReadContractException(string code, string message) : base(code, message) {}
}
