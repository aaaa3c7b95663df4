using System;
using System.Collections.Generic;
using Prirovia.Desktop.Host;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.LoginScreen;

/// <summary>Native activation contract policy for the login-screen media runtime.</summary>
public static class WindowsLoginScreenMediaRuntimePolicy
{
    public const bool ProductRuntimeEnabled = true;
    public const string NativeContractType = "windows-host-media-native.contract";
    /// <summary>
    /// The limit is 32 KiB, measured in encoded bytes rather than chars.
    /// </summary>
    public const int NativeContractMaximumBytes = 32 * 1024;
    public const bool CoordinatorRuntimeEnabled = true;
    public static readonly IReadOnlyList<string> RequiredNativeTrueFields =
    [
        "controlProtocolClientEnabled", "controlPipeEnabled",
        "controlPipeFormalServiceAuthenticationWired", "controlPipeFormalExpectedPackagePathWired",
        "controlPipeFormalExactFileIdentityRequired", "controlPipeFormalSameHandleAuthenticodeRequired",
        "controlPipeFormalLeafCertificateSha256Required", "controlPipeFormalPublisherAllowlistConfigured",
        "controlPipeFormalEvidenceConstructible", "controlPipeFormalPositivePathReachable",
        "hostMediaSessionEnabled", "hostMediaSessionFormalServiceEvidenceRequired",
        "hostMediaSessionFormalServiceEvidenceWired", "hostMediaSessionFormalPositivePathReachable",
        "adapterOpaqueSessionsOnly", "adapterPackagedServiceLayoutConfigured",
        "adapterWorkerIoRequired", "formalPackageIncluded", "runtimeWired"
    ];
    /// <summary>
    /// These capabilities must be explicitly false. A field that is missing or not a boolean fails
    /// the check, just as true does.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredNativeFalseFields =
    [
        "controlPipeFormalRuntimePublisherTrustSourcesAllowed",
        "adapterExpectedServicePathArgumentAccepted", "adapterPipeNameExported",
        "adapterOsHandleExported", "adapterTestFactoryExported", "loginScreenInput",
        "uacConsentControl"
    ];
    private const string NotReady = "windows-login-screen-native-activation-contract-not-ready";
    public static void AssertNativeActivationContract(string serializedContract)
    {
        // Cheap rejections run before parsing. Under two chars, the smallest JSON object "{}"
        // cannot fit; NUL is refused outright.
        if (serializedContract is null || serializedContract.Length < 2
            || HostJs.ByteLength(serializedContract) > NativeContractMaximumBytes
            || serializedContract.Contains('\0'))
            throw new InvalidOperationException(NotReady);
        System.Text.Json.Nodes.JsonNode? contractNode;
        try { contractNode = Prirovia.Desktop.Protocol.JsJson.Parse(serializedContract); }
        catch { throw new InvalidOperationException(NotReady); }
        // Both the protocol version and the ABI version must be exactly 1. The type must match,
        // and the payload must be an object.
        if (contractNode is not System.Text.Json.Nodes.JsonObject contract || Prirovia.Desktop.Protocol.JsJson.Num(contract["protocolVersion"]) != 1
            || Prirovia.Desktop.Protocol.JsJson.Str(contract["type"]) != NativeContractType
            || contract["payload"] is not System.Text.Json.Nodes.JsonObject payload || Prirovia.Desktop.Protocol.JsJson.Num(payload["abiVersion"]) != 1)
            throw new InvalidOperationException(NotReady);
        foreach (string name in RequiredNativeTrueFields)
            if (Prirovia.Desktop.Protocol.JsJson.Bool(payload[name]) != true) throw new InvalidOperationException(NotReady);
        foreach (string name in RequiredNativeFalseFields)
            if (Prirovia.Desktop.Protocol.JsJson.Bool(payload[name]) != false) throw new InvalidOperationException(NotReady);
    }
}
