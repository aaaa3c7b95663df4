/*
 * Wall and monotonic time in milliseconds, with a cancellable delay.
 */
namespace Prirovia.Desktop.Protocol;

public interface IClock
{
    double NowMs();
    double MonotonicMs();
    Task Delay(double milliseconds, CancellationToken cancellation = default);
}
