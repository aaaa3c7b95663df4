/*
 * Declares the data shapes for enrolling the bundled host into an account. These are an options
 * bag of factory delegates, retry settings and timer hooks, and a port that exposes activate and
 * logout as plain delegates. It also declares records for failures, views and logout results, and
 * a fence that forwards a settle flag to a stored callback.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Embedded;

public sealed class BundledHostAccountEnrollmentOptions
{
    public required bool Supported { get; init; }
    public required Func<string> Account { get; init; }
    public required Func<BundledHostAccountServicePort> Service { get; init; }
    /// <summary>
    /// The factory yields a function that takes a string and a boolean callback and returns a task
    /// of string.
    /// </summary>
    public Func<Func<string, Func<bool>, Task<string>>>? ProtectedService { get; init; }
    public Func<Func<Task<string>>>? RuntimeSupervisor { get; init; }
    public Action<BundledHostAccountView>? OnChange { get; init; }
    public Action<string>? OnDiagnostic { get; init; }
    public IReadOnlyList<double> RetryDelaysMs { get; init; }
    public double? LogoutTimeoutMs { get; init; }
    /// <summary>
    /// Both hooks use object for the timer value, so whatever SetTimer returns is what ClearTimer
    /// receives back.
    /// </summary>
    public Func<Action, double, object>? SetTimer { get; init; }
    public Action<object>? ClearTimer { get; init; }
}

public sealed class BundledHostAccountServicePort
{
    public required Func<BundledHostAccountCallOptions, Task<JsonObject>> Activate { get; init; }
    public required Func<BundledHostAccountCallOptions, Task<BundledHostAccountLogoutOutcome>> Logout { get; init; }
    /// <summary>
    /// Binds the service's own methods, so calls made through the port reach that same service
    /// instance.
    /// </summary>
    public static BundledHostAccountServicePort From(BundledHostAccountService service) => new() { Activate = service.Activate, Logout = service.Logout };
}

public sealed record BundledHostAccountFailure(string Phase, string Code, bool Retryable);
public sealed record BundledHostAccountView(int SchemaVersion, string Phase, string Code, bool Retryable, string DeviceName, string Platform, string HostDeviceId)
{
    /// <summary>
    /// Writes one camelCase key per record member, so changes to the record's members must be
    /// matched here.
    /// </summary>
    public JsonObject ToJson() => new() { ["schemaVersion"] = SchemaVersion, ["phase"] = Phase, ["code"] = Code, ["retryable"] = Retryable, ["deviceName"] = DeviceName, ["platform"] = Platform, ["hostDeviceId"] = HostDeviceId };
}
public sealed record BundledHostLogoutResult(bool LocalSuspended, string ProtectedService, string Server, int CancelledActivations);

/// <summary>Settles a pending logout with whether the session was cleared.</summary>
public sealed class BundledHostLogoutFence
{
    private readonly Action<bool> settle;
    /// <summary>
    /// The constructor is internal, so only this assembly can create fences; Settle just forwards
    /// the flag to the stored callback.
    /// </summary>
    internal BundledHostLogoutFence(Action<bool> settle) => this.settle = settle;
    public void Settle(bool sessionCleared) => settle(sessionCleared);
}
