/*
 * Runs one kernel channel connection for the host client and scopes each active session's
 * requests. ChannelSession sends a Hello once the transport opens and arms an open timeout. It
 * then passes each incoming text message through a serial task chain, where ChannelReady brings
 * the host online and starts heartbeats. ChannelRefreshed, session and error messages update or
 * end the active session. Closing clears the host-wide channel state, ends the session and
 * reconnects only if the connect epoch is still current. Most ActiveRequestScope methods check
 * that Host.active is still the scope's session both before and after awaiting media, display or
 * focus callbacks, so a session replaced mid-call is refused.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Preview;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Host.Kernel;

partial class SessionKernelHostClient
{
	private sealed partial class ChannelSession
	{
		public SessionKernelHostClient Host = null!;

		/// <summary>
		/// Checked through Host.Current so callbacks from an earlier connect attempt are dropped.
		/// </summary>
		public long connectEpoch;

		/// <summary>
		/// Host.socket is compared by reference with this to tell whether this is still the live
		/// channel.
		/// </summary>
		public Channel channel = null!;

		public PublicDeviceAccessGrant grant = null!;

		/// <summary>
		/// Set to true on ChannelReady and faulted on failure or close; Try* calls mean only the
		/// first outcome sticks.
		/// </summary>
		public TaskCompletionSource<bool> ready = null!;

		/// <summary>
		/// Tail of the message chain: each queued message awaits the previous one, so handlers run
		/// one at a time in arrival order.
		/// </summary>
		public Task chain = Task.CompletedTask;

		/// <summary>
		/// Messages accepted but not yet finished: raised in OnMessage and lowered in the finally
		/// of ChainMessage.
		/// </summary>
		public int queued;

		public KernelChannelHeartbeat? heartbeat;

		public Action? heartbeatPoll;

		/// <summary>
		/// Cancel action for the pending open timer; invoked on ready, failure, close and before
		/// re-arming.
		/// </summary>
		public Action? openTimeout;

		/// <summary>
		/// Kept so an Error that answers the Hello can be told apart from errors about sessions.
		/// </summary>
		public string? helloRequestId;

		/// <summary>
		/// Reported by OnChannelFailed in place of the generic failure code.
		/// </summary>
		public string? upgradeRejection;

		/// <summary>
		/// The open window runs until ChannelReady; a channel still not ready when it ends fails as
		/// timed out and is closed.
		/// </summary>
		internal void ArmOpenTimeout()
		{
			// Cancels any earlier timer first so only one open timeout is pending.
			openTimeout?.Invoke();
			openTimeout = KernelLoop.Timeout(() =>
			{
				// The timer does nothing if the channel became ready or was replaced meanwhile.
				if (ready.Task.IsCompleted || !ReferenceEquals(Host.socket, channel))
				{
					return;
				}
				// A rejection code already recorded during the upgrade wins over the timeout code.
				upgradeRejection ??= "kernel-channel-timeout";
				OnChannelFailed();
				Host.Terminate(channel);
			}, OpenTimeoutMs);
		}

		internal void StopHeartbeat()
		{
			heartbeat?.Stop();
			heartbeat = null;
			heartbeatPoll?.Invoke();
			heartbeatPoll = null;
		}

		/// <summary>
		/// The Hello names this host's role, its network generation and, for an auxiliary client,
		/// its lane; ChannelReady must follow within the open window.
		/// </summary>
		internal void SendHello()
		{
			// A fresh id per Hello, matched later against Error replies.
			helloRequestId = "hello_" + Guid.NewGuid().ToString("D");
			var hello = new JsonObject
			{
				["version"] = 1,
				["type"] = "Hello",
				["requestId"] = helloRequestId,
				["generation"] = 0,
				["role"] = "host",
				["networkGeneration"] = Host.networkGeneration,
				["renewalVersion"] = 1
			};
			if (Host.options.Lane is { } lane)
			{
				hello["lane"] = lane;
			}
			// A failed send terminates the channel instead of waiting for the open timeout.
			try
			{
				channel.Transport.Send(JsJson.Stringify(hello));
			}
			catch
			{
				Host.Terminate(channel);
			}
		}

		internal void OnMessage(string data, bool binary)
		{
			// Events from a superseded epoch or a replaced socket are ignored.
			if (!Host.Current(connectEpoch) || !ReferenceEquals(Host.socket, channel))
			{
				return;
			}

			if (!binary)
			{
				try
				{
					// HeartbeatAck is handled here rather than queued, so slow handlers in the
					// chain cannot delay it.
					if (HostJs.TryParse(data, out var value) &&
							value is JsonObject acknowledgement &&
							JsJson.Str(acknowledgement["type"]) == "HeartbeatAck")
					{
						SessionKernelMessages.ValidateServerMessage(acknowledgement, Host.Now());
						// An ack while offline, or one not matching the outstanding heartbeat
						// request, counts as a protocol violation.
						if (!Host.online ||
								heartbeat?.Acknowledge(JsJson.Str(acknowledgement["requestId"])) != true)
						{
							throw new InvalidOperationException("session-kernel-heartbeat-invalid");
						}
						return;
					}
					// Other text is only checked for parseable JSON here; full handling happens in
					// ChainMessage.
					if (!HostJs.TryParse(data, out _))
					{
						throw new InvalidOperationException("session-kernel-message-invalid");
					}
				}
				catch
				{
					Host.Diagnostic("kernel-message-failed", "kernel-message-invalid");
					Host.Terminate(channel);
					return;
				}
			}

			// Binary frames always terminate the channel. The queue limit is 32 pending messages:
			// with 32 unfinished, the next one raises queued to 33 and terminates the channel.
			if (binary || ++queued > 32)
			{
				Host.Terminate(channel);
				return;
			}
			chain = ChainMessage(chain, data);
		}

		internal async Task ChainMessage(Task previous, string data)
		{
			try
			{
				// An earlier message's fault is swallowed so it cannot block the messages queued
				// after it.
				await previous;
			}
			catch
			{
			}
			string failureCode = "kernel-message-invalid";
			try
			{
				try
				{
					// Rechecked after waiting in the chain, because the channel may have been
					// replaced while this message was queued.
					if (!Host.Current(connectEpoch) || !ReferenceEquals(Host.socket, channel))
					{
						return;
					}
					JsonObject value = (JsonObject)JsJson.Parse(data);
					string text = JsJson.Str(value["type"]);
					// Picks the diagnostic code to report if this message fails, based on its
					// type.
					failureCode = text switch
					{
						"ConnectIntent" => "kernel-intent-failed",
						"SessionReady" => "kernel-ready-failed",
						"Signal" => "kernel-signal-failed",
						_ => "kernel-message-invalid",
					};
					if (!HostJs.Is(value["version"], 1.0))
					{
						throw new InvalidOperationException("session-kernel-host-version-invalid");
					}
					if (text == "ChannelReady")
					{
						// ChannelReady is accepted only while offline, at generation 0, with an
						// expiry in the future and no later than the grant's. For example, a grant
						// ending at T+60s and an expiresAt of T+90s is rejected.
						double val = JsDate.Parse(JsJson.Str(value["expiresAt"]));
						if (Host.online || !HostJs.Is(value["generation"], 0.0) || val > JsDate.Parse(grant.ExpiresAt) || !(val > Host.Now()))
						{
							throw new InvalidOperationException("session-kernel-host-channel-expiry-invalid");
						}
						// The open window ends here, so the timeout is cancelled before the host
						// goes online.
						openTimeout?.Invoke();
						Host.online = true;
						Host.retryMs = 250.0;
						// Cancel codes are enabled only for cancelCodeVersion 1.
						channel.CancelCode = HostJs.Is(value["cancelCodeVersion"], 1.0);
						Host.Diagnostic("kernel-channel-ready");
						// Heartbeats run on the monotonic clock and are polled once a second.
						heartbeat = new KernelChannelHeartbeat(SendHeartbeat, OnHeartbeatTimeout, () => MonoClock.NowMs, OnHeartbeatDelayed);
						heartbeatPoll = KernelLoop.Interval(() =>
						{
							heartbeat?.Poll();
						}, 1000.0);
						Host.options.OnState?.Invoke("online");
						Host.ScheduleChannelExpiry(channel, connectEpoch, JsJson.Str(value["expiresAt"]), HostJs.Is(value["renewalVersion"], 1.0));
						// Resolved last, after online state, heartbeats and expiry scheduling are
						// in place.
						ready.TrySetResult(true);
					}
					else if (text == "ChannelRefreshed")
					{
						// A refresh must answer the outstanding token request. It needs the same
						// request id, generation 0, exactly the expected expiresAt string, and an
						// expiry strictly later than the current one.
						if (Host.tokenReply is not { } reply ||
								JsJson.Str(value["requestId"]) != reply.Item1 ||
								!HostJs.Is(value["generation"], 0.0) ||
								JsJson.Str(value["expiresAt"]) != reply.Item2 ||
								!(JsDate.Parse(JsJson.Str(value["expiresAt"])) > Host.channelExpiresAt))
						{
							throw new InvalidOperationException("session-kernel-refresh-invalid");
						}
						// Cleared before completing the waiter so the same reply cannot be
						// consumed twice.
						Host.tokenReply = null;
						Host.ScheduleChannelExpiry(channel, connectEpoch, JsJson.Str(value["expiresAt"]), true);
						reply.Item3.TrySetResult();
					}
					else if (text == "ConnectIntent")
					{
						await Host.AcceptIntent(value);
					}
					else if (text == "SessionReady")
					{
						await Host.AcceptReady(value);
					}
					else if (text == "SessionRenewed")
					{
						await Host.AcceptRenewal(value);
					}
					else if (text == "Signal")
					{
						await Host.AcceptSignal(value);
					}
					else if (text == "SessionClosed")
					{
						// Only a close naming the active intent ends it; the last argument is true
						// when the peer's reason is "user".
						if (Host.active != null && SessionKernelHostClient.Matches(Host.active.Intent!, value))
						{
							await Host.End(false, "user", "peer", null, JsJson.Str(value["reason"]) == "user");
						}
					}
					else if (text == "Error")
					{
						// Before going online, an Error answering the Hello is logged with its
						// mapped rejection code.
						if (!Host.online && helloRequestId != null && JsJson.Str(value["requestId"]) == helloRequestId)
						{
							Host.Diagnostic("kernel-channel-failed", SessionKernelDiagnostics.HelloRejectionCode(JsJson.Str(value["code"])));
						}
						// An Error for the active session's request id ends that session.
						if (Host.active != null && Host.active.Binding.RequestId == JsJson.Str(value["requestId"]))
						{
							await Host.End(false, "user", "error", null, false);
						}
					}
				}
				catch
				{
					// Any failure ends the session as media-failed and terminates the channel. A
					// failing End is ignored so Terminate still runs.
					Host.Diagnostic("kernel-message-failed", failureCode);
					try
					{
						await Host.End(true, "media-failed", null, "signaling", false);
					}
					catch
					{
					}
					Host.Terminate(channel);
				}
			}
			finally
			{
				// Runs on every exit, including the early return for a stale channel, so the queue
				// count stays accurate.
				queued--;
			}
		}

		internal void SendHeartbeat(string requestId)
		{
			// Throws rather than sending when the channel is stale, not open, or has more than 256
			// KiB (262,144 bytes) buffered; the exception goes back to the heartbeat's caller.
			if (!Host.Current(connectEpoch) ||
					!ReferenceEquals(Host.socket, channel) ||
					!Host.SocketOpen(channel) ||
					channel.BufferedAmount > 262_144)
			{
				throw new InvalidOperationException("session-kernel-heartbeat-unavailable");
			}
			channel.Transport!.Send(JsJson.Stringify(new JsonObject
			{
				["version"] = 1,
				["type"] = "Heartbeat",
				["requestId"] = requestId,
				["generation"] = 0
			}));
		}

		internal void OnHeartbeatTimeout()
		{
			// A heartbeat timeout terminates the channel only if it is still the current one.
			if (Host.Current(connectEpoch) && ReferenceEquals(Host.socket, channel))
			{
				Host.Diagnostic("kernel-channel-unresponsive");
				Host.Terminate(channel);
			}
		}

		internal void OnHeartbeatDelayed()
		{
			if (Host.Current(connectEpoch) && ReferenceEquals(Host.socket, channel))
			{
				Host.Diagnostic("kernel-channel-delayed");
			}
		}

		internal void PollHeartbeat()
		{
			heartbeat?.Poll();
		}

		internal void OnChannelClosed()
		{
			// The Closed flag makes repeated close events a no-op; the actual cleanup is deferred
			// to the kernel loop.
			if (channel.Closed)
			{
				return;
			}
			channel.Closed = true;
			KernelLoop.Defer(FinishClose);
		}

		internal void FinishClose()
		{
			// The heartbeat, open timer and ready task are cleaned up even when this channel was
			// already replaced.
			StopHeartbeat();
			openTimeout?.Invoke();
			ready.TrySetException(new InvalidOperationException("session-kernel-host-channel-closed"));
			// Host-wide state is reset only when this is still the host's socket.
			if (!ReferenceEquals(Host.socket, channel))
			{
				return;
			}
			Host.socket = null;
			Host.online = false;
			Host.Diagnostic("kernel-channel-closed", "kernel-channel-closed");
			Host.refresh?.Invoke();
			Host.refresh = null;
			Host.tokenRenew?.Invoke();
			Host.tokenRenew = null;
			// A refresh still awaiting its reply is faulted so its caller does not hang.
			if (Host.tokenReply is { } reply)
			{
				reply.Item3.TrySetException(new InvalidOperationException("session-kernel-refresh-closed"));
			}
			Host.tokenReply = null;
			// Reconnect is scheduled only after the network-caused End completes.
			Then(Host.End(false, "user", "network"), ScheduleReconnectIfCurrent);
		}

		internal void ScheduleReconnectIfCurrent()
		{
			// Offline is reported in all cases, but a reconnect only for the current epoch.
			Host.options.OnState?.Invoke("offline");
			if (Host.Current(connectEpoch))
			{
				Host.ScheduleReconnect(connectEpoch);
			}
		}

		internal void OnOpen()
		{
			// Marked open even when stale, but the Hello goes out only on the live socket.
			channel.Open = true;
			if (ReferenceEquals(Host.socket, channel))
			{
				SendHello();
			}
		}

		internal void CheckOpenTimeout()
		{
			// Arms the timeout only while the channel is still connecting (not closed, not yet
			// open).
			if (ReferenceEquals(Host.socket, channel) && !channel.Closed && !channel.Open)
			{
				ArmOpenTimeout();
			}
		}

		internal void SetUpgradeRejection(string code)
		{
			upgradeRejection = code;
		}

		internal void OnChannelFailed()
		{
			// Uses the recorded upgrade rejection when there is one, then cancels the timer and
			// faults ready.
			Host.Diagnostic("kernel-channel-failed", upgradeRejection ?? "kernel-channel-failed");
			openTimeout?.Invoke();
			ready.TrySetException(new InvalidOperationException("session-kernel-host-channel-failed"));
		}
	}

	private sealed partial class ActiveRequestScope
	{
		public SessionKernelHostClient Host = null!;

		/// <summary>
		/// The session this scope serves; comparing Host.active with it by reference detects that
		/// the session was ended or replaced.
		/// </summary>
		public SessionKernelHostClient.Active current = null!;

		public SessionKernelInputBinding binding;

		/// <summary>
		/// Passed to every media call so it acts on this session's media generation.
		/// </summary>
		public long generation;

		/// <summary>
		/// Data-only sessions are refused view and input.
		/// </summary>
		public bool dataOnly;

		public JsonArray grantCapabilities;

		public SessionKernelProcessMedia native;

		/// <summary>
		/// Handed to the TV display, which receives it on each call.
		/// </summary>
		public Func<(string Id, double Generation)?> selected;

		public Func<SessionKernelInputBinding, bool, Func<bool>, Task<string>> privacyScreen;

		public string[] serviceCapabilities;

		public JsonObject grant;

		public string attempt;

		public JsonObject message;

		public SessionKernelInputGate input;

		public SessionKernelViewGate view;

		public SessionKernelServiceGate service;

		public HostPreviewSession previewNow;

		public Action<Task> PendingContinuation;

		public Action<Task> FaultContinuation;

		/// <summary>
		/// Ends the session only if it is still active, without awaiting End.
		/// </summary>
		internal void RevokeActive()
		{
			if (ReferenceEquals(Host.active, current))
			{
				KernelLoop.Forget(Host.End(true, "revoked"));
			}
		}

		internal bool IsViewAuthorityActive()
		{
			return ReferenceEquals(Host.active, current) &&
				Host.ViewAuthorityActive(binding.SessionId, generation);
		}

		internal Task SendControlReply(string payload)
		{
			return Host.options.Media.ControlReply(generation, payload);
		}

		internal bool CanInput()
		{
			return ReferenceEquals(Host.active, current) &&
				!dataOnly &&
				Host.InputAuthorityActive(binding.SessionId, generation);
		}

		internal bool IsViewAllowed()
		{
			// Every condition must hold, including expiry and host currency; only an explicit
			// false from the same-account check denies.
			return ReferenceEquals(Host.active, current) &&
				current.Ready &&
				current.Started &&
				SessionKernelHostClient.Includes(grantCapabilities, "visual.view") &&
				!dataOnly &&
				Host.Now() < current.ExpiresAtMs &&
				Host.options.IsCurrent() &&
				Host.options.AuthorizeSameAccountRequest(current.Authorization!) != false;
		}

		internal async Task<JsonArray> ListSourcesAsync(Func<bool> allowed)
		{
			var listSources = Host.options.ListSources;
			return listSources != null ? await listSources(allowed) : new JsonArray();
		}

		internal Task<JsonObject> ReceiveTvDisplay(string command, string device, Func<bool> allowed)
		{
			if (!native.TvDisplaySupported)
			{
				throw new InvalidOperationException("tv-display-unavailable");
			}
			// The TV display is created on first use and then kept on the host for later calls.
			Host.tvDisplay ??= new SessionKernelTvDisplay(
					native,
					Host.HostServiceHttpClient,
					JsUrl.Parse(Host.options.BaseUrl).Origin,
					Host.tokens.GetGrant,
					Host.Now);
			return Host.tvDisplay.Receive(
					command,
					device,
					binding,
					selected,
					new TvInputGate { Session = this, allowed = allowed }.IsTvInputAllowed);
		}

		internal Task<IReadOnlyList<KernelDisplay>> ListDisplaysAsync(Func<bool> allowed)
		{
			// Displays are listed only when the desktop transition can recover and privacy was not
			// requested; otherwise the list is empty.
			IReadOnlyList<KernelDisplay> value = current.DesktopTransition?.CanRecover() == true &&
					!current.PrivacyRequested
					? Host.options.ListDisplays!(allowed)
					: Array.Empty<KernelDisplay>();
			return Task.FromResult(value);
		}

		internal Task<(string Id, long Generation)> SelectDisplayAsync(string sourceId, Func<bool> allowed)
		{
			DesktopInputRecoveryCheck check = new DesktopInputRecoveryCheck
			{
				Session = this,
				allowed = allowed
			};
			// Selection gets a recovery check bound to this scope, so the selector can re-test
			// authority.
			return Host.options.SelectDisplay!(sourceId, check.CanRecoverInput);
		}

		internal async Task<JsonObject> FocusInputAsync(string sourceId, Func<bool> allowed)
		{
			ControlAuthorityGate gate = new ControlAuthorityGate
			{
				Session = this,
				allowed = allowed
			};
			// Authority is checked before the call ("unavailable") and again after it ("retired"),
			// since it can end while awaiting.
			if (!gate.IsControlInputAuthorized() || Host.options.FocusedInput == null)
			{
				throw new InvalidOperationException("kernel-focus-unavailable");
			}
			JsonObject focused = await Host.options.FocusedInput(sourceId, gate.IsControlInputAuthorized);
			if (!gate.IsControlInputAuthorized())
			{
				throw new InvalidOperationException("kernel-focus-retired");
			}
			return focused;
		}

		internal async Task<JsonObject> FocusMagicButtonAsync(string sourceId, Func<bool> allowed)
		{
			MagicButtonFocusContext context = new MagicButtonFocusContext
			{
				Session = this,
				allowed = allowed
			};
			// Same before-and-after authority pattern as focus input, using the magic-button
			// check.
			if (!context.IsMagicButtonFocusAuthorized() || Host.options.MagicButtonFocus == null)
			{
				throw new InvalidOperationException("kernel-focus-unavailable");
			}
			JsonObject focused = await Host.options.MagicButtonFocus(sourceId, context.IsMagicButtonFocusAuthorized);
			if (!context.IsMagicButtonFocusAuthorized())
			{
				throw new InvalidOperationException("kernel-focus-retired");
			}
			return focused;
		}

		internal bool HasInputAuthority()
		{
			return Host.InputAuthorityActive(binding.SessionId, generation);
		}

		internal async Task<JsonObject> GetInputContextAsync(string sourceId, Func<bool> allowed)
		{
			InputContextRequest request = new InputContextRequest
			{
				Session = this,
				allowed = allowed
			};
			// Same before-and-after authority pattern, with the context error codes.
			if (!request.IsInputContextAuthorized() || Host.options.InputContext == null)
			{
				throw new InvalidOperationException("kernel-context-unavailable");
			}
			JsonObject inputContext = await Host.options.InputContext(sourceId, request.IsInputContextAuthorized);
			if (!request.IsInputContextAuthorized())
			{
				throw new InvalidOperationException("kernel-context-retired");
			}
			return inputContext;
		}

		internal async Task<IReadOnlyList<KernelHostTimingEntry>> GetHostTimingAsync(Func<bool> allowed)
		{
			// A null ledger, a replaced session or a refused allowed() reports unavailable; after
			// Settled(3000.0) the checks are repeated.
			KernelHostTimingLedger ledger = Host.options.Media.HostTiming(generation)!;
			if (ledger == null || !ReferenceEquals(Host.active, current) || !allowed())
			{
				throw new InvalidOperationException("kernel-host-timing-unavailable");
			}
			await ledger.Settled(3000.0);
			if (!ReferenceEquals(Host.active, current) || !allowed())
			{
				throw new InvalidOperationException("kernel-host-timing-retired");
			}
			return ledger.Snapshot();
		}

		internal Task<JsonNode?> GetNetworkStatusAsync(Func<bool> allowed)
		{
			// Returns null instead of throwing when the session is no longer active or not
			// allowed.
			return Task.FromResult<JsonNode?>((!ReferenceEquals(Host.active, current) || !allowed()) ? null : Host.options.Media.NetworkStatus(generation));
		}

		internal JsonObject? GetMediaState(Func<bool> allowed)
		{
			if (!ReferenceEquals(Host.active, current) || !allowed())
			{
				return null;
			}
			JsonObject? state = Host.options.Media.MediaState(generation);
			// Advertises display switching only when selection is possible and more than one
			// display is listed.
			if (state?["caps"] is JsonObject caps && !current.PrivacyRequested && current.DesktopTransition?.CanRecover() == true && Host.options.SelectDisplay != null && Host.options.ListDisplays?.Invoke(allowed).Count > 1)
			{
				caps["displays"] = true;
			}
			return state;
		}

		internal void ReportMediaFeedback(MediaReceiverFeedback feedback)
		{
			// Feedback for a replaced session is dropped.
			if (ReferenceEquals(Host.active, current))
			{
				Host.options.Media.MediaFeedback(generation, feedback);
			}
		}

		internal async Task RequestH264FallbackAsync(Func<bool> allowed)
		{
			if (!ReferenceEquals(Host.active, current) || !allowed())
			{
				throw new InvalidOperationException("kernel-codec-fallback-unavailable");
			}
			await Host.options.Media.RequestH264Fallback(generation);
			if (!ReferenceEquals(Host.active, current) || !allowed())
			{
				throw new InvalidOperationException("kernel-codec-fallback-retired");
			}
		}

		internal async Task SetCaptureCursorAsync(bool capture, Func<bool> allowed)
		{
			if (!ReferenceEquals(Host.active, current) || !allowed())
			{
				throw new InvalidOperationException("kernel-cursor-unavailable");
			}
			await Host.options.Media.SetCaptureCursor(generation, capture);
			if (!ReferenceEquals(Host.active, current) || !allowed())
			{
				throw new InvalidOperationException("kernel-cursor-retired");
			}
		}

		/// <summary>
		/// Turning privacy off when it was never requested returns "off" without calling the
		/// callback; the flags are cleared only if the callback reports "off".
		/// </summary>
		internal async Task<string> SetPrivacyScreenAsync(bool enabled, Func<bool> allowed)
		{
			if (!enabled)
			{
				if (!current.PrivacyRequested)
				{
					return "off";
				}
				string result = await privacyScreen(binding, false, IsControlGrantActive);
				if (result == "off")
				{
					current.PrivacyRequested = false;
					current.TvRestrictedForPrivacy = false;
				}
				return result;
			}
			if (!allowed() || !IsControlGrantActive())
			{
				return "failed";
			}
			// Flags are set before the TV display stops, so TV stays restricted while the screen
			// changes.
			current.PrivacyRequested = true;
			current.TvRestrictedForPrivacy = true;
			if (Host.tvDisplay is { } display)
			{
				await display.Stop();
			}
			if (!IsControlGrantActive())
			{
				return "failed";
			}
			string text = await privacyScreen(
					binding,
					true,
					IsControlGrantActive);
			// If privacy could not take effect, the TV restriction is lifted while
			// PrivacyRequested stays set.
			if (text is "off" or "unsupported")
			{
				current.TvRestrictedForPrivacy = false;
			}
			// Authority lost during the awaits turns any result into "failed".
			return allowed() && IsControlGrantActive() ? text : "failed";
		}

		internal bool IsControlGrantActive()
		{
			return Host.ControlGrantActive(current);
		}

		internal bool IsCapabilityAllowed(string capability)
		{
			// A "power" purpose limits capabilities to visual.view and system.* ones. For example,
			// power plus input.control is false. input.control and clipboard.write also need the
			// desktop input to be current.
			return ReferenceEquals(Host.active, current) &&
				current.Ready &&
				current.Started &&
				SessionKernelHostClient.Includes(grantCapabilities, capability) &&
				(!(JsJson.Str(current.Intent!["purpose"]) == "power") ||
					capability == "visual.view" ||
					capability.StartsWith("system.", StringComparison.Ordinal)) &&
				Host.Now() < current.ExpiresAtMs &&
				Host.options.IsCurrent() &&
				(capability is not "input.control" and not "clipboard.write" ||
					Host.DesktopInputCurrent(current)) &&
				Host.options.AuthorizeSameAccountRequest(current.Authorization!) != false;
		}

		internal bool HasServiceCapability(JsonNode? capability)
		{
			return serviceCapabilities.Contains(JsJson.Str(capability));
		}

		internal void NotifyConnected()
		{
			// Notification is sent only for a session that is still active, ready, current and
			// unexpired.
			if (ReferenceEquals(Host.active, current) &&
					current.Ready &&
					Host.options.IsCurrent() &&
					Host.Now() < current.ExpiresAtMs)
			{
				Host.NotifySession(current, "connected");
			}
		}
	}
}
