/*
 * Enumerates the outcomes of a power request and the phases of hosted control.
 */
namespace Prirovia.Desktop.Ui.Contracts;

public enum PowerOutcome
{
    Done,
    Uncertain,
    Failed
}

public enum HostedControlPhase
{
    Preparing,
    Connected,
    Stopping,
    Failed,
    Unavailable
}
