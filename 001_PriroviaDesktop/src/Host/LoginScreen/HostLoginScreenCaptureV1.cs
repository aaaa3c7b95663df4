/*
 * Bundles a kernel process media source with an owner string and two boolean checks, and holds
 * login-screen capture options: a 100 ms default poll interval, optional addon factories,
 * diagnostic callbacks and a clock.
 */
using Prirovia.Desktop.Host.Kernel;

namespace Prirovia.Desktop.Host.LoginScreen;

public sealed record KernelLoginScreenTarget(SessionKernelProcessMedia Media,string Owner,Func<bool> Allowed,Func<bool> Ready);
public sealed class HostLoginScreenOptions
{ public double PollIntervalMs { get; init; } = 100; public Func<AdminPointerAddonPort>? AdminPointerAddon{get;init;}
 public Func<LoginScreenInputAddonPort>? LoginScreenInputAddon{get;init;} public Func<IWindowsHostMediaFormalSessionAddon>? MediaAddon{get;init;}
 public Action<string>? OnInputDiagnostic{get;init;} public Action<string,string>? OnMediaDiagnostic{get;init;} public Func<double>? Clock{get;init;} }
