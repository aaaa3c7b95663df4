/*
 * Immutable record holding an executable, a process id, four long values and pending bytes.
 */
namespace Prirovia.Desktop.Media;

public sealed record NativeMediaHandoff(
    string Executable,
    int ProcessId,
    long Process,
    long Stdin,
    long Stdout,
    long Sequence,
    byte[] Pending);
