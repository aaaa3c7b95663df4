/*
 * Gives the bundled host the owner account's base URL, HTTP client, device claim, a sign-in check
 * and a session pin.
 */
namespace Prirovia.Desktop.Host.Embedded;

public interface IBundledHostOwnerAccount
{
    string AccountBaseUrl();
    System.Net.Http.HttpClient Http { get; }
    Prirovia.Desktop.Account.DesktopDeviceClaim DeviceClaim { get; }
    bool IsSignedInTo(string accountId);
    Task<BundledHostOwnerSessionPin> PinSession();
}
