/*
 * Picks the local IPv4 addresses that LAN discovery should send from, and builds the signed
 * announcement it sends. Address text is split into octets parsed by JsNumber, which follows
 * JavaScript Number() string conversion, so hex, octal and binary segments also count when ranges
 * are classified. SelectIpv4Addresses walks interfaces from CurrentInterfaces or a supplied list,
 * in JavaScript object key order via Values. It keeps private addresses if any exist, else
 * link-local ones, else all external IPv4 addresses, and SelectSocketTargets sorts that list for
 * the broadcaster. CreateAnnouncement builds a payload, has a caller-supplied signer sign its
 * canonical JSON, and wraps both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Lan;

public static partial class LanDiscovery
{
    public const int BroadcastIntervalMs = 2000;
    public const int MaxPacketBytes = 16 * 1024;
    /// <summary>
    /// CreateAnnouncement sets expiresAt this far past issuedAt, so at the 2000 ms interval a
    /// listener gets three to four broadcasts within one announcement's lifetime.
    /// </summary>
    public const int AnnouncementTtlMs = 7000;
    public const string MulticastAddress = "239.255.43.126";
    public const int MulticastPort = 43126;
    public const int ProtocolVersion = 1;
    public const int RemoteControlProtocolVersion = 5;

    private static readonly char[] JsWhiteSpace = new[]
    {
        (char)0x20, (char)0x09, (char)0x0A, (char)0x0B, (char)0x0C, (char)0x0D,
        (char)0xA0, (char)0x1680, (char)0x2000, (char)0x2001, (char)0x2002,
        (char)0x2003, (char)0x2004, (char)0x2005, (char)0x2006, (char)0x2007,
        (char)0x2008, (char)0x2009, (char)0x200A, (char)0x2028, (char)0x2029,
        (char)0x202F, (char)0x205F, (char)0x3000, (char)0xFEFF
    };

    internal static double JsNumber(string text)
    {
        // Text that is empty after trimming converts to 0, not NaN.
        var s = text.Trim(JsWhiteSpace);
        if (s.Length == 0)
            return 0;

        // A prefix is taken only when at least one character follows it. "0x" alone falls through
        // to the decimal check and gives NaN, as does a signed prefix such as "-0x1".
        if (s.Length > 2 && s[0] == '0' && s[1] is 'b' or 'B' or 'o' or 'O' or 'x' or 'X')
        {
            var radix = s[1] is 'x' or 'X' ? 16 : s[1] is 'o' or 'O' ? 8 : 2;
            var value = 0d;
            foreach (var digit in s[2..])
            {
                // Characters that are not letters or digits map to 99 so they always fail the
                // radix check. For "0x1F" the value is 1*16+15 = 31, and for "0b12" the digit 2 >=
                // 2 gives NaN.
                var digitValue = char.IsAsciiDigit(digit) ? digit - '0'
                    : char.IsAsciiLetterLower(digit) ? digit - 'a' + 10
                    : char.IsAsciiLetterUpper(digit) ? digit - 'A' + 10
                    : 99;
                if (digitValue >= radix) return double.NaN;
                value = value * radix + digitValue;
            }
            return value;
        }

        if (s is "Infinity" or "+Infinity") return double.PositiveInfinity;
        if (s == "-Infinity") return double.NegativeInfinity;
        // The pattern accepts "5.", ".5" and "1e3" but rejects ".", "1e" and embedded spaces.
        if (!DecimalLiteral().IsMatch(s))
            return double.NaN;
        return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"^[+-]?(?:[0-9]+\.?[0-9]*|\.[0-9]+)(?:[eE][+-]?[0-9]+)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalLiteral();

    /// <summary>
    /// No validation happens here; each piece goes through JsNumber. "0xA.0.0.1" yields [10,0,0,1],
    /// while a non-numeric piece yields NaN, which IsOctet rejects.
    /// </summary>
    internal static double[] Octets(string address) =>
        address.Split('.').Select(JsNumber).ToArray();

    internal static bool IsOctet(double octet) => JsJson.IsInteger(octet) && octet is >= 0 and <= 255;

    public static bool IsPrivateLanIpv4(string address)
    {
        var octets = Octets(address);
        if (octets.Length != 4 || octets.Any(octet => !IsOctet(octet)))
            return false;
        return octets[0] == 10
               || (octets[0] == 172 && octets[1] is >= 16 and <= 31)
               || (octets[0] == 192 && octets[1] == 168);
    }

    public static bool IsLinkLocalIpv4(string address)
    {
        var octets = Octets(address);
        return octets.Length == 4 && octets.All(IsOctet) && octets[0] == 169 && octets[1] == 254;
    }

    /// <summary>
    /// Matches keys that JavaScript treats as array indices. "0" and "4294967294" pass, "007" and
    /// "4294967295" fail. The 10-digit limit is checked first, so ulong.Parse cannot overflow.
    /// </summary>
    internal static bool IsCanonicalIndex(string key) =>
        key.Length is > 0 and <= 10 && key.All(char.IsAsciiDigit)
        && (key == "0" || key[0] != '0')
        && ulong.Parse(key, CultureInfo.InvariantCulture) < 4294967295UL;

    /// <summary>
    /// Yields the interface lists in the order a JavaScript object enumerates its keys. Index-like
    /// keys come first in numeric order, then other keys in first-seen order. For keys
    /// "eth0","10","2" the order is "2","10","eth0".
    /// </summary>
    private static IEnumerable<IReadOnlyList<LanInterfaceAddress>> Values(
        IEnumerable<KeyValuePair<string, IReadOnlyList<LanInterfaceAddress>>> interfaces)
    {
        var keys = new List<string>();
        var map = new Dictionary<string, IReadOnlyList<LanInterfaceAddress>>(StringComparer.Ordinal);
        foreach (var (key, entries) in interfaces)
        {
            // A repeated key keeps its first position but takes the last list given for it.
            if (!map.ContainsKey(key)) keys.Add(key);
            map[key] = entries;
        }

        var indexKeys = keys
            .Where(IsCanonicalIndex)
            .OrderBy(key => ulong.Parse(key, CultureInfo.InvariantCulture));
        var namedKeys = keys
            .Where(key => !IsCanonicalIndex(key));

        return indexKeys.Concat(namedKeys).Select(key => map[key]);
    }

    public static string[] SelectIpv4Addresses(
        IEnumerable<KeyValuePair<string, IReadOnlyList<LanInterfaceAddress>>>? interfaces = null)
    {
        var sourceInterfaces = interfaces ?? CurrentInterfaces();
        // Null lists are skipped. Family may be the string "IPv4" or the number 4. Duplicate
        // addresses across interfaces collapse, keeping the first occurrence.
        var preferredAddresses = Values(sourceInterfaces)
            .SelectMany(entries => entries ?? Array.Empty<LanInterfaceAddress>())
            .Where(entry => !entry.Internal
                            && (entry.Family is "IPv4" || entry.Family is int family && family == 4))
            .Select(entry => entry.Address)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var privateAddresses = preferredAddresses.Where(IsPrivateLanIpv4).ToArray();
        if (privateAddresses.Length > 0) return privateAddresses;

        var linkLocalAddresses = preferredAddresses.Where(IsLinkLocalIpv4).ToArray();
        return linkLocalAddresses.Length > 0 ? linkLocalAddresses : preferredAddresses;
    }

    public static string[] SelectSocketTargets(
        IEnumerable<KeyValuePair<string, IReadOnlyList<LanInterfaceAddress>>>? interfaces = null)
    {
        var addresses = SelectIpv4Addresses(interfaces);
        Array.Sort(addresses, string.CompareOrdinal);
        // With no usable address, a single null target is returned; the broadcaster opens a socket
        // without a chosen multicast interface for it.
        return addresses.Length == 0 ? new string?[] { null } : addresses.ToArray();
    }

    public static IReadOnlyList<KeyValuePair<string, IReadOnlyList<LanInterfaceAddress>>> CurrentInterfaces()
    {
        var result = new List<KeyValuePair<string, IReadOnlyList<LanInterfaceAddress>>>();
        foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (networkInterface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            // Loopback adapters are marked Internal so SelectIpv4Addresses drops their addresses.
            var internalAdapter =
                networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback;
            IReadOnlyList<LanInterfaceAddress> addresses;
            try
            {
                addresses = networkInterface.GetIPProperties().UnicastAddresses
                    .Where(unicast => unicast.Address.AddressFamily is
                        System.Net.Sockets.AddressFamily.InterNetwork or
                        System.Net.Sockets.AddressFamily.InterNetworkV6)
                    .Select(unicast => new LanInterfaceAddress(
                        unicast.Address.ToString(),
                        unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            ? "IPv4"
                            : "IPv6",
                        internalAdapter))
                    .ToArray();
            }
            catch (System.Net.NetworkInformation.NetworkInformationException)
            {
                // An adapter whose IP properties cannot be read is left out rather than failing
                // the whole scan.
                continue;
            }
            // Adapters are keyed by Name; if two share a name, Values keeps the later list.
            result.Add(new KeyValuePair<string, IReadOnlyList<LanInterfaceAddress>>(
                networkInterface.Name, addresses));
        }
        return result;
    }

    /// <summary>
    /// This exact string is what the signer signs, so any change to payload fields or to the
    /// canonical form changes the signed bytes.
    /// </summary>
    public static string SerializePayloadForSignature(JsonNode payload) => JsJson.Canonical(payload);

    /// <summary>
    /// Accepts at least 80 standard base64 characters plus up to two '=' padding characters, with
    /// nothing after.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9+/]{80,}={0,2}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SignaturePattern();

    public static JsonObject CreateAnnouncement(LanDiscoveryAnnouncementOptions options)
    {
        // NowMs fixes the clock. With NowMs = 1000, issuedAt is 1000 ms and expiresAt is 8000 ms
        // past the epoch.
        var issuedAtMs = options.NowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Identity and capabilities are deep-cloned because a JsonNode can have only one parent.
        // Cloning also keeps later edits to options out of the payload.
        var payload = new JsonObject
        {
            ["protocolVersion"] = ProtocolVersion,
            ["service"] = "arc-remote-host",
            ["identity"] = options.Identity.DeepClone(),
            ["remoteControl"] = new JsonObject
            {
                ["protocolVersion"] = RemoteControlProtocolVersion,
                ["transport"] = "webrtc",
                ["capabilities"] = options.Capabilities.DeepClone()
            },
            ["connection"] = new JsonObject
            {
                ["mode"] = options.ConnectionMode ?? "discovery-only",
                ["remotePort"] = options.RemotePort,
                ["workspacePort"] = options.WorkspacePort,
                ["pairingPort"] = options.PairingPort
            },
            ["pairing"] = new JsonObject
            {
                ["available"] = options.PairingAvailable ?? false,
                ["requiresLocalConfirmation"] = true,
                ["unattendedAccess"] = false
            },
            ["nonce"] = options.Nonce ?? NodeBase64.RandomUrl(16),
            ["issuedAt"] = JsDate.ToIsoString(issuedAtMs),
            ["expiresAt"] = JsDate.ToIsoString(issuedAtMs + AnnouncementTtlMs)
        };
        var signed = options.SignPayload(SerializePayloadForSignature(payload));
        // Anything that does not match the pattern, including null, throws instead of producing an
        // unsigned announcement.
        if (signed is null || !SignaturePattern().IsMatch(signed))
            throw new InvalidOperationException("LAN discovery signer returned an invalid signature.");
        return new JsonObject
        {
            ["payload"] = payload,
            ["signatureAlgorithm"] = "ed25519",
            ["signatureBase64"] = signed
        };
    }

    /// <summary>
    /// Cuts text to at most length characters; callers use 300 to cap error messages in status.
    /// </summary>
    internal static string Slice(string message, int length) =>
        message.Length > length ? message[..length] : message;
}
