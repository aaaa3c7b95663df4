/*
 * Tracks at most one inbound clipboard-image transfer at a time, and checks each frame against the
 * session's clipboard grant and source bindings before it changes any state. A begin frame opens
 * the transfer with a declared size, chunk count and hash. Chunk frames must arrive in order and
 * stay within those limits, and any other bound frame type completes the transfer by reassembling
 * the bytes and checking the hash and PNG signature. A successful completion marks the transfer as
 * committing and hands the bytes out through a Commit outcome, and the caller later reports the
 * write through FinishCommit. Expire reports a timeout for a transfer idle past DeadlineAt, and
 * most failures clear the slot.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Service;

/// <summary>Exclusive, bounded receiver for public RemoteDesktop clipboard-image transfers.</summary>
public sealed class PublicClipboardImageReceiver
{
    /// <summary>
    /// Idle limit in milliseconds. Every accepted begin, chunk and commit moves the deadline this
    /// far past that frame's time, so it bounds the gap between frames rather than the whole
    /// transfer.
    /// </summary>
    public const int TransferTimeoutMs = 20_000;
    /// <summary>
    /// The single transfer slot. Null means no transfer is open, and a begin while it is set gets
    /// transfer-conflict.
    /// </summary>
    private ActiveTransfer? active;

    /// <summary>
    /// Per-transfer state captured at begin. The totals are doubles so a missing or non-numeric
    /// declaration becomes NaN, and every later size comparison against NaN is false, which fails
    /// the transfer at its first chunk.
    /// </summary>
    private sealed class ActiveTransfer
    {
        public readonly List<byte[]> Chunks = [];
        public required PublicClipboardImageBinding Binding;
        public required string SessionId;
        public required string SelectedSourceId;
        public required double TotalBytes;
        public required double TotalChunks;
        public required string Sha256;
        public double ReceivedBytes;
        public double NextChunkIndex;
        public double DeadlineAt;
        /// <summary>
        /// Set once the assembled image has been handed out. While true, every further frame that
        /// passes the binding checks is refused with transfer-conflict until something clears the
        /// slot.
        /// </summary>
        public bool Committing;
    }

    private static double Now() => SystemClock.Instance.NowMs();
    private static PublicClipboardImageBinding FrameBinding(JsonObject frame) => PublicClipboardImage.Binding(frame);

    /// <summary>Exact untrusted-shape result; success carries no errorCode.</summary>
    public static JsonObject Result(PublicClipboardImageBinding binding, string? errorCode = null)
    {
        var r = new JsonObject
        {
            ["type"] = "clipboard-image-result",
            ["schemaVersion"] = 1,
            ["requestId"] = binding.RequestId,
            ["transferId"] = binding.TransferId,
            ["sourceId"] = binding.SourceId,
            ["ok"] = string.IsNullOrEmpty(errorCode),
        };
        // The key is added only on failure, so success and failure objects differ by key set as
        // well as by ok; an empty errorCode counts as success.
        if (!string.IsNullOrEmpty(errorCode)) r["errorCode"] = errorCode;
        return r;
    }

    private static PublicClipboardImageReceiverOutcome Failed(PublicClipboardImageBinding binding, string errorCode)
        => PublicClipboardImageReceiverOutcome.ForResult(Result(binding, errorCode));

    public void Clear() => active = null;
    public double? DeadlineAt() => active?.DeadlineAt;
    public PublicClipboardImageBinding? ActiveBinding() => active?.Binding;

    /// <summary>
    /// Reports a timeout once the clock has reached DeadlineAt. Example: a begin at 1000 sets 21000
    /// and a chunk at 5000 moves it to 25000; Expire(24999) returns null, while Expire(25000)
    /// clears the slot and returns transfer-timeout. Returns null when nothing is open.
    /// </summary>
    public JsonObject? Expire(double? now = null)
    {
        var current = now ?? Now();
        if (active is null || active.DeadlineAt > current) return null;
        var binding = active.Binding;
        active = null;
        return Result(binding, "transfer-timeout");
    }

    /// <summary>Commit only the known active, committing binding, once.</summary>
    public JsonObject? FinishCommit(PublicClipboardImageBinding binding, bool ok)
    {
        // Returns null and leaves state alone when nothing is committing or the binding differs,
        // so a late or repeated completion produces no second result.
        if (active is not { Committing: true } || active.Binding != binding)
            return null;
        active = null;
        return Result(binding, ok ? null : "clipboard-write-failed");
    }

    /// <summary>
    /// Runs the same grant, source and binding checks as Accept, so those cases get the same error
    /// code as Accept would give; anything that passes them is reported as chunk-invalid.
    /// </summary>
    public JsonObject RejectMalformed(PublicClipboardImageBinding binding, PublicClipboardImageSessionBinding session)
    {
        if (!session.ClipboardWriteGranted)
        {
            active = null;
            return Result(binding, "clipboard-write-required");
        }
        if (string.IsNullOrEmpty(session.ControlSourceId) || string.IsNullOrEmpty(session.SelectedSourceId))
        {
            active = null;
            return Result(binding, "source-unavailable");
        }
        if (binding.SourceId != session.ControlSourceId)
        {
            // A foreign-source frame drops the open transfer only when that transfer no longer
            // matches the session's current control and selected sources; a transfer that still
            // matches keeps running.
            if (active is not null && (active.Binding.SourceId != session.ControlSourceId ||
                active.SelectedSourceId != session.SelectedSourceId)) active = null;
            return Result(binding, "binding-mismatch");
        }
        // A bound transfer result carries no active content evidence and cancels it;
        // stale same-source results leave only the active transfer timeout authoritative.
        if (active is not null && active.Binding == binding) active = null;
        return Result(binding, "chunk-invalid");
    }

    /// <summary>Accepts one correctly bound frame without writing or replying.</summary>
    public PublicClipboardImageReceiverOutcome Accept(
        JsonObject frame, PublicClipboardImageSessionBinding session, double? now = null)
    {
        // The grant and source checks run before the frame type is read, so a revoked grant or a
        // missing source ends any open transfer even when the frame is unrelated to it.
        var current = now ?? Now();
        var binding = FrameBinding(frame);
        var type = JsJson.Str(frame["type"]);
        if (!session.ClipboardWriteGranted)
        {
            active = null;
            return Failed(binding, "clipboard-write-required");
        }
        if (string.IsNullOrEmpty(session.ControlSourceId) || string.IsNullOrEmpty(session.SelectedSourceId))
        {
            active = null;
            return Failed(binding, "source-unavailable");
        }
        if (binding.SourceId != session.ControlSourceId)
        {
            if (active is not null && (active.Binding.SourceId != session.ControlSourceId ||
                active.SelectedSourceId != session.SelectedSourceId)) active = null;
            return Failed(binding, "binding-mismatch");
        }
        // An inbound result frame is never accepted here; it cancels the transfer only when its
        // binding matches the open one.
        if (type == "clipboard-image-result")
        {
            if (active is not null && active.Binding == binding) active = null;
            return Failed(binding, "chunk-invalid");
        }
        if (type == "clipboard-image-begin")
        {
            // Begin only fills the slot; the declared totals are not checked here and are enforced
            // by the chunk and completion steps.
            if (active is not null) return Failed(binding, "transfer-conflict");
            active = new ActiveTransfer
            {
                Binding = binding,
                SessionId = session.SessionId,
                SelectedSourceId = session.SelectedSourceId,
                TotalBytes = JsJson.Num(frame["totalBytes"]) ?? double.NaN,
                TotalChunks = JsJson.Num(frame["totalChunks"]) ?? double.NaN,
                Sha256 = JsJson.Str(frame["sha256"]) ?? "",
                DeadlineAt = current + TransferTimeoutMs,
            };
            return PublicClipboardImageReceiverOutcome.Accepted;
        }
        // Every frame other than begin needs an open transfer whose binding, session id and
        // selected source all equal what begin recorded.
        if (active is null) return Failed(binding, "transfer-not-found");
        var transfer = active;
        if (transfer.Binding != binding
            || transfer.SessionId != session.SessionId
            || transfer.SelectedSourceId != session.SelectedSourceId)
            return Failed(binding, "binding-mismatch");
        if (transfer.Committing) return Failed(binding, "transfer-conflict");

        if (type == "clipboard-image-cancel")
        {
            active = null;
            return Failed(binding, "transfer-cancelled");
        }
        if (type == "clipboard-image-chunk")
        {
            var chunkIndex = JsJson.Num(frame["chunkIndex"]);
            // JsJson.Num gives a nullable double, so a missing or non-numeric chunkIndex compares
            // unequal and fails as out of order. Indexes start at 0: after chunks 0 and 1,
            // NextChunkIndex is 2 and only chunkIndex 2 is taken.
            if (chunkIndex != transfer.NextChunkIndex)
            {
                active = null;
                return Failed(binding, "chunk-out-of-order");
            }
            byte[] data;
            // A missing dataBase64 is turned into a FormatException, so it takes the same
            // chunk-invalid path as a decode that throws one.
            try { data = NodeBase64.Decode(JsJson.Str(frame["dataBase64"]) ?? throw new FormatException()); }
            catch (FormatException)
            {
                active = null;
                return Failed(binding, "chunk-invalid");
            }
            if (data.Length < 1)
            {
                active = null;
                return Failed(binding, "chunk-invalid");
            }
            // Written as negated comparisons so that NaN totals fail. Example: with TotalBytes 100
            // and TotalChunks 2, a 50-byte chunk after a 60-byte one fails (110 > 100), and a
            // third chunk fails because index 2 is not below 2.
            if (!(transfer.ReceivedBytes + data.Length <= transfer.TotalBytes)
                || !(transfer.NextChunkIndex < transfer.TotalChunks))
            {
                active = null;
                return Failed(binding, "transfer-limit-exceeded");
            }
            transfer.Chunks.Add(data);
            transfer.ReceivedBytes += data.Length;
            transfer.NextChunkIndex += 1;
            transfer.DeadlineAt = current + TransferTimeoutMs;
            return PublicClipboardImageReceiverOutcome.Accepted;
        }

        // Any frame type not handled above reaches this point and ends the transfer, and both
        // counts must equal the declared totals exactly. Example: 2 of 2 chunks received but 90 of
        // 100 bytes gives size-mismatch.
        if (transfer.NextChunkIndex != transfer.TotalChunks || transfer.ReceivedBytes != transfer.TotalBytes)
        {
            active = null;
            return Failed(binding, "size-mismatch");
        }
        // ReceivedBytes cannot exceed TotalBytes here, and the chunks are copied in arrival order,
        // which the index check made equal to chunk order.
        var assembled = new byte[(int)transfer.ReceivedBytes];
        var offset = 0;
        foreach (var chunk in transfer.Chunks)
        {
            chunk.CopyTo(assembled, offset);
            offset += chunk.Length;
        }
        // The hash is compared as lowercase hex, so a declared digest containing uppercase letters
        // never matches.
        if (Convert.ToHexStringLower(SHA256.HashData(assembled)) != transfer.Sha256)
        {
            active = null;
            return Failed(binding, "hash-mismatch");
        }
        if (!IsPngSignature(assembled))
        {
            active = null;
            return Failed(binding, "invalid-png");
        }
        // Exclusive until worker decode/write finishes.
        transfer.Committing = true;
        // Restarting the deadline lets Expire release the slot if FinishCommit never arrives.
        transfer.DeadlineAt = current + TransferTimeoutMs;
        return PublicClipboardImageReceiverOutcome.Commit(transfer.Binding, assembled);
    }

    /// <summary>
    /// Checks only the eight-byte PNG signature at the start; data shorter than eight bytes fails.
    /// </summary>
    private static bool IsPngSignature(byte[] data)
        => data.Length >= 8 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71 && data[4] == 13
            && data[5] == 10 && data[6] == 26 && data[7] == 10;
}
