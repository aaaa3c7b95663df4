/*
 * Init-only settings for a native picture session: required members must be set in the object
 * initializer, and peer events and frames reach the caller through the supplied callbacks.
 */
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.Kernel;

public sealed class DesktopKernelNativePictureInput
{
    public required string Executable { get; init; }

    public required bool BypassVpn { get; init; }

    public required KernelOfferProfile Profile { get; init; }

    public IReadOnlyList<int> HevcTiers { get; init; }

    /// <summary>
    /// Falls back to "42e033" when not set; the other optional members stay null.
    /// </summary>
    public string ProfileLevelId { get; init; } = "42e033";

    public Action OnCodecFailure { get; init; }

    public required Action<NativePeerEvent> OnPeer { get; init; }

    public required Action<NativeFrame> OnFrame { get; init; }

    public Func<NativeMediaProcess> TakeStandby { get; init; }

    public Action OnOfferSent { get; init; }
}
