namespace Prirovia.Desktop.Protocol;

/// <summary>
/// A contract failure that carries a stable machine-readable code beside its message.
/// </summary>
public class ContractException : Exception
{
    public ContractException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
}
