using System.Collections.Generic;

namespace Prirovia.Desktop.Session;

/// The adaptive rate ladder's recovery state: the steps taken so far with the reason for each,
/// the current retry wait, when the link was last seen clean or restored, when the receiver and
/// the host last caused a step, when the receiver last reported, and whether either side is
/// currently overloaded.
public sealed record DeviceCeilingState(
    IReadOnlyList<(MediaDeviceCeiling Profile, string Cause)> Steps,
    double RetryWaitMs,
    double? OkSinceMs,
    double? RestoredAtMs,
    double? ReceiverStepAtMs,
    double? HostStepAtMs,
    double? ReceiverAtMs,
    bool ReceiverOverloaded,
    bool HostOverloaded);
