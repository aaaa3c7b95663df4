using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Service;

/// <summary>A clipboard image frame that breaks the public contract; Code is the wire error code.</summary>
public sealed class PublicClipboardImageException(string code, string message) : ContractException(code, message);
