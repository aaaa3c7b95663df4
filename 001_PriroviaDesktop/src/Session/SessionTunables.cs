namespace Prirovia.Desktop.Session;

using System.Text.Json.Nodes;

/// <summary>
/// One peak bitrate (Kbps) per degradation-preference bucket.
/// </summary>
public sealed record SessionTunableBitrateRow(int Bucket0, int Bucket1, int Bucket2, int Bucket3)
{
    /// <summary>
    /// The bitrate for a bucket index; any index past 2 reads the last
    /// bucket.
    /// </summary>
    public int this[int bucket] => bucket switch
    {
        0 => Bucket0,
        1 => Bucket1,
        2 => Bucket2,
        _ => Bucket3
    };

    /// <summary>
    /// Order matches the indexer, bucket 0 first, so position in the array is the bucket index.
    /// </summary>
    public JsonArray ToJson() => [Bucket0, Bucket1, Bucket2, Bucket3];
}

/// <summary>
/// Peak bitrate (Kbps) per degradation-preference bucket, per declared
/// frame rate.
/// </summary>
public sealed record SessionTunableLevelBitrates(SessionTunableBitrateRow Fps30, SessionTunableBitrateRow Fps60);
