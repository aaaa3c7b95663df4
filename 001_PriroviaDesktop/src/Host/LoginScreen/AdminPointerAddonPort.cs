namespace Prirovia.Desktop.Host.LoginScreen;

/// <summary>Typed admin-pointer extension port. All of open, send and close are present, or none.</summary>
public sealed class AdminPointerAddonPort
{
    public Func<Task<object>>? OpenAdminPointerSessionAsync { get; init; }
    public Func<object, byte[], Task<string>>? SendAdminPointerAsync { get; init; }
    public Action<object>? CloseAdminPointerSession { get; init; }
    public Func<object, Task<bool>>? ProbeAdminPointerSessionAsync { get; init; }
}

/// <summary>
/// Privileged input that waited in its session's queue past its deadline and was discarded
/// without being sent.
/// </summary>
public sealed class WindowsInputExpiredBeforeDispatch : InvalidOperationException
{
    public WindowsInputExpiredBeforeDispatch() : base("windows-input-expired-before-dispatch") { }
}
