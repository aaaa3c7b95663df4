/*
 * Groups the base URL, async device-id and signing callbacks, HTTP client and clock.
 */
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed record AccountDeviceAccessSourceOptions(string BaseUrl,Func<Task<string>> DeviceId,Func<string,Task<string>> SignSerializedPayload,HttpClient Http,IClock Clock);
