/*
 * Holds the contract for a kernel data session and the parser that turns a kernel's remote-session
 * refusal text into a kind plus an optional occupant list. KernelRefusal.From finds a refusal
 * token in any text, then tries to decode the base64url JSON suffix after it. If the suffix fails
 * any check, the refusal kind is still returned but with an empty occupant list.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Kernel;

namespace Prirovia.Desktop.Ui.Contracts;

/// <summary>
/// Settings for opening a data session; OnClosed receives the close reason and optional text, and
/// OnControlMessage is optional.
/// </summary>
public sealed record DataSessionOptions(
    string HostDeviceId,
    string Purpose,
    bool Takeover,
    Action<DataSessionCloseReason, string?> OnClosed,
    Action<JsonObject>? OnControlMessage = null);

public interface IKernelDataSession
{
    string RequestId { get; }
    IReadOnlyList<string> Capabilities { get; }
    SessionKernelBinding Binding { get; }
    JsonObject? Plan { get; }
    bool Open { get; }

    /// <summary>
    /// Preview members have default bodies, so an implementation without preview support can leave
    /// Preview, PreviewLoop and OpenPreviewChannelAsync as they are and yield null.
    /// </summary>
    PreviewAllowance? Preview => null;
    SynchronizationContext? PreviewLoop => null;

    Task StartAsync(int timeoutMs = 45000);
    Task<JsonObject?> RequestAsync(string lane, JsonObject payload, long? sourceEpoch = null, int timeoutMs = 10000);
    Task<IKernelPreviewChannel?> OpenPreviewChannelAsync(IKernelPreviewChannelEvents events)
        => Task.FromResult<IKernelPreviewChannel?>(null);
    void Close(DataSessionCloseReason reason = DataSessionCloseReason.Closed);
}

/// <summary>A desktop kernel's remote-session refusal kind with an optional list of current occupants.</summary>
public sealed partial record KernelRefusal(string Kind, IReadOnlyList<string> Occupants)
{
    /// <summary>
    /// The kind must be one of the listed words, optionally followed by ':' and 1 to 1400 id
    /// characters. The lookahead stops a kind from matching as a prefix of a longer word. If the
    /// suffix runs past 1400 characters, the group is dropped and the kind matches with no
    /// occupants.
    /// </summary>
    [GeneratedRegex(
        @"desktop-kernel-(remote-session-limit|remote-session-takeover|remote-account-takeover|remote-taken-over|takeover-rate-limited|remote-account-limit|terminal-in-use|host-busy)(?::([A-Za-z0-9_-]{1,1400}))?(?![A-Za-z0-9_-])")]
    private static partial Regex Pattern();

    [GeneratedRegex("[\\u0000-\\u001f\\u007f-\\u009f\\u2028\\u2029]")]
    private static partial Regex Controls();

    public static KernelRefusal? From(Exception? error) => From(error?.Message);

    public static KernelRefusal? From(string? text)
    {
        // A null message or text is matched as empty and yields null.
        var match = Pattern().Match(text ?? "");
        if (!match.Success) return null;
        IReadOnlyList<string> occupants = Array.Empty<string>();
        if (match.Groups[2].Success)
        {
            try
            {
                // Converts base64url to standard base64 and pads to a multiple of four; a
                // 6-character value gets (4 - 2) % 4 = 2 '=' characters, and an 8-character one
                // gets none.
                var value = match.Groups[2].Value.Replace('-', '+').Replace('_', '/');
                value += new string('=', (4 - value.Length % 4) % 4);
                // The strict decoder throws on invalid UTF-8, and the catch below then leaves the
                // occupant list empty.
                var raw = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value));
                if (JsonNode.Parse(raw) is JsonArray { Count: <= 4 } array)
                {
                    List<string>? parsed = [];
                    foreach (var node in array)
                    {
                        // A single non-string element or invalid id discards the whole list rather
                        // than keeping the valid entries.
                        if (node is not JsonValue { } scalar || scalar.GetValueKind() != JsonValueKind.String)
                        {
                            parsed = null;
                            break;
                        }
                        var id = scalar.GetValue<string>();
                        // Each id must be 1 to 64 characters, carry no leading or trailing JsTrim
                        // whitespace, and contain no control or line-separator characters.
                        if (id.Length is < 1 or > 64 || id != id.Trim(JsTrim) || Controls().IsMatch(id))
                        {
                            parsed = null;
                            break;
                        }
                        parsed.Add(id);
                    }
                    if (parsed is not null) occupants = parsed;
                }
            }
            catch (Exception)
            {
                occupants = Array.Empty<string>();
            }
        }
        return new(match.Groups[1].Value, occupants);
    }

    /// <summary>
    /// The whitespace set used to reject padded occupant ids.
    /// </summary>
    internal static readonly char[] JsTrim =
    [
        '\t', '\n', '\u000B', '\u000C', '\r', ' ', '\u00A0', '\u1680', '\u2000', '\u2001', '\u2002', '\u2003',
        '\u2004', '\u2005', '\u2006', '\u2007', '\u2008', '\u2009', '\u200A', '\u2028', '\u2029', '\u202F',
        '\u205F', '\u3000', '\uFEFF',
    ];
}
