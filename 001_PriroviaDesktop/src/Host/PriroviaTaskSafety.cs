namespace Prirovia.Desktop.Host;

/// <summary>Background work whose failure must neither escape nor go unobserved.</summary>
internal static class PriroviaTaskSafety
{
    /// <summary>
    /// Runs the work and swallows its failure, tracing the operation name with the error type only.
    /// </summary>
    public static async Task RunGuarded(string operation, Func<Task> work)
    {
        try { await work(); }
        catch (Exception error) { System.Diagnostics.Trace.TraceWarning(operation + " " + error.GetType().Name); }
    }
}
