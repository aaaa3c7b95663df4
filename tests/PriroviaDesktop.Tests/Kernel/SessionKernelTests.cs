using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;
using Xunit;

namespace Prirovia.Desktop.Tests.Kernel;

public class SessionKernelTests
{
    /// <summary>
    /// A fixed wall clock in milliseconds that the messages and checks share.
    /// </summary>
    const double Now = 1_780_000_000_000;
    /// <summary>
    /// The two seeds differ only in their first byte. The host key signs decisions and renewals,
    /// and the controller key signs confirmations and intents.
    /// </summary>
    static readonly byte[] HostSeed = Seed(1), ControllerSeed = Seed(2);
    static readonly SessionKernelBinding Binding = new("authreq_request01", 1, new string('n', 32), "publicsession_session01");

    static byte[] Seed(byte first) { var seed = new byte[32]; seed[0] = first; return seed; }
    static string Spki(byte[] seed) => Convert.ToBase64String(Curve25519Ct.Ed25519Spki(Curve25519Ct.Ed25519PublicKey(seed)));
    static string Iso(double ms) => JsDate.ToIsoString(ms);
    static string SignAs(byte[] seed, string text) => Convert.ToBase64String(Curve25519Ct.Ed25519Sign(seed, Encoding.UTF8.GetBytes(text)));

    static JsonObject Request(string requestId = "authreq_request01") => new()
    {
        ["schemaVersion"] = 1, ["service"] = "prirovia-account-host-authorization", ["requestId"] = requestId,
        ["account"] = new JsonObject { ["accountId"] = "account_account01", ["displayName"] = "A" },
        ["hostDeviceId"] = "device_host0001",
        ["controllerIdentity"] = new JsonObject
        {
            ["schemaVersion"] = 1, ["deviceId"] = "device_ctrl0001", ["displayName"] = "C", ["platform"] = "windows",
            ["appVersion"] = "1.0.0", ["roles"] = new JsonArray("controller"), ["publicKeyAlgorithm"] = "ed25519",
            ["publicKeySpkiBase64"] = Spki(ControllerSeed), ["publicKeyFingerprintSha256"] = new string('f', 43),
            ["createdAt"] = Iso(Now - 1000), ["updatedAt"] = Iso(Now - 1000),
        },
        ["requestedCapabilities"] = new JsonArray("visual.view"), ["origin"] = "account",
        ["requestedAt"] = Iso(Now - 1000), ["expiresAt"] = Iso(Now + 60_000),
    };

    static JsonObject Message(string type)
    {
        var message = Binding.ToJson();
        message["type"] = type;
        return message;
    }

    /// <summary>
    /// The decision is signed with the given seed, so passing the controller seed yields a ready
    /// message whose signature does not check out against the host key.
    /// </summary>
    static JsonObject Ready(byte[] hostSeed, double expiresAt)
    {
        var decided = new JsonObject
        {
            ["schemaVersion"] = 1, ["decisionId"] = "authdecision_decision1", ["requestId"] = "authreq_request01", ["kind"] = "allow-once",
            ["decidedAt"] = Iso(Now - 500), ["accountId"] = "account_account01", ["controllerDeviceId"] = "device_ctrl0001",
            ["capabilities"] = new JsonArray("visual.view"),
        };
        var grant = new JsonObject
        {
            ["schemaVersion"] = 1, ["grantId"] = "accountgrant_grant001", ["requestId"] = "authreq_request01",
            ["accountId"] = "account_account01", ["hostDeviceId"] = "device_host0001", ["controllerDeviceId"] = "device_ctrl0001",
            ["controllerDisplayName"] = "C", ["controllerPlatform"] = "windows", ["controllerPublicKeySpkiBase64"] = Spki(ControllerSeed),
            ["controllerPublicKeyFingerprintSha256"] = new string('f', 43), ["capabilities"] = new JsonArray("visual.view"),
            ["confirmation"] = "local-user", ["issuedAt"] = Iso(Now - 500), ["expiresAt"] = Iso(Now + 600_000), ["revokedAt"] = null,
        };
        var decision = Message("HostDecision");
        decision["resolution"] = new JsonObject
        {
            ["schemaVersion"] = 1, ["requestId"] = "authreq_request01", ["state"] = "decided", ["decision"] = decided,
            ["sessionGrant"] = grant, ["updatedAt"] = Iso(Now - 500),
        };
        decision["envelope"] = null;
        var ready = Message("SessionReady");
        ready["decision"] = SessionKernelMessages.Sign(decision, hostSeed);
        ready["leaseEpoch"] = "lease_" + new string('e', 16);
        ready["expiresAt"] = Iso(expiresAt);
        ready["renewalVersion"] = 1;
        return ready;
    }

    /// <summary>
    /// Always signed with the host seed. The default grantId does not match the permit's grant.
    /// </summary>
    static JsonObject Renewal(double issuedAt, double previousExpiresAt, double expiresAt, string? grantId = null)
    {
        var renewal = Message("LeaseRenew");
        renewal["sequence"] = 1;
        renewal["grantId"] = grantId ?? "grant_" + new string('0', 64);
        renewal["previousExpiresAt"] = Iso(previousExpiresAt);
        renewal["issuedAt"] = Iso(issuedAt);
        renewal["expiresAt"] = Iso(expiresAt);
        return SessionKernelMessages.Sign(renewal, HostSeed);
    }

    [Fact]
    public void MessagesAreValidatedAndTheirSignaturesChecked()
    {
        // Issued now, this renewal moves the expiry from Now + 300_000 to Now + 600_000.
        var good = SessionKernelMessages.ValidateClientMessage(Renewal(Now, Now + 300_000, Now + 600_000), Now);
        SessionKernelMessages.Verify(good, Spki(HostSeed));
        Assert.Equal("session-kernel-signature-invalid",
            Assert.Throws<InvalidOperationException>(() => SessionKernelMessages.Verify(good, Spki(ControllerSeed))).Message);
        var tampered = (JsonObject)good.DeepClone();
        // A field changed after signing still passes validation, which shows that validation alone
        // does not check the signature.
        tampered["sequence"] = 2;
        SessionKernelMessages.ValidateClientMessage(tampered, Now);
        Assert.Throws<InvalidOperationException>(() => SessionKernelMessages.Verify(tampered, Spki(HostSeed)));
        // Issued too long ago, longer than fifteen minutes, or not past the previous lease.
        Assert.Throws<SessionKernelMessageException>(() => SessionKernelMessages.ValidateClientMessage(Renewal(Now - 31_000, Now, Now + 60_000), Now));
        // The expiry is 900_001 ms after issuance, one millisecond over fifteen minutes.
        Assert.Throws<SessionKernelMessageException>(() => SessionKernelMessages.ValidateClientMessage(Renewal(Now, Now, Now + 900_001), Now));
        // The new expiry equals the previous one, so it is not later.
        Assert.Throws<SessionKernelMessageException>(() => SessionKernelMessages.ValidateClientMessage(Renewal(Now, Now + 600_000, Now + 600_000), Now));
    }

    [Fact]
    public void PermitHoldsOnlyWhileItsLeaseIsLiveAndRenewsForward()
    {
        string token = Iso(Now + 900_000);
        // The decision is signed by the controller, so checking it against the host key fails.
        Assert.Throws<InvalidOperationException>(() => SessionKernelPermit.VerifyReady(Ready(ControllerSeed, Now + 300_000), Binding, Request(), Spki(HostSeed), token, Now, 5000));
        // Only the fifth argument differs from the accepted call: Now + 200_000 instead of Now +
        // 900_000, which is before the ready's expiry at Now + 300_000.
        Assert.Throws<SessionKernelPermitException>(() => SessionKernelPermit.VerifyReady(Ready(HostSeed, Now + 300_000), Binding, Request(), Spki(HostSeed), Iso(Now + 200_000), Now, 5000));
        var stepped = SessionKernelPermit.VerifyReady(Ready(HostSeed, Now + 300_000), Binding, Request(), Spki(HostSeed), token, Now, 5000);
        // The monotonic clock started at 5000 and now reads 6000.
        Assert.True(stepped.Live(Now + 1000, 6000));
        // A monotonic clock that steps back revokes the permit for good.
        Assert.False(stepped.Live(Now + 2000, 5500));
        // Once revoked, the permit stays dead even when the monotonic clock moves forward again.
        Assert.False(stepped.Live(Now + 3000, 7000));

        var permit = SessionKernelPermit.VerifyReady(Ready(HostSeed, Now + 300_000), Binding, Request(), Spki(HostSeed), token, Now, 5000);
        Assert.Equal(["visual.view"], permit.Identity.Capabilities);
        // The renewal names the default grant, not this permit's grant.
        Assert.Throws<SessionKernelPermitException>(() => permit.ConfirmProposal(Renewal(Now, Now + 300_000, Now + 600_000), text => SignAs(ControllerSeed, text), Now, 6000));
        var renewal = Renewal(Now, Now + 300_000, Now + 600_000, permit.Identity.GrantId);
        var confirmation = permit.ConfirmProposal(renewal, text => SignAs(ControllerSeed, text), Now, 6000);
        // The same renewal cannot be confirmed twice.
        Assert.Throws<SessionKernelPermitException>(() => permit.ConfirmProposal(renewal, text => SignAs(ControllerSeed, text), Now, 6000));
        var renewed = Message("SessionRenewed");
        renewed["renewal"] = renewal.DeepClone();
        renewed["confirmation"] = confirmation;
        renewed["expiresAt"] = Iso(Now + 600_000);
        var lease = permit.ApplyRenewal(renewed, token, Now, 6000);
        // The deadline is the monotonic time plus the wall time left: 6000 + (Now + 600_000 − Now)
        // = 606_000.
        Assert.Equal((1L, Iso(Now + 600_000), 606_000.0), (lease.Sequence, lease.ExpiresAt, lease.Deadline));
    }

    [Fact]
    public void NegotiationStepsRunInOrderAndFailClosed()
    {
        SessionKernelNegotiation Negotiation(JsonObject request) => new(new()
        {
            Binding = Binding, Request = request, HostPublicKeySpkiBase64 = Spki(HostSeed),
            SignSerializedPayload = text => SignAs(ControllerSeed, text), IsCurrent = () => true, Now = () => Now,
            MonotonicMilliseconds = () => 5000,
        });
        // A request whose id differs from the binding's is refused when the negotiation is built.
        Assert.Throws<SessionKernelNegotiationException>(() => Negotiation(Request("authreq_request02")));
        var grant = new PublicDeviceAccessGrant("account_account01", "device_ctrl0001", new string('t', 40), Iso(Now + 60_000));
        var foreign = Negotiation(Request());
        // A grant for another device fails and closes the negotiation. Cancel then returns null.
        Assert.ThrowsAny<Exception>(() => foreign.Begin(grant with { DeviceId = "device_other001" }));
        Assert.Equal("closed", foreign.Phase);
        Assert.Null(foreign.Cancel());

        var negotiation = Negotiation(Request());
        var intent = negotiation.Begin(grant);
        Assert.Equal(("ConnectIntent", "awaiting-grant"), (JsJson.Str(intent["type"]), negotiation.Phase));
        // The connect intent is signed with the controller key.
        SessionKernelMessages.Verify(intent, Spki(ControllerSeed));
        // No offer before the host's decision authorizes the session.
        Assert.ThrowsAny<Exception>(() => negotiation.Offer("v=0\r\n"));
        Assert.Equal("closed", negotiation.Phase);
    }
}
