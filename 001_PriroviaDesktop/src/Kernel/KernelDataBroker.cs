/*
 * A factory builds one peer for each prepared data session. The peer creates an offer, takes an
 * answer and ICE candidates, and sends text on numbered lanes. The API prepares, submits and
 * closes sessions by handle and streams events. The broker exposes the same steps tagged with a
 * sender object, and preview channels open with event callbacks and send bytes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Kernel;

// Creates the peer connection for one data session.
public delegate Task<IKernelDataPeer> KernelDataPeerFactory(KernelDataPrepared prepared, Func<NativeMediaAuthority> authority, KernelDataPeerEvents events);

// narrow peer-connection facade so the broker never touches RTCPeerConnection
// directly; an implementation adapts a real WebRTC peer connection.
public interface IKernelDataPeer
{
    Task<string> CreateOfferAsync();
    Task SetAnswerAsync(string sdp);
    Task AddIceCandidateAsync(JsonObject candidate);
    /// <summary>
    /// Lane numbers select a channel on the peer, and the open check, buffered amount and Send all
    /// take the same lane.
    /// </summary>
    bool ChannelOpen(int lane);
    long BufferedAmount(int lane);
    void Send(int lane, string text);
    void Close();
}

public static class KernelPreviewLimits
{
    /// <summary>
    /// MaxReceive is four times MaxChunk (65536 = 4 × 16384), so one receive limit spans four full
    /// chunks.
    /// </summary>
    public const int MaxStreams = 32;
    public const int MaxChunk = 16384;
    public const int MaxReceive = 65536;
    /// <summary>
    /// LowWater is a quarter of HighWater (262144 × 4 = 1048576), leaving a wide gap between the
    /// two marks.
    /// </summary>
    public const long HighWater = 1048576;
    public const long LowWater = 262144;
}

public interface IKernelDataApi
{
    Task<KernelDataPrepared> PrepareDataSession(
        string hostDeviceId, string requestId, string purpose, bool takeover);
    Task SubmitDataOffer(string handle, string sdp);
    Task SubmitDataIce(string handle, JsonObject candidate);
    Task CloseDataSession(string requestId, string handle);
    /// <summary>
    /// Returns an Action to the caller after registering the listener.
    /// </summary>
    Action OnDataSessionEvent(Action<DesktopKernelEvent> listener);
}

public interface IDesktopKernelDataBroker
{
    /// <summary>
    /// Unlike PrepareDataSession, takeover is nullable here, and the call also carries the sender,
    /// a sender-current check and an event callback.
    /// </summary>
    Task<KernelDataPrepared> PrepareData(object sender, Func<bool> senderCurrent,
        Action<DesktopKernelEvent> onEvent, string hostDeviceId, string requestId,
        string purpose, bool? takeover);
    void DataOffer(object sender, string handle, string sdp);
    void DataIce(object sender, string handle, JsonNode candidate);
    void DataClose(object sender, string requestId, string handle);
    /// <summary>
    /// Closes every data session tied to one sender object.
    /// </summary>
    void CloseDataSessions(object sender);
}

public interface IKernelPreviewChannel
{
    long Id { get; }
    /// <summary>
    /// Returns a flag with a long value for each send.
    /// </summary>
    Task<(bool, long)> SendAsync(byte[] bytes, bool binary);
    void Close();
}

public interface IKernelPreviewChannelEvents
{
    void Opened();
    void Message(byte[] bytes, bool binary);
    void BufferedLow();
    void Closed();
}

public interface IKernelPreviewChannels
{
    /// <summary>
    /// Opens a preview channel that reports opened, message, buffered-low and closed through the
    /// supplied events.
    /// </summary>
    Task<IKernelPreviewChannel> OpenPreviewAsync(IKernelPreviewChannelEvents events);
}
