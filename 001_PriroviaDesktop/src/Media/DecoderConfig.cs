using System.Globalization;

namespace Prirovia.Desktop.Media;

/// <summary>
/// A VideoDecoder configuration to ask about: the codec string, the coded size when known, and
/// the latency and hardware preferences.
/// </summary>
public sealed record DecoderConfig(
    string Codec,
    int? CodedWidth,
    int? CodedHeight,
    bool OptimizeForLatency,
    string HardwareAcceleration)
{
    /// <summary>Equal configurations give the same key.</summary>
    public string Key() => string.Join("|", Codec,
        CodedWidth?.ToString(CultureInfo.InvariantCulture), CodedHeight?.ToString(CultureInfo.InvariantCulture),
        OptimizeForLatency ? "1" : "0", HardwareAcceleration);
}

/// <summary>One settled answer: Error is set when the question itself failed.</summary>
public sealed record DecoderSupportResult(bool Supported, Exception? Error);
