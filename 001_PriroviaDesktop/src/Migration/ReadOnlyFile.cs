/*
 * Reads files and checks directories for migration, refusing reparse points, directories in place
 * of files, and files above a size limit. A missing file, including one that disappears after the
 * check, yields null from ReadIfExists, and Require turns that null into an exception with the
 * caller's code.
 */
namespace Prirovia.Desktop.Migration;

internal static class ReadOnlyFile
{
    public static byte[]? ReadIfExists(string path, long maxBytes)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            if (Directory.Exists(path)) throw new MigrationDataException("migration-file-not-regular");
            return null;
        }
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new MigrationDataException("migration-file-reparse-point");
        if (info.Length > maxBytes) throw new MigrationDataException("migration-file-too-large");
        try
        {
            // Sharing read, write and delete lets other processes keep using the file while it is
            // read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.SequentialScan);
            // The length is checked again after opening because the file may have grown since it
            // was inspected.
            if (stream.Length > maxBytes) throw new MigrationDataException("migration-file-too-large");
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }
    public static byte[] Require(string path, long maxBytes, string missingCode)
        => ReadIfExists(path, maxBytes) ?? throw new MigrationDataException(missingCode);
    public static bool IsPlainDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0;
    }
}
