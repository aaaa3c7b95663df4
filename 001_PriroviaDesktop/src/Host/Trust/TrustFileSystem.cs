/*
 * Reads and writes the trust store's JSON files. ReadJson returns null for a missing file or
 * directory and turns read or parse failures into the caller's exception. WriteJsonAtomic writes
 * the text to a unique temporary file, flushes it, then moves it over the target through the
 * replaceable Rename step. WriteJsonIfMissing writes only when nothing exists at the path.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Trust;

internal sealed class TrustFileSystem
{
    public static readonly TrustFileSystem Default = new();
    /// <summary>
    /// Init-only, so a caller can substitute the move step; the default overwrites an existing
    /// target.
    /// </summary>
    public Action<string, string> Rename { get; init; } = (source, target) => File.Move(source, target, overwrite: true);
    public static JsonNode? ReadJson(string filePath, Func<Exception> unreadable)
    {
        string text;
        // I/O and access errors become the caller's exception, and any other exception propagates
        // unchanged.
        try { text = Utf8.Lenient.GetString(File.ReadAllBytes(filePath)); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw unreadable(); }
        try { return JsJson.Parse(text); }
        // Existing valid JSON is accepted even when it is a scalar/array.
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { throw unreadable(); }
    }

    public void WriteJsonAtomic(string filePath, JsonNode? value, bool acceptCommitted = true)
    {
        // A fresh Guid per call together with FileMode.CreateNew keeps concurrent writers off each
        // other's temporary files.
        string temp = $"{filePath}.{Guid.NewGuid():D}.tmp";
        string text = TrustJs.Pretty(value) + "\n";
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            Rename(temp, filePath);
        }
        catch (Exception) when (acceptCommitted)
        {
            // Some platform rename failures still leave the requested committed content.
            bool committed;
            // The write counts as done only if the whole target text equals what was meant to be
            // written; otherwise the original exception is rethrown.
            try { committed = Utf8.Lenient.GetString(File.ReadAllBytes(filePath)) == text; }
            catch { committed = false; }
            if (!committed) throw;
        }
        finally { try { File.Delete(temp); } catch { } }
    }

    public void WriteJsonIfMissing(string filePath, JsonNode? value)
    {
        if (File.Exists(filePath) || Directory.Exists(filePath)) return;
        WriteJsonAtomic(filePath, value);
    }
}
