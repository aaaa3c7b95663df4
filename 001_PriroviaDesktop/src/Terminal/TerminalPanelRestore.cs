/*
 * Window geometry before expansion, and whether expansion moved it left.
 */
namespace Prirovia.Desktop.Terminal;

public sealed record TerminalPanelRestore(double X, double Y, double Width, double Height, bool Moved);
