using System;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Feedback;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>Product feedback panel: draft fields, lifecycle and handoff — one instance per open panel.</summary>
public sealed class FeedbackViewModel : IDisposable
{
    private readonly IAppServices app;
    private readonly Action changed;
    private readonly Action signIn;
    private CancellationTokenSource sync;
    private string shownKey;

    /// <summary>The shared lifecycle and copy state.</summary>
    private readonly ProductFeedbackPanelState state = new();

    private bool open = true;

    public FeedbackViewModel(IAppServices app, Action changed, Action signIn)
    {
        this.app = app;
        this.changed = changed;
        this.signIn = signIn;
        // The subscription is removed in both CloseAsync and Dispose; the first state.Render call
        // here bypasses Notify, so nothing is raised during construction.
        app.FeedbackChanged += OnFeedbackChanged;
        state.Render(app.Feedback);
    }

    /// <summary>The shared lifecycle and copy state the desktop views render.</summary>
    public ProductFeedbackPanelState State => state;

    /// <summary>
    /// Which field the view should move the caret to. Set by a transition ("details" after Start over)
    /// or by a blocked submit; the host honours it.
    /// </summary>
    public string FocusRequest { get; set; }

    /// <summary>The fixed recipient address — shown read-only, never typed.</summary>
    public string Recipient => state.Recipient;

    /// <summary>The report kind. Assigning a new value schedules a save and raises <see cref="FieldsChanged"/>.</summary>
    public string Kind
    {
        get => state.Kind;
        set
        {
            if (state.Kind == value)
            {
                return;
            }
            state.Kind = value;
            Edited();
        }
    }

    /// <summary>The typed details.</summary>
    public string Details
    {
        get => state.Details;
        set
        {
            if (state.Details == value)
            {
                return;
            }
            state.Details = value;
            Edited();
        }
    }

    /// <summary>The optional reply address.</summary>
    public string ReplyEmail
    {
        get => state.ReplyEmail;
        set
        {
            if (state.ReplyEmail == value)
            {
                return;
            }
            state.ReplyEmail = value;
            Edited();
        }
    }

    /// <summary>Loads the draft and the stage. Safe to call once per panel open.</summary>
    public Task OpenAsync() => ReloadAsync();

    private void OnFeedbackChanged(object sender, EventArgs e) => Render(app.Feedback);

    private void Render(ProductFeedbackDesktopView view)
    {
        // When the backend view replaces the draft, a pending delayed save is cancelled so old
        // typed values cannot overwrite the new stage.
        if (state.Render(view))
        {
            CancelSync();
        }
        Notify();
    }

    /// <summary>
    /// Restore from the backend. A read failure keeps the current screen so a field being written is not blanked.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            Render(await app.FeedbackAsync("get", ""));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// One save per settled run of keystrokes (250 ms). The notification still goes out immediately so
    /// the view can update on the first keystroke.
    /// </summary>
    private void Edited()
    {
        // The save is scheduled only when the state says the edit matters, but FieldsChanged and
        // Notify fire on every change.
        if (state.Edited())
        {
            ScheduleSync();
        }
        FieldsChanged?.Invoke(this, EventArgs.Empty);
        Notify();
    }

    public event EventHandler FieldsChanged;

    /// <summary>
    /// Re-renders only when what the screen would show has changed, so a keystroke that produces the same
    /// presented state does not rebuild the view.
    /// </summary>
    private void Notify()
    {
        ProductFeedbackDesktopView view = state.View;
        // The key joins every value the view shows with a unit separator; an equal key means an
        // identical screen and skips the rebuild.
        string key = string.Join('\u001f', view?.Scope, view?.Phase, view?.Busy, view?.Notice, view?.Retryable,
            view?.SignedIn, view?.IdentityLine, view?.Recipient, state.InFlight, state.MailStatusText,
            state.MailStatusTone, state.Attempted, state.FieldsVisible, state.Editable, state.Kind,
            FocusRequest, Echo(view));
        if (key == shownKey)
        {
            return;
        }
        shownKey = key;
        changed();
    }

    /// <summary>
    /// Draft values join the key only when the fields are read-only, since then the screen echoes
    /// the saved draft rather than the live inputs.
    /// </summary>
    private string Echo(ProductFeedbackDesktopView view)
        => view is null || state.Editable
            ? ""
            : string.Join('\u001e', view.Draft.Kind, view.Draft.Details, view.Draft.ReplyEmail);

    /// <summary>Whose value sits on the clipboard — for the "Copied" badge.</summary>
    public string FocusedField { get; set; }

    private void CancelSync()
    {
        sync?.Cancel();
        sync = null;
    }

    private void ScheduleSync()
    {
        CancelSync();
        // Each edit replaces the source, so only the last edit within 250 ms reaches the save.
        CancellationTokenSource source = sync = new CancellationTokenSource();
        _ = SyncLaterAsync(source.Token);
    }

    private async Task SyncLaterAsync(CancellationToken cancel)
    {
        try
        {
            await Task.Delay(250, cancel);
        }
        catch (OperationCanceledException)
        {
            return; // a newer edit (or a transition) replaced this save
        }
        // A cancellation after the delay completed is checked again, because Cancel may land
        // between the wake-up and this line.
        if (cancel.IsCancellationRequested)
        {
            return;
        }
        // Clearing sync here marks no save as pending, so FlushAsync will not send it twice.
        sync = null;
        ProductFeedbackDesktopView current = state.View;
        if (current is null || !state.Editable)
        {
            return;
        }
        try
        {
            // The draft is read after the delay, so the save carries the latest typed text rather
            // than the text from the scheduling keystroke.
            Render(await app.FeedbackAsync("update", current.Scope, state.ReadDraft()));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // On a failed save the backend's state is reloaded; a failed reload keeps the screen
            // as it is.
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Saves now if an edit is pending — called before closing so a pending field save is not lost.
    /// No-ops once the stage is no longer editable.
    /// </summary>
    private async Task FlushAsync()
    {
        // A flush only sends when a delayed save was still pending; with none, nothing changed
        // since the last save.
        bool had = sync is not null;
        CancelSync();
        if (!had)
        {
            return;
        }
        ProductFeedbackDesktopView current = state.View;
        if (current is null || !state.Editable)
        {
            return;
        }
        try
        {
            Render(await app.FeedbackAsync("update", current.Scope, state.ReadDraft()));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            await ReloadAsync();
        }
    }

    private async Task PerformAsync(Func<Task<ProductFeedbackDesktopView>> action)
    {
        state.InFlight = true;
        Notify();
        try
        {
            Render(await action());
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A failed action falls back to reloading, so the panel shows whatever stage the
            // backend reached.
            await ReloadAsync();
        }
        finally
        {
            state.InFlight = false;
            Notify();
        }
    }

    /// <summary>True (and focus moved) when a required field blocks the current submit/retry action.</summary>
    private bool Blocked()
    {
        string field = state.BlockedByFields();
        if (field is null)
        {
            return false;
        }
        FocusRequest = field;
        Notify();
        return true;
    }

    /// <summary>
    /// The main action — sign in, submit, retry, refresh, or start a new report.
    /// </summary>
    public async Task PrimaryAsync()
    {
        ProductFeedbackDesktopView current = state.View;
        if (current is null || state.InFlight || !state.PrimaryEnabled)
        {
            return;
        }
        switch (state.PrimaryAction)
        {
            case "sign-in":
                // Sign-in is handed to the host.
                signIn();
                return;
            case "submit":
                if (Blocked())
                {
                    return;
                }
                // The delayed save is dropped before submit, since the submit itself carries the
                // current draft.
                CancelSync();
                ProductFeedbackDraft draft = state.ReadDraft();
                await PerformAsync(() => app.FeedbackAsync("submit", current.Scope, draft));
                return;
            case "retry":
                await PerformAsync(() => app.FeedbackAsync("retry", current.Scope));
                return;
            case "refresh":
                await PerformAsync(() => app.FeedbackAsync("refresh", current.Scope));
                return;
            case "new":
                // Start over opens a fresh report and moves the caret to the details field.
                await PerformAsync(() => app.FeedbackAsync("new", current.Scope));
                // Focus is set after the request and does not raise Notify; it appears with the
                // next render.
                FocusRequest = "details";
                return;
        }
    }

    /// <summary>
    /// "Start over." — directly, with no confirmation stage; inert while a request is in flight.
    /// </summary>
    public async Task StartOverAsync()
    {
        ProductFeedbackDesktopView current = state.View;
        if (current is null || state.InFlight)
        {
            return;
        }
        await PerformAsync(() => app.FeedbackAsync("new", current.Scope));
        // Focus moves only if the fresh report is editable, as a failed or locked stage has no
        // details field to focus.
        if (state.Editable)
        {
            FocusRequest = "details";
        }
    }

    /// <summary>
    /// The secondary route — send the report by mail. Blocked while editable with a missing field.
    /// </summary>
    public async Task MailAsync()
    {
        ProductFeedbackDesktopView current = state.View;
        if (current is null || state.InFlight)
        {
            return;
        }
        // Missing fields block mail only while editable; a submitted report mails its saved draft
        // as is.
        if (state.Editable && Blocked())
        {
            return;
        }
        CancelSync();
        ProductFeedbackDraft mail_draft = state.ReadDraft();
        state.InFlight = true;
        state.ClearLocalStatus();
        Notify();
        try
        {
            ProductFeedbackPanelState target = state;
            // A true result means the backend stage changed, so the panel reloads; otherwise only
            // the local mail status is shown.
            if (target.ApplyMailResult(await app.FeedbackMailAsync(current.Scope, mail_draft)))
            {
                await ReloadAsync();
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            state.MailFailed();
        }
        finally
        {
            state.InFlight = false;
            Notify();
        }
    }

    /// <summary>Copy one value to the system clipboard and show the "Copied" badge.</summary>
    public async Task CopyAsync(string target)
    {
        ProductFeedbackDesktopView current = state.View;
        if (current is null || state.InFlight)
        {
            return;
        }
        // Only copying the whole content needs required fields; copying a single value such as the
        // recipient does not.
        if (target == "content" && state.Editable && Blocked())
        {
            return;
        }
        ProductFeedbackDraft mail_draft = state.ReadDraft();
        state.InFlight = true;
        state.ClearLocalStatus();
        Notify();
        try
        {
            ProductFeedbackPanelState target_state = state;
            if (target_state.ApplyCopyResult(await app.FeedbackCopyAsync(current.Scope, target, mail_draft)))
            {
                await ReloadAsync();
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            state.CopyFailed();
        }
        finally
        {
            state.InFlight = false;
            Notify();
        }
    }

    /// <summary>
    /// Close the panel: stop listening, flush a pending edit, then leave the stage and render the result.
    /// </summary>
    public async Task CloseAsync()
    {
        if (!open)
        {
            return;
        }
        // Open is cleared before any await so a second close returns at once, and the listener is
        // removed first so the leave result is not rendered twice.
        open = false;
        state.Closed();
        app.FeedbackChanged -= OnFeedbackChanged;
        ProductFeedbackDesktopView current = state.View;
        if (current is null)
        {
            return;
        }
        try
        {
            // The pending edit is flushed before leaving so it is saved under the stage it was
            // typed in.
            await FlushAsync();
            ProductFeedbackPanelState target = state;
            target.Render(await app.FeedbackAsync("leave", current.Scope));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        CancelSync();
        app.FeedbackChanged -= OnFeedbackChanged;
    }
}
