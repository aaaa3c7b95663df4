using System.Text.Json.Nodes;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;
using Xunit;

namespace Prirovia.Desktop.Tests.Ui;

/// <summary>The connection-record browser over an account whose record calls the test answers.</summary>
public sealed class ConnectionRecordsViewModelTests
{
    /// <summary>A signed-in account; only the snapshot is read by the browser.</summary>
    private sealed class SignedInAccount : IAccountState
    {
        public AccountSnapshot Account => new(AccountStatus.SignedIn, "account-1");
        public LocalHostView LocalHost => throw new NotSupportedException();
        public bool DeviceRemoved => false;
        public event EventHandler? Changed { add { } remove { } }
        public Task<PhoneLoginStepResult> RequestPhoneCodeAsync(string phone, CancellationToken cancellation = default) => throw new NotSupportedException();
        public Task<(string? ErrorCode, int? ErrorLimit)> SignInAsync(string code, CancellationToken cancellation = default) => throw new NotSupportedException();
        public Task SignOutAsync() => throw new NotSupportedException();
        public Task RetryLocalHostAsync() => throw new NotSupportedException();
        public Task RestartLocalHostAsync() => throw new NotSupportedException();
        public Task RefreshCommerceAsync() => throw new NotSupportedException();
        public Task<string> RequestAccountDeletionAsync() => throw new NotSupportedException();
        public Task<string> CancelAccountDeletionAsync() => throw new NotSupportedException();
    }

    /// <summary>Holds each record call until the test answers it.</summary>
    private sealed class PendingRecords : IAccountSecurity
    {
        public readonly Queue<TaskCompletionSource<AccountSecurityResult>> Calls = new();

        public Task<AccountSecurityResult> ConnectionRecordsAsync(string? before, string? hostDeviceId)
        {
            var call = new TaskCompletionSource<AccountSecurityResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            Calls.Enqueue(call);
            return call.Task;
        }
    }

    private static AccountSecurityResult Page(string? nextCursor) => new(true, new JsonObject
    {
        ["schemaVersion"] = 1,
        ["visibleDays"] = 30,
        ["records"] = new JsonArray(),
        ["nextCursor"] = nextCursor,
    });

    [Fact]
    public async Task ReloadDuringAnAppendLetsTheNextPageLoad()
    {
        var source = new PendingRecords();
        var services = new UiServices(new SignedInAccount(), null!, null!, null!, null!, null!, null!, null!, AccountSecurity: source);
        var browser = new ConnectionRecordsViewModel(services, null!, () => { }, () => { });
        var load = browser.LoadAsync();
        source.Calls.Dequeue().SetResult(Page("cursor-0001"));
        await load;

        var append = browser.LoadMoreAsync();
        var reload = browser.LoadAsync();
        var staleAppend = source.Calls.Dequeue();
        source.Calls.Dequeue().SetResult(Page("cursor-0001"));
        await reload;
        staleAppend.SetResult(Page("cursor-0002"));
        await append;

        // The append the reload superseded is dropped, and the reloaded page can still be extended.
        Assert.Equal("cursor-0001", browser.NextCursor);
        Assert.True(browser.CanLoadMore);
    }
}
