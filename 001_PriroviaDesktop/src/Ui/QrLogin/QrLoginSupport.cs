/*
 * Declares QR login support: a server-availability flag, display phases, poll statuses,
 * error-correction levels, and a client that creates a ticket, then polls, completes or cancels
 * it. CompleteAsync returns a string, and CancelAsync takes no cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Prirovia.Desktop.Ui.QrLogin;

public interface IQrLoginAvailability
{
    bool ServerAvailable { get; }
}

public enum QrLoginPhase
{
    Loading,
    Showing,
    Scanned,
    Expired,
    Denied,
    Success,
    Failed,
    Unavailable
}

public enum QrLoginPollStatus
{
    Pending,
    Scanned,
    Confirmed,
    Expired,
    Denied
}

public enum QrEcc
{
    Medium,
    Low,
    High,
    Quartile
}

public interface IQrLoginClient
{
    Task<QrLoginTicket> CreateAsync(CancellationToken cancel);

    Task<QrLoginPoll> PollAsync(QrLoginTicket ticket, CancellationToken cancel);

    Task<string> CompleteAsync(QrLoginTicket ticket, CancellationToken cancel);

    Task CancelAsync(QrLoginTicket ticket);
}
