/*
 * Resolves and invalidates a signal address; the opener connects through a helper path with
 * options.
 */
namespace Prirovia.Desktop.Host.Signaling;

public interface IPhysicalSignalAddressResolver
{
    Task<ResolvedSignalAddress> Resolve();
    void Invalidate();
}

public delegate Task<PhysicalSignalConnection> PhysicalSignalOpener(
    string helperPath, PhysicalSignalOpenOptions options);
