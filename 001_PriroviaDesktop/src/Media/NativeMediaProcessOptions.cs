/*
 * Init-only settings holder: every required member must be set in the object initializer, and the
 * optional ones default to null, false or an empty token.
 */
namespace Prirovia.Desktop.Media;

using System;
using System.Collections.Generic;
using System.Threading;

public sealed class NativeMediaProcessOptions
{
    public required string Executable { get; init; }
    public required string Binding { get; init; }
    public required bool BypassVpn { get; init; }
    public string? ProfileLevelId { get; init; }
    public IReadOnlyList<int>? HevcTiers { get; init; }
    public bool DataOnly { get; init; }
    public bool Preview { get; init; }
    public Action? OnCodecFailure { get; init; }
    public required IReadOnlyList<NativeIceServer> IceServers { get; init; }
    public required Func<NativeMediaAuthority> Authority { get; init; }
    /// <summary>
    /// Left unset, this is default(CancellationToken), which can never be cancelled.
    /// </summary>
    public CancellationToken Signal { get; init; }
    /// <summary>
    /// Both the delegate and its result may be null, so callers must check each.
    /// </summary>
    public Func<NativeMediaProcess?>? TakeStandby { get; init; }
    public required Action<NativePeerEvent> OnPeer { get; init; }
    public required Action<NativeFrame> OnFrame { get; init; }
    public required Action OnClosed { get; init; }
}
