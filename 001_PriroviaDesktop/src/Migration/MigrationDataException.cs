/*
 * Exception carrying a short machine-readable code for rejected migration data.
 */
namespace Prirovia.Desktop.Migration;

public sealed class MigrationDataException(string code, Exception? inner = null) : Exception(code, inner)
{
    public string Code { get; } = code;
}
