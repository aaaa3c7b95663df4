using System.Text;

namespace Prirovia.Desktop.Processes;

/// <summary>
/// The one encoding for a child's log lines, on both the writing side (the child's stdout, the
/// development log copy) and the reading side (the resident copying them into its log).
/// </summary>
public static class ChildLogEncoding
{
    /// <summary>UTF-8 without a byte order mark, so no BOM lands in the middle of a log.</summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(false);
}
