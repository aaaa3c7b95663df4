using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Host.Preview;

namespace Prirovia.Desktop.Host.Kernel;

public sealed partial class SessionKernelHostClient
{
    private sealed partial class ActiveRequestScope
    {
        internal void SendAnswer(string answerSdp)
        {
            // The call is dropped unless this scope is still the host's active session and an
            // offer has already arrived. Without this check, an answer produced late by a retired
            // attempt could be sent for whichever session replaced it.
            if (Host.active != current || !current.OfferReceived)
            {
                return;
            }
            Host.Diagnostic("kernel-answer-produced", null);
            // Every copied node is passed through DeepClone because a System.Text.Json node can
            // belong to only one parent, and adding a node that is still attached elsewhere
            // throws. The grantId is "grant_" followed by the lowercase hex SHA-256 of the grant's
            // id, a newline and the attempt value. For grant "g1" on attempt 2, the hashed text is
            // "g1\n2", so each attempt gets its own id. The hostNonce is 32 fresh random bytes,
            // base64url-encoded.
            Task<bool> sent = Host.SendBody(current, new JsonObject
            {
                ["kind"] = "session-accept",
                ["answerSdp"] = answerSdp,
                ["grantId"] = "grant_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsJson.Str(grant["grantId"]) + "\n" + attempt))),
                ["grantedCapabilities"] = grantCapabilities.DeepClone(),
                ["grantExpiresAt"] = message["expiresAt"]!.DeepClone(),
                ["hostNonce"] = NodeBase64.EncodeUrl(RandomNumberGenerator.GetBytes(32))
            });
            // SendAnswer does not await the send. The result is checked later in
            // OnAnswerSubmitted.
            Then(sent, OnAnswerSubmitted);
        }

        internal void OnAnswerSubmitted(Task task)
        {
            // The cast assumes the Task<bool> that SendBody returned. A faulted or cancelled send,
            // or a false result, passes silently with no diagnostic.
            if (task.IsCompletedSuccessfully && ((Task<bool>)task).Result)
            {
                Host.Diagnostic("kernel-answer-submitted", null);
            }
        }

        internal void SendIceCandidate(JsonObject? candidate)
        {
            if (Host.active != current)
            {
                return;
            }
            // A null candidate marks the end of candidate gathering. It is sent as "ice-complete"
            // with no candidate field.
            JsonObject body = candidate == null
                ? new JsonObject { ["kind"] = "ice-complete" }
                : new JsonObject { ["kind"] = "ice-candidate", ["candidate"] = candidate.DeepClone() };
            KernelLoop.Forget(Host.SendBody(current, body));
        }

        internal void SetCancelCode(string code)
        {
            if (Host.active == current)
            {
                // ??= keeps the first code that was set. Later calls during the same session
                // cannot overwrite it.
                current.CancelCode ??= code;
            }
        }

        internal void HandleDesktopInputFailure()
        {
            if (Host.active != current)
            {
                return;
            }
            // Whether desktop input is still current decides how the session ends. If it is, the
            // reason is "media-failed" with "network"; otherwise it is "desktop-changed" with
            // "error".
            bool inputCurrent = Host.DesktopInputCurrent(current);
            KernelLoop.Forget(Host.End(true, inputCurrent ? "media-failed" : "desktop-changed", inputCurrent ? "network" : "error", null, false));
        }

        internal void RelayControlMessage(string payload)
        {
            ControlMessageRelay relay = new ControlMessageRelay { Session = this, payload = payload };
            if (Host.active != current)
            {
                return;
            }
            // A desktop transition in progress sees the payload first. If its Receive returns
            // true, the message is consumed there and not relayed.
            if (current.DesktopTransition?.Receive(relay.payload) ?? false)
            {
                return;
            }
            KernelLoop.Forget(relay.RelayControlAsync());
        }

        internal void OnSourceClosed(double sourceEpoch)
        {
            // This is evaluated before OnSourceClosed is invoked, so the secondary-display check
            // sees the state from before that callback ran.
            bool secondary = Host.active == current && (Host.options.WasSecondaryDisplay?.Invoke(sourceEpoch) ?? false);
            if (Host.active == current)
            {
                Host.options.OnSourceClosed?.Invoke(sourceEpoch);
            }
            // The active check is repeated after the callback, and options.IsCurrent() must also
            // hold. Either check failing means no recovery and no SourceClosed reply.
            if (Host.active != current || !Host.options.IsCurrent())
            {
                return;
            }
            // When a secondary display closes and the transition can recover, the session is
            // recovered instead of reporting SourceClosed.
            if (secondary && (current.DesktopTransition?.CanRecover() ?? false))
            {
                KernelLoop.Forget(RecoverDesktopAsync());
                return;
            }
            // The version 1 SourceClosed message carries the binding's session id, generation and
            // nonce, so the reply is tied to this exact session instance.
            KernelLoop.Forget(Host.options.Media.ControlReply(generation, JsJson.Stringify(new JsonObject
            {
                ["version"] = 1,
                ["type"] = "SourceClosed",
                ["sessionId"] = binding.SessionId,
                ["generation"] = binding.Generation,
                ["nonce"] = binding.Nonce,
                ["sourceEpoch"] = sourceEpoch
            })));
        }

        /// <summary>
        /// Any exception from Recover is swallowed. If this scope is still active, the session is
        /// ended as "desktop-changed".
        /// </summary>
        internal async Task RecoverDesktopAsync()
        {
            try
            {
                await current.DesktopTransition!.Recover();
            }
            catch
            {
                if (Host.active == current)
                {
                    await Host.End(true, "desktop-changed", null, null, false);
                }
            }
        }

        internal void ObservePreviewStatus(KernelPreviewStatus status)
        {
            // Status is ignored for a retired scope or when no preview exists. Usage is reported
            // only after the preview has observed the new status.
            if (Host.active != current || current.Preview == null)
            {
                return;
            }
            current.Preview.Observe(status);
            Host.ReportPreviewUsage(current, false);
        }

        internal void RelayServiceMessage(string payload)
        {
            // There is no active check here. ServiceMessageRelay checks activity itself before it
            // replies.
            ServiceMessageRelay relay = new ServiceMessageRelay { Session = this, payload = payload };
            KernelLoop.Forget(relay.RelayServiceAsync());
        }

        internal void RefreshPreview()
        {
            if (Host.active != current)
            {
                return;
            }
            Host.ReportPreviewUsage(current, false);
            // Usage is reported before the refresh starts. Only a faulted refresh ends the
            // session, and only while this scope is still active.
            Then(previewNow.Refresh(), OnPreviewRefreshed);
        }

        internal void OnPreviewRefreshed(Task task)
        {
            if (task.IsFaulted && Host.active == current)
            {
                KernelLoop.Forget(Host.End(true, "media-failed", null, null, false));
            }
        }

        internal async Task ApplyMediaProfileAsync(Func<bool> allowed, KernelMediaProfile profile)
        {
            // allowed is checked both before and after the awaited SetMediaProfile. The two error
            // codes show whether the profile was refused up front or the scope was retired while
            // it was being applied; in the second case, the profile may already have reached the
            // media layer.
            if (!allowed())
            {
                throw new InvalidOperationException("kernel-profile-unavailable");
            }
            KernelMediaProfile planned = PlanProfile(current, profile);
            planned.Requested = Requested(profile);
            await Host.options.Media.SetMediaProfile(generation, planned);
            if (!allowed())
            {
                throw new InvalidOperationException("kernel-profile-retired");
            }
        }
    }

    private sealed class PreviewClosure
    {
        /// <summary>
        /// This is the preview generation captured for this closure. Policy goes to that
        /// generation, not to whatever generation is current when the call runs.
        /// </summary>
        public long previewGeneration;
        public ActiveRequestScope Session = null!;

        internal Task SetPreviewPolicy(KernelPreviewPolicy policy)
        {
            return Session.Host.options.Media.SetPreviewPolicy(previewGeneration, policy);
        }
    }

    private sealed class TvInputGate
    {
        public Func<bool> allowed = null!;
        public ActiveRequestScope Session = null!;

        internal bool IsTvInputAllowed()
        {
            // TV input needs three things: allowed, no privacy restriction on TV for this session,
            // and active input authority for this session id and generation.
            return allowed() && !Session.current.TvRestrictedForPrivacy && Session.Host.InputAuthorityActive(Session.binding.SessionId, Session.generation);
        }
    }

    private sealed class DesktopInputRecoveryCheck
    {
        public Func<bool> allowed = null!;
        public ActiveRequestScope Session = null!;

        internal bool CanRecoverInput()
        {
            // The checks short-circuit, so DesktopInputCurrent is consulted only when recovery is
            // allowed and possible and privacy has not been requested.
            if (allowed() && (Session.current.DesktopTransition?.CanRecover() ?? false) && !Session.current.PrivacyRequested)
            {
                return Session.Host.DesktopInputCurrent(Session.current);
            }
            return false;
        }
    }

    private sealed class ControlAuthorityGate
    {
        public Func<bool> allowed = null!;
        public ActiveRequestScope Session = null!;

        internal bool IsControlInputAuthorized()
        {
            // ControlAuthorityGate, MagicButtonFocusContext and InputContextRequest all apply the
            // same two-part test: allowed plus input authority for this binding's session id and
            // generation.
            return allowed() && Session.Host.InputAuthorityActive(Session.binding.SessionId, Session.generation);
        }
    }

    private sealed class MagicButtonFocusContext
    {
        public Func<bool> allowed = null!;
        public ActiveRequestScope Session = null!;

        internal bool IsMagicButtonFocusAuthorized()
        {
            return allowed() && Session.Host.InputAuthorityActive(Session.binding.SessionId, Session.generation);
        }
    }

    private sealed class InputContextRequest
    {
        public Func<bool> allowed = null!;
        public ActiveRequestScope Session = null!;

        internal bool IsInputContextAuthorized()
        {
            return allowed() && Session.Host.InputAuthorityActive(Session.binding.SessionId, Session.generation);
        }
    }

    private sealed class ControlMessageRelay
    {
        public string payload = null!;
        public ActiveRequestScope Session = null!;

        internal async Task RelayControlAsync()
        {
            try
            {
                // The input handler gets the payload first. The view handler receives it only when
                // input returns a null reply.
                JsonObject? reply = await Session.input.Receive(payload) ?? await Session.view.Receive(payload);
                // A reply is sent only if the scope is still active and the options are still
                // current when the handlers finish.
                if (reply != null && Session.Host.active == Session.current && Session.Host.options.IsCurrent())
                {
                    await Session.Host.options.Media.ControlReply(Session.generation, JsJson.Stringify(reply));
                }
            }
            catch
            {
                if (Session.Host.active == Session.current)
                {
                    // Any failure from the handlers or from sending the reply ends the active
                    // session as "media-failed" with "other".
                    KernelLoop.Forget(Session.Host.End(true, "media-failed", null, "other", false));
                }
            }
        }
    }

    private sealed class ServiceMessageRelay
    {
        public string payload = null!;
        public ActiveRequestScope Session = null!;

        internal async Task RelayServiceAsync()
        {
            try
            {
                JsonObject? reply = await Session.service.Receive(payload);
                // Service replies also require that the session has not passed ExpiresAtMs by the
                // host's clock. Exceptions are swallowed without ending the session, unlike
                // control relays.
                if (reply != null && Session.Host.active == Session.current && Session.Host.options.IsCurrent() && Session.Host.Now() < Session.current.ExpiresAtMs)
                {
                    await Session.Host.options.Media.ServiceReply(Session.generation, JsJson.Stringify(reply));
                }
            }
            catch
            {
            }
        }
    }

    private sealed class RelayCredentialRefresher
    {
        public SessionKernelHostClient Host = null!;
        public Active current = null!;
        public JsonObject initial = null!;

        internal bool IsSessionActive()
        {
            // A refresh counts only for the active scope, after the session has started, while the
            // options are current and before expiry.
            return Host.active == current && current.Started && Host.options.IsCurrent() && Host.Now() < current.ExpiresAtMs;
        }

        internal async Task<RelayCredential> RequestRelayCredentialAsync()
        {
            JsonObject turn = await Host.RequestTurn(current);
            // The new TURN response must name the same session, host device and controller device
            // as the initial one. Any mismatch throws instead of returning a credential.
            if (JsJson.Str(turn["sessionId"]) != JsJson.Str(initial["sessionId"])
                || JsJson.Str(turn["hostDeviceId"]) != JsJson.Str(initial["hostDeviceId"])
                || JsJson.Str(turn["controllerDeviceId"]) != JsJson.Str(initial["controllerDeviceId"]))
            {
                throw new InvalidOperationException("session-kernel-host-turn-binding-invalid");
            }
            return new RelayCredential(JsJson.Str(turn["username"]), JsJson.Str(turn["credential"]), JsJson.Str(turn["expiresAt"]));
        }

        internal async Task RefreshRelayCredentialAsync(RelayCredential next)
        {
            if (!IsSessionActive())
            {
                throw new InvalidOperationException("session-kernel-host-session-retired");
            }
            // The credential is applied to the generation from current.Binding. It is pushed only
            // after IsSessionActive passes.
            await Host.options.Media.RefreshRelayCredential(current.Binding.Generation, next.Username, next.Credential);
        }

        internal void ReportCredentialRefresh(RelayCredentialRefreshResult result)
        {
            // Any result other than Failed or Refreshed is reported as
            // "kernel-turn-refresh-stopped".
            Host.Diagnostic(result switch
            {
                RelayCredentialRefreshResult.Failed => "kernel-turn-refresh-failed",
                RelayCredentialRefreshResult.Refreshed => "kernel-turn-refreshed",
                _ => "kernel-turn-refresh-stopped"
            }, null);
        }
    }

    private sealed class CapabilityDenialCheck
    {
        public JsonObject grant = null!;

        internal bool IsCapabilityMissing(JsonNode? capability)
        {
            // A capability counts as missing when its string form is not included in the grant's
            // "capabilities" node.
            return !Includes(grant["capabilities"], JsJson.Str(capability));
        }
    }

    private sealed partial class EndState
    {
        public bool notify;
        public SessionKernelHostClient Host = null!;
        public Channel? closingSocket;
        public Active current = null!;
        public JsonObject? cancelFields;
        public Task? previous;
        public bool normalTvDisconnect;
        public TaskCompletionSource? completion;
        public Task? closing;
    }
}
