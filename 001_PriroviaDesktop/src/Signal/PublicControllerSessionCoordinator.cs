/*
 * Runs the controller side of a public signaling session in three steps: Prepare, then
 * SubmitOffer, then Close or Clear. Prepare creates a signal session, exchanges key-init and
 * key-accept with the host, fetches a TURN credential and stores a Negotiation under the session
 * id. SubmitOffer checks host trust again, sends a sealed session-init and validates the host's
 * accept or close. The negotiations map and the per-session inbox are shared state.
 * WaitForEnvelope buffers polled envelopes for any session, so a later wait can pick them up.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Lan;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

/// <summary>
/// Public Controller signaling/session lifecycle, without native RTC objects.
/// </summary>
public sealed class PublicControllerSessionCoordinator
{
    /// <summary>
    /// Used for the STUN entry only when the TURN credential has no natProbeUrls array.
    /// </summary>
    public static readonly string[] DefaultStunUrls = ["stun:stun.signal.example:3478"];
    /// <summary>
    /// RouteTtlMs puts the signal session's expiresAt five minutes after creation, and
    /// NegotiationTimeoutMs limits each WaitForEnvelope call to 45 seconds.
    /// </summary>
    public const double RouteTtlMs = 300_000, NegotiationTimeoutMs = 45_000;
    public const int CreateSessionRetryDelayMs = 300;
    private readonly IPublicSignalAuthenticatedClient authenticatedClient;
    private readonly string controllerDeviceId;
    private readonly Func<string,string,PairedDevice?> findPairedHost;
    /// <summary>
    /// Optional fallback lookup; when it is null, only a paired host that meets the relay trust
    /// rules can be authorized.
    /// </summary>
    private readonly Func<string,string,PairedDevice?>? findAccountAuthorizedHost;
    private readonly Func<string,string> signSerializedPayload;
    /// <summary>
    /// Wall-clock source for session timestamps, peer sealing and grant lifetimes.
    /// </summary>
    private readonly Func<double> clock;
    private readonly string[] stunUrls;
    private readonly Func<int,Task> wait;
    /// <summary>
    /// monotonicNowMs measures Prepare's stage timings, and deadlineNowMs measures WaitForEnvelope
    /// deadlines.
    /// </summary>
    private readonly Func<double> monotonicNowMs, deadlineNowMs;
    private readonly IProtocolRandom random;
    /// <summary>
    /// One entry per prepared session; a null RequestedCapabilities means no offer has been sent
    /// yet.
    /// </summary>
    private readonly Dictionary<string, Negotiation> negotiations = new(StringComparer.Ordinal);
    /// <summary>
    /// Envelopes that were polled but not yet consumed, grouped by sessionId; an entry is removed
    /// once its list empties.
    /// </summary>
    private readonly Dictionary<string, List<JsonObject>> inbox = new(StringComparer.Ordinal);

    /// <summary>
    /// Every optional delegate falls back to the system clock, Task.Delay or the system random
    /// source, so tests can inject deterministic ones.
    /// </summary>
    public PublicControllerSessionCoordinator(IPublicSignalAuthenticatedClient authenticatedClient, string controllerDeviceId, Func<string,string,PairedDevice?> findPairedHost, Func<string,string> signSerializedPayload, Func<string,string,PairedDevice?>? findAccountAuthorizedHost = null, Func<double>? clock = null, string[]? stunUrls = null, Func<int,Task>? wait = null, Func<double>? monotonicNowMs = null, Func<double>? deadlineNowMs = null, IProtocolRandom? random = null)
    {
        this.authenticatedClient=authenticatedClient; this.controllerDeviceId=controllerDeviceId; this.findPairedHost=findPairedHost;
        this.findAccountAuthorizedHost=findAccountAuthorizedHost; this.signSerializedPayload=signSerializedPayload;
        this.clock=clock??(()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        this.stunUrls=stunUrls??DefaultStunUrls;
        this.wait=wait??(milliseconds=>Task.Delay(milliseconds));
        this.monotonicNowMs=monotonicNowMs??SystemClock.Instance.MonotonicMs;
        this.deadlineNowMs=deadlineNowMs??(()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        this.random=random??SystemProtocolRandom.Instance;
    }

    /// <summary>
    /// Only windows and macos hosts get a route; for other hosts SubmitOffer leaves
    /// remoteTrafficRoute out of the offer.
    /// </summary>
    public static string? SignalRemoteTrafficRoute(string hostPlatform, string route) => hostPlatform is "windows" or "macos" ? route : null;
    /// <summary>
    /// Examples: attemptBypass false gives "default"; ("win32", true, false) gives "default";
    /// ("win32", true, true) and ("linux", true, false) both give "physical-bypass".
    /// </summary>
    public static string SessionRemoteTrafficRoute(string controllerPlatform, bool attemptBypass, bool controllerBypassActive) =>
        !attemptBypass ? "default" : controllerPlatform is "win32" or "darwin" && !controllerBypassActive ? "default" : "physical-bypass";

    private static bool HasContractCode(Exception error, string code) => error is ContractException typed && typed.Code == code;
    /// <summary>
    /// Rounds halves upward, so 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    private static double JsRound(double value) => Math.Floor(value + 0.5);
    /// <summary>
    /// Source is "paired" or "account", and SubmitOffer requires the same source again.
    /// </summary>
    private sealed record Authorization(PairedDevice Host, string Source);

    public async Task<PublicControllerPreparedSession> Prepare(string hostDeviceId)
    {
        var timingStartedAt = monotonicNowMs();
        // Elapsed time since the anchor, rounded and clamped to 0..120000 ms. The anchor is never
        // moved, so every timing counts from the start of Prepare: a key accept at 850 ms reports
        // 850.
        double Duration(ref double anchor) { var value=Math.Min(120_000, Math.Max(0,JsRound(monotonicNowMs()-anchor))); return value; }
        var client = await authenticatedClient.Client().ConfigureAwait(false);
        var accountId = authenticatedClient.Status().AccountId;
        if (string.IsNullOrEmpty(accountId)) throw new InvalidOperationException("Public Controller account binding is unavailable.");
        var accountHost = findPairedHost(accountId, hostDeviceId);
        // Without a fallback lookup, a paired host that fails the relay trust rules is rejected
        // here; with a fallback, ResolveAuthorizedHost decides.
        if (!(accountHost != null && accountHost.OwnerAccountId == accountId && accountHost.TrustState == "trusted" && accountHost.RevokedAt == null && accountHost.AllowedTransports.Contains("relay")) && findAccountAuthorizedHost == null) throw new InvalidOperationException("Host is not trusted for public transport.");
        var host = ResolveAuthorizedHost(accountId, hostDeviceId) ?? throw new InvalidOperationException("Host is not trusted for public transport.");
        var accountHostAuthorizedMs = Duration(ref timingStartedAt);

        var sessionId="";var connectionAttemptId="";
        // Two attempts at most, each with fresh random ids. Only a
        // "public-signal-service-unavailable" contract error on the first attempt leads to a delay
        // and a retry; any other error, or a second failure, propagates.
        for(var createAttempt=0;createAttempt<2;createAttempt++){
            // 18 random bytes encode to 24 base64url characters.
            var now=clock();sessionId="publicsession_"+NodeBase64.EncodeUrl(random.Bytes(18));connectionAttemptId="attempt_"+NodeBase64.EncodeUrl(random.Bytes(18));
            try{await client.CreateSession(new(){["accountId"]=accountId,["sessionId"]=sessionId,["controllerDeviceId"]=controllerDeviceId,["hostDeviceId"]=hostDeviceId,["connectionAttemptId"]=connectionAttemptId,["attemptNumber"]=1,["createdAt"]=JsDate.ToIsoString(now),["expiresAt"]=JsDate.ToIsoString(now+RouteTtlMs)}).ConfigureAwait(false);break;}
            catch(Exception error){ if(createAttempt!=0||!HasContractCode(error,"public-signal-service-unavailable"))throw; await wait(CreateSessionRetryDelayMs).ConfigureAwait(false); }
        }
        var signalSessionCreatedMs = Duration(ref timingStartedAt);

        // Binds the peer to the account, session, attempt and both devices, and uses the host's
        // SPKI public key for the key exchange.
        var peer=new PublicSignalPeerSession("controller", new PublicSignalBinding(accountId,sessionId,connectionAttemptId,controllerDeviceId,hostDeviceId),host.Host.PublicKeySpkiBase64,signSerializedPayload,clock,random);
        await client.Submit(peer.CreateKeyInit()).ConfigureAwait(false);
        // The key-accept must carry this connectionAttemptId and must be accepted before the peer
        // seals or opens payloads.
        var key=await WaitForEnvelope(client,sessionId,connectionAttemptId,["key-accept"]).ConfigureAwait(false);peer.AcceptKeyAccept(key);
        var keyAcceptedMs = Duration(ref timingStartedAt);
        var ice=await client.RequestTurnCredential(sessionId).ConfigureAwait(false);
        var turnCredentialMs = Duration(ref timingStartedAt);
        // A null RequestedCapabilities marks the session as ready for exactly one offer.
        negotiations[sessionId]=new Negotiation{Client=client,Peer=peer,Host=host.Host,AccountId=accountId,AuthorizationSource=host.Source,TurnCredential=ice,ConnectionAttemptId=connectionAttemptId,RequestedCapabilities=null};
        // The first ICE server is STUN-only, using the credential's natProbeUrls when it is an
        // array and stunUrls otherwise. The second is the TURN server with urls, username and
        // credential.
        return new PublicControllerPreparedSession(sessionId,connectionAttemptId,hostDeviceId,[
            new PublicIceServer(((ice["natProbeUrls"] as JsonArray) is {} native? [..native.Select(JsJson.Str)] : [..stunUrls]),null,null),
            new PublicIceServer([..((JsonArray)ice["urls"]!).Select(JsJson.Str)],JsJson.Str(ice["username"]),JsJson.Str(ice["credential"]))],
            new PublicControllerPreparePerformanceTimings(accountHostAuthorizedMs,signalSessionCreatedMs,keyAcceptedMs,turnCredentialMs));
    }

    public async Task<PublicControllerSessionAnswer> SubmitOffer(PublicControllerOffer input)
    {
        // A second offer on the same session fails because RequestedCapabilities is already set.
        if(!negotiations.TryGetValue(input.SessionId,out var n)||n.RequestedCapabilities!=null)throw new InvalidOperationException("Public Controller session is not prepared for an offer.");
        // A different signed-in account drops both the negotiation and its queued envelopes.
        if(authenticatedClient.Status().AccountId!=n.AccountId){negotiations.Remove(input.SessionId);inbox.Remove(input.SessionId);throw new InvalidOperationException("Host public transport permission changed.");}
        var authorized=ResolveAuthorizedHost(n.AccountId,n.Host.DeviceId);
        var current=authorized?.Host;
        // The host must still be authorized, through the same source and with the same key
        // fingerprint that Prepare used; otherwise the negotiation is dropped.
        if(current==null||authorized!.Source!=n.AuthorizationSource||current.PublicKeyFingerprintSha256!=n.Host.PublicKeyFingerprintSha256){negotiations.Remove(input.SessionId);throw new InvalidOperationException("Host public transport permission changed.");}
        // The list must contain visual.view, have no ordinal duplicates, hold only active
        // capabilities and stay within the host's grant. For example,
        // ["visual.view","visual.view"] fails the duplicate check.
        if(!input.RequestedCapabilities.Contains("visual.view")||input.RequestedCapabilities.Distinct(StringComparer.Ordinal).Count()!=input.RequestedCapabilities.Count||!input.RequestedCapabilities.All(RemoteCapabilityPolicy.IsActive)||input.RequestedCapabilities.Any(c=>!current.GrantedCapabilities.Contains(c)))
            throw new InvalidOperationException("Requested public capabilities exceed the paired Controller grant.");
        if(input.IceTransportPolicy is not (null or "all" or "relay"))throw new InvalidOperationException("Invalid public ICE transport policy.");
        if(input.RemoteTrafficRoute is not ("physical-bypass" or "default"))throw new InvalidOperationException("Invalid public remote traffic route.");
        // Default values are left out of the offer: profile auto at 30 fps, transport null or
        // "all", and slot "a".
        var profile=input.Profile is {Quality:"auto",MaxFps:30}?null:input.Profile;
        var transport=input.IceTransportPolicy=="relay"?"relay":null;
        var route=SignalRemoteTrafficRoute(current.Platform,input.RemoteTrafficRoute);
        var slotId=input.SlotId=="a"?null:input.SlotId;
        var offer=new JsonObject{["kind"]="session-init"};
        if(slotId!=null)offer["slotId"]=slotId;
        offer["sourceId"]=input.SourceId;offer["offerSdp"]=input.OfferSdp;
        offer["requestedCapabilities"]=new JsonArray([..input.RequestedCapabilities.Select(c=>(JsonNode?)c)]);
        // Each offer gets a fresh 24-byte nonce, which encodes to 32 characters.
        offer["controllerNonce"]=NodeBase64.EncodeUrl(random.Bytes(24));
        if(profile!=null)offer["profile"]=new JsonObject{["quality"]=profile.Quality,["maxFps"]=profile.MaxFps};
        if(transport!=null)offer["iceTransportPolicy"]=transport;if(route!=null)offer["remoteTrafficRoute"]=route;
        if(input.RequiredFrameBinding!=null)offer["requiredFrameBinding"]=input.RequiredFrameBinding;
        var envelope=n.Peer.Seal(offer);
        // Set after sealing and before submitting, so even a failed submit leaves the session
        // unable to take another offer.
        n.RequestedCapabilities=[.. input.RequestedCapabilities];
        await n.Client.Submit(envelope).ConfigureAwait(false);
        // Accepts either outcome for this attempt; a close is turned into an error below.
        var response=await WaitForEnvelope(n.Client,input.SessionId,n.ConnectionAttemptId,["session-accept","session-close"]).ConfigureAwait(false);
        var payload=n.Peer.Open(response); var kind=JsJson.Str(payload["kind"]);
        // The host's reason becomes a localized message through CloseMessage.
        if(kind=="session-close"){negotiations.Remove(input.SessionId);inbox.Remove(input.SessionId);throw new InvalidOperationException(CloseMessage(JsJson.Str(payload["reason"])));}
        List<string> granted=kind=="session-accept" ? [..((JsonArray)payload["grantedCapabilities"]!).Select(JsJson.Str)]:[];
        // The grant lifetime comes from grantId and grantExpiresAt, measured against the current
        // clock; a null result is treated as invalid.
        var grant=kind=="session-accept"?PublicSessionGrantLifetime.Create(input.SessionId,n.ConnectionAttemptId,JsJson.Str(payload["grantId"]),JsJson.Str(payload["grantExpiresAt"]),clock()):null;
        // An accept must grant only requested, active capabilities and must include visual.view;
        // anything else drops the session state.
        if(kind!="session-accept"||!granted.All(RemoteCapabilityPolicy.IsActive)||granted.Any(c=>!input.RequestedCapabilities.Contains(c))||!granted.Contains("visual.view")||grant==null)
        {negotiations.Remove(input.SessionId);inbox.Remove(input.SessionId);throw new InvalidOperationException("Host returned an invalid public session grant.");}
        FreshMidFrameBinding.SessionBinding? binding=null;
        // When a binding is required, the host's frameBinding, mediaMids and activeMediaMid must
        // validate, and only "fresh-mid-v1" matching the host is accepted. Any exception,
        // including one from Validate, drops the session state and is rethrown.
        try{if(input.RequiredFrameBinding!=null){binding=FreshMidFrameBinding.Validate(payload["frameBinding"],payload["mediaMids"],payload["activeMediaMid"]);if(input.RequiredFrameBinding!="fresh-mid-v1"||binding.FrameBinding!=input.RequiredFrameBinding)throw new InvalidOperationException("Host returned an invalid strict fresh-MID binding.");}}
        catch(Exception){negotiations.Remove(input.SessionId);inbox.Remove(input.SessionId);throw;}
        // On success the negotiation stays stored, so Close can still notify the host.
        return new PublicControllerSessionAnswer(input.SessionId,JsJson.Str(payload["answerSdp"]),JsJson.Str(payload["grantId"]),granted,JsJson.Str(payload["grantExpiresAt"]),binding?.FrameBinding,binding?.MediaMids,binding?.ActiveMediaMid);
    }

    public async Task Close(string sessionId)
    {
        // Local state is removed first, so the session is gone even if notifying the host fails.
        negotiations.Remove(sessionId,out var n);inbox.Remove(sessionId);
        if(n == null)return;
        JsonObject? envelope=null;
        // If sealing fails, the close notice is skipped and only the abandon call runs.
        try{ envelope = n.Peer.Seal(new(){["kind"]="session-close",["reason"]="user"}); }catch{}
        await CleanupSignalRoute(
            async()=>{if(envelope!=null)await n.Client.Submit(envelope).ConfigureAwait(false);},
            () => n.Client.AbandonSession(sessionId)).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops all local sessions and clears the authenticated client without notifying any host.
    /// </summary>
    public void Clear(){negotiations.Clear();inbox.Clear();authenticatedClient.Clear();}
    public List<string> AccountSessionIds() => [.. negotiations.Keys];

    private Authorization? ResolveAuthorizedHost(string accountId, string deviceId)
    {
        var paired=findPairedHost(accountId,deviceId);
        // A paired device must also be owned by the account. The account fallback below is only
        // consulted when this paired check fails, and it has no owner check.
        if(paired is {TrustState:"trusted",RevokedAt:null,AllowedTransports:var paired_transports}&&paired.OwnerAccountId==accountId&&paired_transports.Contains("relay"))return new(paired,"paired");
        var account=findAccountAuthorizedHost?.Invoke(accountId,deviceId);
        return account is {TrustState:"trusted",RevokedAt:null,AllowedTransports:var account_transports}&&account_transports.Contains("relay")?new(account,"account"):null;
    }
    private sealed class Negotiation {public required IPublicSignalClient Client{get;init;}public required PublicSignalPeerSession Peer{get;init;}public required PairedDevice Host{get;init;}public required string AccountId{get;init;}public required string AuthorizationSource{get;init;}public required JsonObject TurnCredential{get;init;}public required string ConnectionAttemptId{get;init;}public List<string>? RequestedCapabilities{get;set;}}
    private async Task<JsonObject> WaitForEnvelope(IPublicSignalClient client,string sessionId,string connectionAttemptId,string[] kinds)
    {
        var deadline=deadlineNowMs()+NegotiationTimeoutMs;
        while(deadlineNowMs()<deadline)
        {
            var queued=inbox.GetValueOrDefault(sessionId)??[];
            // Matches on attempt id and kind; envelopes for other attempts or kinds stay queued.
            var matched=queued.FindIndex(envelope=>JsJson.Str(envelope["payload"]!["connectionAttemptId"])==connectionAttemptId&&kinds.Contains(JsJson.Str(envelope["payload"]!["kind"])));
            if(matched>=0){var envelope=queued[matched];queued.RemoveAt(matched);if(queued.Count==0)inbox.Remove(sessionId);return envelope;}
            // Each poll waits at most 25 s or the remaining time, so a 45 s deadline becomes a 25
            // s poll followed by one of about 20 s.
            var waitMs=(int)Math.Max(0,Math.Min(25_000,deadline-deadlineNowMs()));
            foreach(var envelope in await client.Poll(waitMs).ConfigureAwait(false))
            {
                var payload=envelope["payload"]!;
                // Envelopes addressed to another device are discarded.
                if(JsJson.Str(payload["toDeviceId"])!=controllerDeviceId)continue;
                var sid=JsJson.Str(payload["sessionId"]);
                // Envelopes for other sessions are queued too, for their own later waits.
                if(!inbox.TryGetValue(sid,out var typedQueue))inbox[sid]=typedQueue=[];
                typedQueue.Add(envelope);
            }
        }
        // On timeout the negotiation is removed, while any queued envelopes for the session stay.
        negotiations.Remove(sessionId);
        // A key-accept timeout gets a localized hint to check that the host is online and allows
        // public access for this controller; other kinds get a generic message.
        if(kinds is ["key-accept"])throw new TimeoutException("等待被控端公网身份确认超时。请确认被控端已上线，并在 Host 本机对当前控制端开启“允许公网”。");
        throw new TimeoutException($"Timed out waiting for public {string.Join(" or ",kinds)}.");
    }

    /// <summary>
    /// Sends the notice, waits the grace period, then abandons the session; failures in notify and
    /// abandon are swallowed. A graceMs outside 0..1000 throws before anything runs, and 0 skips
    /// the delay.
    /// </summary>
    public static async Task CleanupSignalRoute(Func<Task> notify, Func<Task> abandon, int graceMs = 100, Func<int,Task>? delay = null)
    {
        if(graceMs is < 0 or > 1000) throw new InvalidOperationException("invalid-public-session-cleanup-grace");
        try { await notify().ConfigureAwait(false); } catch {}
        if(graceMs>0)await (delay??(milliseconds=>Task.Delay(milliseconds)))(graceMs).ConfigureAwait(false);
        try { await abandon().ConfigureAwait(false); } catch {}
    }

    public static string CloseMessage(string reason)
    {
        // Known reasons map to localized labels and unknown reasons get the label "undefined"; the
        // raw reason is always appended as the diagnostic code.
        var label=reason switch{
            "user"=>"被控端已取消本次连接",
            "revoked"=>"被控端已撤销本次授权",
            "expired"=>"被控端授权已过期",
            "replaced"=>"被控端已由其他会话替换本次连接",
            "source-unavailable"=>"被控端找不到所选屏幕或窗口，请刷新来源后重试",
            "media-answer-failed"=>"被控端无法生成画面连接应答，请检查画面权限后重试",
            "media-timeout"=>"被控端建立画面连接超时，请检查网络后重试",
            "host-initialization-failed"=>"被控端初始化公网会话失败，请重试",
            _=>"undefined"
        };return $"公网会话在接受前关闭：{label}（诊断码：{reason}）。";
    }
}
