/*
 * Two context classes bundle what host code depends on, as required init-only members.
 * HostEnrollmentContext holds a concrete trust store, an HTTP handler, two base URLs and callbacks
 * that activate or suspend the runtime. HostSettingsChannelContext reads the trust store, account
 * epoch and service state through getters, so each call returns the value current at that moment.
 */
using System.Net.Http;
using Prirovia.Desktop.Host.Trust;

namespace Prirovia.Desktop.Host;

public sealed class HostEnrollmentContext
{
    public required HostDeviceTrustStore Trust { get; init; }
    public required Action<Action> Post { get; init; }
    public required HttpMessageHandler Fetch { get; init; }
    public required string AccountBaseUrl { get; init; }
    public required string DeviceAccessBaseUrl { get; init; }
    public required Func<bool> ShuttingDown { get; init; }
    public required Func<Func<bool>, Task> ActivateRuntime { get; init; }
    public required Func<string, Task> SuspendRuntime { get; init; }
    public required Action<string> Diagnostic { get; init; }
}

public sealed class HostSettingsChannelContext
{
    /// <summary>
    /// Unlike HostEnrollmentContext.Trust, this is a getter, so the store can be replaced after the
    /// context is built.
    /// </summary>
    public required Func<HostDeviceTrustStore> Trust { get; init; }
    public required Action<Action> Post { get; init; }
    public required Func<bool> ShuttingDown { get; init; }
    public required Func<long> AccountEpoch { get; init; }
    public required Func<string> ServiceState { get; init; }
    public required Func<Task> RequireNetworkOwnership { get; init; }
    public required bool Packaged { get; init; }
    public required string UserData { get; init; }
    public required string ResourcesPath { get; init; }
}
