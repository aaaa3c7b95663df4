using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

/// <summary>Sanitized same-identity IPC failure. Messages and stacks stay out of public logs.</summary>
public sealed class HostServiceOwnerOperationException : Exception
{
    public HostServiceOwnerOperationException(string diagnostic) : base("host-service-owner-operation-failed")
    {
        Diagnostic = diagnostic;
    }

    public string Diagnostic { get; }
}
