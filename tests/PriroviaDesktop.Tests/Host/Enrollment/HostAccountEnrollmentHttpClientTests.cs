using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Enrollment;
using Prirovia.Desktop.Protocol;
using Xunit;
using static Prirovia.Desktop.Tests.Host.HostTestData;

namespace Prirovia.Desktop.Tests.Host.Enrollment;

public sealed class HostAccountEnrollmentHttpClientTests
{
    /// <summary>Answers one HTTP request on 127.0.0.1 and hands back the request text.</summary>
    private static (string BaseUrl, Task<string> Request) Serve(int status, string body)
    {
        // Port 0 lets the OS choose a free port. The listener stops after the first accept, so
        // each Serve answers exactly one request.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        async Task<string> Answer()
        {
            using var socket = await listener.AcceptTcpClientAsync();
            listener.Stop();
            var stream = socket.GetStream();
            var received = "";
            var buffer = new byte[8192];
            int read;
            // Reads until the blank line after the headers has arrived and the body has reached
            // the Content-Length value.
            while ((!received.Contains("\r\n\r\n") || received.Split("\r\n\r\n", 2)[1].Length < Length(received))
                && (read = await stream.ReadAsync(buffer)) > 0)
                received += Encoding.UTF8.GetString(buffer, 0, read);
            var bytes = Encoding.UTF8.GetBytes(body);
            // The explicit length and Connection: close let the client finish without waiting for
            // more. The reason phrase "X" is not inspected.
            await stream.WriteAsync(Encoding.UTF8.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(bytes);
            return received;
        }
        // header[15..] skips "Content-Length:", which is 15 characters; int.Parse accepts the
        // leading space. With no such header the body length is 0.
        static int Length(string text) => text.Split("\r\n").FirstOrDefault(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) is { } header ? int.Parse(header[15..]) : 0;
        return ($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", Answer());
    }

    private static HostAccountEnrollmentHttpClient Client(string baseUrl)
        => new(baseUrl, AccountId, () => Task.FromResult("owner-token"), () => true, new HttpClient());

    private static JsonObject ChallengeRequest() => new()
    {
        ["schemaVersion"] = 1, ["operation"] = "activate", ["hostDeviceId"] = HostDeviceId, ["controllerDeviceId"] = ControllerDeviceId
    };

    [Fact]
    public async Task RequestsAChallengeWithTheOwnerToken()
    {
        var (baseUrl, request) = Serve(200, JsJson.Stringify(new JsonObject { ["schemaVersion"] = 1, ["challenge"] = Challenge(AccountId) }));

        var challenge = await Client(baseUrl).RequestChallenge(ChallengeRequest());

        Assert.Equal(JsJson.Stringify(Challenge(AccountId)), JsJson.Stringify(challenge));
        var sent = await request;
        Assert.StartsWith("POST /v1/account/host-enrollments/challenge HTTP/1.1", sent);
        Assert.Contains("Authorization: Bearer owner-token", sent);
        Assert.EndsWith(JsJson.Stringify(ChallengeRequest()), sent);
    }

    [Theory]
    [InlineData(409, "{\"schemaVersion\":1,\"error\":{\"code\":\"host-account-enrollment-challenge-stale\"}}", "host-account-enrollment-challenge-stale")]
    [InlineData(401, "", "account-auth-required")]
    [InlineData(302, "", "host-account-enrollment-network-failed")]
    [InlineData(200, "{\"schemaVersion\":1}", "host-account-enrollment-response-invalid")]
    public async Task ReportsRefusalsAndBrokenAnswersByCode(int status, string body, string code)
    {
        var (baseUrl, _) = Serve(status, body);

        var error = await Assert.ThrowsAnyAsync<AccountDeviceContractException>(() => Client(baseUrl).RequestChallenge(ChallengeRequest()));

        Assert.Equal(code, error.Code);
        // Only refusals carry HttpStatus. The 200 and 302 cases fail as other contract exceptions.
        if (error is HostAccountEnrollmentRequestException refused) Assert.Equal(status, refused.HttpStatus);
        else Assert.True(status is 200 or 302);
    }

    [Fact]
    public async Task RefusesAChallengeIssuedForAnotherHost()
    {
        var challenge = Challenge(AccountId);
        // The server answers 200, but the challenge names a host other than this one, so it must
        // be refused.
        challenge["hostDeviceId"] = "device_otherhost1";
        var (baseUrl, _) = Serve(200, JsJson.Stringify(new JsonObject { ["schemaVersion"] = 1, ["challenge"] = challenge }));

        var error = await Assert.ThrowsAnyAsync<AccountDeviceContractException>(() => Client(baseUrl).RequestChallenge(ChallengeRequest()));

        Assert.Equal("host-account-enrollment-challenge-mismatch", error.Code);
    }
}
