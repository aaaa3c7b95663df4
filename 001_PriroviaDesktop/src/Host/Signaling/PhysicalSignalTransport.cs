/*
 * Validates dotted-quad IPv4 text and defines the exception, readiness record, connection wrapper
 * and options used when opening a signaling connection over a physical interface.
 * PhysicalSignalAddress parses strict four-octet strings and tests them against a table of
 * non-global ranges, with a looser check for local source addresses. PhysicalSignalConnection
 * holds a stream with its readiness details and timings, and hands liveness and closing to
 * supplied callbacks.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Host.Signaling;

public static class PhysicalSignalAddress
{
    /// <summary>
    /// Each entry is a base address and prefix length; an address inside any of them is not treated
    /// as global unicast.
    /// </summary>
    static readonly (uint Base, int Bits)[] NonGlobal =
    [
        (Pack(0, 0, 0, 0), 8), (Pack(10, 0, 0, 0), 8), (Pack(100, 64, 0, 0), 10), (Pack(127, 0, 0, 0), 8),
        (Pack(169, 254, 0, 0), 16), (Pack(172, 16, 0, 0), 12), (Pack(192, 0, 0, 0), 24), (Pack(192, 0, 2, 0), 24),
        (Pack(192, 88, 99, 0), 24), (Pack(192, 168, 0, 0), 16), (Pack(198, 18, 0, 0), 15), (Pack(198, 51, 100, 0), 24),
        (Pack(203, 0, 113, 0), 24), (Pack(224, 0, 0, 0), 4), (Pack(240, 0, 0, 0), 4)
    ];
    static uint Pack(int a, int b, int c, int d) => (uint)((a << 24) | (b << 16) | (c << 8) | d);
    internal static int[]? Octets(string? value)
    {
        var parts = value?.Split('.');
        if (parts is null || parts.Length != 4) return null;
        var output = new int[4];
        for (var index = 0; index < 4; index++)
        {
            // Rejects empty parts, non-digits, more than three digits and leading zeros such as
            // "01", so each address has exactly one accepted spelling.
            if (parts[index].Length is < 1 or > 3 || !parts[index].All(char.IsAsciiDigit) ||
                parts[index].Length > 1 && parts[index][0] == '0') return null;
            var octet = int.Parse(parts[index], System.Globalization.CultureInfo.InvariantCulture);
            if (octet > 255) return null;
            output[index] = octet;
        }

        return output;
    }
    public static bool IsGlobalUnicastIpv4(string? value)
    {
        var octets = Octets(value);
        if (octets is null) return false;
        var address = Pack(octets[0], octets[1], octets[2], octets[3]);
        return !NonGlobal.Any(cidr =>
        {
            var mask = cidr.Bits == 0 ? 0 : uint.MaxValue << (32 - cidr.Bits);
            return (address & mask) == (cidr.Base & mask);
        });
    }

    public static bool IsSourceIpv4(string? value)
    {
        // Unlike Octets this accepts leading zeros, and \z refuses a trailing newline; it excludes
        // 0.x, loopback, multicast and above, and 169.254.x.x, but allows private ranges.
        if (value is null || !Regex.IsMatch(value, @"^(?:[0-9]{1,3}\.){3}[0-9]{1,3}\z")) return false;
        var octets = value.Split('.').Select(part => int.Parse(part, System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
        return octets.All(octet => octet <= 255) && octets[0] != 0 && octets[0] != 127 && octets[0] < 224 &&
               (octets[0] != 169 || octets[1] != 254);
    }
}

public sealed class PhysicalSignalException(string code, bool unsent = false) : Exception(code)
{
    public string Code { get; } = code;
    /// <summary>
    /// True when nothing of the request reached the wire, so it may be sent again another way.
    /// </summary>
    public bool Unsent { get; } = unsent;
}

public sealed record PhysicalSignalReady(
    int InterfaceIndex,
    string SourceAddress,
    string RemoteAddress,
    double DnsMs,
    double TcpMs);

public sealed class PhysicalSignalConnection
{
    readonly Action close;
    readonly Func<bool> alive;

    public PhysicalSignalConnection(
        Stream stream,
        PhysicalSignalReady ready,
        Task closed,
        Action close,
        Func<bool>? alive = null,
        (double Dns, double Tcp, double Handshake)? timing = null)
    {
        Stream = stream;
        Ready = ready;
        Closed = closed;
        this.close = close;
        // Without a callback, the connection counts as alive until the Closed task completes.
        this.alive = alive ?? (() => !closed.IsCompleted);
        // Missing timings are reported as zeros.
        Timing = timing ?? (0, 0, 0);
    }

    public Stream Stream { get; }
    public PhysicalSignalReady Ready { get; }
    public (double Dns, double Tcp, double Handshake) Timing { get; }
    public Task Closed { get; }
    public bool Alive => alive();
    public void Close() => close();
}

public sealed class PhysicalSignalOpenOptions
{
    /// <summary>
    /// Defaults to ten seconds.
    /// </summary>
    public int PrepareTimeoutMs { get; init; } = 10_000;
    public CancellationToken Signal { get; init; }
    public Action? OnNetworkInvalidated { get; init; }
    public string? RemoteV4 { get; init; }
}
