/*
 * Encrypts and authenticates HTTP-style requests and responses sent over the LAN channel using
 * AES-GCM. DeriveKeys expands a 32-byte session key with HKDF-SHA256 into two keys bound to a
 * grant id: one for client-to-server traffic and one for server-to-client traffic. Each frame is a
 * 9-byte header (a version byte plus a big-endian counter), then the ciphertext, then a 16-byte
 * tag. The plaintext is a length-prefixed JSON header followed by the body. The client session
 * hands out increasing counters under a lock, the server session refuses replayed counters, and
 * each response must carry the counter of its request.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PriroviaProtocol = Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Lan;

public static class LanSecureChannel
{
    public const int SessionChannelProtocolVersion = 2;
    public const string ChannelPath = "/v1/remote/channel";
    public const string GrantHeader = "x-prirovia-lan-grant";
    public const string ContentType = "application/vnd.prirovia.lan-channel.v1";
    public const byte FrameVersion = 1;
    public const int HeaderBytes = 9;
    public const int TagBytes = 16;
    public const int MaxBodyBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The 64 KiB above the body limit leaves room for the frame header, the length prefix, the
    /// JSON inner header (at most 8 KiB) and the tag.
    /// </summary>
    public const int MaxFrameBytes = MaxBodyBytes + 64 * 1024;
    public const int ReplayWindow = 1024;
    /// <summary>
    /// This equals 2^53 − 1, the largest integer a double holds exactly.
    /// </summary>
    public const long MaxCounter = 9007199254740991L;
    private const int MaxInnerHeaderBytes = 8 * 1024;
    private const int SessionKeyBytes = 32;
    private const string Label = "ARC-LAN-CHANNEL-V1";
    private static readonly HashSet<string> Methods = new() { "GET", "POST", "PUT", "DELETE", "HEAD" };
    private static readonly System.Text.RegularExpressions.Regex GrantIdPattern = new(@"\Agrant_[0-9a-f-]{36}\z");
    private static readonly System.Text.RegularExpressions.Regex ContentTypeControl = new(@"[\x00-\x1F\x7F]");
    private static readonly System.Text.RegularExpressions.Regex PathForbidden = new(@"[\x00-\x20\x7F#]");

    public static bool IsGrantId(string? value) => value is not null && GrantIdPattern.IsMatch(value);

    public static LanChannelKeys DeriveKeys(ReadOnlySpan<byte> sessionKey, string grantId)
    {
        // Rejects any key that is not exactly 32 bytes and any grant id that is not "grant_"
        // followed by 36 lowercase hex-or-dash characters.
        if (sessionKey.Length != SessionKeyBytes || !IsGrantId(grantId))
        {
            throw new LanChannelException("lan-channel-frame");
        }

        // The key is copied into an array so HKDF can take it and the copy can be zeroed
        // afterwards.
        var ikm = sessionKey.ToArray();
        // The grant id is the salt and the label, a NUL and the direction form the info, so the
        // c2s and s2c keys differ even though they come from one session key.
        byte[] Derive(string direction) => HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            ikm,
            SessionKeyBytes,
            Encoding.UTF8.GetBytes(grantId),
            Encoding.UTF8.GetBytes(Label + "\0" + direction));
        try
        {
            return new(grantId, Derive("c2s"), Derive("s2c"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ikm);
        }
    }

    private static byte[] FrameHeader(long counter)
    {
        // Counter 0 is never valid, so the first usable counter is 1.
        if (counter is < 1 or > MaxCounter) throw new LanChannelException("lan-channel-counter");
        var header = new byte[HeaderBytes];
        header[0] = FrameVersion;
        // For example, counter 5 gives the header 01 00 00 00 00 00 00 00 05.
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(1), (ulong)counter);
        return header;
    }
    /// <summary>
    /// The 12-byte nonce is four zero bytes followed by the eight counter bytes, so a nonce repeats
    /// under one key only if a counter does. Separate direction keys let a request and its response
    /// share a counter.
    /// </summary>
    private static byte[] Nonce(ReadOnlySpan<byte> header) { var nonce = new byte[12]; header.Slice(1, 8).CopyTo(nonce.AsSpan(4)); return nonce; }
    /// <summary>
    /// The additional data binds the label, direction, grant id and full header, so a frame cannot
    /// be opened as the other direction or under another grant, and any header change fails
    /// authentication.
    /// </summary>
    private static byte[] Aad(string direction, string grantId, ReadOnlySpan<byte> header)
        => [.. Encoding.UTF8.GetBytes(Label + "\0" + direction + "\0" + grantId + "\0"), .. header];

    private static byte[] EncodeInner(JsonObject header, byte[] body)
    {
        if (body.Length > MaxBodyBytes) throw new LanChannelException("lan-channel-frame");
        var headerJson = PriroviaProtocol.JsJson.StringifyUtf8(header);
        // For example, a 30-byte JSON header and a 100-byte body give 4 + 30 + 100 = 134 bytes of
        // plaintext.
        var plaintext = new byte[4 + headerJson.Length + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(plaintext, (uint)headerJson.Length);
        headerJson.CopyTo(plaintext, 4);
        body.CopyTo(plaintext, 4 + headerJson.Length);
        return plaintext;
    }

    private static (JsonObject Header, byte[] Body) DecodeInner(byte[] plaintext)
    {
        if (plaintext.Length < 4) throw new LanChannelException("lan-channel-frame");
        var headerLength = BinaryPrimitives.ReadUInt32BigEndian(plaintext);
        // A length of 2 fits the shortest object "{}". The length must also fit in the bytes after
        // the prefix.
        if (headerLength is < 2 or > MaxInnerHeaderBytes || headerLength > plaintext.Length - 4)
            throw new LanChannelException("lan-channel-frame");
        var headerText = PriroviaProtocol.Utf8.Lenient.GetString(plaintext, 4, (int)headerLength);
        JsonNode? parsed;
        try { parsed = PriroviaProtocol.JsJson.Parse(headerText); }
        catch (Exception ex) when (ex is not LanChannelException) { throw new LanChannelException("lan-channel-frame"); }
        if (parsed is not JsonObject header) throw new LanChannelException("lan-channel-frame");
        // Whatever follows the JSON header is the body, which may be empty.
        var body = plaintext[(4 + (int)headerLength)..];
        if (body.Length > MaxBodyBytes) throw new LanChannelException("lan-channel-frame");
        return (header, body);
    }

    private static bool ValidContentType(JsonNode? value, bool present)
    {
        // An absent key is rejected, while an explicit JSON null means "no content type" and is
        // accepted. Otherwise the value must be a string of at most 200 characters with no control
        // characters.
        if (!present) return false;
        if (value is null) return true;
        var text = PriroviaProtocol.JsJson.Str(value);
        return text is not null && text.Length <= 200 && !ContentTypeControl.IsMatch(text);
    }

    private static bool ValidContentType(string? value) =>
        value is null || (value.Length <= 200 && !ContentTypeControl.IsMatch(value));

    /// <summary>
    /// A valid path is 2–4096 characters and starts with exactly one slash. It may not contain
    /// control characters, spaces, DEL or '#'.
    /// </summary>
    private static bool ValidInnerPath(string? value) => value is { Length: >= 2 and <= 4096 }
        && value.StartsWith('/') && !value.StartsWith("//", StringComparison.Ordinal)
        && !PathForbidden.IsMatch(value);

    private static byte[] Seal(byte[] key, string direction, string grantId, long counter, byte[] plaintext)
    {
        var header = FrameHeader(counter);
        var frame = new byte[HeaderBytes + plaintext.Length + TagBytes];
        header.CopyTo(frame, 0);
        // The ciphertext is written right after the header and the tag at the very end, giving
        // header‖ciphertext‖tag, which Open slices back apart.
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(Nonce(header), plaintext,
            frame.AsSpan(HeaderBytes, plaintext.Length),
            frame.AsSpan(HeaderBytes + plaintext.Length),
            Aad(direction, grantId, header));
        return frame;
    }

    private static (long Counter, byte[] Plaintext) Open(byte[] key, string direction, string grantId, ReadOnlySpan<byte> frame)
    {
        // The minimum length check keeps the ciphertext slice from going negative, since an empty
        // plaintext still yields 25 bytes.
        if (frame.Length < HeaderBytes + TagBytes || frame.Length > MaxFrameBytes || frame[0] != FrameVersion)
            throw new LanChannelException("lan-channel-frame");
        var counter = BinaryPrimitives.ReadUInt64BigEndian(frame[1..]);
        // The counter range is checked before decryption, so out-of-range frames fail without any
        // AES work.
        if (counter is < 1 or > MaxCounter)
            throw new LanChannelException("lan-channel-counter");
        var header = frame[..HeaderBytes];
        var ciphertext = frame[HeaderBytes..^TagBytes];
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            // A wrong key, direction or grant, or an altered header or body, all fail the tag
            // check and surface as lan-channel-auth.
            aes.Decrypt(Nonce(header), ciphertext, frame[^TagBytes..], plaintext, Aad(direction, grantId, header));
        }
        catch (CryptographicException) { throw new LanChannelException("lan-channel-auth"); }
        return ((long)counter, plaintext);
    }

    public static byte[] SealRequest(LanChannelKeys keys, long counter, LanChannelInnerRequest request)
    {
        // The method is upper-cased before the check, so "get" is sent as "GET". OpenRequest does
        // not upper-case, so received methods must already be uppercase.
        var method = request.Method.ToUpperInvariant();
        if (!Methods.Contains(method) || !ValidInnerPath(request.Path) || !ValidContentType(request.ContentType))
            throw new LanChannelException("lan-channel-frame");
        var header = new JsonObject { ["method"] = method, ["path"] = request.Path, ["contentType"] = request.ContentType };
        return Seal(keys.ClientToServerKey, "req", keys.GrantId, counter, EncodeInner(header, request.Body));
    }
    public static (long Counter, LanChannelInnerRequest Request) OpenRequest(LanChannelKeys keys, ReadOnlySpan<byte> frame)
    {
        var (counter, plaintext) = Open(keys.ClientToServerKey, "req", keys.GrantId, frame);
        var (header, body) = DecodeInner(plaintext);
        var method = PriroviaProtocol.JsJson.Str(header["method"]);
        var path = PriroviaProtocol.JsJson.Str(header["path"]);
        // The contentType key must be present even when it is null, because ValidContentType
        // returns false for a missing key.
        if (!PriroviaProtocol.JsJson.HasExactKeys(header, ["method", "path", "contentType"])
            || method is null || !Methods.Contains(method) || !ValidInnerPath(path)
            || !ValidContentType(header["contentType"], header.ContainsKey("contentType")))
            throw new LanChannelException("lan-channel-frame");
        // The path is non-null here because ValidInnerPath rejects null.
        return (counter, new(method, path!, PriroviaProtocol.JsJson.Str(header["contentType"]), body));
    }
    public static byte[] SealResponse(LanChannelKeys keys, long counter, LanChannelInnerResponse response)
    {
        if (response.Status is < 100 or > 599 || !ValidContentType(response.ContentType))
            throw new LanChannelException("lan-channel-frame");
        var header = new JsonObject { ["status"] = response.Status, ["contentType"] = response.ContentType };
        return Seal(keys.ServerToClientKey, "res", keys.GrantId, counter, EncodeInner(header, response.Body));
    }
    public static LanChannelInnerResponse OpenResponse(LanChannelKeys keys, long expectedCounter, ReadOnlySpan<byte> frame)
    {
        var (counter, plaintext) = Open(keys.ServerToClientKey, "res", keys.GrantId, frame);
        // The response must carry the exact counter the caller sealed its request with, which ties
        // each response to its request.
        if (counter != expectedCounter) throw new LanChannelException("lan-channel-counter");
        var (header, body) = DecodeInner(plaintext);
        var status = PriroviaProtocol.JsJson.Num(header["status"]);
        if (!PriroviaProtocol.JsJson.HasExactKeys(header, ["status", "contentType"])
            || status is not { } s || !PriroviaProtocol.JsJson.IsInteger(s) || s is < 100 or > 599
            || !ValidContentType(header["contentType"], header.ContainsKey("contentType")))
            throw new LanChannelException("lan-channel-frame");
        return new((int)status.Value, PriroviaProtocol.JsJson.Str(header["contentType"]), body);
    }
}

/// <summary>
/// Accepts each counter at most once and rejects counters that have fallen size or more behind the
/// highest seen. For example, with size 1024 and highest 2000, counter 976 is rejected while 977 is
/// accepted once.
/// </summary>
public sealed class LanChannelReplayWindow
{
    private readonly int size;
    private long highest;
    private readonly HashSet<long> seen;
    public LanChannelReplayWindow(int size = LanSecureChannel.ReplayWindow) { this.size = size; seen = []; }
    public bool Accept(long counter)
    {
        if (counter is < 1 or > LanSecureChannel.MaxCounter) return false;
        if (counter <= highest - size || seen.Contains(counter)) return false;
        seen.Add(counter);
        if (counter > highest)
        {
            highest = counter;
            var floor = highest - size;
            // Pruning runs only once the set grows past size, and it drops counters that the floor
            // check already rejects.
            if (seen.Count > size) seen.RemoveWhere(x => x <= floor);
        }
        return true;
    }
}

/// <summary>
/// Pairs the channel keys with a replay window, so each authenticated request counter is accepted
/// once.
/// </summary>
public sealed class LanChannelServerSession
{
    private readonly LanChannelKeys keys;
    private readonly LanChannelReplayWindow window = new();
    public LanChannelServerSession(LanChannelKeys keys) { this.keys = keys; }
    public string GrantId => keys.GrantId;
    public override string ToString() => "LanChannelServerSession(" + keys.GrantId + ")";
    public (long Counter, LanChannelInnerRequest Request) OpenRequest(ReadOnlySpan<byte> frame)
    {
        var opened = LanSecureChannel.OpenRequest(keys, frame);
        // The replay check runs after authentication, so forged frames never record counters in
        // the window.
        if (!window.Accept(opened.Counter)) throw new LanChannelException("lan-channel-replay");
        return opened;
    }
    /// <summary>
    /// The caller passes the counter of the request being answered, which the client then checks in
    /// OpenResponse.
    /// </summary>
    public byte[] SealResponse(long counter, LanChannelInnerResponse response) => LanSecureChannel.SealResponse(keys, counter, response);
}

public sealed class LanChannelClientSession
{
    private readonly LanChannelKeys keys;
    private long counter;
    private readonly System.Threading.Lock gate = new();
    public LanChannelClientSession(LanChannelKeys keys) { this.keys = keys; }
    public string GrantId => keys.GrantId;
    public override string ToString() => "LanChannelClientSession(" + keys.GrantId + ")";
    /// <summary>
    /// The increment happens under the lock so concurrent callers get distinct counters, starting
    /// at 1. Encryption runs outside the lock.
    /// </summary>
    public (long Counter, byte[] Frame) SealRequest(LanChannelInnerRequest request)
    {
        long next;
        lock (gate)
        {
            // Once MaxCounter is reached, the session refuses all further requests.
            if (counter >= LanSecureChannel.MaxCounter) throw new LanChannelException("lan-channel-counter");
            counter += 1;
            next = counter;
        }
        return (next, LanSecureChannel.SealRequest(keys, next, request));
    }
    /// <summary>
    /// The counter argument must be the one SealRequest returned for the matching request.
    /// </summary>
    public LanChannelInnerResponse OpenResponse(long counter, ReadOnlySpan<byte> frame) => LanSecureChannel.OpenResponse(keys, counter, frame);
}
