using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Service;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

public class ClipboardImageTests
{
    // A 2x1 RGBA PNG: one opaque red pixel, one half-transparent blue pixel.
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAYAAAD0In+KAAAADklEQVR4nGP4z8AAQg0AD3oDfnfpf5cAAAAASUVORK5CYII=");
    static readonly PublicClipboardImageSessionBinding Session = new("session-1", "screen:primary", "screen:primary", true);

    sealed class Writer(Action<DecodedPng> write) : IClipboardPngWriter
    {
        public void Write(DecodedPng image) => write(image);
    }

    /// <summary>
    /// Every frame goes through ParseFrame, so a frame the parser rejects throws here and never
    /// reaches the receiver. Extra values are deep-cloned because a JsonNode can belong to only one
    /// parent.
    /// </summary>
    static JsonObject Frame(string type, JsonObject? extra = null, string transfer = "clipboard_transfer0001")
    {
        var frame = new JsonObject { ["type"] = type, ["schemaVersion"] = 1, ["requestId"] = 7, ["transferId"] = transfer, ["sourceId"] = "screen:primary" };
        foreach (var (key, value) in extra ?? []) frame[key] = value?.DeepClone();
        return PublicClipboardImage.ParseFrame(frame);
    }

    /// <summary>
    /// totalBytes is always the whole PNG. The default of two chunks matches the split at byte 40
    /// used below.
    /// </summary>
    static JsonObject Begin(string sha256, int chunks = 2) => Frame("clipboard-image-begin", new()
    { ["mimeType"] = "image/png", ["totalBytes"] = Png.Length, ["totalChunks"] = chunks, ["sha256"] = sha256 });

    static JsonObject Chunk(int index, byte[] data) => Frame("clipboard-image-chunk", new() { ["chunkIndex"] = index, ["dataBase64"] = Convert.ToBase64String(data) });

    [Fact]
    public void ChunkedImageCommitsOnceAndReachesTheClipboardDecoded()
    {
        var receiver = new PublicClipboardImageReceiver();
        // The declared hash is the lowercase hex SHA-256 of the complete PNG. The last argument is
        // the clock in ms.
        Assert.Equal("accepted", receiver.Accept(Begin(Convert.ToHexStringLower(SHA256.HashData(Png))), Session, 0).Kind);
        Assert.Equal("accepted", receiver.Accept(Chunk(0, Png[..40]), Session, 1).Kind);
        Assert.Equal("accepted", receiver.Accept(Chunk(1, Png[40..]), Session, 2).Kind);
        var commit = receiver.Accept(Frame("clipboard-image-commit"), Session, 3);
        Assert.Equal("commit", commit.Kind);
        Assert.Equal(Png, commit.Png);
        // While the write runs the transfer stays exclusive.
        Assert.Equal("transfer-conflict", (string?)receiver.Accept(Begin(new string('0', 64)), Session, 4).Result!["errorCode"]);

        DecodedPng? written = null;
        Assert.Equal(RemoteClipboardImage.Written, RemoteClipboardImage.WriteWindowsClipboardPng(commit.Png!, () => true, new Writer(image => written = image)));
        Assert.Equal((2, 1), (written!.Width, written.Height));
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 }, written.Rgba);
        // When the still-current check says false, the result is Retired and the writer is never
        // called.
        Assert.Equal(RemoteClipboardImage.Retired, RemoteClipboardImage.WriteWindowsClipboardPng(Png, () => false, new Writer(_ => Assert.Fail("written"))));
        // A PNG cut off after 40 bytes is rejected before anything is written.
        Assert.Equal(RemoteClipboardImage.InvalidPng, RemoteClipboardImage.WriteWindowsClipboardPng(Png[..40], () => true, new Writer(_ => Assert.Fail("written"))));

        // FinishCommit answers only the first time for a binding; a second call returns null.
        Assert.Equal(true, (bool?)receiver.FinishCommit(commit.Binding!, true)!["ok"]);
        Assert.Null(receiver.FinishCommit(commit.Binding!, true));
    }

    [Fact]
    public void BrokenTransfersEndWithTheirErrorCode()
    {
        var receiver = new PublicClipboardImageReceiver();
        string Error(PublicClipboardImageReceiverOutcome outcome) => (string)outcome.Result!["errorCode"]!;

        receiver.Accept(Begin(Convert.ToHexStringLower(SHA256.HashData(Png))), Session, 0);
        // Chunk 1 before chunk 0 aborts the transfer, so the chunk 0 that follows finds no
        // transfer.
        Assert.Equal("chunk-out-of-order", Error(receiver.Accept(Chunk(1, Png[40..]), Session, 1)));
        Assert.Equal("transfer-not-found", Error(receiver.Accept(Chunk(0, Png[..40]), Session, 2)));

        receiver.Accept(Begin(new string('a', 64)), Session, 3);
        receiver.Accept(Chunk(0, Png[..40]), Session, 4);
        receiver.Accept(Chunk(1, Png[40..]), Session, 5);
        // Every chunk arrives, but the declared hash of all 'a's does not match the bytes.
        Assert.Equal("hash-mismatch", Error(receiver.Accept(Frame("clipboard-image-commit"), Session, 6)));

        receiver.Accept(Begin(new string('a', 64)), Session, 10);
        // The transfer began at 10. At 10 + TransferTimeoutMs - 1 nothing has expired yet; at
        // exactly 10 + TransferTimeoutMs it times out.
        Assert.Null(receiver.Expire(10 + PublicClipboardImageReceiver.TransferTimeoutMs - 1));
        Assert.Equal("transfer-timeout", (string?)receiver.Expire(10 + PublicClipboardImageReceiver.TransferTimeoutMs)!["errorCode"]);

        Assert.Equal("clipboard-write-required", Error(receiver.Accept(Begin(new string('a', 64)), Session with { ClipboardWriteGranted = false }, 20)));
        Assert.Equal("invalid-public-clipboard-image-begin",
            Assert.Throws<PublicClipboardImageException>(() => Begin(new string('a', 64), chunks: 1000)).Code);
    }
}
