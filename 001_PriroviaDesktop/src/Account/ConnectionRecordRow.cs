using System.Net.Http;
using System.Text.Json;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

/// <summary>
/// One read-only row as the 账号与安全 "连接记录" list renders it: involved device, kind,
/// start time, and a duration/endedReason detail line.
/// </summary>
public sealed record ConnectionRecordRow(
    string RecordId,
    string Kind,
    string Title,
    string Subtitle,
    bool Rejected,
    string Time,
    string Detail,
    bool Ongoing);
