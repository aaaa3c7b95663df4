/*
 * Runs one desktop purchase through creating, showing, polling and finishing, and raises Changed
 * on each state change and Completed on success. Start, Regenerate and Retry end in Launch, which
 * bumps a generation counter, cancels the previous run and starts RunAsync. RunAsync asks the
 * gateway for an order when needed, then polls ConfirmAsync until the order is active or expires.
 * After each await the run checks that its generation and the signed-in account still match, so a
 * superseded run drops its results. Cancel and SessionEnded can park an unexpired order in held,
 * so a later Start for the same account, product and channel resumes it instead of creating a new
 * one.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed class DesktopPurchaseSession
{
    /// <summary>
    /// Polling runs every FastPoll during the first FastWindow after an order is shown, then every
    /// SlowPoll.
    /// </summary>
    public static readonly TimeSpan FastPoll = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan SlowPoll = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan FastWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Caps Backoff: with SlowPoll at 4s, failures 1, 2 and 3 wait 4, 8 and 16s, and any later
    /// failure waits 30s instead of 32.
    /// </summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    /// <summary>
    /// May return null; a prepare with no gateway fails with payment-channel-unavailable.
    /// </summary>
    private readonly Func<IDesktopPaymentGateway?> gateway;
    private readonly Func<string?> currentAccount;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Func<string> newKey;
    private readonly Func<string, bool>? openPage;
    /// <summary>
    /// Launch, Retire and SessionEnded increment this; a run keeps the value it started with and
    /// ignores its own results once the two differ.
    /// </summary>
    private int generation;
    private CancellationTokenSource? run;
    /// <summary>
    /// ConfirmPaid completes this to end the current poll wait early.
    /// </summary>
    private TaskCompletionSource? wake;
    private string? accountId, productId, key, channel;
    private DesktopNativeOrder? order;
    /// <summary>
    /// An unexpired order parked for the account that owned it; Held() drops it once the account
    /// changes or the order expires.
    /// </summary>
    private (string Account, string Product, string Key, DesktopNativeOrder Order)? held;
    /// <summary>
    /// Start of the fast-then-slow poll schedule.
    /// </summary>
    private DateTimeOffset shownAt;
    /// <summary>
    /// Consecutive transient confirm failures; while nonzero, waits use Backoff instead of
    /// PollInterval.
    /// </summary>
    private int failures;
    /// <summary>
    /// Makes the next loop check right away without waiting, and marks that check as manual.
    /// </summary>
    private bool confirmRequested;

    public DesktopPurchaseState State { get; private set; } = DesktopPurchaseState.Idle;
    public Task Running { get; private set; } = Task.CompletedTask;

    public DesktopPurchaseSession(Func<IDesktopPaymentGateway?> gateway, Func<string?> currentAccount,
        Func<DateTimeOffset>? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<string>? newKey = null, Func<string, bool>? openPage = null)
    {
        this.gateway = gateway;
        this.currentAccount = currentAccount;
        now = clock ?? (() => DateTimeOffset.UtcNow);
        this.delay = delay ?? Task.Delay;
        // PrepareAsync receives this key; a fresh one is drawn whenever a new order is to be
        // created.
        this.newKey = newKey ?? (() => "desktop-" + Guid.NewGuid().ToString("N"));
        this.openPage = openPage;
    }

    internal string? Key => key;
    public bool Busy => State.Phase is DesktopPurchasePhase.Creating or DesktopPurchasePhase.Showing;

    public event EventHandler? Changed;
    public event EventHandler? Completed;

    public void Start(string providerProductId, long amountMinor,
        string payChannel = "wechat-native-pay")
    {
        // Does nothing while a purchase is in progress, when the channel is not recognised, or
        // when no account is signed in.
        if (Busy || !DesktopPayment.IsChannel(payChannel)
            || currentAccount() is not { } account) return;
        // A held order is reused only for the same channel and product, and Held() also requires
        // the current account; otherwise held stays until a prepare succeeds.
        if (Held() is var held && held is { } h && h.Order.Channel == payChannel
            && h.Product == providerProductId) { Resume(h); return; }
        accountId = account;
        productId = providerProductId;
        channel = payChannel;
        key = newKey();
        order = null;
        Launch(new(DesktopPurchasePhase.Creating, providerProductId, amountMinor, Channel: payChannel), true);
    }

    public void Regenerate()
    {
        // Allowed only after Expired or Failed, and only for the same account; the new key makes
        // the next prepare a new order.
        if (State.Phase is not (DesktopPurchasePhase.Expired or DesktopPurchasePhase.Failed) || productId is null || !SameAccount()) return;
        key = newKey();
        order = null;
        Launch(new(DesktopPurchasePhase.Creating, productId, State.AmountMinor, Channel: channel), true);
    }

    public void Retry()
    {
        if (State.Phase != DesktopPurchasePhase.Failed || productId is null || !SameAccount()) return;
        // When the server reports a purchase in progress and this account has a parked order,
        // polling resumes on that order.
        if (State.ErrorCode == "purchase-in-progress"
            && Held() is { } held) { Resume(held); return; }
        // An unexpired order resumes polling without a new prepare and with backoff reset.
        if (order is { } kept && JsDateMs(kept.ExpiresAt) > now().ToUnixTimeMilliseconds())
        { failures = 0; Launch(Showing(kept), false); return; }
        // An expired order gets a new key; if no order was ever created, the same key is sent
        // again.
        if (order is not null) { key = newKey(); order = null; }
        Launch(new(DesktopPurchasePhase.Creating, productId, State.AmountMinor, Channel: channel), true);
    }

    public void ReopenPage()
    {
        if (State.Phase != DesktopPurchasePhase.Showing || order is not { PagePay: true } current
            || !SameAccount() || JsDateMs(current.ExpiresAt) <= now().ToUnixTimeMilliseconds()) return;
        // A successful open clears only a "browser" notice and keeps any other; a failed open sets
        // "browser".
        var notice = OpenPage(current) ? State.Notice == "browser" ? null : State.Notice : "browser";
        if (notice != State.Notice) Set(State with { Notice = notice });
    }

    public void ConfirmPaid()
    {
        if (State.Phase != DesktopPurchasePhase.Showing) return;
        confirmRequested = true;
        Set(State with { Checking = true, Notice = null });
        wake?.TrySetResult();
    }

    public void Cancel()
    {
        // Parks the order only when it is unexpired and the account has not changed since the
        // purchase started.
        if (order is { } current && accountId is { } account && productId is { } product && key is { } purchaseKey
            && SameAccount() && State.Phase is DesktopPurchasePhase.Showing or DesktopPurchasePhase.Failed
            && JsDateMs(current.ExpiresAt) > now().ToUnixTimeMilliseconds())
            held = (account, product, purchaseKey, current);
        Retire();
    }

    public void Discard(string? keepHeldFor = null)
    { if (held is not { } item || keepHeldFor is null || item.Account != keepHeldFor) held = null; Retire(); }

    public void SessionEnded(string reason)
    {
        var state = State;
        // A deleted account drops the parked order; any other reason parks an unexpired order
        // without checking the current account.
        if (reason == "account-deleted") held = null;
        else if (order is { } kept && accountId is { } account && productId is { } product && key is { } purchaseKey
            && JsDateMs(kept.ExpiresAt) > now().ToUnixTimeMilliseconds())
            held = (account, product, purchaseKey, kept);
        generation++;
        run?.Cancel();
        run = null;
        wake = null;
        order = null;
        key = null;
        productId = null;
        channel = null;
        accountId = null;
        confirmRequested = false;
        // Only in-progress or failed states become Failed with the reason as ErrorCode; Idle,
        // Expired and Completed stay as they are.
        if (state.Phase is DesktopPurchasePhase.Creating or DesktopPurchasePhase.Showing or DesktopPurchasePhase.Failed)
            Set(state with
            {
                Phase = DesktopPurchasePhase.Failed,
                ErrorCode = reason,
                Checking = false,
                Notice = null,
                HeldChannel = null
            });
    }

    private (string Account, string Product, string Key, DesktopNativeOrder Order)? Held()
    {
        if (held is { Account: var account } item && account == currentAccount()
            && JsDateMs(item.Order.ExpiresAt) > now().ToUnixTimeMilliseconds()) return item;
        held = null;
        return null;
    }

    private void Resume((string Account, string Product, string Key, DesktopNativeOrder Order) kept)
    {
        held = null;
        accountId = kept.Account;
        productId = kept.Product;
        channel = kept.Order.Channel;
        key = kept.Key;
        order = kept.Order;
        shownAt = now();
        Launch(Showing(kept.Order), false);
        // Resuming a page-pay order opens the browser again and shows "browser" if that fails.
        if (kept.Order.PagePay && !OpenPage(kept.Order)) Set(State with { Notice = "browser" });
    }

    /// <summary>
    /// The page opens only for a page-pay order whose URL passes IsAlipayPayUrl and when a callback
    /// was given; an exception from the callback counts as a failed open.
    /// </summary>
    private bool OpenPage(DesktopNativeOrder current) =>
        current.PagePay && DesktopPayment.IsAlipayPayUrl(current.CodeUrl) && openPage is not null
        && TryOpenPage(current.CodeUrl);
    private bool TryOpenPage(string url) { try { return openPage!(url); } catch (Exception) { return false; } }

    private void Retire()
    {
        generation++;
        run?.Cancel();
        run = null;
        wake = null;
        order = null;
        key = null;
        productId = null;
        channel = null;
        accountId = null;
        confirmRequested = false;
        if (State.Phase != DesktopPurchasePhase.Idle) Set(DesktopPurchaseState.Idle);
    }
    private bool SameAccount() => accountId is not null && currentAccount() == accountId;

    private void Launch(DesktopPurchaseState first, bool prepare)
    {
        // The generation is bumped before RunAsync captures it, and the first state is set before
        // the run's first await.
        generation++;
        run?.Cancel();
        var wave = new CancellationTokenSource();
        run = wave;
        failures = 0;
        confirmRequested = false;
        Set(first);
        Running = RunAsync(generation, wave.Token, prepare);
    }

    private bool Current(int gen) => gen == generation && SameAccount();
    /// <summary>
    /// Page-pay orders carry no CodeUrl in the state because they are paid in the browser.
    /// </summary>
    private DesktopPurchaseState Showing(DesktopNativeOrder current) => new(
        DesktopPurchasePhase.Showing, current.ProviderProductId, current.AmountMinor,
        current.PagePay ? null : current.CodeUrl, current.ExpiresAt, Channel: current.Channel);

    private async Task RunAsync(int gen, CancellationToken token, bool prepare)
    {
        try
        {
            if (prepare)
            {
                var created = await (gateway() ?? throw new DesktopPaymentContractException(
                        "payment-channel-unavailable", "支付渠道暂不可用。"))
                    .PrepareAsync(channel!, productId!, key!, token);
                // A result that arrives after the purchase was superseded is discarded.
                if (!Current(gen)) return;
                // The response must match the requested channel, and a page-pay URL must pass
                // IsAlipayPayUrl.
                if (created.Channel != channel
                    || created.PagePay && !DesktopPayment.IsAlipayPayUrl(created.CodeUrl))
                    throw new DesktopPaymentContractException(
                        "invalid-desktop-payment-prepare-response", "桌面支付响应结构无效。");
                order = created;
                // A new order replaces any parked one.
                held = null;
                shownAt = now();
                // An order that is already expired when it arrives is shown as Expired without
                // polling.
                if (JsDateMs(created.ExpiresAt) <= now().ToUnixTimeMilliseconds())
                {
                    Set(Showing(created) with { Phase = DesktopPurchasePhase.Expired });
                    return;
                }
                Set(!created.PagePay || OpenPage(created)
                    ? Showing(created)
                    : Showing(created) with { Notice = "browser" });
            }
            await PollAsync(gen, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested || !Current(gen))
        {
            // A newer account/purchase generation owns the state now.
        }
        catch (Exception exception) when (Current(gen))
        {
            // Exceptions other than ContractException become payment-failed; payment-order-closed
            // is shown as Expired instead of Failed.
            var code = (exception as ContractException)?.Code ?? "payment-failed";
            if (code == "payment-order-closed")
                Set(State with
                {
                    Phase = DesktopPurchasePhase.Expired,
                    Checking = false,
                    Notice = null
                });
            else
                Set(State with
                {
                    Phase = DesktopPurchasePhase.Failed,
                    Checking = false,
                    Notice = null,
                    ErrorCode = code,
                    HeldChannel = code == "purchase-in-progress" ? Held()?.Order.Channel : null
                });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// For these codes polling backs off and continues instead of failing the purchase.
    /// </summary>
    public static bool Transient(string code) => code is "payment-network-failed"
        or "payment-timeout" or "commerce-rate-limited"
        or "payment-service-unavailable";

    public static TimeSpan Backoff(int failures) =>
        TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, SlowPoll.TotalSeconds * Math.Pow(2, Math.Max(0, failures - 1))));

    /// <summary>
    /// For example, 10s after showing this gives 2s, and 45s after gives 4s.
    /// </summary>
    public static TimeSpan PollInterval(TimeSpan sinceShown) => sinceShown < FastWindow ? FastPoll : SlowPoll;

    private async Task PollAsync(int gen, CancellationToken token)
    {
        // Set by the prepare step or by Resume and Retry before a run that skips preparing.
        var current = order!;
        var expiresAt = JsDateMs(current.ExpiresAt);

        while (true)
        {
            var remaining = TimeSpan.FromMilliseconds((double)expiresAt - now().ToUnixTimeMilliseconds());
            if (remaining <= TimeSpan.Zero)
            {
                await FinalAsync(gen, token, current);
                return;
            }
            if (!confirmRequested)
            {
                // The wait is capped at the time left, so the final check runs at expiry.
                var slice = failures > 0
                    ? Backoff(failures)
                    : PollInterval(now() - shownAt);
                if (slice > remaining)
                    slice = remaining;
                // RunContinuationsAsynchronously keeps ConfirmPaid's TrySetResult from running the
                // loop inline on the caller's thread.
                var woken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                wake = woken;
                await Task.WhenAny(delay(slice, token), woken.Task);
                // Clears wake only if no newer wait has replaced it.
                if (wake == woken)
                    wake = null;
                token.ThrowIfCancellationRequested();
                if (!Current(gen)) break;
                if (now().ToUnixTimeMilliseconds() >= expiresAt)
                {
                    await FinalAsync(gen, token, current);
                    return;
                }
            }
            var manual = confirmRequested;
            confirmRequested = false;
            string result;
            try
            {
                result = await gateway()!.ConfirmAsync(current.Channel, current.OrderId, token);
            }
            catch (DesktopPaymentContractException error)
                when (Transient(error.Code) && !token.IsCancellationRequested)
            {
                // A transient error raises failures so the next wait uses Backoff, and shows a
                // "network" notice.
                if (!Current(gen)) break;
                failures++;
                Set(State with { Notice = "network", Checking = false });
                continue;
            }
            if (!Current(gen)) return;
            failures = 0;
            if (result == "active") { Complete(); return; }
            // A manual check that is not yet active shows "pending"; an automatic one keeps
            // "pending" or "browser" and clears anything else, such as "network" after recovery.
            var notice = manual
                ? "pending"
                : State.Notice is "pending" or "browser"
                    ? State.Notice
                    : null;
            // Skips the update when nothing would change.
            if (State.Notice == notice && !State.Checking) continue;
            Set(State with { Notice = notice, Checking = false });
        }
    }

    private async Task FinalAsync(int gen, CancellationToken token, DesktopNativeOrder current)
    {
        // The last check at expiry: a contract error counts as not active and leads to Expired.
        string? result = null;
        try
        {
            result = await gateway()!.ConfirmAsync(current.Channel, current.OrderId, token);
        }
        catch (DesktopPaymentContractException)
            when (!token.IsCancellationRequested)
        {
        }
        if (!Current(gen)) return;
        if (result == "active") Complete();
        else Set(State with { Phase = DesktopPurchasePhase.Expired, Notice = null, Checking = false });
    }

    private void Complete()
    {
        Set(State with { Phase = DesktopPurchasePhase.Completed, Notice = null, Checking = false, CodeUrl = null });
        // The run is not cancelled here; RunAsync returns right after this call.
        run = null;
        order = null;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private void Set(DesktopPurchaseState next)
    {
        // DesktopPurchaseState is compared by value, so an unchanged state raises no Changed.
        if (next == State) return;
        State = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing, unparsable or NaN date gives 0, which every expiry check treats as already
    /// expired.
    /// </summary>
    private static double JsDateMs(string? iso) => JsDate.Parse(iso) is { } parsed && !double.IsNaN(parsed) ? parsed : 0;
}
