/*
 * Exception carrying a machine-readable code alongside its message.
 */
using System;

namespace Prirovia.Desktop.Resident;

public sealed class RuntimeConfigurationException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
