using System.Security.Cryptography;
using Prirovia.Desktop.Lan;
using Xunit;

namespace Prirovia.Desktop.Tests.Lan;

public sealed class LanSecureChannelTests
{
    /// <summary>
    /// One session key and grant serve the whole class, so client and server sessions built from
    /// them derive matching channel keys.
    /// </summary>
    private static readonly byte[] SessionKey = RandomNumberGenerator.GetBytes(32);
    private static readonly string Grant = "grant_" + Guid.NewGuid().ToString("D");

    [Fact]
    public void RequestAndResponseRoundTripAndForgedOrReplayedFramesAreRefused()
    {
        var client = new LanChannelClientSession(LanSecureChannel.DeriveKeys(SessionKey, Grant));
        var server = new LanChannelServerSession(LanSecureChannel.DeriveKeys(SessionKey, Grant));
        var (counter, frame) = client.SealRequest(new("post", "/v1/files", "text/plain", "hello"u8.ToArray()));
        var (opened, request) = server.OpenRequest(frame);
        // The method goes out as "post" and must come back upper-cased.
        Assert.Equal(("POST", "/v1/files", "hello"), (request.Method, request.Path, System.Text.Encoding.UTF8.GetString(request.Body!)));
        var response = client.OpenResponse(counter, server.SealResponse(opened, new(201, null, "done"u8.ToArray())));
        Assert.Equal((201, "done"), (response.Status, System.Text.Encoding.UTF8.GetString(response.Body)));

        // The same frame, already opened once, is now refused as a replay.
        Assert.Equal("lan-channel-replay", Assert.Throws<LanChannelException>(() => server.OpenRequest(frame)).Code);
        var (second, forged) = client.SealRequest(new("GET", "/v1/files", null, []));
        // Flipping one bit of the last byte must break authentication.
        forged[^1] ^= 1;
        Assert.Equal("lan-channel-auth", Assert.Throws<LanChannelException>(() => server.OpenRequest(forged)).Code);
        // The same session key under a different grant gives different channel keys, so
        // authentication fails.
        var otherGrant = new LanChannelServerSession(LanSecureChannel.DeriveKeys(SessionKey, "grant_" + Guid.NewGuid().ToString("D")));
        Assert.Equal("lan-channel-auth", Assert.Throws<LanChannelException>(() => otherGrant.OpenRequest(client.SealRequest(new("GET", "/v1/files", null, [])).Frame)).Code);
        // A response sealed for one request cannot answer another.
        Assert.Equal("lan-channel-counter", Assert.Throws<LanChannelException>(() => client.OpenResponse(second, server.SealResponse(opened, new(200, null, [])))).Code);
    }
}
