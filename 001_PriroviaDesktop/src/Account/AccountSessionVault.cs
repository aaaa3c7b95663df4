/*
 * Loads, saves and clears the account session secret record through an injected secure storage.
 * Load accepts either a JSON string or an already-parsed JsonNode from storage and passes it to
 * AccountSessionGovernance.Validate. Save validates and serializes first, writes, then reloads and
 * compares the re-serialized result to confirm the round trip. Clear deletes and then checks that
 * a fresh read returns null.
 */
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>
/// 账号会话 Vault 承载 refresh/access token。它依赖明确注入的系统安全存储，不能降级为明文文件或进程环境变量。
/// </summary>
public sealed class AccountSessionVault
{
    private readonly ISecureAccountSessionStorage storage;

    public AccountSessionVault(ISecureAccountSessionStorage storage) => this.storage = storage;

    public async Task<AccountSessionSecretRecord?> Load()
    {
        var storedValue = await storage.Read().ConfigureAwait(false);
        if (storedValue is null)
        {
            return null;
        }

        JsonNode? node;
        // A string is parsed as UTF-8 JSON; any other stored object is cast to JsonNode, becoming
        // null if it is not one, and that null still goes to Validate.
        if (storedValue is string text)
        {
            if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text), out node))
            {
                throw new AccountDeviceContractException("invalid-account-session-secret", "账号会话秘密无法解码。");
            }
        }
        else
        {
            node = storedValue as JsonNode;
        }

        return AccountSessionGovernance.Validate(node);
    }

    public async Task Save(AccountSessionSecretRecord record)
    {
        var validated = AccountSessionGovernance.Validate(record);
        var serialized = JsJson.Stringify(validated.ToJson());
        await storage.Write(serialized).ConfigureAwait(false);
        // Reading back through Load re-validates what storage actually holds, so a storage that
        // alters or drops the value fails here instead of later.
        var persisted = await Load().ConfigureAwait(false);
        if (persisted is null || JsJson.Stringify(persisted.ToJson()) != serialized)
        {
            throw new AccountDeviceContractException("account-session-persistence-verification", "账号会话秘密写入后校验失败。");
        }
    }

    public async Task Clear()
    {
        await storage.Delete().ConfigureAwait(false);
        if (await storage.Read().ConfigureAwait(false) is not null)
        {
            throw new AccountDeviceContractException("account-session-clear-verification", "账号会话秘密清除后校验失败。");
        }
    }
}
