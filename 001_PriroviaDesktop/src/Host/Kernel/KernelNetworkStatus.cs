/*
 * Turns raw runtime counter samples into a small, renderable status object. Observe keeps the
 * newest sample and its time, and compares each counter against the sample before it to get
 * average milliseconds per event. It also normalizes the backend names and the dimensions, and
 * stores the result. Snapshot hands out a deep copy of that result, but only while the last sample
 * is no more than 10 s old, so at least one Observe call must come first.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Kernel
{
    /// <summary>
    /// Builds the structured passive network-runtime status from kernel-owned counters. Raw counters alone are not
    /// renderable state: the first sample has no meaningful rate, resets are not negative throughput, and a changed
    /// capture dimension invalidates a rate denominator. Missing/negative/non-increasing counter pairs stay null.
    /// </summary>
    public sealed class KernelNetworkStatus
    {
        /// <summary>
        /// The newest sample and when it arrived; it is the baseline for the next Observe and the
        /// freshness clock for Snapshot.
        /// </summary>
        private (double At, JsonObject Sample)? last;
        private JsonObject? value;

        public void Observe(JsonObject sample, double now)
        {
            // The previous sample is captured before it is overwritten, so differences use the
            // prior sample; on the first call it is null and every average is null.
            var previous = last;
            last = (now, sample);
            var sampleValue = sample;
            double? ReadDifference(string key)
            {
                var current = Protocol.JsJson.Num(sampleValue[key]);
                var earlier = previous is null ? null : Protocol.JsJson.Num(previous.Value.Sample[key]);
                // Example: previous at 1000 ms with 12.5, now 3000 ms with 13.0 gives 0.5; a
                // counter that drops, a gap over 10 s, or a missing value gives null.
                return previous is { } previousSample && now > previousSample.At && now - previousSample.At <= 10000
                    && current is not null && earlier is not null && current >= earlier
                    ? current - earlier
                    : null;
            }
            double? AverageMs(string seconds, string count)
            {
                var totalSeconds = ReadDifference(seconds);
                var events = ReadDifference(count);
                // Example: 0.5 s over 25 frames gives 20 ms; no events, or a change in width,
                // height or either backend since the previous sample, gives null.
                double? ms = totalSeconds is double s && events is > 0 && previous is { } previousSample && new[]
                {
                    "width", "height", "capture_backend", "encoder_backend"
                }.All(key => Protocol.JsJson.DeepEquals(sampleValue[key], previousSample.Sample[key]))
                    ? s * 1000 / events
                    : null;
                // Rejects NaN, infinity and averages above 60 s.
                return ms is double v && double.IsFinite(v) && v <= 60000 ? v : null;
            }
            double? ReadDimension(string key)
            {
                var number = Protocol.JsJson.Num(sampleValue[key]);
                // A dimension must be a whole safe integer from 0 to 16384, otherwise null.
                return number is double n && Protocol.JsJson.IsSafeInteger(n) && n >= 0 && n <= 16384 ? n : null;
            }
            string? encoder = Protocol.JsJson.Str(sampleValue["encoder_backend"]);
            var hardware = Protocol.JsJson.Num(sampleValue["encoder_hardware"]);
            string? capture = Protocol.JsJson.Str(sampleValue["capture_backend"]);
            // Unlisted encoder or capture strings become null, "dda" is reported as "dxgi", and
            // the hardware flag maps only 1 and 0 to a boolean.
            value = new JsonObject
            {
                ["encoder"] = encoder is "mf-d3d11-h264" or "videotoolbox" ? encoder : null,
                ["encoderHardware"] = hardware is 1 ? true : hardware is 0 ? false : null,
                ["capture"] = capture == "dda" ? "dxgi" : capture is "wgc" or "sck" ? capture : null,
                ["width"] = ReadDimension("width"),
                ["height"] = ReadDimension("height"),
                ["encodeMs"] = AverageMs("total_encode_seconds", "frames_encoded"),
                ["sendQueueMs"] = AverageMs("total_send_delay_seconds", "packets_sent"),
                ["captureAgeMs"] = AverageMs("total_capture_age_seconds", "capture_age_samples")
            };
        }

        public JsonObject? Snapshot(double now)
        {
            // Returns null before any sample, when now precedes the last sample, or after 10 s;
            // the deep copy keeps callers from mutating the stored object.
            return last is var cached && cached is not null && now >= cached.Value.At && now - cached.Value.At <= 10000
                ? (JsonObject?)value?.DeepClone()
                : null;
        }
    }
}
