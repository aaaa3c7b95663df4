using System.Text;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Crypto;

/// <summary>
/// Checks Ed25519 signatures against a public key given as base64 DER SubjectPublicKeyInfo.
/// </summary>
public static class Ed25519Spki
{
    /// <summary>
    /// False for a bad signature and for any key or signature that does not decode, so callers
    /// never see an exception for malformed input.
    /// </summary>
    public static bool Verify(string? publicKeySpkiBase64, byte[] message, string? signatureBase64)
    {
        if (publicKeySpkiBase64 is null || signatureBase64 is null) return false;
        try
        {
            var raw = Curve25519Ct.Ed25519RawFromSpki(NodeBase64.Decode(publicKeySpkiBase64));
            var signature = NodeBase64.Decode(signatureBase64);
            return raw is not null && signature.Length == 64 && Curve25519Ct.Ed25519Verify(raw, message, signature);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>The message is signed as its UTF-8 bytes.</summary>
    public static bool Verify(string? publicKeySpkiBase64, string message, string? signatureBase64) =>
        Verify(publicKeySpkiBase64, Encoding.UTF8.GetBytes(message), signatureBase64);
}
