/*
 * Immutable record that groups a prepared picture's identifiers, capability list and lease timing
 * in one value.
 */
using System.Collections.Generic;

namespace Prirovia.Desktop.Media;

/// <summary>
/// Generated record equality compares Capabilities by list reference, so equal contents in separate
/// lists are unequal.
/// </summary>
public sealed record KernelPreparedPicture(
    string Handle,
    string SessionId,
    long Generation,
    string Nonce,
    string FrameBindingTag,
    IReadOnlyList<string> Capabilities,
    string ExpiresAt,
    double RemainingLeaseMs);
