/*
 * Declares a lookup of connection records that takes an optional before value and host device id,
 * plus enums for diagnostic switches, account status and device-deletion outcomes.
 */
using System.Threading.Tasks;

namespace Prirovia.Desktop.Ui.Contracts;

public interface IAccountSecurity
{
    Task<AccountSecurityResult> ConnectionRecordsAsync(string? before, string? hostDeviceId);
}

public enum DiagnosticSwitch
{
    ConnectionDiagnostics,
    ConnectionStatsOverlay
}

public enum AccountStatus
{
    Unsettled,
    SignedIn,
    SignedOut
}

public enum DeviceDeleteOutcome
{
    Deleted,
    CameOnline,
    VerificationRequired,
    Failed,
    SelfRemoved,
    SignedOut
}
