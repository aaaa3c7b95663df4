/*
 * Holds a migration outcome as two strings, a status and a code.
 */
namespace Prirovia.Desktop.Host.Trust;

public sealed record WindowsHostDataMigrationResult(string Status, string Code);
