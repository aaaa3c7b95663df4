using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Account;

/// <summary>已连接设备记录的设备方。</summary>
public sealed record ConnectionParty(
    string DeviceId,
    string DisplayName,
    string Kind,
    string Platform,
    bool Removed);

/// <summary>服务端已连接设备记录的一条。拒绝的连接同样记录（<see cref="Rejected"/>）。不含令牌。</summary>
public sealed record ConnectionRecord(
    string RecordId,
    string Kind,
    bool Rejected,
    ConnectionParty Host,
    ConnectionParty Controller,
    string StartedAt,
    string EndedAt,
    long? DurationSeconds,
    bool Ongoing,
    bool? Relayed,
    string EndReason);

/// <summary>连接记录的一页。</summary>
public sealed record ConnectionRecordPage(
    string GeneratedAt,
    string PlanTier,
    int VisibleDays,
    IReadOnlyList<ConnectionRecord> Records,
    string? NextCursor);
