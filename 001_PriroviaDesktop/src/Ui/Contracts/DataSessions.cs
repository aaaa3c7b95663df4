/*
 * Declares a factory that builds kernel data sessions from options, the string purposes a session
 * can carry, and the reasons a data session may close.
 */
namespace Prirovia.Desktop.Ui.Contracts;

public interface IKernelDataSessions
{
    IKernelDataSession Create(DataSessionOptions options);
}

public static class DataSessionPurpose
{
    public const string Terminal = "terminal";

    public const string PowerAvailability = "power-availability";

    public const string PowerRestart = "power-restart";

    public const string PowerShutdown = "power-shutdown";

    public const string Preview = "preview";
}

public enum DataSessionCloseReason
{
    Closed,
    Unavailable,
    Busy,
    Expired,
    TakenOver,
    Replaced,
    Unsupported
}
