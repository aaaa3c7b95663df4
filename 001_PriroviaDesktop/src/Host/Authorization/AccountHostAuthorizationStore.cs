using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>
/// Store failure carrying a contract code, so the coordinator can match codes such as
/// account-host-request-already-decided.
/// </summary>
public sealed class AccountHostAuthorizationStoreException(string code, string message)
    : Prirovia.Desktop.Protocol.ContractException(code, message);

public sealed record EffectiveAccountController(JsonObject Controller, string Source);
