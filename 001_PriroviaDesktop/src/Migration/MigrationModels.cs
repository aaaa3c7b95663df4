/*
 * Reads an Electron app's LevelDB local storage for one origin into a sorted string map, turns
 * that map into typed preferences, and holds BigInteger versions of Ed25519 and X25519 public-key
 * derivation. ReadUserDataRoot finds the database under a user-data root and passes a snapshot to
 * ReadOrigin. ReadOrigin strips the origin prefix from each key and decodes keys and values
 * through Decode. PriroviaLocalStoragePreferences.From then picks known keys out of that map; a
 * missing database yields null and all defaults. The two curve routines share Mod, Inverse and the
 * prime P, and they zero their clamped scalar buffers before returning.
 */
namespace Prirovia.Desktop.Migration;

internal static class Curve25519
{
    /// <summary>
    /// P is 2^255 - 19, the prime modulus, and Mod brings all curve arithmetic into the range [0,
    /// P).
    /// </summary>
    private static readonly System.Numerics.BigInteger P =
        System.Numerics.BigInteger.Pow(2, 255) - 19;
    /// <summary>
    /// D is the constant multiplied into the T cross term in Add, and Bx and By form the point that
    /// Ed25519PublicKey adds for each set scalar bit.
    /// </summary>
    private static readonly System.Numerics.BigInteger D =
        System.Numerics.BigInteger.Parse(
            "37095705934669439343138083508754565189542113879843219016388785533085940283555",
            System.Globalization.CultureInfo.InvariantCulture);
    private static readonly System.Numerics.BigInteger Bx =
        System.Numerics.BigInteger.Parse(
            "15112221349535400772501151409588531511454012693041857206046113283949847762202",
            System.Globalization.CultureInfo.InvariantCulture);
    private static readonly System.Numerics.BigInteger By =
        System.Numerics.BigInteger.Parse(
            "46316835694926478169428394003475163141307993866256225615783033603165251855960",
            System.Globalization.CultureInfo.InvariantCulture);

    public static readonly byte[] Ed25519SpkiPrefix =
        Convert.FromHexString("302a300506032b6570032100");
    public static readonly byte[] Ed25519Pkcs8Prefix =
        Convert.FromHexString("302e020100300506032b657004220420");
    public static readonly byte[] X25519SpkiPrefix =
        Convert.FromHexString("302a300506032b656e032100");
    public static readonly byte[] X25519Pkcs8Prefix =
        Convert.FromHexString("302e020100300506032b656e04220420");

    /// <summary>
    /// C# % keeps the dividend's sign, so a negative remainder is shifted up by P; for example,
    /// Mod(-3) gives -3 + P = P - 3.
    /// </summary>
    private static System.Numerics.BigInteger Mod(
        System.Numerics.BigInteger value)
    {
        var result = value % P;
        return result.Sign < 0 ? result + P : result;
    }

    /// <summary>
    /// Raises the value to the power P - 2 mod P, which gives the inverse because P is prime; an
    /// input of zero yields zero rather than throwing.
    /// </summary>
    private static System.Numerics.BigInteger Inverse(
        System.Numerics.BigInteger value) =>
            System.Numerics.BigInteger.ModPow(
                Mod(value), P - 2, P);

    private static System.Numerics.BigInteger FromLittleEndian(
        ReadOnlySpan<byte> bytes) =>
            new(bytes, isUnsigned: true, isBigEndian: false);

    /// <summary>
    /// This throws only for values wider than 32 bytes, and callers pass Mod results below P &lt;
    /// 2^255, which always fit; unused high bytes stay zero.
    /// </summary>
    private static byte[] ToLittleEndian32(
        System.Numerics.BigInteger value)
    {
        var result = new byte[32];
        if (!value.TryWriteBytes(result, out _, isUnsigned: true, isBigEndian: false))
            throw new System.Security.Cryptography.CryptographicException(
                "curve25519-encoding");
        return result;
    }

    /// <summary>RFC 8032 Ed25519 key derivation for a raw 32-byte seed.</summary>
    public static byte[] Ed25519PublicKey(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != 32)
            throw new System.Security.Cryptography.CryptographicException(
                "ed25519-seed-length");
        // Only the first 32 bytes of the SHA-512 digest become the scalar, and the finally block
        // zeroes the digest even if encoding throws.
        var digest = System.Security.Cryptography.SHA512.HashData(seed);
        try
        {
            // Clamping clears the low three bits and bit 255 and sets bit 254, so a first byte of
            // 0xFF becomes 0xF8 and a last byte of 0x00 becomes 0x40; bit 254 is then the top set
            // bit, which the loop starts from.
            digest[0] &= 248;
            digest[31] &= 127;
            digest[31] |= 64;
            var scalar = FromLittleEndian(digest.AsSpan(0, 32));
            // Extended coordinates (X, Y, Z, T) start at the neutral element (0, 1, 1, 0), and the
            // addend's T is Bx*By because its Z is 1.
            var point = (X: (System.Numerics.BigInteger)0,
                Y: (System.Numerics.BigInteger)1,
                Z: (System.Numerics.BigInteger)1,
                T: (System.Numerics.BigInteger)0);
            var addend = (X: Bx, Y: By, Z: System.Numerics.BigInteger.One,
                T: Mod(Bx * By));
            // Left-to-right double-and-add: each bit doubles the accumulator through the same Add
            // formula, then adds the base point when that bit is set.
            for (var bit = 254; bit >= 0; bit--)
            {
                point = Add(point, point);
                if (!((scalar >> bit) & 1).IsZero) point = Add(point, addend);
            }
            // Converts back to affine x = X/Z and y = Y/Z; the output is y in little-endian order
            // with bit 255, free because y < 2^255, set when x is odd.
            var inverse = Inverse(point.Z);
            var x = Mod(point.X * inverse);
            var encoded = ToLittleEndian32(Mod(point.Y * inverse));
            if (!x.IsEven) encoded[31] |= 0x80;
            return encoded;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(digest);
        }
    }

    /// <summary>
    /// Adds two extended-coordinate points with one formula, so Add also doubles when p and q are
    /// the same point; the intermediates e, f, g and hh may be negative or at least P until the
    /// final Mod.
    /// </summary>
    private static (System.Numerics.BigInteger X,
        System.Numerics.BigInteger Y,
        System.Numerics.BigInteger Z,
        System.Numerics.BigInteger T) Add(
        (System.Numerics.BigInteger X,
            System.Numerics.BigInteger Y,
            System.Numerics.BigInteger Z,
            System.Numerics.BigInteger T) p,
        (System.Numerics.BigInteger X,
            System.Numerics.BigInteger Y,
            System.Numerics.BigInteger Z,
            System.Numerics.BigInteger T) q)
    {
        var a = Mod((p.Y - p.X) * (q.Y - q.X));
        var b = Mod((p.Y + p.X) * (q.Y + q.X));
        var c = Mod(p.T * 2 * D * q.T);
        var h = Mod(p.Z * 2 * q.Z);
        var e = b - a;
        var f = h - c;
        var g = h + c;
        var hh = b + a;
        return (Mod(e * f), Mod(g * hh), Mod(f * g), Mod(e * hh));
    }

    /// <summary>RFC 7748 X25519 public-key computation.</summary>
    public static byte[] X25519PublicKey(ReadOnlySpan<byte> privateScalar)
    {
        if (privateScalar.Length != 32)
            throw new System.Security.Cryptography.CryptographicException(
                "x25519-scalar-length");
        // Clamping works on a copy so the caller's span stays unchanged, and the finally block
        // zeroes the copy.
        var scalar = privateScalar.ToArray();
        try
        {
            scalar[0] &= 248;
            scalar[31] &= 127;
            scalar[31] |= 64;
            var k = FromLittleEndian(scalar);
            // Montgomery ladder state: x1 is the base u-coordinate 9, (x2, z2) starts at the point
            // at infinity and (x3, z3) at the base, both in projective form.
            var x1 = (System.Numerics.BigInteger)9;
            var x2 = (System.Numerics.BigInteger)1;
            var z2 = (System.Numerics.BigInteger)0;
            var x3 = (System.Numerics.BigInteger)9;
            var z3 = (System.Numerics.BigInteger)1;
            var swap = 0;
            for (var t = 254; t >= 0; t--)
            {
                // swap holds the previous bit, so the XOR swaps the pairs only when consecutive
                // bits differ; with the clamped bit 254 = 1 the first step swaps, and a following
                // 1 bit gives 1 ^ 1 = 0, so no swap.
                var bit = int.CreateChecked(((k >> t) & 1));
                swap ^= bit;
                if (swap == 1)
                {
                    (x2, x3) = (x3, x2);
                    (z2, z3) = (z3, z2);
                }
                swap = bit;
                // One ladder step: (x3, z3) becomes the differential sum of the two points using
                // x1, and (x2, z2) becomes the doubled point.
                var a = Mod(x2 + z2);
                var aa = Mod(a * a);
                var b = Mod(x2 - z2);
                var bb = Mod(b * b);
                var e = Mod(aa - bb);
                var c = Mod(x3 + z3);
                var d = Mod(Mod(x3 - z3) * a);
                var da = Mod(c * b);
                x3 = Mod((d + da) * (d + da));
                z3 = Mod(x1 * Mod((d - da) * (d - da)));
                x2 = Mod(aa * bb);
                z2 = Mod(e * (aa + 121665 * e));
            }
            // Undoes the last pending swap so (x2, z2) holds the multiple; if z2 is zero the
            // result is zero because Inverse(0) returns 0.
            if (swap == 1)
            {
                (x2, x3) = (x3, x2);
                (z2, z3) = (z3, z2);
            }
            return ToLittleEndian32(Mod(x2 * Inverse(z2)));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(scalar);
        }
    }
}

/// <summary>
/// Reads the values of one origin from an Electron app's LevelDB local-storage database.
/// </summary>
public static class ElectronLocalStorage
{
    public const string PackagedOrigin = "file://";

    public static readonly string RelativeDirectory =
        Path.Combine("Local Storage", "leveldb");

    public static IReadOnlyDictionary<string, string>? ReadUserDataRoot(
        string userDataRoot,
        string origin = PackagedOrigin)
    {
        // A missing directory gives null instead of an exception, and From treats null as having
        // no stored values.
        var databaseRoot = Path.Combine(userDataRoot, RelativeDirectory);
        return Directory.Exists(databaseRoot)
            ? ReadOrigin(LevelDbSnapshot.Open(databaseRoot), origin)
            : null;
    }

    public static IReadOnlyDictionary<string, string> ReadOrigin(
        LevelDbSnapshot database, string origin)
    {
        if (origin.Length == 0 || origin.Any(ch => ch > 0x7F || ch == '\0'))
            throw new ArgumentException("origin must be ASCII", nameof(origin));
        var prefix = System.Text.Encoding.ASCII.GetBytes("_" + origin + "\0");
        // An ordinal sorted map gives an order that does not depend on culture.
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Each key is sliced at prefix.Length, which relies on WithPrefix returning only keys that
        // begin with prefix.
        foreach (var (storedKey, storedValue) in database.WithPrefix(prefix))
        {
            var key = Decode(storedKey.AsSpan(prefix.Length));
            var value = Decode(storedValue);
            // Two stored keys can decode to one string, such as "a" stored as Latin-1 [1, 0x61]
            // and as UTF-16 [0, 0x61, 0x00]; the read then fails rather than keep either value.
            if (!values.TryAdd(key, value))
                throw new MigrationDataException(
                    "local-storage-duplicate-key");
        }
        return values;
    }

    /// <summary>
    /// The first byte tags the encoding, with 0 for UTF-16 little-endian and 1 for Latin-1; [1,
    /// 0x61, 0x62] decodes to "ab", a lone tag byte gives "", and zero bytes throw.
    /// </summary>
    internal static string Decode(ReadOnlySpan<byte> encoded)
    {
        if (encoded.IsEmpty)
            throw new MigrationDataException("local-storage-string-empty");
        var payload = encoded[1..];
        return encoded[0] switch
        {
            0 => payload.Length % 2 == 0
                ? System.Text.Encoding.Unicode.GetString(payload)
                : throw new MigrationDataException(
                    "local-storage-string-format"),
            1 => System.Text.Encoding.Latin1.GetString(payload),
            _ => throw new MigrationDataException(
                "local-storage-string-format")
        };
    }
}

public static class PriroviaLocalStorageKeys
{
    public const string QuickReplies = "prirovia.controller.quickReplies.v2";
    public const string LegacyCustomQuickReplies = "prirovia.controller.customQuickReplies.v1";
    public const string ReleaseUpdateOptionalDismissed = "prirovia.release-update.optional-dismissed.v1";
    public const string RemoteSound = "prirovia.controller.remoteSound.v1";
    public const string NetworkStatus = "prirovia.controller.networkStatus.v1";
    public const string LagHint = "prirovia.controller.lagHint.v1";
    public const string TerminalCommands = "prirovia.terminal.commands.v1";
    /// <summary>
    /// Controller lists 7 keys, and ReleaseUpdateOptionalDismissed also appears in Host.
    /// </summary>
    public static readonly IReadOnlyList<string> Controller =
    [
        QuickReplies, LegacyCustomQuickReplies, ReleaseUpdateOptionalDismissed,
        RemoteSound, NetworkStatus, LagHint, TerminalCommands
    ];
    public const string LocalCursor = "prirovia.controller.localCursor.v1";
    public const string DisplayLanguage = "prirovia.display-language.v1";
    public const string RemoteAfterRestartNoticeDismissed =
        "prirovia.controller.remoteAfterRestartNoticeDismissed.v1";
    public const string PrivacyScreen = "prirovia.controller.privacyScreen.v1";
    public const string PerfHint = "prirovia.controller.perfHint.v1";
    public const string PortMapping = "prirovia.controller.portMapping.v1";
    public const string PhoneAppCardDismissed =
        "prirovia.controller.phoneAppCardDismissed.v1";
    public const string CloseToTrayTipShown =
        "prirovia.controller.closeToTrayTipShown.v1";
    public static readonly IReadOnlyList<string> NativeController =
    [
        LocalCursor, DisplayLanguage, RemoteAfterRestartNoticeDismissed,
        PrivacyScreen, PerfHint, PhoneAppCardDismissed,
        CloseToTrayTipShown, PortMapping
    ];
    /// <summary>
    /// Controller's 7 keys come first, then NativeController's 8, for 15 in all.
    /// </summary>
    public static readonly IReadOnlyList<string> ControllerStore =
        [.. Controller, .. NativeController];
    public static readonly IReadOnlyList<string> Host =
    [
        ReleaseUpdateOptionalDismissed
    ];
}

public sealed record PriroviaLocalStoragePreferences(
    bool RemoteSoundEnabled,
    bool NetworkStatusEnabled,
    bool LagHintEnabled,
    string? QuickRepliesJson,
    string? LegacyCustomQuickRepliesJson,
    string? ReleaseUpdateOptionalDismissedJson,
    string? TerminalCommandsJson)
{
    /// <summary>
    /// Missing keys read as null, so RemoteSound and LagHint stay enabled unless they are exactly
    /// "off", and NetworkStatus is enabled only when it is exactly "on"; comparisons are
    /// case-sensitive, so "OFF" still counts as enabled, and a null map gives true, false, true and
    /// all JSON fields null.
    /// </summary>
    public static PriroviaLocalStoragePreferences From(
        IReadOnlyDictionary<string, string>? values)
    {
        string? Get(string key) =>
            values is not null && values.TryGetValue(key, out var value) ? value : null;
        return new(
            RemoteSoundEnabled: Get(PriroviaLocalStorageKeys.RemoteSound) != "off",
            NetworkStatusEnabled: Get(PriroviaLocalStorageKeys.NetworkStatus) == "on",
            LagHintEnabled: Get(PriroviaLocalStorageKeys.LagHint) != "off",
            QuickRepliesJson: Get(PriroviaLocalStorageKeys.QuickReplies),
            LegacyCustomQuickRepliesJson: Get(PriroviaLocalStorageKeys.LegacyCustomQuickReplies),
            ReleaseUpdateOptionalDismissedJson: Get(PriroviaLocalStorageKeys.ReleaseUpdateOptionalDismissed),
            TerminalCommandsJson: Get(PriroviaLocalStorageKeys.TerminalCommands));
    }
}

/// <summary>
/// Carries one migrated item's name and relative path with its status and detail text.
/// </summary>
public sealed record MigrationItemReport(
    string Item,
    string RelativePath,
    MigrationItemStatus Status,
    string Detail);
