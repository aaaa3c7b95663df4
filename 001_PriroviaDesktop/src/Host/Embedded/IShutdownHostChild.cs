/*
 * A host child exposing its stdin stream and a close callback taking a nullable int and a string.
 */
namespace Prirovia.Desktop.Host.Embedded;

public interface IShutdownHostChild
{
    Stream Stdin { get; }
    void OnceClose(Action<int?, string> callback);
}
