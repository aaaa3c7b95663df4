/*
 * Splits a validated PNG into an ordered list of JSON frames: a begin frame giving size, chunk
 * count and hash, one base64 chunk frame per slice, then a commit frame. Every frame carries the
 * same type/schema/source/request/transfer header, and every validation failure throws before any
 * frame is built.
 */
using Prirovia.Desktop.Ui;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Session;

public static class ClipboardImageFrames {
  public static string NotPng => UiL10n.Text("clipboard.validation.png");

  /// <summary>
  /// Rejects arrays shorter than the signature, longer than maxBytes, or whose leading bytes differ
  /// from PngSignature.
  /// </summary>
  public static void AssertPng(byte[] png, long maxBytes) {
    if (png.Length < PngSignature.Length || png.Length > maxBytes || !png.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
      throw new InvalidOperationException(NotPng);
  }

  public static List<JsonObject> Create(
    string sourceId,
    long requestId,
    string transferId,
    byte[] png,
    string sha256,
    long maxBytes,
    int maxChunkBytes,
    int maxChunks
  ) {
    JsonObject Bound(string type) => new() {
      ["type"]          = type,
      ["schemaVersion"] = 1,
      ["sourceId"]      = sourceId,
      ["requestId"]     = requestId,
      ["transferId"]    = transferId
    };
    AssertPng(png, maxBytes);
    // The hash must be exactly 64 lowercase hex characters, so uppercase hex is refused.
    if (!System.Text.RegularExpressions.Regex.IsMatch(sha256, "^[a-f0-9]{64}\\z")) throw new InvalidOperationException(UiL10n.Text("clipboard.validation.hash"));
    if (maxChunkBytes < 1 || maxChunks < 1) throw new InvalidOperationException(UiL10n.Text("clipboard.validation.chunks"));
    // Ceiling division: 100000 bytes at 45056 per chunk gives 145055 / 45056 = 3 chunks.
    var totalChunks = (png.Length + maxChunkBytes - 1) / maxChunkBytes;
    if (totalChunks > maxChunks) throw new InvalidOperationException(UiL10n.Text("clipboard.validation.too_many"));
    var begin = Bound("clipboard-image-begin");
    begin["mimeType"]    = "image/png";
    begin["totalBytes"]  = png.Length;
    begin["totalChunks"] = totalChunks;
    begin["sha256"]      = sha256;
    var frames = new List<JsonObject> { begin };
    for (var index = 0; index < totalChunks; index += 1) {
      var offset = index * maxChunkBytes;
      var chunk  = Bound("clipboard-image-chunk");
      chunk["chunkIndex"] = index;
      // The last slice is shorter: in that example chunk 2 starts at 90112 and carries 9888 bytes.
      chunk["dataBase64"] = Convert.ToBase64String(png, offset, Math.Min(maxChunkBytes, png.Length - offset));
      frames.Add(chunk);
    }
    frames.Add(Bound("clipboard-image-commit"));
    return frames;
  }

  private static readonly byte[] PngSignature = [ 137, 80, 78, 71, 13, 10, 26, 10 ];
}
