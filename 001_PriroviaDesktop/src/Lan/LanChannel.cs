/*
 * Declares the LAN grant channel's data types: a contract exception that carries one error code,
 * per-grant directional key material, and records for an HTTP-style inner request and response.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Lan;

/// <summary>
/// Contract error raised by the native LAN grant channel.
/// </summary>
public sealed class LanChannelException : ContractException
{
    /// <summary>
    /// The single code is passed to the base constructor as both of its arguments.
    /// </summary>
    public LanChannelException(string code) : base(code, code) { }
}

public sealed class LanChannelKeys
{
    internal LanChannelKeys(string grantId, byte[] c2s, byte[] s2c)
    {
        GrantId = grantId;
        ClientToServerKey = c2s;
        ServerToClientKey = s2c;
    }

    public string GrantId { get; }
    internal byte[] ClientToServerKey { get; }
    internal byte[] ServerToClientKey { get; }

    /// <summary>
    /// Only the grant id is formatted, so the key bytes never appear when the object is
    /// interpolated or logged.
    /// </summary>
    public override string ToString() => $"LanChannelKeys({GrantId})";
}

public sealed record LanChannelInnerRequest(string Method, string Path, string? ContentType, byte[]? Body);
public sealed record LanChannelInnerResponse(int Status, string? ContentType, byte[] Body);
