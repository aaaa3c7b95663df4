namespace Prirovia.Desktop.Protocol;

/// <summary>
/// UTF-8 without a byte-order mark, in the two ways JavaScript decodes it.
/// </summary>
public static class Utf8
{
    /// <summary>
    /// Buffer.toString("utf8"): a bad sequence becomes U+FFFD; a leading byte-order mark is kept.
    /// </summary>
    public static readonly System.Text.UTF8Encoding Lenient = new(false);

    /// <summary>
    /// new TextDecoder("utf-8", { fatal: true }): a bad sequence throws.
    /// </summary>
    public static readonly System.Text.UTF8Encoding Strict = new(false, true);
}
