/*
 * Drives phone QR sign-in. It repeatedly asks the client for a ticket, shows its payload as a QR
 * code, and polls until the ticket is confirmed, denied, expired or failing. Start launches
 * RunAsync on a fresh CancellationTokenSource stored in run, and Stop cancels it. Each await is
 * followed by a token check, so a stopped run changes no state. Every state change goes through
 * Set, which raises Changed. Expired tickets are replaced automatically a limited number of times
 * before the Expired phase is shown.
 */
using System.Text.Json;
using Prirovia.Desktop.Account;

namespace Prirovia.Desktop.Ui.QrLogin;

/// <summary>Texts and overlay flags shown for each QR sign-in phase.</summary>
public sealed record QrLoginCopy(string Title, string Detail, string Overlay, string OverlayAction, bool LightOverlay, bool Refreshable);

/// <summary>Phone QR sign-in state with injectable clock and delay.</summary>
public sealed class QrLoginViewModel : IDisposable
{
    /// <summary>
    /// Consecutive transport failures allowed within one ticket's polling; a successful poll resets
    /// the count.
    /// </summary>
    public const int MaxPollFailures = 3;
    /// <summary>
    /// With the counter at 0, five expirations each start a new ticket, and the sixth finishes as
    /// Expired. Only a Scanned poll or Refresh resets the counter.
    /// </summary>
    public const int AutoRefreshLimit = 5;
    public const QrEcc Level = QrEcc.Medium;
    private readonly IQrLoginClient client;
    /// <summary>
    /// Clock and delay used by PollAsync for expiry checks and waits.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    /// <summary>
    /// Token source of the active run; null when idle.
    /// </summary>
    private CancellationTokenSource? run;
    private int autoRefreshes;
    private string? errorCode;

    public QrLoginViewModel(IQrLoginClient client, Func<DateTimeOffset>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.client = client;
        now = clock ?? (() => DateTimeOffset.Now);
        this.delay = delay ?? Task.Delay;
    }

    public event EventHandler? Changed;
    public event EventHandler? SignedIn;
    public QrLoginPhase Phase { get; private set; }
    public QrCode? Code { get; private set; }
    public QrLoginTicket? Ticket { get; private set; }
    /// <summary>
    /// errorCode holds the code returned by CompleteAsync, mapped to display text here.
    /// </summary>
    public string? ErrorMessage => errorCode is null ? null : PhoneLogin.ErrorMessage(errorCode);
    public bool Running => run is { };
    public QrLoginCopy Copy => Presentation(Phase, ErrorMessage);

    /// <summary>
    /// The default arm covers Failed and any other phase; when a completion error exists, its text
    /// becomes the Detail line.
    /// </summary>
    public static QrLoginCopy Presentation(QrLoginPhase phase, string? error = null) => phase switch
    {
        QrLoginPhase.Loading => new(UiL10n.Text("login.qr.loading"), UiL10n.Text("login.qr.wait"),
            null, null, false, false),
        QrLoginPhase.Showing => new(UiL10n.Text("login.qr.scan"),
            UiL10n.Text("login.qr.scan_hint"), null, null, false, false),
        QrLoginPhase.Scanned => new(UiL10n.Text("login.qr.confirm"),
            UiL10n.Text("login.qr.confirm_hint"), UiL10n.Text("login.qr.scanned"), null, true, false),
        QrLoginPhase.Expired => new(UiL10n.Text("login.qr.expired"),
            UiL10n.Text("login.qr.refresh_hint"),
            UiL10n.Text("login.qr.expired"), UiL10n.Text("login.qr.refresh"), false, true),
        QrLoginPhase.Denied => new(UiL10n.Text("login.qr.denied"),
            UiL10n.Text("login.qr.retry_hint"),
            UiL10n.Text("login.qr.cancelled"), UiL10n.Text("login.qr.refresh"), false, true),
        QrLoginPhase.Success => new(UiL10n.Text("login.qr.success"),
            UiL10n.Text("login.qr.entering"), UiL10n.Text("login.qr.success"), null, true, false),
        QrLoginPhase.Unavailable => new(UiL10n.Text("login.qr.unavailable"),
            UiL10n.Text("login.qr.sms"), null, null, false, false),
        _ => error is null
            ? new(UiL10n.Text("login.qr.fetch_failed"),
                UiL10n.Text("login.qr.network_hint"),
                UiL10n.Text("login.qr.network_failed"), UiL10n.Text("login.qr.retry"), false, true)
            : new(UiL10n.Text("login.qr.failed"), error,
                UiL10n.Text("login.qr.incomplete"), UiL10n.Text("login.qr.retry"), false, true),
    };

    /// <summary>Starts a fresh QR request unless one is running or sign-in has succeeded or is unavailable.</summary>
    public void Start()
    {
        if (run is { } || Phase is QrLoginPhase.Success or QrLoginPhase.Unavailable) return;
        var cancel = new CancellationTokenSource();
        run = cancel;
        _ = RunAsync(cancel);
    }

    public void Refresh()
    {
        // Only retryable end phases can be refreshed; a user refresh restores the full
        // auto-refresh allowance.
        if (Phase is not (QrLoginPhase.Expired or QrLoginPhase.Denied or QrLoginPhase.Failed)) return;
        autoRefreshes = 0;
        Start();
    }

    public void Stop()
    {
        if (run is null) return;
        run.Cancel();
        run = null;
        // Asks the server to cancel only a ticket that is still live, without waiting; Loading is
        // then set silently, without raising Changed.
        if (Ticket is { } ticket && Phase is QrLoginPhase.Showing or QrLoginPhase.Scanned) _ = CancelQuietly(ticket);
        if (Phase <= QrLoginPhase.Scanned) Set(QrLoginPhase.Loading, null, null, false);
    }

    private async Task CancelQuietly(QrLoginTicket ticket)
    {
        // Transport and unavailable errors are ignored; any other exception stays in the discarded
        // task.
        try { await client.CancelAsync(ticket); }
        catch (Exception exception) when (Transport(exception) || exception is QrLoginUnavailableException) { }
    }

    private async Task RunAsync(CancellationTokenSource cancel)
    {
        var token = cancel.Token;
        // Clears the previous code and error before the first ticket is requested.
        Set(QrLoginPhase.Loading, null, null, true);
        try
        {
            while (!token.IsCancellationRequested)
            {
                var ticket = await client.CreateAsync(token);
                // A Stop during creation leaves Ticket and Phase as Stop set them.
                if (token.IsCancellationRequested) return;
                Ticket = ticket;
                Set(QrLoginPhase.Showing, QrCode.EncodeText(ticket.Payload, Level), null, true);
                var terminal = await PollAsync(ticket, token);
                if (token.IsCancellationRequested) return;
                if (terminal.Phase == QrLoginPhase.Expired && autoRefreshes < AutoRefreshLimit) autoRefreshes++;
                else
                {
                    if (terminal.Phase == QrLoginPhase.Success)
                    {
                        // Phase is Success before SignedIn fires, so handlers see the final state.
                        Finish(cancel, QrLoginPhase.Success);
                        SignedIn?.Invoke(this, EventArgs.Empty);
                    }
                    else Finish(cancel, terminal.Phase, terminal.Error);
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (QrLoginUnavailableException)
        {
            // Transport also classes OperationCanceledException, so a cancellation not caused by
            // this run's token ends as Failed in the clause below.
            if (!token.IsCancellationRequested) Finish(cancel, QrLoginPhase.Unavailable);
        }
        catch (Exception exception) when (Transport(exception))
        {
            if (!token.IsCancellationRequested) Finish(cancel, QrLoginPhase.Failed);
        }
    }

    private async Task<(QrLoginPhase Phase, string? Error)> PollAsync(QrLoginTicket ticket, CancellationToken token)
    {
        var expiresAt = ticket.ExpiresAt;
        var failures = 0;
        while (true)
        {
            // The wait is capped at the remaining lifetime; with a 2s interval and 0.5s left, it
            // waits 0.5s and the check after the delay returns Expired without polling.
            var remaining = expiresAt - now();
            if (remaining <= TimeSpan.Zero) return (QrLoginPhase.Expired, null);
            // After a failure, RetryInterval is used if the ticket has one, otherwise
            // PollInterval.
            var wait = failures > 0 ? ticket.RetryInterval ?? ticket.PollInterval : ticket.PollInterval;
            await delay(wait < remaining ? wait : remaining, token);
            token.ThrowIfCancellationRequested();
            if (now() >= expiresAt) return (QrLoginPhase.Expired, null);
            QrLoginPoll poll;
            try
            {
                poll = await client.PollAsync(ticket, token);
                failures = 0;
            }
            catch (Exception exception)
            when (Transport(exception) && !token.IsCancellationRequested)
            {
                // Three failed polls in a row end with Failed and no error code; a success in
                // between resets the count.
                if (++failures >= MaxPollFailures) return (QrLoginPhase.Failed, null);
                continue;
            }
            token.ThrowIfCancellationRequested();
            // The server may move the expiry, and later waits and checks use the new time.
            if (poll.ExpiresAt is { } next) expiresAt = next;
            switch (poll.Status)
            {
                case QrLoginPollStatus.Scanned:
                    autoRefreshes = 0;
                    // The first Scanned status switches the phase and keeps the QR code; repeated
                    // Scanned statuses raise nothing.
                    if (Phase != QrLoginPhase.Scanned) Set(QrLoginPhase.Scanned, Code, null, true);
                    break;
                case QrLoginPollStatus.Expired: return (QrLoginPhase.Expired, null);
                case QrLoginPollStatus.Denied: return (QrLoginPhase.Denied, null);
                case QrLoginPollStatus.Confirmed:
                    // CompleteAsync returns null on success or an error code, which becomes
                    // errorCode under Failed.
                    var error = await client.CompleteAsync(ticket, token);
                    token.ThrowIfCancellationRequested();
                    return error is null ? (QrLoginPhase.Success, null) : (QrLoginPhase.Failed, error);
            }
        }
    }

    internal static bool Transport(Exception exception) => exception is
        HttpRequestException or IOException or TimeoutException or JsonException
        or InvalidDataException or OperationCanceledException;

    private void Finish(
        CancellationTokenSource cancel,
        QrLoginPhase phase,
        string? error = null)
    {
        // Clears run only if it still belongs to this run, so a finished old run never clears a
        // newer one.
        if (ReferenceEquals(run, cancel)) run = null;
        // Keeps the last QR code under the result overlay, except for Unavailable, which shows
        // none.
        Set(phase, phase == QrLoginPhase.Unavailable ? null : Code, error);
    }

    private void Set(
        QrLoginPhase phase,
        QrCode? code,
        string? error,
        bool raise = true)
    {
        Phase = phase;
        Code = code;
        errorCode = error;
        if (raise) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Disposing stops any active run the same way Stop does.
    /// </summary>
    public void Dispose() => Stop();
}
