using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Authorization {
    /// <summary>Revoked-account response.</summary>
    /// <param name="Status">Server status body.</param>
    /// <param name="RevokedControllerDeviceIds">Revoked controller device ids.</param>
    public sealed record RevokedAccountHostAuthorizations(
        JsonObject Status,
        IReadOnlyList<string> RevokedControllerDeviceIds);

    /// <summary>Host receipt created before account registration.</summary>
    /// <param name="Receipt">Host receipt document.</param>
    /// <param name="AcknowledgementCreatedAt">Acknowledgement timestamp.</param>
    public sealed record PendingHostBindingReceipt(
        JsonObject Receipt,
        string AcknowledgementCreatedAt);
}
