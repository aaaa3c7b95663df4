/*
 * Defines the account plan data: a contract exception with a fixed message, a limits record that
 * writes itself in the v2 and v1 JSON shapes, and records for the plan response and for
 * purchasable offers.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>套餐契约错误；消息只说明契约未满足，不携带细节。</summary>
public sealed class AccountPlanContractException : Exception
{
    /// <summary>套餐响应结构无效。</summary>
    public AccountPlanContractException() : base("套餐响应结构无效。") { }
}

/// <summary>套餐权限限制。</summary>
public sealed record AccountPlanLimits(
    string Tier,
    int MaxHosts,
    int MaxConcurrentRemoteSessions,
    int MaxVideoHeight,
    int MaxFps,
    int? RelayMaxBitrateKbps,
    int TerminalsPerHost,
    bool TaskNotifications)
{
    /// <summary>v2 套餐 JSON。</summary>
    public JsonObject ToJson() =>
        new()
        {
            ["tier"] = Tier,
            ["maxHosts"] = MaxHosts,
            ["maxConcurrentRemoteSessions"] = MaxConcurrentRemoteSessions,
            ["maxVideoHeight"] = MaxVideoHeight,
            ["maxFps"] = MaxFps,
            ["relayMaxBitrateKbps"] = RelayMaxBitrateKbps,
            ["terminalsPerHost"] = TerminalsPerHost,
            ["taskNotifications"] = TaskNotifications,
        };

    /// <summary>v1 套餐 JSON；去掉任务通知字段，帧率按旧映射表换算。</summary>
    public JsonObject ToJsonV1()
    {
        // The v1 shape starts from the v2 object, so it keeps the same keys and values apart from
        // the two changes below. A null relay bitrate stays in both shapes as a null-valued key.
        var plan = ToJson();
        plan.Remove("taskNotifications");
        // The frame rate is remapped through the legacy table instead of being copied.
        plan["maxFps"] = AccountPlans.LegacyFps(MaxFps);
        return plan;
    }
}

/// <summary>账号套餐响应。</summary>
public sealed record AccountPlanResponse(
    AccountPlanLimits Plan,
    bool PurchaseOpen,
    bool HighFpsTrial = false);

/// <summary>可购买定价。</summary>
public sealed record AccountPlanOffer(
    string Billing,
    int PriceMinor,
    int? TrialDays,
    bool Recommended);
