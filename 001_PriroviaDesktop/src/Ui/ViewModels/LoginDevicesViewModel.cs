/*
 * Turns the account's login-device list into screen rows, split into the current device and all
 * others. Each read rebuilds the rows from the source's devices and the clock, and removal passes
 * the chosen row's name and kind to LoginDeviceRemoval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Ui.ViewModels;

public sealed class LoginDevicesViewModel
{
    private ILoginDevices loginDevices;
    private IUiHost host;
    /// <summary>
    /// A fixed UTC+8 zone with no daylight-saving rules, passed to Subtitle.
    /// </summary>
    private static readonly TimeZoneInfo China = TimeZoneInfo.CreateCustomTimeZone("China", TimeSpan.FromHours(8), "China", "China");
    private readonly Func<DateTimeOffset> now;
    public LoginDevicesViewModel(ILoginDevices source, IUiHost host, Func<DateTimeOffset>? clock = null)
    {
        loginDevices = source;
        this.host = host;
        this.now = clock ?? (() => DateTimeOffset.Now);
    }
    public static string Caption => UiL10n.Text("account.devices_hint");
    public static string Footnote => UiL10n.Text("account.current_sign_out");
    /// <summary>
    /// Recomputed on every access, so Current, Others and OthersCount each re-sort and re-read the
    /// clock. A device counts as online if flagged online or current; a missing id or name becomes
    /// "", a missing kind "desktop".
    /// </summary>
    private IEnumerable<LoginDeviceRow> Rows => LoginDevicesPresentation.Sort(loginDevices.Devices).Select(device => new LoginDeviceRow(JsJson.Str(device["deviceId"]) ?? "", JsJson.Str(device["displayName"]) ?? "", LoginDevicesPresentation.Subtitle(device, now().ToUnixTimeMilliseconds(), China), JsJson.Bool(device["online"]) == true || JsJson.Bool(device["current"]) == true, JsJson.Bool(device["current"]) == true, JsJson.Str(device["kind"]) ?? "desktop"));
    public IReadOnlyList<LoginDeviceRow> Current => Rows.Where(row => row.Current).ToList();
    public IReadOnlyList<LoginDeviceRow> Others => Rows.Where(row => !row.Current).ToList();
    public string OthersCount => UiPresentation.OtherDevicesCount(Others.Count);
    public string VerifiedLine => LoginDevicesPresentation.VerifiedLine(loginDevices.VerifiedUntil, now().ToUnixTimeMilliseconds());
    public string? Error => loginDevices.RefreshFailed ? LoginDevicesPresentation.Copy.ListRefreshFailed : null;
    public Task RefreshAsync() => loginDevices.RefreshAsync();
    public Task RemoveAsync(string deviceId)
    {
        var row = Others.FirstOrDefault(item => item.DeviceId == deviceId);
        // Only rows in Others can be removed, so the current device is never removed here; with
        // Services unset this does nothing.
        if (row is null || Services is not { } services) return Task.CompletedTask;
        // The confirmation callback always returns true.
        return LoginDeviceRemoval.RunAsync(services, host, row.Name, row.Kind, () => true, async () => LoginDeviceRemoval.Outcome(await loginDevices.RemoveAsync(deviceId, "login-devices")));
    }
    public UiServices? Services { get; init; }
}
