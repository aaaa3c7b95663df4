/*
 * Holds terminal dimensions as column and row counts, with value equality.
 */
namespace Prirovia.Desktop.Terminal;

/// <summary>
/// Neither value is range-checked, so zero or negative counts pass unchanged.
/// </summary>
public readonly record struct TerminalSize(int Cols, int Rows);
