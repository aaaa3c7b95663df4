namespace Prirovia.Desktop.Ui.QrLogin;

/// <summary>Whether this release offers QR sign-in at all.</summary>
public static class QrLoginFeature
{
    public static bool Enabled => true;
}

/// <summary>
/// Passes every call to the account service's QR client and remembers whether the service
/// serves QR sign-in: an unavailable answer hides it, any other answer shows it again, and each
/// change is reported once.
/// </summary>
public sealed class QrLoginAvailabilityTracker(IQrLoginClient inner, bool? serverAvailable, Action changed)
    : IQrLoginClient, IQrLoginAvailability
{
    /// <summary>Unknown counts as available until the service says otherwise.</summary>
    public bool ServerAvailable => serverAvailable != false;

    public Task<QrLoginTicket> CreateAsync(CancellationToken cancel) => Track(inner.CreateAsync(cancel));

    public Task<QrLoginPoll> PollAsync(QrLoginTicket ticket, CancellationToken cancel) => Track(inner.PollAsync(ticket, cancel));

    public Task<string> CompleteAsync(QrLoginTicket ticket, CancellationToken cancel) => Track(inner.CompleteAsync(ticket, cancel));

    public Task CancelAsync(QrLoginTicket ticket) => Track(Answer(inner.CancelAsync(ticket)));

    private static async Task<bool> Answer(Task call)
    {
        await call;
        return true;
    }

    private async Task<T> Track<T>(Task<T> call)
    {
        try
        {
            T result = await call;
            Observe(true);
            return result;
        }
        catch (QrLoginUnavailableException)
        {
            Observe(false);
            throw;
        }
    }

    private void Observe(bool available)
    {
        if (serverAvailable == available)
        {
            return;
        }

        serverAvailable = available;
        changed();
    }
}
