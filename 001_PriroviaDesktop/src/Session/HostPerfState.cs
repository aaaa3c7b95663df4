/*
 * Declares immutable value records for one host performance sample and an overload-tracking state.
 */
namespace Prirovia.Desktop.Session;

public readonly record struct HostPerfSample(
double ElapsedMs,
double Submitted,
double BusyDropped,
double Encoded,
double EncodeMs,
string LimitedBy);

public readonly record struct HostPerfState(int BadRun, int GoodRun, bool Overloaded)
{
    /// <summary>
    /// Both run counters zero, not overloaded.
    /// </summary>
    public static readonly HostPerfState Start = new(0, 0, false);
}
