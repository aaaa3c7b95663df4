/*
 * The account service yields a state with a JSON view and an access token. The confirmer checks an
 * expected view key and keeps its last attempt, and the cache revalidates through a
 * caller-supplied confirm callback.
 */
namespace Prirovia.Desktop.Host.Authorization;

public interface IHostDirectoryViewAccountService
{
    (string State, System.Text.Json.Nodes.JsonObject View) View();
    Task<string> CurrentAccessToken();
}

public interface IHostDirectoryViewConfirmer
{
    Task<string> Confirm(string expectedViewKey);
    HostDirectoryViewAttempt LastAttempt { get; }

}

public interface IHostAuthorityRevalidationCache
{
    Task<string> Revalidate(Func<string, Task<string>> confirm);
}
