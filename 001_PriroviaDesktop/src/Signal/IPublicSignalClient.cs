/*
 * Declares the asynchronous contract for a signalling client: it creates a session for a route,
 * polls for incoming JSON objects, submits envelopes, requests a turn credential, abandons
 * sessions and refreshes the host release version.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Signal;

public interface IPublicSignalClient
{
    Task CreateSession(JsonObject route, CancellationToken cancellation = default);

    /// <summary>
    /// waitMs defaults to 25,000 ms (25 seconds), and each call returns its messages as a list.
    /// </summary>
    Task<List<JsonObject>> Poll(int waitMs = 25_000, CancellationToken cancellation = default);

    Task Submit(JsonNode envelope, CancellationToken cancellation = default);

    Task<JsonObject> RequestTurnCredential(string sessionId, CancellationToken cancellation = default);

    Task AbandonSession(string sessionId, CancellationToken cancellation = default);

    Task RefreshOwnHostReleaseVersion(string appVersion, CancellationToken cancellation = default);
}
