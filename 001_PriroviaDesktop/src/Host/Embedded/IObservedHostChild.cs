/*
 * A host child with a nullable pid, plus error and close callbacks that receive a nullable int.
 */
namespace Prirovia.Desktop.Host.Embedded;

public interface IObservedHostChild
{
    int? Pid { get; }
    void OnceError(Action callback);
    void OnceClose(Action<int?> callback);
}
