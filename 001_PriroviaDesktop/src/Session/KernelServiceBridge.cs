/*
 * Sends two kinds of service commands through a broker for a validated source: incremental text
 * composition revisions, and PNG clipboard writes split into frames. Only one job may run at a
 * time. Each request checks before and after its await that the job is still current and the
 * source still authorized, and each reply envelope must echo the bound session, generation and
 * nonce. Retire makes every later check fail and aborts whatever is running.
 */
using Prirovia.Desktop.Media;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

public sealed class KernelServiceBridgeException(string code) : Exception(code) {
  public string Code { get; } = code;
}

public sealed class KernelServiceBridge {
  public sealed class Options {
    public required KernelCommandBinding                  Binding { get; init; }
    public required IKernelCommandRequester               Broker { get; init; }
    public required Func<string, KernelCommandSource, bool> IsCurrent { get; init; }
    public          Func<double>?                           Now { get; init; }
  }

  public interface ICompositionHandle {
    Task<string> UpdateAsync(string text, bool final, CancellationToken signal = default);
    void Cancel();
  }

  private sealed record Job(CancellationTokenSource Abort, CancellationTokenRegistration Link);

  /// <summary>
  /// One composition in progress; only the fragment currently held by the bridge may update, and
  /// any failure, non-applied status or final update retires it.
  /// </summary>
  private sealed class Fragment : ICompositionHandle {
    public readonly string   Id;
    public readonly KernelCommandSource Source;
    public          long    Revision;
    public          bool    Valid;
    public          Job?    Job;
    private readonly KernelServiceBridge owner;

    public Fragment(KernelServiceBridge owner, KernelCommandSource source) {
      this.owner = owner;
      Id         = Guid.NewGuid().ToString("D");
      Source     = source;
      Valid      = true;
    }

    public async Task<string> UpdateAsync(string text, bool final, CancellationToken signal = default) {
      if (!Valid || !ReferenceEquals(owner.fragment, this)) throw Error("retired");
      try { owner.RequireCurrent("input.control", Source); } catch { owner.CancelFragment(this); throw; }
      // Invalid text, or a Revision already at its ceiling, retires the fragment.
      if (!KernelTextInputSurface.ValidText(text) || Revision >= 9007199254740991L) {
        owner.CancelFragment(this);
        throw Error("invalid-input");
      }
      if (signal.IsCancellationRequested) {
        owner.CancelFragment(this);
        throw Error("cancelled");
      }
      var job = owner.BeginJob(signal);
      Job  = job;
      try {
        // Sends Revision + 1, and Revision advances only after a well-formed reply: starting from
        // 0, the first update sends revision 1 and leaves Revision at 1 once accepted.
        var reply = await owner.Request(
          "composition",
          new JsonObject {
            ["sourceId"]      = Source.SourceId,
            ["compositionId"] = Id,
            ["revision"]      = Revision + 1,
            ["text"]          = text,
            ["final"]         = final
          },
          Source,
          job
        );
        // A Cancel or a newer BeginComposition during the await invalidates this fragment, so its
        // reply is discarded.
        if (!Valid || !ReferenceEquals(owner.fragment, this)) throw Error("retired");
        var status = JsJson.Str(reply["status"]);
        // The reply must contain only status, with one of four values.
        if (reply.Count != 1 || status is not ( "applied" or "unsupported" or "stale" or "uncertain" ))
          throw Error("invalid-reply");
        Revision++;
        // Only an "applied", non-final update keeps the fragment open for further revisions.
        if (status != "applied" || final) owner.CancelFragment(this);
        return status!;
      } catch {
        owner.CancelFragment(this);
        throw;
      } finally {
        Job = null;
        owner.FinishJob(job);
      }
    }

    public void Cancel() => owner.CancelFragment(this);
  }

  private readonly KernelCommandBinding                  binding;
  private readonly IKernelCommandRequester               broker;
  private readonly Func<string, KernelCommandSource, bool> isCurrent;
  private readonly Func<double>                           now;
  private          bool                                   retired;
  private          Fragment?                              fragment;
  private          Job?                                   job;
  private          long                                  imageRequest;

  public KernelServiceBridge(Options options) {
    var binding = options.Binding;
    if (string.IsNullOrEmpty(binding.SessionId) || string.IsNullOrEmpty(binding.Nonce) || binding.Generation < 1)
      throw Error("invalid-input");
    this.binding = binding;
    broker       = options.Broker;
    isCurrent    = options.IsCurrent;
    now          = options.Now ?? ( () => MonoClock.NowMs );
  }

  private static KernelServiceBridgeException Error(string code) => new(code);

  /// <summary>
  /// SourceId must be 1 to 80 characters, start with "screen:" or "window:" followed by allowed
  /// characters, and SourceEpoch must be at least 1.
  /// </summary>
  private static KernelCommandSource CaptureSource(KernelCommandSource source) {
    if (
      source.SourceId is not { Length: > 0 and <= 80 } sourceId ||
      !Regex.IsMatch(sourceId, "^(?:screen|window):[A-Za-z0-9_.:-]+\\z")
      || source.SourceEpoch < 1
    )
      throw Error("invalid-input");
    return source;
  }

  /// <summary>
  /// retired is read again after the callback because the callback may retire the bridge; a
  /// throwing callback counts as unauthorized.
  /// </summary>
  private void RequireCurrent(string capability, KernelCommandSource source) {
    if (retired) throw Error("retired");
    var current = false;
    try { current = isCurrent(capability, source); } catch { }
    if (retired) throw Error("retired");
    if (!current) throw Error("unauthorized");
  }

  /// <summary>
  /// Links the caller's token to a private source, so Retire and CancelFragment can abort the
  /// broker call without touching the caller's token.
  /// </summary>
  private Job BeginJob(CancellationToken signal) {
    if (job is not null) throw Error("busy");
    if (signal.IsCancellationRequested) throw Error("cancelled");
    var abort = new CancellationTokenSource();
    var link  = signal.Register(() => {
      try { abort.Cancel(); } catch (ObjectDisposedException) { }
    });
    var activeJob = new Job(abort, link);
    job = activeJob;
    return activeJob;
  }

  /// <summary>
  /// The registration is always disposed, but the slot is cleared only if no other job has replaced
  /// it.
  /// </summary>
  private void FinishJob(Job value) {
    value.Link.Dispose();
    if (ReferenceEquals(job, value)) job = null;
  }

  private void CheckJob(Job value) {
    if (retired) throw Error("retired");
    if (!ReferenceEquals(job, value) || value.Abort.IsCancellationRequested) throw Error("cancelled");
  }

  private async Task<JsonObject> Request(
    string lane,
    JsonObject payload,
    KernelCommandSource source,
    Job value,
    double timeoutMs = 5000
  ) {
    var capability = lane == "composition" ? "input.control" : "clipboard.write";
    CheckJob(value);
    RequireCurrent(capability, source);
    var reply = await broker.RequestAsync(
      new JsonObject { ["type"] = "ServiceCommand", ["lane"] = lane, ["payload"] = payload },
      source,
      new KernelCommandRequestOptions { Signal = value.Abort.Token, TimeoutMs = timeoutMs }
    );
    // Rechecked after the await because the job or authorization may have changed while the broker
    // was waiting.
    CheckJob(value);
    RequireCurrent(capability, source);
    var value2 = reply.Value;
    // The reply must be version 1, of type ServiceReply on the same lane, bound to this session,
    // generation and nonce, carry a positive integral sequence, and have both ok and result.
    if (
      JsJson.Num(value2["version"]) is not 1
      || reply.Type != "ServiceReply"
      || reply.Lane != lane
      || JsJson.Str(value2["sessionId"]) != binding.SessionId
      || JsJson.Num(value2["generation"]) != binding.Generation
      || JsJson.Str(value2["nonce"]) != binding.Nonce
      || reply.Sequence is not { } sequence
      || sequence < 1
      || sequence != Math.Floor(sequence)
      || !reply.Ok.HasValue
      || reply.Result is null
    )
      throw Error("invalid-reply");
    // A well-formed reply with ok false is a rejection, distinct from a malformed one.
    if (reply.Ok.Value != true) throw Error("rejected");
    return reply.Result;
  }

  public ICompositionHandle BeginComposition(KernelCommandSource source) {
    var captured = CaptureSource(source);
    RequireCurrent("input.control", captured);
    // Composition is accepted only for "screen:primary"; a previous fragment is retired before the
    // new one replaces it.
    if (captured.SourceId != "screen:primary") throw Error("invalid-input");
    if (job is not null) throw Error("busy");
    if (fragment is not null) CancelFragment(fragment);
    var handle = new Fragment(this, captured);
    fragment = handle;
    return handle;
  }

  private void CancelFragment(Fragment value) {
    value.Valid = false;
    try { value.Job?.Abort.Cancel(); } catch (ObjectDisposedException) { }
    if (ReferenceEquals(fragment, value)) fragment = null;
  }

  public async Task WriteClipboardImageAsync(byte[] png, KernelCommandSource source, CancellationToken signal = default) {
    var captured = CaptureSource(source);
    RequireCurrent("clipboard.write", captured);
    ClipboardImageFrames.AssertPng(png, 8388608L);
    if (fragment?.Valid ?? false) throw Error("busy");
    if (imageRequest >= 9007199254740991L) throw Error("retired");
    var job = BeginJob(signal);
    try {
      // Copies the buffer so the hash and the frames come from the same bytes even if the caller's
      // array changes afterwards.
      var data = png.ToArray();
      var requestId  = ++imageRequest;
      var         transferId = "clipboard_" + Guid.NewGuid().ToString("N");
      var              hash  = Convert.ToHexStringLower(SHA256.HashData(data));
      CheckJob(job);
      RequireCurrent("clipboard.write", captured);
      var frames = ClipboardImageFrames.Create(
        captured.SourceId,
        requestId,
        transferId,
        data,
        hash,
        8388608L,
        45056,
        256
      );
      // One overall 20000 ms budget covers all frames, and each request gets min(5000, remaining):
      // for example, 3200.7 ms left gives a 3200 ms timeout.
      var deadline = now() + 20000d;
      foreach (var frame in frames) {
        CheckJob(job);
        RequireCurrent("clipboard.write", captured);
        var remaining = Math.Floor(deadline - now());
        if (remaining < 1) throw Error("timeout");
        var reply = await Request(
          "clipboard",
          frame,
          captured,
          job,
          Math.Min(5000d, remaining)
        );
        if (now() >= deadline) throw Error("timeout");
        if (JsJson.Str(frame["type"]) != "clipboard-image-commit") {
          // Begin and chunk frames must be acknowledged with exactly {"accepted": true}.
          if (reply.Count != 1 || JsJson.Bool(reply["accepted"]) != true) throw Error("rejected");
          continue;
        }
        // The commit reply must wrap a result frame that echoes this request, transfer and source,
        // with six fields on success or seven including errorCode on failure.
        if (
          reply.Count != 1 ||
          reply["frame"] is not JsonObject nested ||
          JsJson.Str(nested["type"]) != "clipboard-image-result" ||
          JsJson.Num(nested["schemaVersion"]) != 1 ||
          JsJson.Num(nested["requestId"]) != requestId ||
          JsJson.Str(nested["transferId"]) != transferId ||
          JsJson.Str(nested["sourceId"]) != captured.SourceId ||
          JsJson.Bool(nested["ok"]) is not { } ok ||
          nested.Count != ( ok ? 6 : 7 ) ||
          ( !ok && !nested.ContainsKey("errorCode") )
        )
          throw Error("invalid-reply");
        if (!ok) throw Error("rejected");
      }
    } finally {
      FinishJob(job);
    }
  }

  /// <summary>
  /// Sets retired first so checks in running awaits fail, then retires the fragment and aborts the
  /// active job.
  /// </summary>
  public void Retire() {
    retired = true;
    if (fragment is not null) CancelFragment(fragment);
    try { job?.Abort.Cancel(); } catch (ObjectDisposedException) { }
  }
}
