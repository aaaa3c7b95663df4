using System.Text.Json.Nodes;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;
using Xunit;

namespace Prirovia.Desktop.Tests.Ui;

/// <summary>The phone verification sheet over login devices whose send answers are set by the test.</summary>
public sealed class PhoneVerificationViewModelTests
{
    /// <summary>Asks for the user's number and answers every send with <see cref="SendResult"/>.</summary>
    private sealed class LoginDevices : ILoginDevices
    {
        public LoginDeviceCallResult SendResult = LoginDeviceCallResult.Success;
        public IReadOnlyList<JsonObject> Devices => [];
        public string VerifiedUntil => "";
        public string MaskedPhone => "";
        public bool RefreshFailed => false;
        public bool PhoneEntryRequired => true;
        public event EventHandler? Changed { add { } remove { } }
        public Task RefreshAsync() => Task.CompletedTask;
        public Task<LoginDeviceCallResult> SendVerificationAsync() => Task.FromResult(SendResult);
        public Task<LoginDeviceCallResult> ConfirmVerificationAsync(string code) => Task.FromResult(LoginDeviceCallResult.Success);
        public Task<LoginDeviceCallResult> RemoveAsync(string deviceId, string origin) => Task.FromResult(LoginDeviceCallResult.Success);
    }

    [Fact]
    public async Task RateLimitedFirstPhoneSendCountsDownAndReopensTheSendButton()
    {
        var now = DateTimeOffset.UnixEpoch;
        var devices = new LoginDevices
        {
            SendResult = new LoginDeviceCallResult(false, "login-device-verification-rate-limited", RetryAfterSeconds: 30),
        };
        var sheet = new PhoneVerificationViewModel(devices, () => "account-1", clock: () => now);
        sheet.SetPhone("13812345678");
        await sheet.SendAsync();
        Assert.False(sheet.InlineSendEnabled);

        var refreshed = 0;
        sheet.Changed += (_, _) => refreshed++;
        now = now.AddSeconds(30);
        sheet.Tick();

        // The dialog runs its one-second ticker only while the sheet ticks, and each tick redraws
        // the send button from the sheet.
        Assert.True(sheet.Ticking);
        Assert.Equal(1, refreshed);
        Assert.True(sheet.InlineSendEnabled);
    }
}
