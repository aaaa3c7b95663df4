/*
 * Keeps a paged list of connection records for the account that was signed in when the view model
 * was built, optionally limited to this computer's host device id. LoadAsync fetches the newest
 * page and replaces the list. LoadMoreAsync appends the page after NextCursor and skips record ids
 * that are already loaded. A generation counter, raised only by LoadAsync, lets both methods drop
 * responses from superseded loads, and either load also drops its result once the signed-in
 * account no longer matches. Each state change is reported through the changed callback, while
 * Groups and Footer are recomputed from the list on every read.
 */
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>Bounded account connection-record browser.</summary>
public sealed class ConnectionRecordsViewModel(
    UiServices services,
    IUiHost host,
    Action changed,
    Action openLoginDevices,
    TimeZoneInfo? zone = null)
{
    /// <summary>
    /// Grouping and detail times use this zone, which falls back to the machine's local zone.
    /// </summary>
    private readonly TimeZoneInfo zone = zone ?? TimeZoneInfo.Local;
    /// <summary>
    /// Captured once at construction. If nobody was signed in, this stays null, Current is always
    /// false, and no load can ever start.
    /// </summary>
    private readonly string? accountId = services.Account.Account.SignedIn ? services.Account.Account.AccountId : null;
    private readonly List<ConnectionRecord> records = [];
    /// <summary>
    /// LoadAsync raises this before each request and both loads compare it after awaiting, so a
    /// newer first load makes every older in-flight response stale.
    /// </summary>
    private int generation;

    /// <summary>Panel title.</summary>
    public static string Title => UiL10n.Text("security.records");

    /// <summary>Filter label.</summary>
    public static string AllLabel => UiL10n.Text("records.all_computers");

    /// <summary>Current-computer label.</summary>
    public static string ThisLabel => UiL10n.Text("device.this_computer");

    /// <summary>Empty text.</summary>
    public static string EmptyText => UiL10n.Text("records.empty");

    /// <summary>Failure text.</summary>
    public static string FailedText => LoginDevicesPresentation.Copy.ListRefreshFailed;

    /// <summary>Retry label.</summary>
    public static string RetryLabel => LoginDevicesPresentation.Copy.Retry;

    /// <summary>
    /// True only while the same account that was captured at construction is still signed in; each
    /// load and the detail dialog check it again after awaiting.
    /// </summary>
    private bool Current => accountId is not null && services.Account.Account.SignedIn && services.Account.Account.AccountId == accountId;

    /// <summary>Current host account-device identity.</summary>
    public string? ThisHostDeviceId =>
        services.LoginDevices.Devices.FirstOrDefault(device => JsJson.Bool(device["current"]) == true) is { } current &&
        JsJson.Str(current["hostDeviceId"]) is { } id && AccountRules.DeviceId().IsMatch(id)
            ? id
            : null;

    /// <summary>Whether the current computer has an exact host identity.</summary>
    public bool FilterVisible => ThisHostDeviceId is not null;

    /// <summary>Whether the current-computer filter is applied.</summary>
    public bool ThisComputerOnly { get; private set; }

    /// <summary>Whether first load is active.</summary>
    public bool Loading { get; private set; }

    /// <summary>Whether another bounded page is loading.</summary>
    public bool LoadingMore { get; private set; }

    /// <summary>Whether first load failed.</summary>
    public bool Failed { get; private set; }

    /// <summary>Whether append failed.</summary>
    public bool MoreFailed { get; private set; }

    /// <summary>Retention cutoff for the visible data.</summary>
    public int? VisibleDays { get; private set; }

    /// <summary>Opaque next-page cursor.</summary>
    public string? NextCursor { get; private set; }

    /// <summary>Loaded records.</summary>
    public IReadOnlyList<ConnectionRecord> Records => records;

    /// <summary>Relative groups.</summary>
    public IReadOnlyList<ConnectionRecordGroup> Groups =>
        AccountSecurityPresentation.Groups(records, services.Now, zone);

    /// <summary>Whether ready data is empty.</summary>
    public bool Empty => !Loading && !Failed && VisibleDays is not null && records.Count == 0;

    /// <summary>Retention footer for loaded data.</summary>
    public string? Footer => VisibleDays is { } days && records.Count > 0
        ? AccountSecurityPresentation.Retention(days)
        : null;

    /// <summary>Whether next-page loading may start.</summary>
    public bool CanLoadMore => NextCursor is not null && !Loading && !LoadingMore && !MoreFailed;

    /// <summary>Changes the computer filter and reloads.</summary>
    public Task SetFilterAsync(bool thisComputer)
    {
        // Repeating the current value does nothing, and the this-computer filter is refused when
        // no valid host id exists; switching the filter off is always allowed.
        if (thisComputer == ThisComputerOnly || thisComputer && !FilterVisible)
            return Task.CompletedTask;
        ThisComputerOnly = thisComputer;
        // Clearing the list, cursor and retention before reloading keeps records from the other
        // filter off screen, and a null VisibleDays keeps Empty false until the new page arrives.
        records.Clear();
        NextCursor = null;
        VisibleDays = null;
        return LoadAsync();
    }

    /// <summary>Loads the newest page.</summary>
    public async Task LoadAsync()
    {
        // When the account is not current or no security source exists, this returns without
        // touching Loading or Failed.
        if (!Current || services.AccountSecurity is not { } source)
            return;
        var token = ++generation;
        Loading = true;
        Failed = false;
        // An in-flight append is abandoned here, because its token will no longer match once
        // generation has been raised.
        LoadingMore = false;
        MoreFailed = false;
        changed();
        var result = await CallAsync(() => source.ConnectionRecordsAsync(
            before: null,
            hostDeviceId: ThisComputerOnly ? ThisHostDeviceId : null));
        // A stale response returns before clearing Loading, because the newer load that replaced
        // it still owns that flag.
        if (token != generation || !Current)
            return;
        Loading = false;
        if (Read(result) is { } page)
        {
            // The first page replaces the whole list, so records from an earlier cursor chain are
            // dropped.
            records.Clear();
            records.AddRange(page.Records);
            VisibleDays = page.VisibleDays;
            NextCursor = page.NextCursor;
        }
        else
        {
            // On failure the previously loaded records and cursor are kept, and only Failed is
            // set.
            Failed = true;
        }
        changed();
    }

    /// <summary>Loads the current next page.</summary>
    public async Task LoadMoreAsync(bool retry = false)
    {
        // After an append fails, MoreFailed blocks CanLoadMore, so only a call with retry set can
        // try again.
        if (retry)
            MoreFailed = false;
        if (!CanLoadMore || !Current || services.AccountSecurity is not { } source)
            return;
        // The generation is read but not raised, so an append never invalidates a first load that
        // is running.
        var token = generation;
        var cursor = NextCursor;
        LoadingMore = true;
        changed();
        var result = await CallAsync(() => source.ConnectionRecordsAsync(
            cursor,
            hostDeviceId: ThisComputerOnly ? ThisHostDeviceId : null));
        // If the cursor moved during the await, this page belongs to an old position and is
        // discarded.
        if (token != generation || !Current || cursor != NextCursor)
            return;
        LoadingMore = false;
        if (Read(result) is { } page)
        {
            // Duplicates are removed by ordinal record id, including repeats inside the page
            // itself: with a and b loaded, a page of b, c, c adds only c.
            var known = records.Select(record => record.RecordId).ToHashSet(StringComparer.Ordinal);
            records.AddRange(page.Records.Where(record => known.Add(record.RecordId)));
            NextCursor = page.NextCursor;
            VisibleDays = page.VisibleDays;
        }
        else
            MoreFailed = true;
        changed();
    }

    /// <summary>
    /// Any exception except cancellation becomes a failure result with the code
    /// login-device-network-failed; cancellation still propagates.
    /// </summary>
    private static async Task<AccountSecurityResult> CallAsync(Func<Task<AccountSecurityResult>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return AccountSecurityResult.Failure("login-device-network-failed");
        }
    }

    /// <summary>
    /// Returns null when the call was not Ok or the payload fails contract parsing. Other
    /// exceptions are not caught here.
    /// </summary>
    private static ConnectionRecordPage? Read(AccountSecurityResult result)
    {
        if (!result.Ok)
            return null;
        try
        {
            return AccountSecurityContract.ParseRecords(result.Value);
        }
        catch (AccountDeviceContractException)
        {
            return null;
        }
    }

    /// <summary>Opens a validated detail dialog.</summary>
    public async Task OpenDetailAsync(string recordId)
    {
        // Only records already in the list can be opened; an unknown id does nothing.
        var record = records.FirstOrDefault(record => record.RecordId == recordId);
        if (record is null)
            return;
        var options = DetailOptions(record, services.Now, zone);
        // The dialog can stay open across a sign-out, so the login-devices view opens only if the
        // user confirmed and the account is still current.
        if (await host.ConfirmAsync(options) && Current)
            openLoginDevices();
    }

    /// <summary>Builds the no-destructive record detail.</summary>
    public static ConfirmOptions DetailOptions(ConnectionRecord record, DateTimeOffset now, TimeZoneInfo zone) => new(
        AccountSecurityPresentation.DetailTitle(record),
        AccountSecurityPresentation.DetailLines(record, now, zone),
        UiL10n.Text("records.detail.not_you"),
        UiL10n.Text("common.close"));
}
