/*
 * Immutable value record describing one revision of composition text from a source.
 */
namespace Prirovia.Desktop.Host.Input;
public sealed record CompositionUpdate(string SourceId,string CompositionId,double Revision,string Text,bool Final);
