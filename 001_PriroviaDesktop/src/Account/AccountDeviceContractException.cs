using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>
/// Contract failure of the account and device services, carrying a code and a message.
/// </summary>
public class AccountDeviceContractException : ContractException
{
    public AccountDeviceContractException(string code, string message) : base(code, message)
    {
    }
}
