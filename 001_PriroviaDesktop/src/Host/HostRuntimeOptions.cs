/*
 * Holds the settings a desktop host runtime is built from, in an object whose properties can be
 * set only during initialization. Members marked required must be given in the object initializer,
 * or the code does not compile. The rest are optional services, callbacks and flags, and several
 * of them have preset defaults.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using Prirovia.Desktop.Host.Preview;
using Prirovia.Desktop.Host.Signaling;
using Prirovia.Desktop.Host.Terminal;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Host.Input;
using Prirovia.Desktop.Host.Privacy;
using Prirovia.Desktop.Host.LoginScreen;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host;

public sealed class HostRuntimeOptions
{
    public required string UserDataRoot { get; init; }
    public required string BaseUrl { get; init; }
    public bool AllowLoopbackTestTransport { get; init; }
    public HttpMessageHandler? Fetch { get; init; }
    public required string KernelExecutable { get; init; }
    public required string KernelSha256 { get; init; }
    public required string HelperPath { get; init; }
    public required HostDeviceTrustStore Trust { get; init; }
    public required ISessionKernelAuthorizationStore AuthorizationStore { get; init; }
    public Func<string, string, string, Task<JsonObject>>? RenewLocalGrant { get; init; }
    public required IHostKernelAuthority Authority { get; init; }
    public HostPreviewOptions? Preview { get; init; }
    /// <summary>
    /// The default turns each requested JSON item into a string, using an empty string where
    /// JsJson.Str returns null. It then passes that array, the available list and the voice flag to
    /// KernelOptionalCapabilitiesAvailable and returns its answer.
    /// </summary>
    public Func<JsonArray, IReadOnlyList<string>, bool, bool> OptionalCapabilitiesAvailable { get; init; } = (requested, available, voice) =>
        SessionKernelNativeVoiceContext.KernelOptionalCapabilitiesAvailable(requested.Select(item => JsJson.Str(item) ?? "").ToArray(), available, voice);
    /// <summary>
    /// This is a delegate rather than a stored string, so the account id is produced afresh each
    /// time a caller invokes it.
    /// </summary>
    public required Func<string> AdmittedAccountId { get; init; }
    /// <summary>
    /// LanDiscovery, PreviewLane and TerminalLane all default to true, so an initializer must set
    /// them to false to turn them off.
    /// </summary>
    public bool LanDiscovery { get; init; } = true;
    public IRemoteTerminalPtyFactory? TerminalFactory { get; init; }
    public Action<string, string>? OnDiagnostic { get; init; }
    public bool PreviewLane { get; init; } = true;
    public Action<HostedKernelSession, string>? OnSession { get; init; }
    public bool TerminalLane { get; init; } = true;
    public Action<string>? Log { get; init; }
    public WindowsHostInput? Input { get; init; }
    public Func<KernelChannelTransportOptions, IKernelChannelTransport>? CreateTransport { get; init; }
    public HostLoginScreen? LoginScreen { get; init; }
    public HostSignalingRoute? SignalingRoute { get; init; }
    public IPrivacyScreenSurface? PrivacyScreen { get; init; }
}
