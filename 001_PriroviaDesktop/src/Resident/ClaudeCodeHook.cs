using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Resident;

/// <summary>
/// The hidden mode Prirovia's Claude Code hooks invoke, and the bounded decode of the payload
/// each one is handed on standard input.
///
/// <para>The argument is checked <b>exactly</b> (one token, one canonical spelling), and anything
/// unknown under the Prirovia-owned prefix is rejected rather than silently ignored.</para>
///
/// <para>The hidden mode only emits a small, fixed-schema handoff record (<see cref="Handoff"/>)
/// on the standard output pipe.</para>
/// </summary>
public static partial class ClaudeCodeHook
{
    /// <summary>The exact first argument Prirovia's generated Claude Code hook command passes.</summary>
    public const string Argument = "--prirovia-claude-code-hook";

    /// <summary>The decoded hook payload is never larger than this, before it is read at all.</summary>
    public const int InputMaxBytes = 1024 * 1024;

    /// <summary>
    /// How long, in total, the hidden mode may spend reading standard input, so that a hook
    /// whose input never closes cannot hang the turn.
    /// </summary>
    public const int ReadTimeoutMs = 1_500;

    /// <summary>
    /// What the app must do with this process's arguments.
    /// <see cref="Hook"/> means the hidden mode handles stdin itself. <see cref="Invalid"/> means
    /// a Prirovia-owned argument this resident does not recognise — failed closed.
    /// </summary>
    public enum Command
    {
        None,
        Hook,
        Invalid,
    }

    /// <summary>
    /// Classifies the resident's whole command line. Only the exact generated
    /// <see cref="Argument"/> takes the hidden mode, and only while it appears as the sole
    /// Prirovia-owned argument — no other argument may share space with it, otherwise
    /// <see cref="Command.Invalid"/> (fail-closed) rather than half-parsing a combined command.
    /// </summary>
    public static Command Read(IReadOnlyList<string> args)
    {
        // The prefix test lowercases first, so a differently-cased spelling is still claimed as
        // Prirovia-owned. The exact ordinal comparison below then rejects it as Invalid instead of
        // letting it pass as None.
        var priroviaOwned = args.Where(argument =>
            argument.ToLowerInvariant().StartsWith("--prirovia-claude-code", StringComparison.Ordinal)).ToArray();
        if (priroviaOwned.Length == 0)
        {
            return Command.None;
        }

        // Counts other "--prirovia-" arguments outside the claude-code prefix. This test is
        // case-sensitive, unlike the prefix test above.
        var otherPriroviaArguments = args.Count(argument =>
            argument.StartsWith("--prirovia-", StringComparison.Ordinal)
            && !argument.ToLowerInvariant().StartsWith("--prirovia-claude-code", StringComparison.Ordinal));
        // For example, [Argument, Argument] gives Invalid because there are two owned tokens, and
        // [Argument, "--prirovia-x"] gives Invalid because of the other argument.
        return priroviaOwned.Length == 1 && priroviaOwned[0] == Argument && otherPriroviaArguments == 0
            ? Command.Hook
            : Command.Invalid;
    }

    /// <summary>
    /// Private exception used only to unwind out of the nested local scanners; it is caught once,
    /// below, and turned into a null result.
    /// </summary>
    private sealed class ScanError : Exception;

    /// <summary>
    /// Scans the decoded, depth-limited JSON object for the wanted top-level keys, returning the
    /// decoded value for each wanted key that appears. A wanted key that is missing, or whose key
    /// token is longer than 128 bytes, simply does not appear; a wanted key that is repeated, has
    /// the wrong type or a string value longer than 512 bytes, or any JSON error, returns
    /// <c>null</c>. Non-target values are scanned for syntax but not decoded or copied.
    /// </summary>
    internal static Dictionary<string, object?>? ScanKeys(ReadOnlySpan<byte> input, IReadOnlyDictionary<string, string> wanted)
    {
        // "{}" is the shortest valid input, at 2 bytes. The size cap is checked again here so a
        // caller that skips ReadBounded is still bounded.
        if (input.Length < 2 || input.Length > InputMaxBytes)
        {
            return null;
        }

        var bytes = input.ToArray();
        var i = 0;
        var keys = new Dictionary<string, object?>();

        static void ThrowScanError()
        {
            throw new ScanError();
        }

        // -1 stands for end of input and never equals a byte value, so every lookahead past the
        // end fails its comparison.
        int Peek(int index) => index < bytes.Length ? bytes[index] : -1;

        void SkipWs()
        {
            while (i < bytes.Length)
            {
                var c = bytes[i];
                if (c is 9 or 10 or 13 or 32)
                {
                    i++;
                }
                else
                {
                    break;
                }
            }
        }

        void Expect(int b)
        {
            if (Peek(i) != b)
            {
                ThrowScanError();
            }

            i++;
        }

        static bool IsHexDigit(int b) => (b is >= 0x30 and <= 0x39) || (b is >= 0x61 and <= 0x66) || (b is >= 0x41 and <= 0x46);

        // Returns the [span.Start, span.Next) of the string token, which includes the quotes.
        (int Start, int Next) JsonStringAt()
        {
            var start = i;
            Expect(0x22);
            while (true)
            {
                if (i >= bytes.Length)
                {
                    ThrowScanError();
                }

                var b = bytes[i];
                if (b == 0x22)
                {
                    return (start, ++i);
                }

                // Raw control bytes below 0x20 are not allowed unescaped inside a JSON string.
                if (b < 0x20)
                {
                    ThrowScanError();
                }

                if (b == 0x5C)
                {
                    var n = Peek(i + 1);
                    if (n == 0x75)
                    {
                        if (!IsHexDigit(Peek(i + 2)) || !IsHexDigit(Peek(i + 3)) || !IsHexDigit(Peek(i + 4)) || !IsHexDigit(Peek(i + 5)))
                        {
                            ThrowScanError();
                        }

                        i += 6;
                    }
                    else
                    {
                        switch (n)
                        {
                            case 0x22:
                            case 0x5C:
                            case 0x2F:
                            case 0x62:
                            case 0x66:
                            case 0x6E:
                            case 0x72:
                            case 0x74:
                                i += 2;
                                break;
                            default:
                                ThrowScanError();
                                break;
                        }
                    }
                }
                else
                {
                    i++;
                }
            }
        }

        void Word(string word)
        {
            for (var j = 0; j < word.Length; j++)
            {
                if (Peek(i + j) != word[j])
                {
                    ThrowScanError();
                }
            }

            i += word.Length;
        }

        // JSON number syntax, pointwise: an optional `-`, `0` or non-zero then digits,
        // optional fraction, optional exponent — no leading `+` and no leading zeros.
        void Digits()
        {
            var start = i;
            while (Peek(i) is >= 0x30 and <= 0x39)
            {
                i++;
            }

            if (i == start)
            {
                ThrowScanError();
            }
        }

        void Num()
        {
            if (Peek(i) == 0x2D)
            {
                i++;
            }

            var c = Peek(i);
            // A lone leading 0 is consumed by itself. In "01" the '1' is left over, and the
            // caller's comma or closer check then fails.
            if (c == 0x30)
            {
                i++;
            }
            else if (c is >= 0x31 and <= 0x39)
            {
                Digits();
            }
            else
            {
                ThrowScanError();
            }

            if (Peek(i) == 0x2E)
            {
                i++;
                Digits();
            }

            c = Peek(i);
            if (c == 0x45 || c == 0x65)
            {
                i++;
                c = Peek(i);
                if (c == 0x2B || c == 0x2D)
                {
                    i++;
                }

                Digits();
            }
        }

        void Value(int depth)
        {
            // Nesting deeper than 64 fails the whole scan, so recursion depth stays bounded.
            if (depth > 64)
            {
                ThrowScanError();
            }

            SkipWs();
            switch (Peek(i))
            {
                case 0x22:
                    JsonStringAt();
                    return;
                case 0x7B:
                    i++;
                    SkipWs();
                    if (Peek(i) == 0x7D)
                    {
                        i++;
                        return;
                    }

                    while (true)
                    {
                        SkipWs();
                        JsonStringAt();
                        SkipWs();
                        Expect(0x3A);
                        Value(depth + 1);
                        SkipWs();
                        if (Peek(i) != 0x2C)
                        {
                            break;
                        }

                        i++;
                    }

                    Expect(0x7D);
                    return;
                case 0x5B:
                    i++;
                    SkipWs();
                    if (Peek(i) == 0x5D)
                    {
                        i++;
                        return;
                    }

                    while (true)
                    {
                        Value(depth + 1);
                        SkipWs();
                        if (Peek(i) != 0x2C)
                        {
                            break;
                        }

                        i++;
                    }

                    Expect(0x5D);
                    return;
                case 0x74:
                    Word("true");
                    return;
                case 0x66:
                    Word("false");
                    return;
                case 0x6E:
                    Word("null");
                    return;
                case 0x2D:
                    Num();
                    return;
                default:
                    if (Peek(i) is >= 0x30 and <= 0x39)
                    {
                        Num();
                        return;
                    }

                    ThrowScanError();
                    return;
            }
        }

        try
        {
            SkipWs();
            // The top level must be an object; an array or scalar payload returns null.
            Expect(0x7B);
            SkipWs();
            if (Peek(i) == 0x7D)
            {
                i++;
            }
            else
            {
                while (true)
                {
                    SkipWs();
                    var (keyStart, keyEnd) = JsonStringAt();
                    // The length counts the raw token including its quotes and escapes. A key over
                    // 128 bytes is never decoded, so it can never match a wanted key, and its
                    // value is skipped like any other.
                    var key = keyEnd - keyStart <= 128
                        ? DecodeString(keyStart, keyEnd)
                        : null;
                    // kind is the wanted type name ("string" or "boolean"), or null when the value
                    // should only be syntax-checked.
                    var kind = key != null && wanted.TryGetValue(key, out var wantedKind) ? wantedKind : null;
                    SkipWs();
                    Expect(0x3A);
                    SkipWs();
                    if (kind != null)
                    {
                        // A repeated wanted key fails the whole scan instead of letting either
                        // copy win. Repeated unwanted keys are not tracked.
                        if (keys.ContainsKey(key!))
                        {
                            ThrowScanError();
                        }

                        if (kind == "boolean")
                        {
                            if (Peek(i) == 0x74)
                            {
                                Word("true");
                                keys[key!] = true;
                            }
                            else if (Peek(i) == 0x66)
                            {
                                Word("false");
                                keys[key!] = false;
                            }
                            else
                            {
                                ThrowScanError();
                            }
                        }
                        else
                        {
                            // A wanted key with the wrong JSON type, including null, fails the
                            // scan and is not treated as absent.
                            if (Peek(i) != 0x22)
                            {
                                ThrowScanError();
                            }

                            var (s, e) = JsonStringAt();
                            if (e - s > 512)
                            {
                                ThrowScanError();
                            }

                            keys[key!] = DecodeString(s, e);
                        }
                    }
                    else
                    {
                        // Depth starts at 1 because this value sits inside the top-level object.
                        Value(1);
                    }

                    SkipWs();
                    if (Peek(i) != 0x2C)
                    {
                        break;
                    }

                    i++;
                }

                Expect(0x7D);
            }

            SkipWs();
            // Anything after the closing brace other than whitespace fails, so two concatenated
            // objects are rejected.
            if (i != bytes.Length)
            {
                ThrowScanError();
            }
        }
        catch (ScanError)
        {
            return null;
        }

        return keys;

        // Strict UTF-8, then JsJson's own JSON string decoding; anything else fails the scan.
        string DecodeString(int start, int end)
        {
            string text;
            try
            {
                // throwOnInvalidBytes is true, so malformed UTF-8 throws instead of being replaced
                // with U+FFFD.
                text = new UTF8Encoding(false, true).GetString(bytes, start, end - start);
            }
            catch (DecoderFallbackException)
            {
                throw new ScanError();
            }

            // The span includes its quotes, so the parse yields a JSON string. Any other result
            // becomes null and fails the scan.
            return JsJson.Str(JsJson.Parse(text)) ?? throw new ScanError();
        }
    }

    /// <summary>
    /// The Claude Code fields the hidden mode actually reads off the payload — never the
    /// shared transcript's own content, never a model's own text.
    /// </summary>
    public sealed record Fields(string? HookEventName, string? SessionId, string? NotificationType, bool? StopHookActive);

    /// <summary>Copies only those four exported fields out of a Claude Code hook input object.</summary>
    private static readonly IReadOnlyDictionary<string, string> ClaudeKeys =
        new Dictionary<string, string>
        {
            ["hook_event_name"] = "string",
            ["session_id"] = "string",
            ["notification_type"] = "string",
            ["stop_hook_active"] = "boolean",
        };

    public static Fields? Scan(ReadOnlySpan<byte> input)
    {
        // A null from ScanKeys means the whole payload is rejected. A missing wanted key just
        // leaves that field null.
        var keys = ScanKeys(input, ClaudeKeys);
        return keys == null
            ? null
            : new Fields(
                keys.GetValueOrDefault("hook_event_name") as string,
                keys.GetValueOrDefault("session_id") as string,
                keys.GetValueOrDefault("notification_type") as string,
                keys.GetValueOrDefault("stop_hook_active") as bool?);
    }

    /// <summary>The turn-end/awaiting-input kinds this workstream reports; nothing else.</summary>
    private static readonly string[] Kinds = ["turn-complete", "turn-failed", "needs-approval", "awaiting-input"];

    /// <summary>
    /// Maps a decoded hook payload's <c>hook_event_name</c>/<c>notification_type</c>, or
    /// <b>nothing</b> — a payload that is not one of the four turn-end/awaiting-input events
    /// this workstream reports, or that carries no readable session id, is simply ignored.
    /// </summary>
    public sealed record Signal(string Kind, string SessionId, bool Continued);

    public static Signal? Classify(Fields? fields)
    {
        // Without both an event name and a session id nothing is reported.
        if (fields?.HookEventName == null || fields.SessionId == null)
        {
            return null;
        }

        // The session id must be 1 to 128 printable ASCII characters with no space, and the event
        // name 1 to 40 ASCII letters. Anything else is ignored.
        if (!SessionId().IsMatch(fields.SessionId) || !EventName().IsMatch(fields.HookEventName))
        {
            return null;
        }

        // The stop_hook_active flag is carried only for Stop. Every other kind is forced to false,
        // which keeps IsHandoff's continued rule true.
        var continued = fields.StopHookActive ?? false;
        return fields.HookEventName switch
        {
            "Stop" => new Signal("turn-complete", fields.SessionId, continued),
            "StopFailure" => new Signal("turn-failed", fields.SessionId, false),
            "PermissionRequest" => new Signal("needs-approval", fields.SessionId, false),
            "Notification" => fields.NotificationType switch
            {
                "permission_prompt" => new Signal("needs-approval", fields.SessionId, false),
                "idle_prompt" => new Signal("awaiting-input", fields.SessionId, false),
                _ => null,
            },
            _ => null,
        };
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^[\x21-\x7e]{1,128}\z")]
    private static partial Regex SessionId();
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z]{1,40}\z")]
    private static partial Regex EventName();
    [System.Text.RegularExpressions.GeneratedRegex(@"^[0-9a-f]{64}\z")]
    private static partial Regex SessionKeyPattern();

    /// <summary>
    /// The prefix ending in NUL keeps these hashes distinct from hashes of the bare id. The result
    /// is always 64 lowercase hex characters, which is exactly what SessionKeyPattern accepts.
    /// </summary>
    public static string SessionKey(string sessionId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("prirovia-claude-code-session-v1\0" + sessionId)));

    /// <summary>
    /// The <b>only</b> shape the hidden mode writes to its standard output pipe — the exact,
    /// fixed-order key set <see cref="IsHandoff"/> checks. <c>continued</c> is only ever
    /// <c>true</c> on a <c>turn-complete</c> from a Stop hook that reported itself active.
    /// </summary>
    public static JsonObject Handoff(Signal signal, double occurredAtMs)
    {
        // occurredAtMs must be a positive whole number within the safe-integer range, the same
        // test IsHandoff applies on the reading side.
        if (Array.IndexOf(Kinds, signal.Kind) < 0
            || !JsJson.IsSafeInteger(occurredAtMs) || occurredAtMs <= 0)
        {
            throw new ArgumentException("claude-hook-handoff-invalid");
        }

        return new JsonObject
        {
            ["version"] = 1,
            ["operation"] = "claude-code-hook",
            ["kind"] = signal.Kind,
            ["sessionKey"] = SessionKey(signal.SessionId),
            ["occurredAtMs"] = occurredAtMs,
            ["continued"] = signal.Continued,
        };
    }

    /// <summary>Structural presence only, so a later operation is not misrouted as an error here.</summary>
    public static bool IsHandoffShape(JsonNode? value)
    {
        // Only the operation tag is checked, so a record with this tag but a bad body can be
        // reported as a bad handoff instead of being routed elsewhere.
        return value is JsonObject obj && JsJson.Str(obj["operation"]) == "claude-code-hook";
    }

    /// <summary>
    /// The exact, fixed-order key set for a handoff record — exactly what
    /// <see cref="Handoff"/> always writes, no optional or confusable key.
    /// </summary>
    public static bool IsHandoff(JsonNode? value)
    {
        if (value is not JsonObject obj)
        {
            return false;
        }

        // Keys are sorted ordinally before joining, so the comparison checks the exact key set
        // regardless of the order they arrive in. Any extra or missing key fails.
        var inputKeys = string.Join(",", obj.Select(pair => pair.Key).Order(StringComparer.Ordinal));
        // A handoff with continued true is accepted only for turn-complete, matching what Classify
        // can produce.
        return inputKeys == "continued,kind,occurredAtMs,operation,sessionKey,version"
            && JsJson.Num(obj["version"]) == 1
            && JsJson.Str(obj["operation"]) == "claude-code-hook"
            && JsJson.Str(obj["kind"]) is { } kind
            && Array.IndexOf(Kinds, kind) >= 0
            && JsJson.Str(obj["sessionKey"]) is { } key
            && SessionKeyPattern().IsMatch(key)
            && JsJson.Num(obj["occurredAtMs"]) is { } occurredAtMs
            && JsJson.IsSafeInteger(occurredAtMs)
            && occurredAtMs > 0
            && JsJson.Bool(obj["continued"]) is { } continued
            && (!continued || kind == "turn-complete");
    }

    /// <summary>
    /// Reads the hook's standard input within a total deadline — the drain runs on a background
    /// task that the caller simply abandons at expiry. A payload larger than
    /// <paramref name="maxBytes"/> fails closed; nothing is ever parsed beyond what is returned.
    /// </summary>
    public static byte[]? ReadBounded(Stream? input, int maxBytes = InputMaxBytes, int timeoutMs = ReadTimeoutMs)
    {
        if (input == null)
        {
            return null;
        }

        try
        {
            var read = Task.Run(() =>
            {
                const int ChunkSize = 64 * 1024;
                using var memory = new MemoryStream();
                var buffer = new byte[ChunkSize];
                while (true)
                {
                    // Read blocks until data or end of stream arrives. A stream that never closes
                    // keeps this task alive past the deadline.
                    var count = input.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                    {
                        return memory.ToArray();
                    }

                    // The check comes before the write, so the buffer never exceeds maxBytes. A
                    // payload of exactly maxBytes is accepted.
                    if (memory.Length + count > maxBytes)
                    {
                        return null;
                    }

                    memory.Write(buffer, 0, count);
                }
            });
            // On timeout the task is left running, still blocked in Read, and the result is null.
            // A read exception surfaces from Wait or Result and is caught below.
            return read.Wait(timeoutMs) ? read.Result : null;
        }
        catch
        {
            // Any failure, including a faulted read, is reported the same way as no input.
            return null;
        }
    }
}
