namespace Prirovia.Desktop.Protocol;

/// <summary>
/// The request options of the Fetch standard that change what goes on the wire.
/// </summary>
public static class FetchSemantics
{
    /// <summary>
    /// cache: "no-store". The standard has fetch add "Pragma: no-cache" and
    /// "Cache-Control: no-cache" unless the request already sets them.
    /// </summary>
    public static void NoStore(HttpRequestMessage request)
    {
        if (!request.Headers.Contains("Pragma")) request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
        if (!request.Headers.Contains("Cache-Control")) request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
    }
}
