/*
 * Routes a power payload to the matching handler slot. It returns (true, response) only when a
 * request parsed, was permitted before the call and is still permitted after it. Every other path,
 * including any exception, returns (false, empty object). The Permitted check combines retirement,
 * capability allowance and the source scope, and is passed to handlers so they can recheck it
 * while they await.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Power;

/// <summary>
/// Handles the host-owned remote power service requests.
/// </summary>
public static class KernelPowerServiceLane
{
    public static async Task<(bool Handled, JsonObject Response)> Handle(
        JsonNode payload, long sourceEpoch, KernelCommandBinding binding,
        KernelPowerOwner? owner, Func<string, bool> allowed,
        Func<bool> retired, KernelPowerHandlers handlers)
    {
        try
        {
            // Without an owner nothing is handled, because Power needs the owner to build its
            // scope.
            if (owner is null) return (false, new());
            var availability = RemotePowerContract.ParseAvailabilityRequest(payload);
            var extras = RemotePowerContract.ParseExtrasRequest(payload);
            var wake = RemotePowerContract.ParseWakeSendRequest(payload);
            var extended = RemotePowerContract.ParseExtendedRequest(payload);
            // Whichever parse succeeds first supplies sourceId; if several match, availability is
            // also routed first below.
            if ((availability ?? extras ?? wake ?? extended) is not { } controls)
                return (false, new());
            var sourceId = JsJson.Str(controls["sourceId"]);
            var scope = handlers.PowerScope?.Invoke(sourceId, sourceEpoch);
            // Extended actions map to their own capability, wake needs "system.wake", and
            // availability and extras need only "visual.view".
            var capability = extended is not null
                ? RemotePowerContract.ExtendedCapability(
                    JsJson.Str(extended["action"]))
                : wake is not null ? "system.wake" : "visual.view";
            // A missing PowerScope slot leaves the scope null, which denies every request.
            bool Permitted() => !retired() && allowed(capability)
                && (scope?.Invoke() ?? false);
            if (!Permitted()) return (false, new());
            if (availability is not null && handlers.PowerAvailable is not null)
            {
                var response = await handlers.PowerAvailable(Permitted);
                // A response is discarded if permission lapsed while the handler awaited.
                if (Permitted()) return (true, response);
            }
            else if (extras is not null && handlers.PowerExtras is not null)
            {
                var response = await handlers.PowerExtras(Permitted);
                if (Permitted()) return (true, response);
            }
            else if (wake is not null && handlers.WakeSend is not null)
            {
                var response = await handlers.WakeSend(wake, Permitted);
                if (Permitted()) return (true, response);
            }
            else if (extended is not null && handlers.Power is not null)
            {
                var response = await handlers.Power(extended, Permitted,
                    binding, sourceEpoch, owner);
                if (Permitted()) return (true, response);
            }
            // Also reached when the matching handler slot is null.
            return (false, new());
        }
        catch { return (false, new()); }
    }
}
