namespace Prirovia.Desktop.Account;

// Current device access authority for one desktop-account operation.
public interface IAccountDeviceAccessProvider
{
    Task<string> DeviceId();
    /// <summary>
    /// The force flag asks for a fresh token rather than a held one.
    /// </summary>
    Task<string> AccessToken(bool force);
    void Clear();
}
