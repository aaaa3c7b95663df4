/*
 * Turns a signed release manifest envelope into a JSON object whose keys are camelCase forms of
 * its fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Release;

/// <summary>Ed25519 envelope holding the base64url-encoded payload and its signature.</summary>
public sealed record SignedReleaseUpdateManifest(int SchemaVersion, string KeyId, string PayloadBase64Url, string SignatureBase64)
{
    /// <summary>
    /// The record has no algorithm field, so each call writes the fixed value ed25519 under
    /// signatureAlgorithm.
    /// </summary>
    public JsonObject ToJson()=>new(){["schemaVersion"]=SchemaVersion,["keyId"]=KeyId,["signatureAlgorithm"]="ed25519",["payloadBase64Url"]=PayloadBase64Url,["signatureBase64"]=SignatureBase64};
}
