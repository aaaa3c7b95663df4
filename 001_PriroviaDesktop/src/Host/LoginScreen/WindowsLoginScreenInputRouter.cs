using System.Globalization;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.LoginScreen;

/// <summary>Typed login-screen input extension port.</summary>
public sealed class LoginScreenInputAddonPort
{
    public Func<Task<object>>? OpenLoginScreenInputSessionAsync { get; init; }
    public Func<object, byte[], Task<string>>? SendLoginScreenInputAsync { get; init; }
    public Action<object>? CloseLoginScreenInputSession { get; init; }
    public Func<object, Task<bool>>? ProbeLoginScreenInputSessionAsync { get; init; }
}

/// <summary>Login-screen input router built on the admin-pointer session router. Every submission must be acknowledged by the extension.</summary>
public sealed class WindowsLoginScreenInputRouter
{
    public static readonly IReadOnlyList<string> DiagnosticCodes =
    [
        "login-input-ready", "login-input-applied", "login-input-queue-expired",
        "login-input-authority-expired", "login-input-endpoint-unavailable",
        "login-input-peer-verification-failed", "login-input-authentication-not-ready",
        "login-input-delivery-uncertain", "login-input-secure-desktop-denied",
        "login-input-desktop-attach-failed", "login-input-os-submit-failed",
        "login-input-response-invalid", "login-input-unclassified-failure"
    ];

    private readonly WindowsAdminPointerRouter router;
    private readonly Action<string>? diagnostic;
    private string? owner;
    /// <summary>
    /// Each diagnostic code is reported at most once per router instance, to avoid flooding on
    /// repeated failures.
    /// </summary>
    private readonly HashSet<string> reported = new(StringComparer.Ordinal);
    /// <summary>
    /// Modifiers are tracked locally and never sent on their own. They are folded into the code of
    /// the next non-modifier key press.
    /// </summary>
    private readonly HashSet<string> modifiers = new(StringComparer.Ordinal);

    public WindowsLoginScreenInputRouter(Func<LoginScreenInputAddonPort?> load, Func<double>? now = null,
        Action<string>? diagnostic = null)
    {
        this.diagnostic = diagnostic;
        router = new WindowsAdminPointerRouter(() =>
        {
            LoginScreenInputAddonPort? port = load();
            if (port is null) return null;
            // For login-screen input, a probe is mandatory, unlike for the generic admin-pointer
            // port.
            if (port.ProbeLoginScreenInputSessionAsync is null) throw new InvalidOperationException("admin-pointer-interface-invalid");
            return new AdminPointerAddonPort
            {
                OpenAdminPointerSessionAsync = port.OpenLoginScreenInputSessionAsync,
                SendAdminPointerAsync = port.SendLoginScreenInputAsync,
                CloseAdminPointerSession = port.CloseLoginScreenInputSession,
                ProbeAdminPointerSessionAsync = port.ProbeLoginScreenInputSessionAsync
            };
        }, now ?? (() => Media.MonoClock.NowMs), PrivilegedInputEncoding.EncodeLoginScreenInput);
    }

    private void Report(string code)
    {
        if (!reported.Add(code)) return;
        // A throwing diagnostic sink must not mask the real input outcome.
        try { diagnostic?.Invoke(code); } catch { }
    }

    public void Revoke(string? owner = null)
    {
        if (owner is not null && this.owner != owner) return;
        // Revokes unconditionally, because this router's owner and the inner router's owner are
        // kept identical.
        router.Revoke();
        this.owner = null;
        modifiers.Clear();
    }

    public async Task Prepare(string owner, Func<bool> allowed)
    {
        // A change of owner drops the previous owner's session and its held modifiers before
        // anything else happens.
        if (owner != this.owner) { Revoke(); this.owner = owner; }
        try
        {
            if (!await router.Prepare(owner, allowed)) throw new InvalidOperationException("login-input-unavailable");
            Report("login-input-ready");
        }
        catch (Exception error) { Report(DiagnosticCode(error)); throw; }
    }

    public async Task<JsonNode?> Submit(string owner, IReadOnlyList<string> command, Func<bool> allowed)
    {
        // Authority is checked before any owner switch, so an unauthorized caller cannot revoke
        // the current owner.
        if (!allowed()) throw new InvalidOperationException("login-input-authority-expired");
        if (owner != this.owner) { Revoke(); this.owner = owner; }
        try
        {
            string kind = command.Count > 0 ? command[0] : "";
            if (kind == "foreground-text")
            {
                string? text = command.Count > 1 ? command[1] : null;
                // Length is counted in code points, so 256 emoji are accepted even though they
                // take 512 UTF-16 chars. Lone surrogates and C0/C1 controls are rejected.
                if (command.Count != 2 || string.IsNullOrEmpty(text) || CodePointLength(text) > 256 || HasControlOrSurrogate(text))
                    throw new InvalidOperationException("login-input-text-invalid");
                JsonNode? final = null;
                // Each code point is sent as its own acknowledged operation. A failure partway
                // through leaves the earlier characters applied.
                foreach (int scalar in EnumerateCodePoints(text))
                    final = await Deliver(owner, allowed, ["login-scalar", scalar.ToString(CultureInfo.InvariantCulture)]);
                return final;
            }
            if (kind == "foreground-key")
            {
                string? key = command.Count > 1 ? command[1] : null;
                string? type = command.Count > 2 ? command[2] : null;
                if (command.Count != 3 || string.IsNullOrEmpty(key) || type is not ("down" or "up"))
                    throw new InvalidOperationException("login-input-key-invalid");
                if (PrivilegedInputEncoding.ModifierCodeTable.ContainsKey(key))
                {
                    if (type == "down") modifiers.Add(key); else modifiers.Remove(key);
                    return HandledWithoutOsInput();
                }
                int? value = PrivilegedInputEncoding.KeyValue(key);
                if (value is null) throw new InvalidOperationException("login-input-key-unavailable");
                // Key-up for a non-modifier is acknowledged locally, because the extension
                // receives only presses combined with the modifier state.
                if (type == "up") return HandledWithoutOsInput();
                // Example: with modifier bits 1 and 2 held, "a" is sent with code 3.
                int code = modifiers.Aggregate(0, (acc, item) => acc | PrivilegedInputEncoding.ModifierCodeTable[item]);
                return await Deliver(owner, allowed, ["login-key", value.Value.ToString(CultureInfo.InvariantCulture), code.ToString(CultureInfo.InvariantCulture)]);
            }
            if (kind == "foreground-shortcut")
            {
                // Codes use the same modifier bits as the key path: 1 for shift-enter and 2 for
                // ctrl-a.
                Dictionary<string, (int Value, int Code)> shortcuts = new(StringComparer.Ordinal)
                {
                    ["enter"] = (13, 0), ["tab"] = (9, 0), ["escape"] = (27, 0),
                    ["shift-enter"] = (13, 1), ["ctrl-a"] = (65, 2), ["backspace"] = (8, 0), ["delete"] = (46, 0)
                };
                if (command.Count != 2 || !shortcuts.TryGetValue(command[1], out var shortcut))
                    throw new InvalidOperationException("login-input-shortcut-unavailable");
                return await Deliver(owner, allowed, ["login-key", shortcut.Value.ToString(CultureInfo.InvariantCulture), shortcut.Code.ToString(CultureInfo.InvariantCulture)]);
            }
            // Unknown kinds pass through to the encoder, which returns null for operations it does
            // not accept.
            return await Deliver(owner, allowed, command);
        }
        catch (Exception error)
        {
            // Queue expiry with authority still valid keeps the session but drops the held
            // modifiers, since their matching key-ups may have been lost.
            if (error is WindowsInputExpiredBeforeDispatch && allowed())
            {
                if (this.owner == owner) modifiers.Clear();
            }
            else Revoke(owner);
            Report(DiagnosticCode(error));
            throw;
        }
    }

    private async Task<JsonNode?> Deliver(string owner, Func<bool> allowed, IReadOnlyList<string> operation)
    {
        JsonNode? result = await router.Submit(owner, operation, allowed);
        if (result is null) throw new InvalidOperationException("login-input-unavailable");
        JsonObject? wire = result as JsonObject;
        JsonObject? payload = wire?["payload"] as JsonObject;
        // A missing or non-boolean "ok" counts as failure; only an explicit true is treated as
        // applied.
        if (!JsJson.Bool(payload?["ok"]).GetValueOrDefault())
        {
            string reason = JsJson.Str(payload?["reason"]);
            if (reason is "locked-desktop-attach-failed" or "locked-desktop-open-failed")
                throw new InvalidOperationException("login-input-desktop-attach-failed");
            if (reason is "secure-desktop-denied" or "locked-desktop-changed" or "locked-surface-denied")
                throw new InvalidOperationException("login-input-secure-desktop-denied");
            if (reason == "send-input-failed")
                throw new InvalidOperationException("login-input-os-submit-failed");
            throw new InvalidOperationException("login-input-not-applied");
        }
        Report("login-input-applied");
        return result;
    }

    /// <summary>
    /// Shaped like an extension acknowledgement, with sent=0, so callers treat local handling
    /// uniformly.
    /// </summary>
    private static JsonObject HandledWithoutOsInput() => new()
    {
        ["type"] = "input.result",
        ["payload"] = new JsonObject { ["kind"] = "key", ["ok"] = true, ["focused"] = true, ["sent"] = 0, ["expected"] = 0 }
    };

    /// <summary>
    /// Maps both admin-pointer and login-input messages onto the published DiagnosticCodes list.
    /// Anything unrecognized becomes "unclassified".
    /// </summary>
    private static string DiagnosticCode(Exception error)
    {
        if (error is WindowsInputExpiredBeforeDispatch) return "login-input-queue-expired";
        string message = error.Message;
        if (message is "admin-pointer-authority-expired" or "login-input-authority-expired")
            return "login-input-authority-expired";
        if (message is "admin-pointer-unavailable" or "login-input-unavailable")
            return "login-input-endpoint-unavailable";
        if (PeerVerificationCodes.Contains(message)) return "login-input-peer-verification-failed";
        if (message == "admin-pointer-authentication-not-ready")
            return "login-input-authentication-not-ready";
        if (message is "admin-pointer-delivery-uncertain" or "admin-pointer-expired" or "admin-pointer-revoked")
            return "login-input-delivery-uncertain";
        if (message == "login-input-secure-desktop-denied")
            return "login-input-secure-desktop-denied";
        if (message == "login-input-desktop-attach-failed")
            return "login-input-desktop-attach-failed";
        if (message == "login-input-os-submit-failed")
            return "login-input-os-submit-failed";
        if (message is "admin-pointer-response-invalid" or "admin-pointer-result-invalid")
            return "login-input-response-invalid";
        return "login-input-unclassified-failure";
    }
    private static readonly HashSet<string> PeerVerificationCodes = new(StringComparer.Ordinal)
    {
        "formal-service-process-open-failed", "formal-service-process-token-open-failed",
        "formal-service-authenticode-required", "formal-service-exact-image-required",
        "formal-service-publisher-not-allowed", "formal-service-server-identity-changed",
        "formal-service-session-zero-required", "formal-service-local-system-required"
    };
    private static IEnumerable<int> EnumerateCodePoints(string text)
    {
        for (int i = 0; i < text.Length;)
        {
            // An unpaired surrogate is yielded as its own value, so HasControlOrSurrogate can
            // reject it.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                yield return char.ConvertToUtf32(text[i], text[i + 1]);
                i += 2;
            }
            else { yield return text[i]; i++; }
        }
    }

    private static int CodePointLength(string text)
    {
        int count = 0;
        foreach (int _ in EnumerateCodePoints(text)) count++;
        return count;
    }

    private static bool HasControlOrSurrogate(string text)
    {
        foreach (int value in EnumerateCodePoints(text))
            if (value is <= 31 or (>= 127 and <= 159) or (>= 0xD800 and <= 0xDFFF)) return true;
        return false;
    }
}
