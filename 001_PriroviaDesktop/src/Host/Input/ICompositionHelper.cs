/*
 * Runs a helper with string arguments into a JSON result, takes an optional current check, and can
 * be stopped.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Input;

public interface ICompositionHelper
{
    Task<JsonObject> Run(IReadOnlyList<string> arguments, Func<bool> current = null);
    void Stop();
}
