/*
 * Carries newline-delimited JSON frames over an input and an output stream. A background thread
 * reads and decodes UTF-8 and posts each chunk to the owner context, where Data splits lines,
 * enforces size limits and hands parsed values to accept. Sends are chained on a task so writes
 * run in order on the thread pool. End of input, read or write errors, oversized or unparsable
 * frames, and handler exceptions all lead to Close, which disposes both streams and calls ended.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Enrollment;

internal sealed class HostAccountEnrollmentLineFrames
{
    private const int ReadChunkBytes = 64 * 1024;
    private const int MaxPartialLineBytes = 16384;
    private const long MaxQueuedOutputBytes = 32768;
    private readonly Stream input;
    private readonly Stream output;
    private readonly Action<JsonNode?> accept;
    private readonly Action ended;
    private readonly SynchronizationContext owner;
    /// <summary>
    /// The decoder keeps state between calls, so a multibyte character split across two reads
    /// completes in the next chunk; the spare slots in decodeBuffer leave room for characters
    /// finished from carried-over bytes.
    /// </summary>
    private readonly System.Text.Decoder decoder = new UTF8Encoding(false, false).GetDecoder();
    private readonly char[] decodeBuffer = new char[ReadChunkBytes + 4];
    private string buffer = "";
    /// <summary>
    /// Counts bytes queued but not yet written; it uses Interlocked because writer tasks decrement
    /// it on pool threads.
    /// </summary>
    private long writableLength;
    private Task writes = Task.CompletedTask;
    public bool Closed { get; private set; }

    public HostAccountEnrollmentLineFrames(
        Stream input, Stream output, Action<JsonNode?> accept,
        Action ended, SynchronizationContext owner)
    {
        this.input = input;
        this.output = output;
        this.accept = accept;
        this.ended = ended;
        this.owner = owner;
    }

    public void Start()
    {
        var thread = new Thread(ReadLoop)
        {
            IsBackground = true,
            Name = "prirovia-host-account-channel"
        };
        thread.Start();
    }

    /// <summary>
    /// Runs on its own thread and blocks in Read. End of stream and read exceptions both leave the
    /// loop the same way, and Close is then posted to the owner.
    /// </summary>
    private void ReadLoop()
    {
        var bytes = new byte[ReadChunkBytes];
        try
        {
            while (true)
            {
                var read = input.Read(bytes, 0, bytes.Length);
                if (read == 0) break;
                var chars = decoder.GetChars(bytes, 0, read, decodeBuffer, 0);
                if (chars > 0)
                {
                    var chunk = new string(decodeBuffer, 0, chars);
                    owner.Post(_ => Data(chunk), null);
                }
            }
        }
        catch (Exception) { }
        owner.Post(_ => Close(), null);
    }

    /// <summary>
    /// Runs on the owner context. For example, the buffer "{...}\r\n{..." yields the first line
    /// with the \r removed and keeps "{..." for later. An empty line or a line over MaxFrameBytes
    /// closes the channel, and so does an unterminated remainder over MaxPartialLineBytes.
    /// </summary>
    private void Data(string chunk)
    {
        if (Closed) return;
        buffer += chunk;
        int index;
        while (!Closed && (index = buffer.IndexOf('\n')) >= 0)
        {
            var line = buffer[..index].EndsWith('\r') ? buffer[..index][..^1] : buffer[..index];
            buffer = buffer[(index + 1)..];
            if (line.Length == 0 || Encoding.UTF8.GetByteCount(line) > HostAccountEnrollmentChannel.MaxFrameBytes) { Close(); return; }
            if (!JsJson.TryParse(Encoding.UTF8.GetBytes(line), out var value)) { Close(); return; }
            // accept may close the channel itself, which the loop's !Closed test notices before it
            // takes the next line.
            try { accept(value); }
            catch (Exception) { Close(); return; }
        }
        if (!Closed && Encoding.UTF8.GetByteCount(buffer) > MaxPartialLineBytes) { Close(); return; }
    }

    /// <summary>
    /// The +1 allows for the added newline. The backlog is checked before this frame is added, so
    /// the queue can pass MaxQueuedOutputBytes by up to one frame; an oversized frame or a full
    /// queue closes the whole channel rather than dropping that one message.
    /// </summary>
    public void Send(JsonNode value)
    {
        if (Closed) return;
        var line = Encoding.UTF8.GetBytes(JsJson.Stringify(value) + "\n");
        if (line.Length > HostAccountEnrollmentChannel.MaxFrameBytes + 1 || Interlocked.Read(ref writableLength) > MaxQueuedOutputBytes)
        { Close(); return; }
        Interlocked.Add(ref writableLength, line.Length);
        // Each write continues after the previous one whatever its outcome, on the default
        // scheduler and off the owner; a failed write posts Close back to the owner.
        writes = writes.ContinueWith(_ =>
        {
            try
            {
                output.Write(line, 0, line.Length);
                output.Flush();
            }
            catch (Exception) { owner.Post(_ => Close(), null); }
            finally { Interlocked.Add(ref writableLength, -line.Length); }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Only the first call has any effect. Disposing the output is queued behind pending writes so
    /// they run first, and ended is called synchronously from here.
    /// </summary>
    public void Close()
    {
        if (Closed) return;
        Closed = true;
        buffer = "";
        try { input.Dispose(); } catch (Exception) { }
        writes = writes.ContinueWith(_ =>
        {
            try { output.Dispose(); } catch (Exception) { }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        ended();
    }
}
