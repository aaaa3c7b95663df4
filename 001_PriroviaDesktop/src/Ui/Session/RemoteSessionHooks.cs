using Prirovia.Desktop.Media;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Ui.Session;

/// <summary>
/// Everything a platform RemoteSession must supply — the platform-specific edges of the shared
/// <see cref="Prirovia.Desktop.Ui.RemoteSession"/>. <c>MediaProfile</c> and <c>Sound</c> describe the
/// platform's own hardware.
/// </summary>
public sealed class RemoteSessionHooks<TFrame> where TFrame : class, IKernelPicture
{
    /// <summary>
    /// Both profile values describe this device's hardware, not what the host reports.
    /// </summary>
    public required KernelMediaProfile MediaProfile { get; init; }
    public required KernelDesktopSound Sound { get; init; }

    public required Action OnLive { get; init; }
    public required Action OnSuspended { get; init; }
    /// <summary>
    /// OnClosed receives two strings describing why the session closed.
    /// </summary>
    public required Action<string, string> OnClosed { get; init; }
    /// <summary>
    /// Attempt identifies this connection attempt for the shared session.
    /// </summary>
    public required string Attempt { get; init; }
    /// <summary>
    /// Takeover defaults to false when a platform leaves it unset.
    /// </summary>
    public bool Takeover { get; init; }

    public required Action<string, double> OnDecoderObservation { get; init; }
    public required Action OnSuperseded { get; init; }
    public required Action<int, int> OnFrameSize { get; init; }
    public required Action<Kernel.DesktopKernelPrepared> OnPrepared { get; init; }
    public required Action<string> OnTierNotice { get; init; }
}
