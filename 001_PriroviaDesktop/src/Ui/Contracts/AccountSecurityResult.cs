/*
 * Outcome of an account security call, with optional JSON payload and retry details.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Ui.Contracts;

public sealed record AccountSecurityResult(
    bool Ok,
    JsonObject? Value = null,
    string? Code = null,
    int? AttemptsLeft = null,
    int? RetryAfterSeconds = null,
    bool DeviceRemoved = false,
    bool SignedIn = true)
{
    /// <summary>
    /// Failure keeps the defaults: SignedIn true, DeviceRemoved false.
    /// </summary>
    public static AccountSecurityResult Failure(string code) => new(false, Code: code);
}
