/*
 * Defines the exception thrown when reminder input breaks a contract, carrying a short code.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Reminders;

public sealed class ReminderContractException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
