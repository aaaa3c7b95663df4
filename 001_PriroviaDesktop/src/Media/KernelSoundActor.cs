/*
 * A sound decoder takes byte packets with a double timestamp and can be closed. An output reports
 * its clock and latency and schedules PCM at a time in seconds. A peer creates a data channel with
 * ordered and retransmit settings, whose open, close and message callbacks are settable
 * properties.
 */
using System;
using System.Text.Json;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Media;

// Desktop-sound decoder.
public interface IKernelDesktopSoundDecoder
{
    void Decode(byte[] opus, double timestampUs);
    void Close();
}

// Sound output.
public interface IKernelDesktopSoundOutput
{
    double Now();
    void Schedule(KernelDesktopSoundPcm pcm, double atSeconds);
    void Close();
    double Latency();
}

public interface IKernelSoundChannel
{
    string BinaryType { get; set; }
    string ReadyState { get; }
    void Close();
    Action OnOpen { get; set; }
    Action OnClose { get; set; }
    Action<object> OnMessage { get; set; }
}

// Peer-connection facade for the sound actor.
public interface IKernelSoundPeer
{
    IKernelSoundChannel CreateDataChannel(string label, bool ordered, int maxRetransmits);
}
