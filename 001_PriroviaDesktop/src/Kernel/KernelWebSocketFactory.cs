using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Kernel;

/// <summary>Injected native WebSocket boundary; failures remain behind KernelSessionController.</summary>
public sealed class KernelChannelTransportOptions {
  public required string Url { get; init; }
  public required string AccessToken { get; init; }
  /// <summary>
  /// Cancelling it closes the channel, and a channel whose signal is already cancelled at creation
  /// is refused.
  /// </summary>
  public required CancellationToken Signal { get; init; }
  /// <summary>
  /// Optional; a null list sends no features header.
  /// </summary>
  public IReadOnlyList<string>? Features { get; init; }
  public required Action OnOpen { get; init; }
  public required Action<string, bool> OnMessage { get; init; }
  public required Action OnClose { get; init; }
  public required Action OnError { get; init; }
  public Action<string>? OnRejected { get; init; }
  public Action? OnRouted { get; init; }
}

/// <summary>Failure is local to the kernel; renderer recovery uses the controller refusal already emitted.</summary>
public sealed class KernelChannelUnavailableException(string message = "session-kernel-controller-channel-unavailable") : Exception(message);
