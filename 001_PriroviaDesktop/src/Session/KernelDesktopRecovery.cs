/*
 * Limits recovery attempts to four within any sliding 60-second window and hands out a ticket that
 * only the latest claim holds.
 */
namespace Prirovia.Desktop.Session;

public sealed class KernelDesktopRecovery
{
    public const double WindowMs = 60_000;
    public const int MaxAttempts = 4;
    private List<double> attempts = [];
    private Ticket? ticket;
    private double previousNow = double.NegativeInfinity;

    public sealed class Ticket
    {
        internal Ticket() { }
    }

    public Ticket? Claim(double now)
    {
        // Every claim, even a refused one, voids the previous ticket.
        Cancel();
        if (!double.IsFinite(now) || now < 0 || now < previousNow)
        {
            return null;
        }
        previousNow = now;
        // Times must never decrease. With claims at 0, 10, 20 and 30 s, a claim at 40 s is
        // refused; at 60 s the first entry expires and the claim succeeds.
        attempts = attempts.Where(time => now - time < WindowMs).ToList();
        if (attempts.Count >= MaxAttempts)
        {
            return null;
        }
        attempts.Add(now);
        ticket = new Ticket();
        return ticket;
    }

    public bool Current(Ticket candidate) => ReferenceEquals(ticket, candidate);

    public void Cancel()
    {
        ticket = null;
    }
}
