using Prirovia.Desktop.Crypto;
using Xunit;

namespace Prirovia.Desktop.Tests.Crypto;

public class Curve25519CtTests
{
    [Fact]
    public void Ed25519SignsAsRfc8032AndRefusesATamperedSignature()
    {
        // RFC 8032, section 7.1, test 1.
        var seed = Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60");
        var publicKey = Curve25519Ct.Ed25519PublicKey(seed);
        Assert.Equal("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a", Convert.ToHexStringLower(publicKey));
        var signature = Curve25519Ct.Ed25519Sign(seed, []);
        Assert.Equal("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b", Convert.ToHexStringLower(signature));
        Assert.True(Curve25519Ct.Ed25519Verify(publicKey, [], signature));
        signature[0] ^= 1;
        Assert.False(Curve25519Ct.Ed25519Verify(publicKey, [], signature));
    }

    [Fact]
    public void X25519AgreesAsRfc7748()
    {
        var alice = Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        var bob = Convert.FromHexString("5dab087e624a8a4b79e17f8b83800ee66f3bb1292618b6fd1c2f8b27ff88e0eb");
        var shared = Curve25519Ct.X25519(alice, Curve25519Ct.X25519PublicKey(bob));
        Assert.Equal("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742", Convert.ToHexStringLower(shared));
        Assert.Equal(shared, Curve25519Ct.X25519(bob, Curve25519Ct.X25519PublicKey(alice)));
    }

    [Fact]
    public void SpkiKeepsTheKeyAndItsCurve()
    {
        var key = Curve25519Ct.X25519PublicKey(new byte[32]);
        var ed = Curve25519Ct.Ed25519Spki(key);
        var x = Curve25519Ct.X25519Spki(key);
        Assert.StartsWith("MCowBQYDK2VwAyEA", Convert.ToBase64String(ed));
        Assert.Equal(key, Curve25519Ct.Ed25519RawFromSpki(ed));
        Assert.Equal(key, Curve25519Ct.X25519RawFromSpki(x));
        Assert.Null(Curve25519Ct.X25519RawFromSpki(ed));
        Assert.Null(Curve25519Ct.Ed25519RawFromSpki(ed[..^1]));
    }
}
