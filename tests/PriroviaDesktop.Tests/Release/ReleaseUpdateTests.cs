using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Release;
using Xunit;

namespace Prirovia.Desktop.Tests.Release;

public class ReleaseUpdateTests
{
    /// <summary>
    /// Seed bytes 1 to 32. Key id "release-1" maps to the SPKI derived from them.
    /// </summary>
    static readonly byte[] Seed = [.. Enumerable.Range(1, 32).Select(i => (byte)i)];
    static readonly Dictionary<string, string> Keys = new()
    {
        ["release-1"] = Convert.ToBase64String(Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(Seed)))
    };
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ-setup-1");

    /// <summary>
    /// With three dollar signs, single braces stay literal JSON and only triple braces interpolate.
    /// </summary>
    static string Payload(string version, string sha256) => $$$"""
        {"schemaVersion":1,"product":"prirovia-remote","channel":"stable","publishedAt":"2026-01-01T00:00:00.000Z",
         "release":{"version":"{{{version}}}","minimumSupportedVersion":"1.0.0","severity":"regular","enforcementAt":null,
          "notes":{"zhCN":"修复","en":"Fixes"},
          "protocols":{"remoteControl":{"minimum":1,"maximum":9},"workspace":{"minimum":1,"maximum":9},"agentBridge":{"minimum":1,"maximum":9}},
          "artifacts":{"windows-controller-x64":{"url":"https://updates.example/Prirovia-Setup.exe","sha256":"{{{sha256}}}","sizeBytes":10,"publisher":"Prirovia"} } } }
        """;

    /// <summary>
    /// signed lets the signature cover a different payload than the one carried, which builds a
    /// tampered envelope. The payload is unpadded base64url.
    /// </summary>
    static string Envelope(string payload, string? signed = null) => new JsonObject
    {
        ["schemaVersion"] = 1, ["keyId"] = "release-1", ["signatureAlgorithm"] = "ed25519",
        ["payloadBase64Url"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
        ["signatureBase64"] = Convert.ToBase64String(Curve25519Ct.Ed25519Sign(Seed, Encoding.UTF8.GetBytes(signed ?? payload)))
    }.ToJsonString();

    sealed class Serve(Func<byte[]> body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body()) });
    }

    static readonly string Sha = Convert.ToHexStringLower(SHA256.HashData(Installer));

    [Fact]
    public void SignatureCheckRefusesTamperedOrUnknownManifests()
    {
        var (_, payload) = ReleaseUpdateClient.VerifySigned(JsonNode.Parse(Envelope(Payload("1.2.0", Sha))), Keys);
        Assert.Equal("1.2.0", payload.Release.Version);

        // The envelope carries 9.9.9, but its signature covers the 1.2.0 payload.
        var tampered = Assert.Throws<ReleaseUpdateContractException>(() =>
            ReleaseUpdateClient.VerifySigned(JsonNode.Parse(Envelope(Payload("9.9.9", Sha), Payload("1.2.0", Sha))), Keys));
        Assert.Equal("invalid-release-signature", tampered.Code);
        var unknown = Assert.Throws<ReleaseUpdateContractException>(() =>
            ReleaseUpdateClient.VerifySigned(JsonNode.Parse(Envelope(Payload("1.2.0", Sha))), new Dictionary<string, string> { ["other"] = Keys["release-1"] }));
        Assert.Equal("unknown-release-signing-key", unknown.Code);
    }

    [Fact]
    public async Task CheckOffersTheSignedUpdateAndKeepsItOverALaterTamperedAnswer()
    {
        var cache = Path.Combine(Directory.CreateTempSubdirectory().FullName, "update-cache.json");
        var answer = Envelope(Payload("1.2.0", Sha));
        var config = new ReleaseUpdateClientConfig(ReleaseUpdateClient.OfficialDesktopManifestUrl, "windows-controller-x64", Keys,
            ReleaseUpdateClient.OfficialUpdateOrigins, ReleaseUpdateClient.OfficialArtifactOrigins);
        // The running version is 1.1.0, so 1.2.0 counts as available. Serve answers every request
        // with the current answer, whatever the URL.
        var client = new ReleaseUpdateClient(config, "1.1.0", cache, new Serve(() => Encoding.UTF8.GetBytes(answer)));

        var first = await client.CheckAsync();
        Assert.Equal(("ok", "network", "available"), (first.Status, first.Source, first.Decision.Kind));
        Assert.Equal("https://updates.example/Prirovia-Setup.exe", first.Artifact!.Url);
        Assert.True(File.Exists(cache));

        // The lambda captures answer, so reassigning it changes the next response.
        answer = Envelope(Payload("9.9.9", Sha), Payload("1.2.0", Sha));
        var second = await client.CheckAsync();
        // A bad answer reports temporarily-unavailable, and the cache still holds the signed 1.2.0
        // envelope.
        Assert.Equal(("temporarily-unavailable", "invalid-release-signature"), (second.Status, second.ErrorCode));
        Assert.Equal("1.2.0", ReleaseUpdateClient.VerifySigned(JsonNode.Parse(File.ReadAllText(cache)), Keys).Payload.Release.Version);
    }

    [Theory]
    [InlineData(true, "launched", null)]
    [InlineData(false, "failed", "update-artifact-sha256-mismatch")]
    public async Task InstallerIsLaunchedOnlyWhenItMatchesTheManifest(bool matches, string phase, string? code)
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        string? launched = null;
        // Signature checking passes only for the "Prirovia" publisher. Launch records the path
        // instead of running anything.
        var installer = new ReleaseUpdateInstaller(new ReleaseUpdateInstallerOptions
        {
            DownloadDirectory = directory,
            AllowedArtifactOrigins = ReleaseUpdateClient.OfficialArtifactOrigins,
            Http = new Serve(() => Installer),
            VerifySignature = (_, publisher, _) => publisher == "Prirovia" ? Task.CompletedTask : throw new InvalidOperationException(),
            Launch = path => { launched = path; return Task.FromResult(""); },
        });
        // A hash of 64 zeros stands in for a mismatch.
        var artifact = new DesktopReleaseArtifact("https://updates.example/Prirovia-Setup.exe", matches ? Sha : new string('0', 64), 10, "Prirovia");

        var state = await installer.InstallAsync(artifact, "1.2.0");

        Assert.Equal((phase, code), (state.Phase, state.ErrorCode));
        Assert.Equal(matches, launched is not null && File.ReadAllBytes(launched).SequenceEqual(Installer));
        // On a mismatch the download is removed. On a match only the installer file remains.
        Assert.Equal(matches ? 1 : 0, Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length);
    }
}
