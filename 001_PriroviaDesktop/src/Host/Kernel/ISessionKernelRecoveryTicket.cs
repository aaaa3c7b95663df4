namespace Prirovia.Desktop.Host.Kernel;

// validity token passed into the recovery task so its effects can be neutered
// on invalidation without awaiting the worker.
public interface ISessionKernelRecoveryTicket
{
    /// <summary>
    /// Effects are checked against Valid, since invalidation does not wait for the worker.
    /// </summary>
    bool Valid();
    void Fatal();
}
