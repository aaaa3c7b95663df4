namespace Prirovia.Desktop.Protocol;

/// <summary>
/// JavaScript language rules for the release contract, which imports this class with
/// <c>using static</c>; it calls none of them by name.
/// </summary>
public static class JsLang;
