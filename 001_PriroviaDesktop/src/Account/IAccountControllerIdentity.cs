/*
 * Chooses a Controller identity selection for an account. That selection can then go through
 * legacy-conflict resolution, claim confirmation or removal replacement, and CurrentClaim returns
 * the device claim in effect.
 */
namespace Prirovia.Desktop.Account;

// Exclusive authority for the fixed account Controller identity.
public interface IAccountControllerIdentity
{
    AccountControllerIdentitySelection SelectAccount(string accountId);
    AccountControllerIdentitySelection ResolveLegacyConflict(
        AccountControllerIdentitySelection selection);
    void ConfirmClaim(AccountControllerIdentitySelection selection);
    AccountControllerIdentitySelection ReplaceRemoved(
        AccountControllerIdentitySelection selection);
    DesktopDeviceClaim CurrentClaim();
}
