/*
 * An authenticated wrapper hands out the authorization client. That client polls for pending host
 * authorizations or waits for them with a millisecond value and a cancellation token, and posts a
 * JSON decision for each request id.
 */
namespace Prirovia.Desktop.Host.Authorization;

public interface IAccountHostAuthenticatedClient
{
    Task<IAccountHostAuthorizationClient> Client();
}

public interface IAccountHostAuthorizationClient
{
    Task<System.Text.Json.Nodes.JsonArray> PollPendingAccountHostAuthorizations();
    Task<AccountHostAuthorizationWaitResult> WaitPendingAccountHostAuthorizations(
        int waitMs, CancellationToken signal);
    Task<System.Text.Json.Nodes.JsonObject> DecideAccountHostAuthorization(string requestId,
        System.Text.Json.Nodes.JsonObject resolution);
}
