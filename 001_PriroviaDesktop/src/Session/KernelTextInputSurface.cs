/*
 * Turns focus, key, IME composition, typed-text and paste events into a per-focus queue of work
 * that is delivered to the host callbacks in Options. Each focus creates an Activation that holds
 * the queue, the pending character count, held-key bookkeeping and a cancellation source. Blur
 * discards the Activation, and every async completion uses Current to confirm its Activation is
 * still the live one before acting. Drain runs keys and typed text concurrently up to a fixed
 * window. Other work waits until nothing is in flight, then runs alone. Rejected input, a breached
 * limit or a failed callback blurs the surface and reports through OnFailure.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Session;

public sealed partial class KernelTextInputSurface
{
    /// <summary>
    /// PipelineWindow caps ordered work in flight. QueueLimit caps queued, in-flight and serial
    /// work together. CharacterLimit applies to one string and to the total of pending UTF-16
    /// units. MaxImageBytes is the cap for each pasted file.
    /// </summary>
    public const int PipelineWindow = 8;
    public const int QueueLimit = 16;
    public const int CharacterLimit = 4_000;
    public const long MaxImageBytes = 8_388_608;
    private readonly Options options;
    private bool disposed;
    private Activation? activation;

    public bool Active => activation is not null;
    public bool Composing => activation?.Composing == true;

    public KernelTextInputSurface(Options options)
    {
        this.options = options;
    }

    /// <summary>
    /// Matches whole codes such as "ShiftLeft" or "MetaRight"; a bare "Shift" does not match.
    /// </summary>
    [GeneratedRegex(@"^(?:Shift|Control|Alt|Meta)(?:Left|Right)\z")]
    private static partial Regex ModifierPattern();
    private static bool Modifier(string code) => ModifierPattern().IsMatch(code);
    private static bool IsTextWork(Work work) => work is TextWork;

    /// <summary>
    /// Rejects text longer than CharacterLimit UTF-16 units, text containing NUL, and malformed
    /// surrogates: a high surrogate at the end or before a non-low unit fails, as does any lone low
    /// surrogate.
    /// </summary>
    public static bool ValidText(string text)
    {
        if (text.Length > CharacterLimit || text.Contains('\0')) return false;
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) return false;
                i++;
            }
            else if (char.IsLowSurrogate(text[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// code replaces e.Code when a modifier down has to be synthesized.
    /// </summary>
    private static PhysicalKeyInput Physical(SinkKeyEvent e, string action, string? code = null)
        => new(action, e.Key, code ?? e.Code, e.Repeat, e.Shift, e.Control, e.Alt, e.Meta, e.Location);

    /// <summary>
    /// Host checks may re-enter and blur the surface, so owner identity and disposal are checked
    /// again after IsCurrent. A host exception counts as not current.
    /// </summary>
    private bool Current(Activation owner)
    {
        bool attached;
        try { attached = options.Attached(); } catch { attached = false; }
        if (disposed || !ReferenceEquals(activation, owner) || !attached) return false;
        try { return options.IsCurrent() && ReferenceEquals(activation, owner) && !disposed; }
        catch { return false; }
    }

    /// <summary>
    /// Clearing activation first makes pending completions see a stale owner, so Settle returns
    /// false for them and Drain stops. ClearSink runs even when nothing was active. OnBlur runs
    /// only when an activation was dropped, and its exceptions are swallowed.
    /// </summary>
    public void Blur()
    {
        var owner = activation;
        activation = null;
        if (owner is not null)
        {
            owner.Queue.Clear();
            owner.Characters = 0;
            owner.Preedit = "";
            owner.Composing = false;
            try { owner.Run?.Cancel(); } catch (ObjectDisposedException) { }
            owner.Modifiers.Clear();
            owner.Forwarded.Clear();
        }
        options.ClearSink?.Invoke();
        if (owner is not null) try { options.OnBlur?.Invoke(); } catch { }
    }

    /// <summary>
    /// Currency is sampled before Blur, which would make it false. Identity is then rechecked
    /// because Current calls host code that can itself blur. OnFailure fires only if the surface
    /// was still current.
    /// </summary>
    private void Failed(Activation owner, Exception failure)
    {
        if (!ReferenceEquals(activation, owner)) return;
        var current = Current(owner);
        if (!ReferenceEquals(activation, owner)) return;
        Blur();
        if (current) try { options.OnFailure(failure); } catch { }
    }

    private Activation? Ready()
    {
        var owner = activation;
        if (owner is null) return null;
        if (!Current(owner))
        {
            if (ReferenceEquals(activation, owner)) Blur();
            return null;
        }
        return owner;
    }

    /// <summary>
    /// Keys and typed text are pipelined. A paste joins them only when it falls back to OnText.
    /// Composition results, images and OnPasteText pastes run serially.
    /// </summary>
    private bool Ordered(Work work)
        => work is KeyWork or TextWork { Kind: "text" } || (work is TextWork { Kind: "paste" } && options.OnPasteText is null);

    /// <summary>
    /// A callback that throws before returning a task becomes a faulted task, so the runners handle
    /// both cases in one catch. Key work gets no token. ImageWork is queued only after Paste has
    /// checked that OnPasteImage is set.
    /// </summary>
    private Task<object?> Call(Work work, CancellationToken signal)
    {
        try
        {
            return work switch
            {
                KeyWork key => options.OnNonTextKey(key.Key),
                ImageWork image => options.OnPasteImage!(image.Files, signal),
                TextWork { Kind: "composition" } composition => options.OnComposition(composition.Text, signal),
                TextWork { Kind: "paste" } paste => (options.OnPasteText ?? options.OnText)(paste.Text, signal),
                TextWork text => options.OnText(text.Text, signal),
                _ => throw new InvalidOperationException()
            };
        }
        catch (Exception failure)
        {
            return Task.FromException<object?>(failure);
        }
    }

    /// <summary>
    /// Stale or cancelled work returns false without error. A reply of false, or any string other
    /// than "applied", is a failure; null, true and other objects count as applied. Only settled
    /// text subtracts its length from Characters.
    /// </summary>
    private bool Settle(Activation owner, Work work, CancellationToken signal, object? reply)
    {
        if (!Current(owner) || signal.IsCancellationRequested) return false;
        if (reply is false or string and not "applied") throw new InvalidOperationException("kernel-text-not-applied");
        if (work is TextWork text) owner.Characters -= text.Text.Length;
        return true;
    }

    /// <summary>
    /// Run is created on the first drain and reused until Blur cancels it. An ordered head starts
    /// while fewer than PipelineWindow items are in flight. A serial head waits for InFlight to
    /// reach zero, then sets Serial and ends the loop. Example: a queue of three text items and a
    /// composition result starts the three texts; each finishing text re-drains, and the last one
    /// lets the composition start.
    /// </summary>
    private void Drain(Activation owner)
    {
        if (!Current(owner)) return;
        owner.Run ??= new CancellationTokenSource();
        var signal = owner.Run.Token;
        while (owner.Queue.Count > 0 && !owner.Serial && Current(owner) && !signal.IsCancellationRequested)
        {
            var work = owner.Queue[0];
            if (Ordered(work))
            {
                if (owner.InFlight >= PipelineWindow) return;
                owner.Queue.RemoveAt(0);
                owner.InFlight++;
                // If the task completes synchronously, its finally re-enters Drain before this
                // loop re-checks its conditions.
                _ = RunConcurrent(this, owner, work, signal);
            }
            else
            {
                if (owner.InFlight > 0) return;
                owner.Queue.RemoveAt(0);
                owner.Serial = true;
                _ = RunSerial(this, owner, work, signal);
                return;
            }
        }

        static async Task RunConcurrent(KernelTextInputSurface surface, Activation owner, Work work, CancellationToken signal)
        {
            try
            {
                surface.Settle(owner, work, signal, await surface.Call(work, signal));
            }
            catch (Exception failure)
            {
                surface.Failed(owner, failure);
            }
            finally
            {
                // Runs on success, failure and stale completion alike, so a slot in the window
                // always frees up.
                owner.InFlight--;
                surface.Drain(owner);
            }
        }

        static async Task RunSerial(KernelTextInputSurface surface, Activation owner, Work work, CancellationToken signal)
        {
            // Serial is cleared on every path. The next drain happens only after an applied reply,
            // because a failure blurs and a stale result means the owner is gone.
            bool settled;
            try
            {
                settled = surface.Settle(owner, work, signal, await surface.Call(work, signal));
            }
            catch (Exception failure)
            {
                owner.Serial = false;
                surface.Failed(owner, failure);
                return;
            }
            owner.Serial = false;
            if (settled) surface.Drain(owner);
        }
    }

    /// <summary>
    /// Checks run in order. A stale owner blurs. Invalid text, or a total over CharacterLimit,
    /// fails: 3,990 pending plus 11 new is 4,001, which is rejected. Empty text is dropped only
    /// after validation. Last, the combined count must stay below QueueLimit.
    /// </summary>
    private void Enqueue(Activation owner, Work work)
    {
        if (!Current(owner)) { Blur(); return; }
        if (work is TextWork text && (!ValidText(text.Text) || owner.Characters + text.Text.Length > CharacterLimit))
        {
            Failed(owner, new InvalidOperationException("kernel-text-input-limit"));
            return;
        }
        if (work is TextWork { Text.Length: 0 }) return;
        if (owner.Queue.Count + owner.InFlight + (owner.Serial ? 1 : 0) >= QueueLimit)
        {
            Failed(owner, new InvalidOperationException("kernel-text-queue-limit"));
            return;
        }
        if (work is TextWork remaining) owner.Characters += remaining.Text.Length;
        owner.Queue.Add(work);
        Drain(owner);
    }

    /// <summary>
    /// The list is snapshotted and cleared before the up events are queued newest-first, so keys
    /// pressed after a modifier are released before that modifier.
    /// </summary>
    private void ReleaseForwarded(Activation owner)
    {
        var sequence = owner.Forwarded.Select(entry => entry.Value).Reverse().ToList();
        owner.Forwarded.Clear();
        foreach (var key in sequence) Enqueue(owner, new KeyWork(key with { Action = "up", Repeat = false }));
    }

    /// <summary>
    /// Every forwarded key gets its up event before composition begins, so no key stays down
    /// downstream while the IME owns input.
    /// </summary>
    public void CompositionStart()
    {
        if (Ready() is not { } owner)
        {
            options.ClearSink?.Invoke();
            return;
        }
        ReleaseForwarded(owner);
        owner.Composing = true;
        owner.Preedit = "";
    }

    /// <summary>
    /// The preedit is only validated and stored; nothing is queued until CompositionEnd.
    /// </summary>
    public void CompositionUpdate(string data)
    {
        if (Ready() is not { Composing: true } owner) return;
        if (!ValidText(data)) { Failed(owner, new InvalidOperationException("kernel-text-input-limit")); return; }
        owner.Preedit = data;
    }

    /// <summary>
    /// Composed text is queued as serial work only if non-empty. The sink is cleared whether or not
    /// a composition was active.
    /// </summary>
    public void CompositionEnd(string data)
    {
        if (Ready() is { Composing: true } owner)
        {
            owner.Composing = false;
            owner.Preedit = "";
            if (data.Length > 0) Enqueue(owner, new TextWork("composition", data));
        }
        options.ClearSink?.Invoke();
    }

    /// <summary>
    /// Text that arrives during composition is ignored, because the result comes through
    /// CompositionEnd.
    /// </summary>
    public void InsertText(string data)
    {
        if (Ready() is not { } owner)
        {
            options.ClearSink?.Invoke();
            return;
        }
        if (owner.Composing) return;
        options.ClearSink?.Invoke();
        Enqueue(owner, new TextWork("text", data));
    }

    /// <summary>
    /// Returns true when the event was consumed here, either forwarded or Escape. False leaves the
    /// event to the text, composition or paste paths.
    /// </summary>
    public bool Key(SinkKeyEvent e)
    {
        if (Ready() is not { } owner) return false;
        if (owner.Composing || e.Composing || e.Key is "Dead" or "Process") return false;
        if (e.Key == "Escape")
        {
            if (e.Down) Blur();
            return true;
        }
        if (e.Code is "" or "Unidentified") return false;
        PhysicalKeyInput key = Physical(e, e.Down ? "down" : "up");

        // Modifier downs are only remembered and are forwarded when a shortcut needs them. An up
        // is sent only if its down was sent.
        if (Modifier(e.Code))
        {
            if (e.Down) owner.Modifiers[e.Code] = key;
            else
            {
                owner.Modifiers.Remove(e.Code);
                if (owner.ForwardedRemove(e.Code)) Enqueue(owner, new KeyWork(key));
            }
            return false;
        }
        if (!e.Down)
        {
            if (!owner.ForwardedRemove(e.Code)) return false;
            Enqueue(owner, new KeyWork(key));
            // Once only modifiers remain forwarded, they are released as well. Example:
            // ControlLeft down is remembered. KeyA down with Control sends ControlLeft down, then
            // KeyA down. KeyA up sends KeyA up, then ControlLeft up. The later physical
            // ControlLeft up finds nothing left to send.
            if (!owner.Forwarded.Any(entry => !Modifier(entry.Key))) ReleaseForwarded(owner);
            return true;
        }

        // With no AltGraph, Control+V (without Alt) is left to Paste. A plain key producing one
        // code point, such as "a", is left to InsertText. "Enter" counts five code points, so it
        // is forwarded.
        var accelerator = (e.Control || e.Meta) && !e.AltGraph;
        if (accelerator && !e.Alt && e.Code == "KeyV") return false;
        if (!accelerator && CodePoints(e.Key) == 1) return false;
        // For each held modifier not yet forwarded, its recorded physical down is sent first. If
        // none was seen, a Left-side down is synthesized.
        foreach (var (held, prefix) in new[] { (e.Shift, "Shift"), (e.Control, "Control"), (e.Alt, "Alt"), (e.Meta, "Meta") })
        {
            if (held && !owner.Forwarded.Any(entry => entry.Key.StartsWith(prefix, StringComparison.Ordinal)))
            {
                var source = owner.Modifiers.Values.FirstOrDefault(item => item.Code.StartsWith(prefix, StringComparison.Ordinal))
                    ?? Physical(e, "down", $"{prefix}Left");
                owner.ForwardedSet(source.Code, source);
                Enqueue(owner, new KeyWork(source with { Action = "down", Repeat = false }));
            }
        }
        // Replacing an existing entry keeps a repeated key at its original position, so release
        // order stays stable.
        owner.ForwardedSet(e.Code, key);
        Enqueue(owner, new KeyWork(key));
        return true;
    }

    /// <summary>
    /// A valid surrogate pair counts as one code point and a lone surrogate also counts as one, so
    /// "Tab" gives 3.
    /// </summary>
    private static int CodePoints(string text)
    {
        int count = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) i++;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Paste is rejected during composition. Non-empty files take precedence over text. They need
    /// OnPasteImage, at most 8 entries, and 1 to MaxImageBytes bytes each. The list is copied, but
    /// the byte arrays are shared.
    /// </summary>
    public void Paste(IReadOnlyList<byte[]>? files, string? text)
    {
        if (Ready() is not { } owner) return;
        if (owner.Composing) { Failed(owner, new InvalidOperationException("kernel-text-paste-during-composition")); return; }
        if (files is { Count: > 0 })
        {
            if (options.OnPasteImage is null || files.Count > 8 || files.Any(file => file is null || file.LongLength < 1 || file.LongLength > MaxImageBytes))
            {
                Failed(owner, new InvalidOperationException("kernel-text-clipboard-unavailable"));
                return;
            }
            Enqueue(owner, new ImageWork(files.Select(file => file).ToArray()));
            return;
        }
        if (!string.IsNullOrEmpty(text)) Enqueue(owner, new TextWork("paste", text));
    }

    /// <summary>
    /// An existing activation is kept. The call succeeds only if focusSink returns true and Ready
    /// still finds the activation live; a false sink result leaves the activation in place.
    /// </summary>
    public bool Focus(Func<bool> focusSink)
    {
        bool attached; try { attached = options.Attached(); } catch { attached = false; }
        if (disposed || !attached) return false;
        try { if (!options.IsCurrent()) return false; } catch { return false; }
        activation ??= new Activation();
        bool ok; try { ok = focusSink(); } catch { ok = false; }
        return ok && Ready() is not null;
    }

    /// <summary>
    /// disposed is set before Blur, so every later Current call fails and pending completions are
    /// abandoned.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Blur();
    }

    private abstract record Work;
    private sealed record TextWork(string Kind, string Text) : Work;
    private sealed record KeyWork(PhysicalKeyInput Key) : Work;
    private sealed record ImageWork(IReadOnlyList<byte[]> Files) : Work;

    public sealed class Options
    {
        public required Func<bool> IsCurrent { get; init; }
        /// <summary>
        /// When not supplied, the surface always counts as attached.
        /// </summary>
        public Func<bool> Attached { get; init; } = () => true;
        public required Func<string, CancellationToken, Task<object?>> OnText { get; init; }
        public required Func<string, CancellationToken, Task<object?>> OnComposition { get; init; }
        public required Func<PhysicalKeyInput, Task<object?>> OnNonTextKey { get; init; }
        /// <summary>
        /// When null, pastes go to OnText and are pipelined with typed text.
        /// </summary>
        public Func<string, CancellationToken, Task<object?>>? OnPasteText { get; init; }
        public Func<IReadOnlyList<byte[]>, CancellationToken, Task<object?>>? OnPasteImage { get; init; }
        public Action? OnBlur { get; init; }
        public required Action<Exception> OnFailure { get; init; }
        public Action? ClearSink { get; init; }
    }

    private sealed class Activation
    {
        public readonly List<Work> Queue = [];
        /// <summary>
        /// UTF-16 units in queued and in-flight text, released by Settle.
        /// </summary>
        public int Characters;
        public int InFlight;
        public CancellationTokenSource? Run;
        /// <summary>
        /// While true, Drain starts nothing.
        /// </summary>
        public bool Serial;
        public bool Composing;
        public string Preedit = "";
        /// <summary>
        /// Physical modifier downs seen but not yet forwarded, keyed by code.
        /// </summary>
        public readonly Dictionary<string, PhysicalKeyInput> Modifiers = [];
        /// <summary>
        /// Keys whose down was sent and whose up is still owed, kept in send order.
        /// </summary>
        public readonly List<KeyValuePair<string, PhysicalKeyInput>> Forwarded = [];

        public bool ForwardedRemove(string code)
        {
            int i = Forwarded.FindIndex(entry => entry.Key == code);
            if (i < 0) return false;
            Forwarded.RemoveAt(i);
            return true;
        }

        public void ForwardedSet(string code, PhysicalKeyInput key)
        {
            int i = Forwarded.FindIndex(entry => entry.Key == code);
            if (i >= 0) Forwarded[i] = KeyValuePair.Create(code, key);
            else Forwarded.Add(KeyValuePair.Create(code, key));
        }
    }
}
