namespace Prirovia.Desktop.Ui.QrLogin;

/// <summary>
/// One QR code the account service issued: its id, the text the code carries, when it expires,
/// the gap between status polls and, after a failed poll, the gap before the next try.
/// </summary>
public sealed record QrLoginTicket(
    string TicketId,
    string Payload,
    DateTimeOffset ExpiresAt,
    TimeSpan PollInterval,
    TimeSpan? RetryInterval);

/// <summary>One status poll's answer; the service may move the deadline with it.</summary>
public sealed record QrLoginPoll(QrLoginPollStatus Status, DateTimeOffset? ExpiresAt);

/// <summary>The account service does not serve QR sign-in at all.</summary>
public sealed class QrLoginUnavailableException() : Exception("qr-login: unavailable");
