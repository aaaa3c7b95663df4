/*
 * Runs a two-step remote power action (restart or shutdown) as a small phase machine: idle,
 * preparing, confirm, sending, unknown, done and error. Prepare asks the host for a prepare token
 * and an expiry, Commit sends that token, and Status polls again when the commit outcome is
 * unclear. Every request is built and checked by Request, which also rejects replies once the
 * current callback says the target or action no longer applies. A shared revision counter lets
 * late replies from superseded operations be ignored.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;
namespace Prirovia.Desktop.Session;

public sealed record PowerTarget(string HostId,string Name,string OwnerContext,string Binding,string SourceId,long SourceEpoch);
public sealed record PowerPresentation(string Phase, PowerTarget? Target = null, string? Action = null, string? MessageKey = null) { public string? Message => MessageKey is null ? null : UiL10n.Text(MessageKey); }
public sealed class RemoteSessionPower
{
    /// <summary>
    /// Starts idle, and every change goes through Update so the changed callback fires once per
    /// transition.
    /// </summary>
    public PowerPresentation State { get; private set; } = new("idle");
    private readonly Func<JsonObject, PowerTarget, Task<JsonObject>> send;
    private readonly Func<PowerTarget, string, bool> current;
    private readonly Action changed;
    private readonly Func<double> now;
    private readonly Func<string> uuid;
    /// <summary>
    /// A new operationId is drawn on each Prepare; token holds the prepare token only between a
    /// successful prepare and the next commit, cancel or retire.
    /// </summary>
    private string operationId = "", token = "";
    private double deadline;
    /// <summary>
    /// Each operation takes a new revision and compares it after awaiting, so a reply that arrives
    /// after a newer operation or Retire leaves State untouched.
    /// </summary>
    private long revision;
    public RemoteSessionPower(Func<JsonObject, PowerTarget, Task<JsonObject>> send, Func<PowerTarget, string, bool> current, Action? changed = null, Func<double>? now = null, Func<string>? uuid = null) { this.send = send; this.current = current; this.changed = changed ?? (() => {}); this.now = now ?? (() => MonoClock.WallMs); this.uuid = uuid ?? (() => Guid.NewGuid().ToString("D")); }
    /// <summary>
    /// Yields the host id plus one scope, "system.restart" for action "restart" and
    /// "system.shutdown" for anything else, or null when the target is no longer current.
    /// </summary>
    public static (string HostId, IReadOnlyList<string> Scopes)? ReauthorizationRequest(PowerTarget target, string action, Func<PowerTarget, bool> current) => current(target) ? (target.HostId, new[] { action == "restart" ? "system.restart" : "system.shutdown" }) : null;
    private void Update(PowerPresentation state) { State = state; changed(); }
    private bool IsPhase(string phase) => State.Phase == phase;
    /// <summary>
    /// The scope is checked both before sending and after the reply, and the reply must echo the
    /// same operationId and action; any mismatch or unparsable reply throws, which callers turn
    /// into a phase.
    /// </summary>
    private async Task<JsonObject> Request(string type, PowerTarget target, string action)
    { if (!current(target, action)) throw new InvalidOperationException("scope-retired"); var request = new JsonObject { ["version"] = 1, ["type"] = type, ["operationId"] = operationId, ["action"] = action, ["sourceId"] = target.SourceId }; if (type is "power.commit" or "power.cancel") request["prepareToken"] = token; if (RemotePowerContract.ParseRequest(request) is null) throw new InvalidOperationException("invalid-request");
      var result = RemotePowerContract.ParseResult(await send(request, target)); if (!current(target, action) || result is null || JsJson.Str(result["operationId"]) != operationId || JsJson.Str(result["action"]) != action) throw new InvalidOperationException("scope-retired"); return result; }
    /// <summary>
    /// Ignored while another operation is in flight; a reply only opens confirm if state is
    /// "prepared", the token is non-empty and expiresAtMs lies in the future.
    /// </summary>
    public async Task Prepare(PowerTarget target, string action)
    { if (State.Phase is "preparing" or "confirm" or "sending" or "unknown" || !current(target, action)) return; var mine = ++revision; operationId = uuid(); token = ""; deadline = 0; Update(new("preparing", target, action));
      try { var result = await Request("power.prepare", target, action); if (mine != revision) return; if (JsJson.Str(result["state"]) != "prepared" || string.IsNullOrEmpty(JsJson.Str(result["prepareToken"])) || JsJson.Num(result["expiresAtMs"]) is not { } expires || expires <= 0 || expires <= now()) { Update(new("error", target, action, "power.result.not_allowed")); return; } token = JsJson.Str(result["prepareToken"])!; deadline = expires; Update(new("confirm", target, action)); }
      catch { if (mine == revision) Update(new("error", target, action, "power.result.cannot_confirm")); } }
    /// <summary>
    /// Only runs from confirm; an expired deadline or stale scope becomes a cancel. A failed send
    /// goes to unknown rather than error because the commit may have reached the host.
    /// </summary>
    public async Task Commit()
    { if (State.Phase != "confirm" || State.Target is not { } target || State.Action is not { } action) return; if (deadline <= now() || !current(target, action)) { await Cancel(); return; } var mine = ++revision; Update(new("sending", target, action));
      try { var result = await Request("power.commit", target, action); if (mine == revision && IsPhase("sending")) Result(result, target, action); }
      catch { if (mine == revision && IsPhase("sending")) Update(new("unknown", target, action, "power.result.pending_result")); }
      finally { if (mine == revision) token = ""; } }
    /// <summary>
    /// Polls only from unknown; a fresh target must keep the same HostId and OwnerContext. Failures
    /// are swallowed so the phase stays unknown and the poll can be retried.
    /// </summary>
    public async Task Status(PowerTarget? freshTarget = null)
    { if (State.Phase != "unknown" || State.Target is not { } old || State.Action is not { } action || (freshTarget ?? old) is not { } target || target.HostId != old.HostId || target.OwnerContext != old.OwnerContext || !current(target, action)) return; token = ""; var mine = ++revision; Update(State with { Target = target });
      try { var result = await Request("power.status", target, action); if (mine == revision && State.Phase == "unknown") Result(result, target, action); } catch { } }
    /// <summary>
    /// "dispatching" and "outcome-unknown" keep the action in unknown for Status; any other state,
    /// other than "accepted", is an error, with "permission-denied" shown separately.
    /// </summary>
    private void Result(JsonObject result, PowerTarget target, string action)
    { var resultState = JsJson.Str(result["state"]); if (resultState == "accepted") { Update(new("done", target, action, "power.result.accepted")); return; } if (resultState is "dispatching" or "outcome-unknown") { Update(new("unknown", target, action, "power.result.pending_result")); return; } Update(new("error", target, action, JsJson.Str(result["reason"]) == "permission-denied" ? "power.result.denied" : "power.result.not_run")); }
    /// <summary>
    /// A sending commit becomes unknown since it may still run; preparing or confirm simply returns
    /// to idle.
    /// </summary>
    public void Retire() { revision++; token = ""; if (State.Phase == "sending") Update(State with { Phase = "unknown", MessageKey = "power.result.pending_result" }); else if (State.Phase is "preparing" or "confirm") Update(new("idle")); }
    /// <summary>
    /// The UI goes idle before the network call; a cancel is only sent when a prepare token was
    /// held in confirm, and its failure is ignored.
    /// </summary>
    public async Task Cancel()
    { if (State.Phase is "sending" or "unknown") return; var phase = State.Phase; var target = State.Target; var action = State.Action; var mine = ++revision; Update(new("idle")); if (phase == "confirm" && target is not null && action is not null && current(target, action)) { try { await Request("power.cancel", target, action); } catch { } } if (mine == revision) token = ""; }
}

public sealed record DevicePowerOutcome(string Kind, string Message);
public sealed record DevicePowerHost(string DeviceId, string DisplayName, string Platform);
