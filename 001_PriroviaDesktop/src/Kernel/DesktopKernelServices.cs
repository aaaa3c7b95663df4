/*
 * The directory returns the current account view and refreshes it. Media stats come back as a list
 * of dictionaries. Native media exchanges an offer, an answer and candidates over a transport,
 * refreshes relay credentials and closes.
 */
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.Kernel;

public interface IDesktopKernelDirectoryService
{
    DesktopAccountView View();
    Task<DesktopAccountView> RefreshDirectory();
}

public interface IDesktopKernelMediaStats
{
    Task<IReadOnlyList<IReadOnlyDictionary<string, object>>> GetStatsAsync();
}

public interface IDesktopKernelNativeMedia
{
    bool Closed { get; }
    bool FromStandby { get; }
    INativeMediaTransport Transport { get; }
    Task OfferAsync();
    Task AnswerAsync(string sdp);
    /// <summary>
    /// The mline index is nullable, so a candidate may arrive with only a mid.
    /// </summary>
    Task CandidateAsync(string candidate, string mid, int? mline, string usernameFragment);
    Func<string, string, Task> RefreshRelayCredential { get; }
    void Close();
}
